using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Animations;

public sealed class CockpitCamera : MonoBehaviour
{
    #region Constants

    private const float CockpitNearPlane = 8.0f;
    private const float PilotRampSeconds = 0.2f;
    private const float CockpitScale = 0.333f;

    // Free-camera and drop-camera constants.
    private const float TicksPerSecond = 181.0f;
    /// <summary>
    /// Per tick squared, because the drop step multiplies it by the frame delta in ticks.
    /// </summary>
    private const float DropAcceleration = 0.2368f;
    /// <summary>
    /// Degrees per tick of frame delta, multiplied by the ticks elapsed since the drop began.
    /// </summary>
    private const float DropSpinPerTick = 0.00025431314f;

    #endregion
    #region Views

    // The view modes; any other mode is the free-form eye.
    public const int ViewCockpit = 0;
    public const int ViewTrack = 1;
    public const int ViewFreeEye = 2;
    public const int ViewOrdinance = 3;
    public const int ViewDrop = 4;
    public const int ViewSatellite = 6;
    public static class ViewMode { public const int FirstPerson = ViewCockpit, Tracking = ViewTrack, Spectator = ViewFreeEye; }
    public static bool InCockpitView { get; private set; }
    public static bool EyeSteady { get; private set; }
    public static int TrackedPlayer { get; private set; }
    public static bool OrdinanceView => s_requestedViewMode == ViewOrdinance;
    public static float FovX { get; private set; } = 1.0f;


    /// <summary>
    /// Horizontal FOV (x) to vertical FOV (y), in degrees: FOVy = 2 * atan(3/4 / FOVx).
    /// </summary>
    public static float VerticalFov(float p_fovX)
    {

        // FovX 1 gives 2 * atan(0.75), about 73.7 degrees. FovX 2, the ordinance zoom, gives about
        // 41.1 degrees. Larger values zoom in.
        return 2 * Mathf.Atan(0.75f / p_fovX) * Mathf.Rad2Deg;
    }

    // The requested and current view modes, the zoom of the cockpit and of the other
    // views, and the player the camera watches.
    private static CockpitCamera s_current;
    private static int s_requestedViewMode;
    /// <summary>
    /// -1 matches no view, so the first update of any view runs its entry step.
    /// </summary>
    private static int s_viewMode = -1;
    private static int s_lostViewMode = -1;
    private static int s_ordinanceReturnMode = -1;
    private static int s_cameraPlayer;
    private static float s_normalFov = 1.0f;
    private static float s_zoomFov = 1.0f;
    public static bool Spectating;

    // The eyepoint in universe units and its angles in degrees.
    private Vector3 eyeUnits;
    private float eyeHeading;
    private float eyePitch;
    private float eyeRoll;

    // The track view's distance and height with their limits, and its orbit angle; the
    // distance starts at three times the mech's radius.
    private static float s_trackDistance;
    private static float s_trackMinDistance;
    private static float s_trackMaxDistance;
    private static float s_trackHeight;
    private static float s_trackMinHeight;
    private static float s_trackMaxHeight;
    private static float s_trackTurn = 180.0f;

    // The drop view's state: the running drop speed and the spin's start tick.
    private float dropSpeed;
    private float dropStartClock;

    // The eyepoint saved when the ordinance view is entered.
    private (Vector3 Position, float Heading, float Pitch, float Roll) savedEye;
    public static Vector3 EyepointUnits { get; private set; }

    /// <summary>
    /// The eye's base position in its parent's frame.
    /// </summary>
    private Vector3 baseLocalPosition;


    private Camera eyeCamera;
    private float fovX = 1.0f;

    // The mech, its head and the cockpit shape (drawn on top of everything), with the
    // pilot and the glance state.
    private Transform mech;
    private Transform head;
    private Transform cockpitShape;
    private Transform cockpitHolder;
    private int cockpitLayerMask;
    private MechPilot pilot;
    private float pan;
    private float tilt;
    private bool glanceReleased = true;

    // The mech's eye, the anchor on it, and the orbit eye that follows the watched mech,
    // with the constraints that hold the camera to one of them.
    private Transform eye;
    private Transform eyeAnchor;
    private Transform orbitEye;
    private PositionConstraint orbitConstraint;
    private Transform orbitSource;
    private PositionConstraint positionConstraint;
    private RotationConstraint rotationConstraint;
    private Transform constraintTarget;

    #endregion

    #region Setup

    /// <summary>
    /// Takes the main camera: disables the free camera, constrains it to the 3D eye,
    /// and shrinks the cockpit into the camera.
    /// </summary>
    public static CockpitCamera Attach(Camera p_camera, Transform p_eye, Transform p_mech,
        Transform p_head, Transform p_cockpit, int p_cockpitHeight)
    {

        if (p_camera.TryGetComponent(out FreeCamera freeCamera))
        {
            freeCamera.enabled = false;
        }

        CockpitCamera cockpitCamera = p_camera.GetComponent<CockpitCamera>();

        if (cockpitCamera == null)
        {
            cockpitCamera = p_camera.gameObject.AddComponent<CockpitCamera>();
        }

        s_current = cockpitCamera;
        cockpitCamera.mech = p_mech;
        cockpitCamera.head = p_head;
        cockpitCamera.cockpitShape = p_cockpit;

        if (p_cockpit != null)
        {
            cockpitCamera.ShrinkCockpit(p_cockpit);
        }

        // The height is given in hundredths. For example, 250 puts the eye 2.5 above the eye
        // transform.
        cockpitCamera.baseLocalPosition = new Vector3(0.0f, p_cockpitHeight / 100.0f, 0.0f);
        // baseLocalPosition must be set before Constrain, which copies it into the anchor.
        // Constrain also snaps the camera to the eye before PlaceShrunkCockpit reads the camera's
        // position.
        cockpitCamera.Constrain(p_eye);
        cockpitCamera.PlaceShrunkCockpit();
        // eyeCamera must be set before DrawCockpitOnTop, whose call to OnEnable changes the
        // culling mask only when a camera is assigned.
        cockpitCamera.eyeCamera = p_camera;
        cockpitCamera.FirstEyepoint();
        cockpitCamera.DrawCockpitOnTop(p_cockpit);
        // 8 * 0.00333 gives a near plane of about 0.0266.
        p_camera.nearClipPlane = CockpitNearPlane * 0.00333f;
        p_camera.fieldOfView = VerticalFov(1.0f);
        // Runs one update now, so the eye is placed before the first frame is drawn.
        cockpitCamera.LateUpdate();
        return cockpitCamera;
    }

    // The local mech can be replaced without recreating this camera; this re-attaches
    // the camera to the eye and starts the eyepoint over.
    public static void Regenerated()
    {

        CockpitCamera cockpitCamera = s_current;

        // A camera that was never attached has no eye, so there is nothing to regenerate.
        if (cockpitCamera == null || cockpitCamera.eye == null)
        {
            return;
        }

        cockpitCamera.pan = cockpitCamera.tilt = 0.0f;
        cockpitCamera.glanceReleased = true;
        cockpitCamera.eyeHeading = cockpitCamera.eyePitch = cockpitCamera.eyeRoll = 0.0f;
        CameraShake.ClearKeys();
        cockpitCamera.Constrain(cockpitCamera.eye);
        cockpitCamera.PlaceShrunkCockpit();
        cockpitCamera.FirstEyepoint();
    }

    private void Constrain(Transform p_eye)
    {

        // Detached with its world pose kept, so only the constraints place the camera.
        this.transform.SetParent(null, true);
        this.eye = p_eye;

        if (this.eyeAnchor == null)
        {
            this.eyeAnchor = new GameObject("eye anchor").transform;
        }

        this.eyeAnchor.SetParent(p_eye, false);
        this.eyeAnchor.localPosition = this.baseLocalPosition;
        this.eyeAnchor.localRotation = Quaternion.identity;

        if (this.orbitEye == null)
        {
            this.orbitEye = new GameObject("orbit eye").transform;
            this.orbitConstraint = this.orbitEye.gameObject.AddComponent<PositionConstraint>();
            this.orbitConstraint.weight = 1.0f;
        }

        if (!this.TryGetComponent(out this.positionConstraint))
        {
            this.positionConstraint = this.gameObject.AddComponent<PositionConstraint>();
        }

        if (!this.TryGetComponent(out this.rotationConstraint))
        {
            this.rotationConstraint = this.gameObject.AddComponent<RotationConstraint>();
        }

        // Clearing the current target makes the Target call below always set the sources.
        this.constraintTarget = null;
        this.Target(this.eyeAnchor);
    }

    // Selecting either the pilot's eye or the orbit eye is a matter of changing the
    // source on the two constraints; a null target turns them off.
    private void Target(Transform p_target)
    {

        // Unity's overloaded == reports a destroyed Transform as null while the reference itself
        // is still set; the cast to object detects that case, and the reference is cleared so the
        // equality test and the null branch below treat a destroyed target as no target.
        if (p_target == null && (object)p_target != null)
        {
            p_target = null;
        }

        // Repeating the same target does nothing, except that a null target still turns the
        // constraints off if the position constraint is active.
        if (p_target == this.constraintTarget)
        {
            if (p_target != null || !this.positionConstraint.constraintActive)
            {
                return;
            }
        }

        this.constraintTarget = p_target;

        if (p_target == null)
        {
            this.positionConstraint.constraintActive = this.rotationConstraint.constraintActive = false;
            return;
        }

        ConstraintSource source = new ConstraintSource
        {
            sourceTransform = p_target,
            weight = 1.0f
        };
        this.positionConstraint.SetSources(new List<ConstraintSource> { source });
        this.rotationConstraint.SetSources(new List<ConstraintSource> { source });
        this.positionConstraint.translationOffset = this.positionConstraint.translationAtRest = Vector3.zero;
        this.rotationConstraint.rotationOffset = this.rotationConstraint.rotationAtRest = Vector3.zero;
        this.positionConstraint.weight = this.rotationConstraint.weight = 1.0f;
        this.positionConstraint.locked = this.rotationConstraint.locked = true;
        this.positionConstraint.constraintActive = this.rotationConstraint.constraintActive = true;
        // Snaps the camera to the target now, so it does not lag one constraint update behind.
        this.transform.SetPositionAndRotation(p_target.position, p_target.rotation);
    }

    // The start of the eyepoint: the ramps, the zoom, the track distance and the view
    // modes are reset, back to the local player's cockpit.
    private void FirstEyepoint()
    {

        this.trackOffsetX.Start(0.0f);
        this.trackOffsetY.Start(0.0f);
        this.trackOffsetZ.Start(0.0f);
        this.freeEyeSpeed.Start(0.0f);
        this.trackHeading.Start(0.0f);
        this.trackPitch.Start(0.0f);
        InputMap.Set("zoom_factor", 65536);
        s_normalFov = s_zoomFov = this.fovX = 1.0f;
        FovX = 1.0f;
        s_trackDistance = 0.0f;
        s_trackTurn = 180.0f;
        s_ordinanceReturnMode = s_lostViewMode = s_viewMode = -1;
        TrackedPlayer = s_cameraPlayer = Combat.LocalPlayerId;
        Spectating = false;
        s_requestedViewMode = ViewCockpit;
    }


    /// <summary>
    /// Tries a different eyepoint.
    /// </summary>
    public static void SetViewMode(int p_mode)
    {

        // While the local mech is lost, outside a movie, every request is replaced by the
        // remembered mode. That mode is set to the track view on first use and stays until
        // FirstEyepoint clears it.
        if (Debris.LocalMechLost && !Lockstep.Movie)
        {
            if (s_lostViewMode == -1)
            {
                s_lostViewMode = ViewTrack;
            }

            p_mode = s_lostViewMode;
        }

        s_requestedViewMode = p_mode;
    }

    public static int GetViewMode() => s_requestedViewMode;

    // Home returns to the local player; otherwise the camera steps to the next or the
    // previous player, skipping the flagged ones.
    public static void CycleTrackedPlayer(bool p_next, bool p_home)
    {

        int count = Combat.PlayerCount;

        if (count == 0)
        {
            return;
        }

        // At most count + 1 tries. If every player is flagged, the loop ends on whichever player
        // the last try reached. With neither flag set the step is -1, which moves to the previous
        // player.
        for (int attempt = 0; attempt <= count; attempt++)
        {
            int step = -1;

            if (p_home)
            {
                TrackedPlayer = Combat.LocalPlayerId;
                step = 0;
            }
            else if (p_next)
            {
                step = 1;
            }

            TrackedPlayer += step;

            // Wraps both ways. From 0 a step of -1 goes to count - 1, and from count - 1 a step of
            // +1 goes to 0.
            if (TrackedPlayer < 0)
            {
                TrackedPlayer = count - 1;
            }
            else if (TrackedPlayer >= count)
            {
                TrackedPlayer = 0;
            }

            s_cameraPlayer = TrackedPlayer;
            SceneModel.Player candidate = Combat.PlayerOf(TrackedPlayer);

            // Players with any bit of 0x4800 set are skipped. A missing player ends the search.
            if (candidate == null || (candidate.Flags & 0x4800) == 0)
            {
                break;
            }
        }

        // All track cameras must start settled on the newly watched mech.
        s_viewMode = -1;
    }

    #endregion
    #region Cockpit

    private void ShrinkCockpit(Transform p_cockpit)
    {

        // Put the cockpit in a holder small enough that its distance to the eye is weighted by 1/3.
        this.cockpitHolder = new GameObject("cockpit holder").transform;
        // The holder takes the cockpit's place under its old parent, at that parent's origin.
        this.cockpitHolder.SetParent(p_cockpit.parent, false);
        p_cockpit.SetParent(this.cockpitHolder, false);
        p_cockpit.localScale *= CockpitScale;
    }

    private void PlaceShrunkCockpit()
    {

        if (this.cockpitShape == null || this.cockpitHolder == null)
        {
            return;
        }

        // Resetting the holder first keeps repeated calls from adding their shifts together.
        this.cockpitHolder.localPosition = Vector3.zero;
        Vector3 shapePosition = this.cockpitShape.position;
        Vector3 eye = this.transform.position;
        // Scaling the cockpit shrank it toward its own pivot. The anchor is the point of the
        // shrunk cockpit that sits where the eye sat in the full-size one, and moving the holder
        // puts that point on the eye. Example: pivot at 0 and eye at 3 give anchor 1, so the
        // holder moves by 2, and the eye is 1 unit from the shrunk pivot, the same as 3 units at
        // full size.
        Vector3 anchor = shapePosition + (eye - shapePosition) * CockpitScale;
        this.cockpitHolder.position += eye - anchor;
    }

    private void DrawCockpitOnTop(Transform p_cockpit)
    {

        if (p_cockpit == null)
        {
            return;
        }

        int layer = LayerMask.NameToLayer("MechCockpits");

        if (layer < 0)
        {
            return;
        }

        Transform[] children = p_cockpit.GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < children.Length; i++)
        {
            children[i].gameObject.layer = layer;
        }

        // If the layer does not exist, the method returns earlier and the mask stays 0, so the
        // mask changes elsewhere have no effect.
        this.cockpitLayerMask = 1 << layer;
        // Applies the mask now, since the component is already enabled.
        this.OnEnable();
    }

    // The camera draws the cockpit layer and leaves out the hidden-twin layer.
    private void OnEnable()
    {

        if (this.eyeCamera != null)
        {
            this.eyeCamera.cullingMask |= this.cockpitLayerMask;
        }

        if (this.eyeCamera != null && ViewHiddenTwin.HiddenLayer >= 0)
        {
            this.eyeCamera.cullingMask &= ~(1 << ViewHiddenTwin.HiddenLayer);
        }
    }

    // Restore the cockpit's layer and the head when we are disabled.
    private void OnDisable()
    {

        if (this.eyeCamera != null)
        {
            this.eyeCamera.cullingMask |= this.cockpitLayerMask;
        }

        this.ShowHead(true);
        EyeSteady = InCockpitView = false;
    }

    // Shows or hides the head's renderers and its windshield faces.
    private void ShowHead(bool p_show)
    {

        if (this.head == null)
        {
            return;
        }

        if (this.head.TryGetComponent(out MeshRenderer own))
        {
            ShowRenderer(own, p_show);
        }

        foreach (Transform child in this.head)
        {
            // Children that use a shared mesh are left alone.
            if (child.GetComponent<UseMesh>() != null)
            {
                continue;
            }

            if (child.TryGetComponent(out MeshRenderer renderer))
            {
                ShowRenderer(renderer, p_show);
            }
        }

        foreach (WindshieldFaces faces in this.head.GetComponentsInChildren<WindshieldFaces>(true))
        {
            faces.Show(p_show);
        }
    }

    // Shows or hides a renderer together with its hidden twin.
    private static void ShowRenderer(MeshRenderer p_renderer, bool p_show)
    {

        p_renderer.enabled = p_show;
        ViewHiddenTwin.Show(p_renderer, p_show);
    }

    #endregion

    // The glance keys set the pilot's pan and tilt, in 16.16 degrees; releasing them
    // centres the view again.
    private void Glance()
    {

        bool left = InputMap.Get("glance_left") != 0;
        bool right = InputMap.Get("glance_right") != 0;
        bool up = InputMap.Get("glance_up") != 0;
        bool down = InputMap.Get("glance_down") != 0;

        // Only one key acts per frame: left, then right, then up, then down. The values are
        // degrees in 16.16 fixed point.
        if (left)
        {
            InputMap.Set("pilot_pan", -70 * 65536);
        }
        else if (right)
        {
            InputMap.Set("pilot_pan", 70 * 65536);
        }
        else if (up)
        {
            InputMap.Set("pilot_tilt", -50 * 65536);
        }
        else if (down)
        {
            InputMap.Set("pilot_tilt", 40 * 65536);
        }
        else if (!this.glanceReleased)
        {
            InputMap.Set("pilot_pan", 0);
            InputMap.Set("pilot_tilt", 0);
        }

        // The pan and tilt are zeroed only once after release, so other writers of these inputs
        // are not overwritten every frame.
        this.glanceReleased = !left && !right && !up && !down;
    }

    // Each axis eases toward its target over PilotRampSeconds.
    private static float Ease(float p_value, float p_target)
    {

        // Each frame moves deltaTime/0.2 of the remaining gap. At 60 fps that is about 8.3%, and a
        // frame of 0.2 s or longer jumps straight to the target.
        float step = Time.deltaTime / PilotRampSeconds;
        return step >= 1.0f ? p_target : p_value + (p_target - p_value) * step;
    }

    #region View updates

    // Each frame: reads the zoom, picks the watched mech and the view, and places the eye.
    private void LateUpdate()
    {
        if (this.mech == null) {
            return;
        }
        // The diagnostic log is written once, on the 30th frame that has a mech.
        if (++this.diagFrames == 30) {
            this.DiagBounds();
        }

        // zoom_factor is 16.16 fixed point, so 65536 means 1.0.
        s_normalFov = InputMap.Get("zoom_factor") / 65536.0f;
        this.ApplyCameraFov();
        // Both flags are cleared every frame. Only UpdateCockpitView sets them again.
        EyeSteady = InCockpitView = false;

        int view = GetViewMode();

        if (view == ViewCockpit)
        {
            s_cameraPlayer = Combat.LocalPlayerId;
        }

        MechPilot player = Combat.MechOf(s_cameraPlayer);

        // While the local mech is lost and nobody is spectating, the track view is forced;
        // without a watched mech, the cockpit.
        if (Debris.LocalMechLost && !Spectating)
        {
            view = ViewTrack;
        }
        else if (player == null && view != ViewFreeEye)
        {
            view = ViewCockpit;
        }

        // The cockpit views follow the eye anchor and the track view follows the orbit eye. The
        // other views turn the constraints off, so PlaceEye sets the camera directly.
        this.Target(view == ViewCockpit || view == ViewSatellite ? this.eyeAnchor
            : view == ViewTrack ? this.orbitEye
            : null);

        switch (view)
        {
            case ViewOrdinance:
                this.UpdateOrdinanceView();
                break;

            case ViewTrack:
            {
                if (player != null)
        {
                    // The keys feed the track view; while the local mech is lost, the view
                    // turns on its own.
                    float seconds = SimClock.FrameDelta / TicksPerSecond;
                    float turneye = InputMap.Get("eyepoint_pan_delta") / 65536.0f * seconds;

                    if (Debris.LocalMechLost && !Spectating)
                    {
                        // The frame delta is in ticks, so 0.25 per tick is about 45 degrees a
                        // second at 181 ticks per second.
                        turneye = SimClock.FrameDelta * 0.25f;
                    }

                    this.UpdateTrackView(player,
                        InputMap.Get("track_distance_delta") / 65536.0f * seconds,
                        InputMap.Get("track_height_delta") / 65536.0f * seconds,
                        InputMap.Get("eyepoint_tilt") / 65536.0f,
                        turneye);
        }

                break;
            }

            case ViewCockpit:
            case ViewSatellite:
                this.UpdateCockpitView();
                break;

            case ViewDrop:
                this.UpdateDropView(player);
                break;

            default:
            {
                // The free-form eye, driven by the keys against the frame delta.
                float seconds = SimClock.FrameDelta / TicksPerSecond;
                int tilt = InputMap.Get("eyepoint_tilt");
                this.UpdateFreeEyeView(
                    InputMap.Get("track_height_delta") / 65536.0f * seconds * 2.0f,
                    InputMap.Get("track_distance_delta") / 65536.0f * seconds * 2.0f,
                    InputMap.Get("eyepoint_slide_delta") / 65536.0f * seconds,
                    InputMap.Get("eyepoint_pan_delta") / 65536.0f * seconds,
                    tilt > 0 ? 45.0f * seconds : tilt < 0 ? -45.0f * seconds : 0.0f);
                InputMap.Set("eyepoint_tilt_reset", 1);
                break;
            }
        }

        // The update methods compare s_viewMode with their own mode to detect entry into a view,
        // so it must be stored only after they have run. Setting it to -1 elsewhere makes the next
        // update run the entry step again.
        s_viewMode = view;
        EyepointUnits = this.eyeUnits;
        bool cockpitView = view == ViewCockpit || view == ViewSatellite;

        // Views other than the cockpit place the eye from the eyepoint.
        if (!cockpitView)
        {
            this.PlaceEye();
        }

        // The cockpit layer is drawn only in the cockpit views.
        if (this.eyeCamera != null)
        {
            this.eyeCamera.cullingMask = cockpitView ? this.eyeCamera.cullingMask | this.cockpitLayerMask
                : this.eyeCamera.cullingMask & ~this.cockpitLayerMask;
        }

        // The head is hidden in the cockpit views unless the satellite view shows it.
        this.ShowHead(!cockpitView || Cockpit.IsSatelliteView);
    }

    // Places the eye from the eyepoint units and angles, through the orbit eye while tracking.
    private void PlaceEye()
    {
        // The eye's angles are relative to the shape root, in degrees.

        Transform shape = SimShapeObject.Root;
        Quaternion payload = Quaternion.Euler(this.eyePitch, this.eyeHeading, this.eyeRoll);
        Quaternion rotation = shape != null ? shape.rotation * payload : payload;
        Vector3 eye = EffectSound.ToWorld(this.eyeUnits);

        if (this.constraintTarget != this.orbitEye)
        {
            this.transform.SetPositionAndRotation(eye, rotation);
        }
        else
        {
            // The orbit eye follows the watched mech's eye with the current offset.
            MechPilot player = Combat.MechOf(s_cameraPlayer);
            Transform source = player != null ? player.EyeObj : null;

            if (source != null)
            {
                // The source list is rebuilt only when the watched eye changes, not on every
                // frame.
                if (source != this.orbitSource)
                {
                    this.orbitSource = source;
                    this.orbitConstraint.SetSources(new List<ConstraintSource>
                    {
                        new ConstraintSource { sourceTransform = source, weight = 1.0f }
                    });
                    this.orbitConstraint.constraintActive = true;
                }

                // The offset holds the orbit eye at the computed eyepoint relative to the watched
                // mech's eye as that eye moves.
                this.orbitConstraint.translationOffset = eye - source.position;
            }
            else
            {
                this.orbitSource = null;
                this.orbitConstraint.constraintActive = false;
            }

            this.orbitEye.SetPositionAndRotation(eye, rotation);
        }
    }

    // Reads the eyepoint and its angles back from the camera, relative to the shape root.
    private void ReadEye()
    {

        this.eyeUnits = EffectSound.ToUnits(this.transform.position);
        Transform shape = SimShapeObject.Root;
        Vector3 euler = (shape != null ? Quaternion.Inverse(shape.rotation) * this.transform.rotation
            : this.transform.rotation).eulerAngles;
        // DeltaAngle turns Unity's 0..360 angles into -180..180. For example, 350 becomes -10.
        this.eyePitch = Mathf.DeltaAngle(0.0f, euler.x);
        this.eyeHeading = Mathf.DeltaAngle(0.0f, euler.y);
        this.eyeRoll = Mathf.DeltaAngle(0.0f, euler.z);
    }

    // The cockpit view uses the normal zoom, the other views their own; a change plays a sound.
    private void ApplyCameraFov()
    {

        // The choice follows the requested mode, not the view forced in LateUpdate, and the
        // satellite view uses the zoom value.
        float p_fovX = GetViewMode() == ViewCockpit ? s_normalFov : s_zoomFov;

        if (this.eyeCamera != null)
        {
            this.eyeCamera.fieldOfView = VerticalFov(p_fovX);
        }

        // The field of view is applied on every call; the sound plays only when the value changes.
        if (p_fovX == this.fovX)
        {
            return;
        }

        this.fovX = p_fovX;
        FovX = p_fovX;
        CockpitSound.PlaySoundEffect(SoundIds.Of(327), 100, 64, 5, 80);
    }
    private readonly Ramp trackOffsetX = new Ramp(0.5f);
    private readonly Ramp trackOffsetY = new Ramp(0.7f);
    private readonly Ramp trackOffsetZ = new Ramp(0.5f);
    private readonly Ramp trackHeading = new Ramp(0.2f, 360.0f);
    private readonly Ramp trackPitch = new Ramp(0.2f, 360.0f);
    private readonly Ramp freeEyeSpeed = new Ramp(1.0f);

    // The cockpit camera: the pilot glance and the cockpit's draw position.
    private void UpdateCockpitView()
    {

        // Coming from another view, the glance, the shake and the zoom start over.
        if (s_viewMode != ViewCockpit && s_viewMode != ViewSatellite)
        {
            this.pan = this.tilt = 0.0f;
            CameraShake.ClearKeys();
            this.ApplyCameraFov();
        }

        InCockpitView = true;

        if (this.pilot == null)
        {
            this.pilot = this.mech.GetComponent<MechPilot>();
        }

        this.Glance();
        this.pan = Ease(this.pan, InputMap.Get("pilot_pan") / 65536.0f);
        this.tilt = Ease(this.tilt, InputMap.Get("pilot_tilt") / 65536.0f);

        // The cockpit rotates with the pilot's torso.
        float twist = this.pilot != null ? this.pilot.RenderTorsoTwistDegrees : 0.0f;
        float pitch = this.pilot != null ? this.pilot.RenderTorsoPitchDegrees : 0.0f;
        // The cockpit view takes half the eye's roll; AimRay takes the full roll.
        float roll = this.eye != null ? Mathf.DeltaAngle(0.0f, this.eye.eulerAngles.z) * 0.5f : 0.0f;

        // Camera shake moves and turns the eye.
        Vector3 shake = Vector3.zero;

        if (CameraShake.Update())
        {
            Transform root = SimShapeObject.Root;
            Vector3 offset = CameraShake.PositionOffset / 100.0f;
            this.transform.position += (root != null ? root.TransformVector(offset) : offset);
            shake = CameraShake.AngleOffset;
        }

        // The eye follows the mech's heading with the torso, the glance and half the eye's roll.
        this.transform.rotation = Quaternion.Euler(
            pitch + this.tilt + shake.x,
            this.mech.eulerAngles.y + twist + this.pan + shake.y,
            roll + shake.z);
        EyeSteady = true;
        this.ReadEye();
    }

    // The watched mech's eyepoint in universe units and its heading: the eye's heading
    // while the local mech is lost, the torso's otherwise.
    private void GetPlayerEyeView(MechPilot p_player, out Vector3 p_units, out float p_heading)
    {

        Transform eye = p_player.EyeObj;

        if (eye == null)
        {
            p_units = (Vector3)p_player.Position;
            p_heading = p_player.HeadingFixed / 65536.0f;
            return;
        }

        p_units = EffectSound.ToUnits(eye.TransformPoint(this.baseLocalPosition));

        if (Debris.LocalMechLost)
        {
            Transform shape = SimShapeObject.Root;
            p_heading = shape != null
                ? (Quaternion.Inverse(shape.rotation) * eye.rotation).eulerAngles.y
                : eye.rotation.eulerAngles.y;
            return;
        }

        p_heading = p_player.transform.eulerAngles.y + p_player.RenderTorsoTwistDegrees;
    }

    // A camera position's terrain floor: 200 units over the terrain, or 500 where the
    // terrain is above zero.
    private static float GetCameraFloor(Vector3 p_units)
    {

        // GetCameraFloor examples: terrain at 0 gives 200, terrain at 100 gives 600, and terrain
        // at -50 gives 150.
        float floor = Combat.Terrain != null
            ? Combat.Terrain.GetTerrainHeight(new Vector3(p_units.x, 1e9f, p_units.z))
            : 0.0f;
        return floor > 0 ? floor + 500 : floor + 200;
    }

    // The track camera: the orbit camera trails the player, the distance, height, and
    // orbit angle following the key holds.
    //   p_distance, p_height  -- signed deltas in units
    //   p_tilt, p_turn        -- tilt and orbit-angle deltas in degrees
    private void UpdateTrackView(MechPilot p_player, float p_distance, float p_height, float p_tilt, float p_turn)
    {

        this.GetPlayerEyeView(p_player, out Vector3 player, out float heading);

        if (s_viewMode != ViewTrack)
        {
            if (!Debris.LocalMechLost)
            {
                MissionSpeech.PlayCockpitSound(17, -1);
            }

            // The limits are set once and kept until FirstEyepoint clears the distance. For
            // example, a radius of 1000 gives a distance of 3000, limits of 1500 and 12000, a
            // height of 750, a height limit of 12000, and a minimum height of 200 minus the mech's
            // height. Player 0's mech is used, or the watched one if player 0 has no mech.
            if (s_trackDistance == 0)
            {
                // New view: three radii back, a quarter of that high, with limits set by this mech's size.
                MechPilot origin = Combat.MechOf(0) ?? p_player;
                s_trackDistance = origin.Radius * 3;
                s_trackMinDistance = s_trackDistance / 2;
                s_trackMaxDistance = s_trackDistance * 4;
                s_trackHeight = s_trackDistance / 4;
                s_trackMaxHeight = s_trackMaxDistance;
                s_trackMinHeight = -origin.Height + 200;
            }

            // The ramps start from the camera's current offset, so the track view glides from
            // wherever the eye was.
            this.trackOffsetX.Start(this.eyeUnits.x - player.x);
            this.trackOffsetY.Start(this.eyeUnits.y - player.y);
            this.trackOffsetZ.Start(this.eyeUnits.z - player.z);
            this.trackHeading.Start(this.eyeHeading);
            this.trackPitch.Start(this.eyePitch);
            this.eyeRoll = 0.0f;

            // This keeps the horizontal offset to the mech at least 10, so the first heading and
            // pitch are computed from a nonzero offset.
            if (this.eyeUnits.x == player.x)
            {
                this.eyeUnits.x += 10.0f;
            }

            s_zoomFov = 1.0f;
            this.ApplyCameraFov();
        }

        s_trackDistance = Mathf.Clamp(s_trackDistance + p_distance, s_trackMinDistance, s_trackMaxDistance);
        float height = p_height + s_trackHeight;
        // s_trackTurn keeps its sign, so it stays within (-360, 360).
        s_trackTurn = (s_trackTurn + p_turn) % 360.0f;

        Vector3 delta = player - this.eyeUnits;
        float targetHeading = TaskObject.Atan2(delta.x, delta.z);
        float targetPitch = TaskObject.Atan2(delta.y, new Vector2(delta.x, delta.z).magnitude);
        this.trackPitch.SetWrappedTarget(-targetPitch - p_tilt / 2.0f);
        this.eyePitch = this.trackPitch.Update();

        this.trackHeading.SetWrappedTarget(targetHeading);
        this.eyeHeading = this.trackHeading.Update();
        // The difference is folded into [-180, 180]. With the default turn of 180 and a heading of
        // 0 it is -180, which puts the x,z offset at (0, -distance).
        float shortestTurn = (heading - s_trackTurn) % 360.0f;

        if (shortestTurn < -180.0f)
        {
            shortestTurn += 360.0f;
        }
        else if (shortestTurn > 180.0f)
        {
            shortestTurn -= 360.0f;
        }

        float after = shortestTurn * Mathf.Deg2Rad;
        this.trackOffsetX.Target = Mathf.Sin(after) * s_trackDistance;
        this.eyeUnits.x = player.x + this.trackOffsetX.Update();
        this.trackOffsetZ.Target = Mathf.Cos(after) * s_trackDistance;
        this.eyeUnits.z = player.z + this.trackOffsetZ.Update();

        float maximumHeight = height;
        float floor = GetCameraFloor(eyeUnits);

        // The eye is raised to the terrain floor this frame. The stored height is clamped to its
        // limits only for later frames.
        if (player.y + maximumHeight < floor)
        {
            maximumHeight = floor - player.y;
        }

        s_trackHeight = Mathf.Clamp(height, s_trackMinHeight, s_trackMaxHeight);
        this.trackOffsetY.Target = maximumHeight;
        this.eyeUnits.y = player.y + this.trackOffsetY.Update();
    }

    // The drop camera: stays over the player while it speeds up along the vertical,
    // spinning faster the longer it runs.
    private void UpdateDropView(MechPilot p_player)
    {

        this.GetPlayerEyeView(p_player, out Vector3 player, out float heading);

        if (s_viewMode != ViewDrop)
        {
            // Start the drop-cam at pitch 90 from where the camera was.
            this.dropSpeed = 0.0f;
            this.eyePitch = 90.0f;
            this.dropStartClock = SimClock.RenderTicks;
            this.ApplyCameraFov();
        }

        float delta = SimClock.FrameDelta;
        // Constant-acceleration step in ticks: the distance is v*dt + a*dt²/2. For example, from
        // rest with dt = 3, y rises by about 1.066 and the speed becomes about 0.710.
        this.eyeUnits.y += (DropAcceleration * delta * 0.5f + this.dropSpeed) * delta;
        this.dropSpeed += DropAcceleration * delta;
        this.eyeUnits.x = player.x;
        this.eyeUnits.z = player.z;
        // The spin rate grows with the time since entry. For example, 1000 ticks in, the eye turns
        // about 0.254 degrees per tick.
        this.eyeHeading += (SimClock.RenderTicks - this.dropStartClock) * DropSpinPerTick * SimClock.FrameDelta;
    }

    // The free-form eye: the climb, speed, slide, and turn keys move the eye; the speed
    // ramps and has a dead zone, and the eye stays over the terrain floor.
    private void UpdateFreeEyeView(float p_climb, float p_speed, float p_strafe, float p_turn, float p_pitch)
    {

        float heading = Mathf.Deg2Rad * this.eyeHeading;
        float sin = Mathf.Sin(heading);
        float cos = Mathf.Cos(heading);
        float cosPitch = Mathf.Cos(Mathf.Deg2Rad * this.eyePitch);

        if (s_viewMode != ViewFreeEye)
        {
            // While the local mech is lost, the eye steps back opposite the heading by the
            // track distance.
            if (Debris.LocalMechLost)
            {
                this.eyeUnits.x -= s_trackDistance * sin;
                this.eyeUnits.z -= s_trackDistance * cos;
            }

            this.eyeRoll = 0.0f;
            // Coming off another view, the ramp starts from rest.
            this.freeEyeSpeed.Start(0.0f);
            s_zoomFov = s_normalFov;
            this.ApplyCameraFov();
        }

        this.eyeUnits.x += p_strafe * cos;
        this.eyeUnits.z -= p_strafe * sin;
        this.eyePitch = Mathf.Clamp(this.eyePitch - p_pitch, -90.0f, 90.0f);
        this.eyeUnits.y += p_climb * 4.0f;

        this.freeEyeSpeed.Target = p_speed * 16.0f;
        float speed = this.freeEyeSpeed.Update();

        // The speed has a dead zone: magnitudes under 32 are treated as no movement.
        if (speed < 32.0f && speed > -32.0f)
        {
            speed = 0.0f;
        }

        this.eyeHeading += p_turn;

        // A positive speed moves the eye along (-sin, -cos) of the heading. The move is scaled by
        // the cosine of the pitch, so it has less horizontal effect at steep pitch.
        this.eyeUnits.x -= speed * sin * cosPitch;
        this.eyeUnits.z -= speed * cos * cosPitch;
        // The floor is applied after all movement, so no key can take the eye below it.
        this.eyeUnits.y = Mathf.Max(this.eyeUnits.y, GetCameraFloor(this.eyeUnits));
    }

    // A one-time diagnostic log of the camera and of the cockpit's renderers and materials.
    private int diagFrames;
    private void DiagBounds()
    {
        var sb = new StringBuilder($"COCKPITDIAG4 cam={this.transform.position:F3} near={this.eyeCamera.nearClipPlane} " +
            $"mask=0x{this.eyeCamera.cullingMask:x} cockpitMask=0x{this.cockpitLayerMask:x}");
        if (this.eyeCamera.TryGetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>(out var hd)) {
            sb.Append($" customFS={hd.customRenderingSettings} fsCustomPass={hd.renderingPathCustomFrameSettings.IsEnabled(UnityEngine.Rendering.HighDefinition.FrameSettingsField.CustomPass)}");
        }
        sb.AppendLine();
        if (this.cockpitShape == null) { sb.AppendLine("cockpitShape NULL"); }
        else {
            sb.AppendLine($"cockpit '{this.cockpitShape.name}' pos={this.cockpitShape.position:F3} lossy={this.cockpitShape.lossyScale:F3} " +
                $"active={this.cockpitShape.gameObject.activeInHierarchy} parent={(this.cockpitShape.parent != null ? this.cockpitShape.parent.name : "-")}");
            foreach (var r in this.cockpitShape.GetComponentsInChildren<Renderer>(true)) {
                sb.AppendLine($"  {r.name} enabled={r.enabled} forceOff={r.forceRenderingOff} layer={r.gameObject.layer} " +
                    $"visible={r.isVisible} bounds={r.bounds.center:F3}/{r.bounds.size:F3} camInside={r.bounds.Contains(this.transform.position)} " +
                    $"mats={r.sharedMaterials.Length} shader={(r.sharedMaterial != null ? r.sharedMaterial.shader.name : "null")}");
                foreach (var m in r.sharedMaterials) {
                    if (m == null) { continue; }
                    float F(string p) => m.HasProperty(p) ? m.GetFloat(p) : float.NaN;
                    sb.AppendLine($"    mat '{m.name}' queue={m.renderQueue} doubleSided={F("_DoubleSidedEnable")} " +
                        $"normalMode={F("_DoubleSidedNormalMode")} cull={F("_CullMode")} cullForward={F("_CullModeForward")} " +
                        $"surface={F("_SurfaceType")} emissive={(m.HasProperty("_EmissiveColor") ? m.GetColor("_EmissiveColor").ToString("F2") : "-")} " +
                        $"keywords=[{string.Join(" ", m.shaderKeywords)}]");
                }
            }
        }
        Debug.Log(sb.ToString());
    }


    // The ordinance view follows the tracked shot; with no shot it returns to the view it
    // came from, restoring the saved eyepoint for the free-form eye.
    private void UpdateOrdinanceView()
    {

        if (s_viewMode != ViewOrdinance)
        {
            // Save the eye, zoom in, and remember the last view.
            s_ordinanceReturnMode = s_viewMode;
            this.savedEye = (this.eyeUnits, this.eyeHeading, this.eyePitch, this.eyeRoll);
            s_zoomFov = 2.0f;
            this.ApplyCameraFov();
        }

        if (Shots.GetTrackedShotView())
        {
            this.eyeUnits = Shots.TrackedPosition;
            this.eyeHeading = Shots.TrackedHeading;
            this.eyePitch = this.eyeRoll = 0.0f;
        }
        else
        {
            // The return goes through SetViewMode, so while the local mech is lost it lands on the
            // lost-view mode instead.
            CockpitCamera.SetViewMode(s_ordinanceReturnMode);

            // Only the free-form eye keeps its own eyepoint; the other views rebuild theirs from
            // the mech.
            if (s_ordinanceReturnMode == ViewFreeEye)
            {
                // Returning to the free-form eye restores the saved eyepoint with it.
                (this.eyeUnits, this.eyeHeading, this.eyePitch, this.eyeRoll) = this.savedEye;
            }
        }
    }

    // The aim ray from the camera: the eye's heading and roll with the pilot's torso pitch.
    public bool AimRay(out Vector3 p_origin, out Vector3 p_direction)
    {

        p_origin = this.transform.position;
        p_direction = Vector3.forward;

        // With no mech, the call returns false with the camera position and world forward.
        if (this.mech == null)
        {
            return false;
        }

        if (this.pilot == null)
        {
            this.pilot = this.mech.GetComponent<MechPilot>();
        }

        float heading = this.eye != null ? this.eye.eulerAngles.y : this.mech.eulerAngles.y;
        float roll = this.eye != null ? this.eye.eulerAngles.z : 0.0f;
        // RenderTorsoPitch is 16.16 fixed point.
        float pitch = this.pilot != null ? this.pilot.RenderTorsoPitch / 65536.0f : 0.0f;
        p_direction = Quaternion.Euler(pitch, heading, roll) * Vector3.forward;
        return true;
    }

    #endregion

    // A value that moves toward its target over a fixed time in ticks; with a period it
    // wraps and takes the shorter way round.
    private sealed class Ramp
    {
        public float Value;
        public float Target;
        private float time;
        private readonly float duration;
        private readonly float period;

        public Ramp(float p_seconds, float p_period = 0.0f)
        {
            // The duration is held in ticks. For example, 0.5 s is 90.5 ticks.
            this.duration = p_seconds * TicksPerSecond;
            this.period = p_period;
        }

        public void Start(float p_value)
        {
            this.Value = p_value;
            this.time = SimClock.RenderTicks;
        }

        /// <summary>
        /// Used only on ramps built with a period. In C#, a float % 0 yields NaN.
        /// </summary>
        public void SetWrappedTarget(float p_target)
        {
            this.Target = this.WrapHalf(p_target % this.period);
        }

        public float Update()
        {
            float difference = this.Target - this.Value;

            if (this.period > 0.0f)
            {
                difference = this.WrapHalf(difference % this.period);
            }

            // Each update moves by elapsed/duration of the remaining difference, so the value
            // eases in rather than moving at a constant rate. Example: duration 90.5 ticks, 3
            // ticks elapsed, difference 100 gives a step of about 3.3. A step that would reach or
            // pass the target snaps to it.
            float step = (SimClock.RenderTicks - this.time) * difference / this.duration;
            bool reached = difference == 0.0f
                || (difference < 0.0f && step <= difference)
                || (difference > 0.0f && step >= difference);

            if (reached)
            {
                this.Value = this.Target;
            }
            else
            {
                this.Value += step;
            }

            if (this.period > 0.0f)
            {
                // C# % keeps the sign of the dividend, so the value stays inside (-period,
                // period).
                this.Value %= this.period;
            }

            // The time is restarted on every update, so the next step counts only the ticks since
            // this one.
            this.time = SimClock.RenderTicks;
            return this.Value;
        }

        // Brings a value already reduced by the period into the half period either side of zero.
        private float WrapHalf(float p_value)
        {
            if (p_value > this.period / 2.0f)
            {
                return p_value - this.period;
            }

            if (p_value < -this.period / 2.0f)
            {
                return p_value + this.period;
            }

            return p_value;
        }
    }
}
