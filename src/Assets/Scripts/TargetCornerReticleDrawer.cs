/*
 * Marks the current target with four L-shaped Vectrosity corner lines framing its screen-space
 * bounds, and aims a separate target camera at it. Awake finds the scene objects and builds the
 * lines. Each LateUpdate checks that the target is still registered with TargetManager or
 * MissionTracker, and hides the lines by zero width when it is gone or behind the camera. It then
 * recomputes the corners through DrawReticle, redraws all four lines on the TargetBox layer, and
 * moves the target camera to the main camera and fits its frustum to the target.
 */
using System.Collections.Generic;
using System.Linq;
using Vectrosity;
using UnityEngine;

public class TargetCornerReticleDrawer : MonoBehaviour
{
    public Transform target;
    public LineRenderer[] lrs;
    private float size;
    public Camera cam;

    public float width = 4;
    /// <summary>
    /// Length of each corner arm, in screen pixels.
    /// </summary>
    public float lineLength = 10;
    /// <summary>
    /// Minimum half-size of the frame, in screen pixels, around the bounds centre.
    /// </summary>
    public float buffer = 15f;
    /// <summary>
    /// Applied every LateUpdate, replacing the red that the lines are created with.
    /// </summary>
    public Color color = Color.green;
    public float objectScale = 1.0f;

    private VectorLine _topLeft;
    private VectorLine _topRight;
    private VectorLine _bottomLeft;
    private VectorLine _bottomRight;

    private TargetManager targetManager;
    public TargetManager.Entity entity;
    private Camera targetCamera;
    private int targetCamMask;

    private MissionTracker missionTracker;

    public Transform left, right, top, bottom;

    public Texture lineTexture;

    private Vector3 initialScale;

    private void Awake()
    {
        targetCamera = GameObject.Find("TargetCamera").GetComponent<Camera>();
        // Saved so that LateUpdate can restore the mask after setting it to 0 while no target
        // exists.
        targetCamMask = targetCamera.cullingMask;

        targetManager = GameObject.Find("SceneLoader").GetComponent<TargetManager>();
        missionTracker = GameObject.Find("SceneLoader").GetComponent<MissionTracker>();

        VectorManager.useDraw3D = true;

        //top left reticle
        _topLeft = SetLine3D(Color.red, new[] { new Vector3(1, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 0, -1) });
        //top right reticle
        _topRight = SetLine3D(Color.red, new[] { new Vector3(-1, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 0, -1) });
        //bottom left reticle
        _bottomLeft = SetLine3D(Color.red, new[] { new Vector3(1, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 0, 1) });
        //bottom right reticle
        _bottomRight = SetLine3D(Color.red, new[] { new Vector3(-1, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 0, 1) });
    }

    void Start()
    {

    }

    /// <summary>
    /// Counts the object as visible when its own position or any child's lies within 90 degrees of
    /// the main camera's forward, that is, in front of the camera and not necessarily inside the
    /// view.
    /// </summary>
    bool GetVisible(GameObject go)
    {
        Transform[] trans = go.GetComponentsInChildren<Transform>();
        Transform origin = go.GetComponent<Transform>();

        bool isVisible = false;

        if (origin != null)
        {
            if (Vector3.Angle(Camera.main.transform.forward, origin.position - Camera.main.transform.position) < 90)
            {
                isVisible = true;
            }
        }

        if (trans.Length != 0)
        {
            // Starts at 1 because the first entry of GetComponentsInChildren is the object's own
            // Transform, already tested as origin.
            for (int i = 1; i < trans.Length; i++)
            {
                if (Vector3.Angle(Camera.main.transform.forward, trans[i].position - Camera.main.transform.position) < 90)
                {
                    isVisible = true;
                }
            }
        }

        return isVisible;
    }

    public void DrawReticle()
    {
        var bounds = CameraHelper.GetBounds(target.gameObject);
        float d = Vector3.Distance(Camera.main.transform.position, target.position);
        var center = bounds.center;
        var extents = bounds.extents;
        extents *= 0.75f; //this is to account for pivots that aren't hitting the center of the mesh

        // cornerPoints is a deferred query, so each Max or Min below projects all eight box
        // corners again.
        var cornerPoints = new[]
        {
            new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z),
            new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z),
            new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z),
            new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z),
            new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z),
            new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z),
            new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z),
            new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z)
        }.Select(corner => Camera.main.WorldToScreenPoint(corner));

        var centerPoint = Camera.main.WorldToScreenPoint(bounds.center);
        float maxx = cornerPoints.Max(corner => corner.x);
        float minx = cornerPoints.Min(corner => corner.x);
        float maxy = cornerPoints.Max(corner => corner.y);
        float miny = cornerPoints.Min(corner => corner.y);

        // Enforces a minimum frame: with buffer 15, a target 8 pixels wide centred at x 400 gets
        // minx 385 and maxx 415.
        if ((maxx - minx) < buffer)
        {
            maxx = centerPoint.x + buffer;
            minx = centerPoint.x - buffer;
        }
        if ((maxy - miny) < buffer)
        {
            maxy = centerPoint.y + buffer;
            miny = centerPoint.y - buffer;
        }

        // Screen points are turned back into world points at depth d, the camera-to-target
        // distance, so the lines sit at about the target's distance.
        Vector3 topLeft = Camera.main.ScreenToWorldPoint(new Vector3(maxx - lineLength, maxy, d));
        Vector3 topLeft2 = Camera.main.ScreenToWorldPoint(new Vector3(maxx, maxy, d));
        Vector3 topLeft3 = Camera.main.ScreenToWorldPoint(new Vector3(maxx, maxy - lineLength, d));

        Vector3 topRight = Camera.main.ScreenToWorldPoint(new Vector3(minx + lineLength, maxy, d));
        Vector3 topRight2 = Camera.main.ScreenToWorldPoint(new Vector3(minx, maxy, d));
        Vector3 topRight3 = Camera.main.ScreenToWorldPoint(new Vector3(minx, maxy - lineLength, d));

        Vector3 bottomLeft = Camera.main.ScreenToWorldPoint(new Vector3(maxx - lineLength, miny, d));
        Vector3 bottomLeft2 = Camera.main.ScreenToWorldPoint(new Vector3(maxx, miny, d));
        Vector3 bottomLeft3 = Camera.main.ScreenToWorldPoint(new Vector3(maxx, miny + lineLength, d));

        Vector3 bottomRight = Camera.main.ScreenToWorldPoint(new Vector3(minx + lineLength, miny, d));
        Vector3 bottomRight2 = Camera.main.ScreenToWorldPoint(new Vector3(minx, miny, d));
        Vector3 bottomRight3 = Camera.main.ScreenToWorldPoint(new Vector3(minx, miny + lineLength, d));

        //update points to link the ends of the lines they belong to. Stores the drawn points.
        _topLeft.points3 = new List<Vector3>() { topRight, topRight2, topRight3 };
        // Locals named topLeft lie at maxx, the screen's right edge, so this pairing puts
        // _topRight at the screen's top-right: with lineLength 10 its points are (maxx-10, maxy),
        // (maxx, maxy) and (maxx, maxy-10).
        _topRight.points3 = new List<Vector3>() { topLeft, topLeft2, topLeft3 };
        _bottomLeft.points3 = new List<Vector3>() { bottomRight, bottomRight2, bottomRight3 };
        _bottomRight.points3 = new List<Vector3>() { bottomLeft, bottomLeft2, bottomLeft3 };
    }

    public VectorLine SetLine3D(Color color, Vector3[] points)
    {
        // Returns null for fewer than two points; Awake always passes three.
        if (points.Length < 2)
        {
            Debug.LogError("VectorLine.SetLine3D needs at least two points");
            return null;
        }
        return VectorLine.SetLine3D(color, points);
    }

    /// <summary>
    /// Returns true on the first entry whose transform is the target, checking TargetManager's
    /// entities first and then MissionTracker's nav points.
    /// </summary>
    bool GetTargetExists()
    {
        for (int i = 0; i < targetManager.entities.Count; i++)
        {
            if (targetManager.entities[i].transform == target)
            {
                return true;
            }
        }

        for (int i = 0; i < missionTracker.navPointRegistry.Count; i++)
        {
            if (missionTracker.navPointRegistry[i].transform == target)
            {
                return true;
            }
        }

        return false;
    }

    private void LateUpdate()
    {
        float lineWidth = width;

        if (!GetTargetExists())
        {
            lineWidth = 0f;
            target = null;
            // A culling mask of 0 makes the target camera render nothing.
            targetCamera.cullingMask = 0;
        }
        else
            targetCamera.cullingMask = targetCamMask;

        if (target != null)
        {
            // A target behind the camera still gets its corners computed, but they are drawn at
            // zero width.
            if (!GetVisible(target.gameObject)) { lineWidth = 0f; }

            float d = Vector3.Distance(Camera.main.transform.position, target.position);
            DrawReticle();
        }
        else
        {
            lineWidth = 0f;
            // With no target, the corners collapse to the origin and the width is 0.
            _topLeft.points3 = new List<Vector3>() { Vector3.zero, Vector3.zero, Vector3.zero };
            _topRight.points3 = new List<Vector3>() { Vector3.zero, Vector3.zero, Vector3.zero };
            _bottomLeft.points3 = new List<Vector3>() { Vector3.zero, Vector3.zero, Vector3.zero };
            _bottomRight.points3 = new List<Vector3>() { Vector3.zero, Vector3.zero, Vector3.zero };
        }

        //set the draw settings of the drawn lines
        _topLeft.lineWidth = lineWidth;
        _topLeft.color = color;
        // Width, colour and layer are reapplied to every line each frame before Draw3D, so a width
        // set above takes effect in the same frame.
        _topLeft.layer = LayerMask.NameToLayer("TargetBox");
        _topLeft.Draw3D();

        _topRight.lineWidth = lineWidth;
        _topRight.color = color;
        _topRight.layer = LayerMask.NameToLayer("TargetBox");
        _topRight.Draw3D();

        _bottomLeft.lineWidth = lineWidth;
        _bottomLeft.color = color;
        _bottomLeft.layer = LayerMask.NameToLayer("TargetBox");
        _bottomLeft.Draw3D();

        _bottomRight.lineWidth = lineWidth;
        _bottomRight.color = color;
        _bottomRight.layer = LayerMask.NameToLayer("TargetBox");
        _bottomRight.Draw3D();

        //Aligns the camera
        targetCamera.transform.position = Camera.main.transform.position;
        targetCamera.transform.LookAt(target, Vector3.up);

        //Sets the frustrum of the camera with respect to the target
        if (target != null)
            CameraHelper.SetCameraFrustrumToBounds(target.gameObject, targetCamera);
    }

    /// <summary>
    /// Rotates a local offset into world space by this object's rotation.
    /// </summary>
    private Vector3 RotateCoord(float x, float y, float z)
    {
        return transform.rotation * new Vector3(x, y, z);
    }
}
