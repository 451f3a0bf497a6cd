/*
 * Drives the scene's global HDRP Volume from a loaded world: it builds an HDRI sky (a CPU cubemap,
 * a GPU gradient map, a sky dome or an edition's own backdrop), aims and tints the directional
 * sun, sets fog, the camera far plane and the shadow distance, and lays a very large tiled ground
 * mesh. Apply is the entry point and runs these steps in a fixed order, then lays mission
 * overrides from MissionLighting on top and builds the ground last. The profile, fogFar,
 * skyLuxMode, skyGround and mission fields carry state between the steps, and CaptureFog must run
 * after the world's own fog is set and before ApplyMissionFog. Update advances a simulated sun on
 * game ticks. LateUpdate keeps the ground, the backdrops and the dome following the camera and
 * re-applies inspector slider changes. Show and Restore hide a world and bring it back without
 * rebuilding it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Rendering;

/// <summary>
/// The Unity substitute for the planet renderer -- classic environment:
/// the level editor's directional light, a gradient sky, and terrain.
/// </summary>
public sealed class WorldEnvironment : MonoBehaviour
{
    /// <summary>
    /// Serves as the default SKYGND.PAR tile count, the lowest fog maximum height, and the pitch of
    /// the default light direction used when a world has no light vector.
    /// </summary>
    const float DefaultGroundTile = 50;
    /// <summary>
    /// Edge of the innermost ground cell; FollowCamera also snaps the ground to multiples of this
    /// value.
    /// </summary>
    private const float GroundInnerCell = 25;
    /// <summary>
    /// Each cell outward is 12% wider than the one inside it, e.g. 25, 28, 31.36.
    /// </summary>
    private const float GroundCellGrowth = 1.12f;
    /// <summary>
    /// Phase index that the p_phase == 4 checks test; it matches the fifth PhaseNames entry.
    /// </summary>
    public const int Infrared = 4;

    /// <summary>
    /// Directional light this class aims and tints; every method that writes to it checks it for
    /// null first.
    /// </summary>
    [SerializeField] private Light sun;
    [SerializeField] private Volume volume;
    [SerializeField] private Material groundMaterial;
    /// <summary>
    /// Sun lux for phase 1; PhaseLux and ApplySun give dawn and dusk 35% of it.
    /// </summary>
    [SerializeField] private float dayLux = 20000;
    [SerializeField] private float nightLux = 0.5f;
    /// <summary>
    /// Base sky lux in multiplier mode, read by PhaseSkyLux and by the gradient path of ApplySky.
    /// </summary>
    [SerializeField] private float daySkyLux = 15000;
    [SerializeField] private float nightSkyLux = 2;
    /// <summary>
    /// Base sky lux in lux mode, read by LuxSkyLux for day, twilight and night or infrared.
    /// </summary>
    [SerializeField] private float luxDaySky = 20000;
    [SerializeField] private float luxTwilightSky = 2000;
    [SerializeField] private float luxNightSky = 2;
    /// <summary>
    /// Turns sky/ground light colours into lux for the sun, the fill light and the dome ambient;
    /// LateUpdate re-applies a changed value.
    /// </summary>
    [SerializeField, Range(0, 20000)]
    private float domeWhiteLightLux = 10000;
    /// <summary>
    /// When above zero it replaces the FogEnd distance of sky/ground fog, except underwater;
    /// LateUpdate re-applies a changed value.
    /// </summary>
    [SerializeField, Range(0, 50000)]
    private float domeFogDistance = 15000;
    /// <summary>
    /// Only exposed to other code through ReflectionFog.
    /// </summary>
    [SerializeField, Range(0, 4)]
    private float reflectionFog = 1;

    /// <summary>
    /// Created on the first ApplyGround and kept for later worlds.
    /// </summary>
    private GameObject ground;
    /// <summary>
    /// Divided by 100 to give the grid's half extent, so the ground reaches 1,000,000 units from
    /// its centre for these editions and 160,000 units for the rest.
    /// </summary>
    private static float GroundHalfSize => GameEditions.IsTitanium(AssetSource.World.Edition) || AssetSource.World.Edition == GameEdition.BattlePack
        ? 100000000 : 16000000;

    /// <summary>
    /// Set by each ApplyGround so other code can reach the ground transform.
    /// </summary>
    public static Transform GroundPlane;
    /// <summary>
    /// Distance covered by one texture repeat; zero until ApplyGround runs, and FollowCamera does
    /// nothing while it is zero.
    /// </summary>
    private float groundPeriod;

    /// <summary>
    /// Indexed by phase 0 to 4, matching PhaseNames; dawn and dusk share one palette.
    /// </summary>
    public static readonly BWDPalg.PaletteID[] PhasePalettes = {
        BWDPalg.PaletteID.DUSK_STANDARD, BWDPalg.PaletteID.DAY_STANDARD, BWDPalg.PaletteID.DUSK_STANDARD,
        BWDPalg.PaletteID.NIGHT_STANDARD, BWDPalg.PaletteID.IR_STANDARD };

    public static readonly string[] PhaseNames = { "Dawn", "Day", "Dusk", "Night", "Infrared" };

    /// <summary>
    /// Taken lazily from volume.profile by ApplySky or ApplyShadowDistance; while it is null, most
    /// profile edits return early.
    /// </summary>
    private VolumeProfile profile;
    /// <summary>
    /// CPU cubemap owned by this component; it is destroyed before each rebuild, when the dome
    /// replaces it, and in OnDestroy.
    /// </summary>
    private Cubemap skyMap;
    private SceneModel world;
    /// <summary>
    /// Set once LateUpdate has stretched the far clip around the sky model; Apply clears it so each
    /// new world is measured again.
    /// </summary>
    private bool skyReached;
    /// <summary>
    /// True while Update and Simulate move the sun, instead of it holding a fixed phase position.
    /// </summary>
    private bool simulating;
    /// <summary>
    /// True when the sun holds a fixed phase; FollowLightObject then re-runs ApplySun when the
    /// light object moves.
    /// </summary>
    private bool recordSun;
    private int sunPhase;
    private UnderwaterCaustics caustics;
    /// <summary>
    /// Prefix of the last Apply, used by the underwater checks for the far plane and the fog.
    /// </summary>
    private string applyPrefix;

    /// <summary>
    /// clockStart is the starting second of the day; dayOfYear stays in 0 to 364.
    /// </summary>
    private int clockStart, dayOfYear;
    /// <summary>
    /// SimClock.RenderTicks as read at the last simulation step.
    /// </summary>
    private float lastClock;
    /// <summary>
    /// Simulated seconds since Apply, kept as a double so small steps still add up once the total
    /// grows large.
    /// </summary>
    private double elapsedSeconds;
    /// <summary>
    /// Set by SetLuxMode and cleared on the gradient path; it decides whether SetSkyLux and
    /// SetPhaseSkyLux write a desired lux or a multiplier.
    /// </summary>
    private bool skyLuxMode;
    /// <summary>
    /// Loaded only for GameEdition.Titanium16 and null otherwise; when set, it drives the
    /// sky/ground lights, the fog and the dome clear colour.
    /// </summary>
    private SkyGroundSettings skyGround;
    /// <summary>
    /// Rebuilt only when a different world is applied; domeWorld records which world the dome
    /// belongs to.
    /// </summary>
    private SkyDome dome;
    private SceneModel domeWorld;
    /// <summary>
    /// Second light, cloned from the sun on first need for a sky/ground file's second source light.
    /// </summary>
    private Light fill;
    /// <summary>
    /// Upper-hemisphere lux of the current sky image; SetSkyLux divides the sky multiplier by it.
    /// </summary>
    private float skyUpperLux = 1;
    /// <summary>
    /// Starting at -1, which no slider value can equal, makes the first LateUpdate with a dome
    /// apply the current slider values.
    /// </summary>
    private float appliedDomeNits = -1;
    private float appliedWhiteLux = -1;
    private float appliedFogDistance = -1;
    private PvrSky pvrSky;
    private MatroxSky matroxSky;
    /// <summary>
    /// Phase passed to the last ApplyDomeSky, which DomeClear and the LateUpdate light re-apply
    /// read.
    /// </summary>
    private int domePhase;
    private float domeAmbientLux;
    /// <summary>
    /// World set aside by Show(false), waiting for Restore.
    /// </summary>
    private SceneModel hiddenWorld;
    /// <summary>
    /// The mission's MissionData.txt entry; it is null when none exists and is created on demand by
    /// SetPhaseSkyLux and FogEntry.
    /// </summary>
    private MissionLighting.Entry mission;
    private string missionPrefix;
    /// <summary>
    /// The world's own fog before mission overrides; ApplyMissionFog starts from these each time,
    /// so repeated edits never build on each other.
    /// </summary>
    private bool baseFogOn;
    private float baseFogPath, baseFogHeight, baseFogFar;
    private FogColorMode baseFogColorMode;
    private Color baseFogColor;
    /// <summary>
    /// FogFarFactor scales fogFar into the far plane; NoFogFar is the far plane used when there is
    /// no fog.
    /// </summary>
    private const float FogFarFactor = 1;
    private const float NoFogFar = 20000;
    /// <summary>
    /// Far distance implied by the current fog, where 0 means no fog; ApplyWorldFar turns it into
    /// the camera far plane.
    /// </summary>
    private float fogFar;
    private const bool ForceAmbientFromSky = true;
    /// <summary>
    /// Face edge in texels of the CPU cubemap; GradientFaceSize is the face edge of the GPU
    /// gradient map.
    /// </summary>
    private const int SkyFaceSize = 128;
    private const int GradientFaceSize = 512;
    private RenderTexture gradientMap;
    private Material groundLit;
    private Material groundCatcher;
    /// <summary>
    /// Unscaled time of the next sky-bounds check; LateUpdate checks at most every 0.25 seconds.
    /// </summary>
    private float nextSkyCheck;

    /// <summary>
    /// Points to the environment that ran Apply most recently.
    /// </summary>
    public static WorldEnvironment Current { get; private set; }

    public float ReflectionFog => reflectionFog;

    /// <summary>
    /// Creates the environment -- a global Volume on its own new GameObject with
    /// a sky-only profile.
    /// </summary>
    public static WorldEnvironment CreateRuntime(Light p_sun, float p_priority)
    {
        // The Volume and the component share one new GameObject, so destroying it releases both.
        GameObject go = new GameObject("World Environment");
        WorldEnvironment environment = go.AddComponent<WorldEnvironment>();
        environment.sun = p_sun;
        environment.volume = go.AddComponent<Volume>();
        environment.volume.isGlobal = true;
        environment.volume.priority = p_priority;
        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        // The HDRI sky type and dynamic ambient mode make the sky image drive both the backdrop
        // and the ambient light.
        VisualEnvironment visualEnvironment = profile.Add<VisualEnvironment>(true);
        visualEnvironment.skyType.Override((int)SkyType.HDRI);
        visualEnvironment.skyAmbientMode.Override(SkyAmbientMode.Dynamic);
        profile.Add<HDRISky>(true);
        Fog fog = profile.Add<Fog>(true);
        // Fog starts present but off; ApplySky and the fog methods turn it on per world.
        fog.enabled.Override(false);
        environment.volume.sharedProfile = profile;
        // Starts hidden; world is still null here, so Restore has nothing to bring back until
        // Apply runs.
        environment.Show(false);
        return environment;
    }

    public void Show(bool p_shown)
    {
        if (volume != null)
        {
            volume.enabled = p_shown;
        }
        if (ground != null)
        {
            // With no world the ground follows only the shown flag; with a world, its DrawGround
            // setting must also be true.
            ground.SetActive(p_shown && (world == null || world.Settings.DrawGround));
        }
        if (!p_shown)
        {
            // Hiding keeps the world so a later Restore can show it again.
            hiddenWorld = world ?? hiddenWorld;
            // The ?? above keeps an earlier hidden world when Show(false) runs twice. Clearing
            // world stops the sun simulation, light-object following and the sky-bounds check
            // until Restore or Apply.
            world = null;
        }
    }

    /// <summary>
    /// Shows the hidden world again.
    /// </summary>
    public void Restore()
    {
        if (hiddenWorld == null)
        {
            return;
        }
        // The world is set before Show(true) so the ground can read its DrawGround setting.
        world = hiddenWorld;
        hiddenWorld = null;
        Show(true);
    }

    /// <summary>
    /// Applies a WRLD file's colours and brightness to the global Volume --
    /// the classic editor's directional light, gradient sky and fog.
    /// </summary>
    public void Apply(SceneModel p_world, int p_phase, SceneLoad p_textures, string p_prefix)
    {
        Current = this;
        world = p_world;
        applyPrefix = p_prefix;
        // A new Apply discards any hidden world, so Restore cannot bring back an older one.
        hiddenWorld = null;
        if (sun != null)
        {
            GraphicsConfig.ApplyLight(sun);
        }
        // Clearing the mission lets the sky and sun steps below run without overrides;
        // ApplyMissionLighting reloads it near the end.
        mission = null;
        // LateUpdate measures the new world's sky model again and extends the far clip.
        skyReached = false;
        if (volume != null)
        {
            volume.enabled = true;
        }
        // The scene lux is set before any fog colour is computed, since those colours are scaled
        // by GraphicsConfig.SceneLux.
        GraphicsConfig.SetSceneLux(PhaseSkyLux(p_phase));
        SceneModel.WorldSettings settings = p_world.Settings;
        Color[] palette = MissionData.pal;
        // The arena code may swap the palette for the sky colours.
        palette = SoccerArena.SkyPalette(settings, palette, p_prefix);
        Camera mainCamera = Camera.main;
        if (mainCamera != null)
        {
            mainCamera.nearClipPlane = 0.3f;
            // LateUpdate extends the clip again once the sky model's bounds have been measured.
            WorldFarPlane.ExtendClip(mainCamera, 0);
        }
        // Zero until the sky or the sky/ground fog sets a fog distance below.
        fogFar = 0;
        skyGround = AssetSource.World.Edition == GameEdition.Titanium16 ? SkyGroundSettings.Load(p_prefix) : null;
        // Re-applying the same world, for example at another phase, keeps its dome; any other
        // world releases the old dome and builds a new one.
        if (domeWorld != p_world)
        {
            dome?.Release();
            dome = SkyDome.Create(p_world, p_textures, skyGround, GraphicsConfig.Current.skyDetail);
            domeWorld = p_world;
        }
        // The two edition backdrops are rebuilt on every Apply and must exist before ApplySky,
        // which prefers them to the cubemap.
        pvrSky?.Release();
        pvrSky = AssetSource.World.Edition == GameEdition.PowerVR
            ? PvrSky.Create(settings, p_textures, p_prefix, GraphicsConfig.Current.skyDetail)
            : null;
        matroxSky?.Release();
        matroxSky = MatroxSky.For(AssetSource.World.Edition)
            ? MatroxSky.Create(p_textures, p_prefix, GraphicsConfig.Current.skyDetail)
            : null;
        // A skyLights setting of 2 turns off the sky/ground source lights and hands the sun back
        // to the phase logic.
        bool skyGroundLights = skyGround != null && GraphicsConfig.Current.skyLights != 2;
        // Only phases 0 to 3 can simulate, so infrared always holds a fixed sun, as does any world
        // whose sky/ground lights own the sun.
        simulating = GraphicsConfig.Current.simulateSun && p_phase >= 0 && p_phase < 4 && !skyGroundLights;
        if (simulating)
        {
            int lgtm = settings.TimeOfDay;
            // When the world's own time of day lies in the requested phase, the clock starts
            // there; otherwise it starts at the phase's start time from SunSimulation.
            clockStart = WorldBuilder.PhaseOf(lgtm) == p_phase ? WorldBuilder.ClockSeconds(lgtm) : SunSimulation.PhaseStart(p_phase);
            // A negative day becomes 0 and large days wrap, e.g. 400 becomes 35.
            dayOfYear = Mathf.Max(settings.DayOfYear, 0) % 365;
            elapsedSeconds = 0;
            // The simulation runs on game ticks, not frames.
            lastClock = SimClock.RenderTicks;
            // The simulated sky is built with the day image (phase 1); Simulate then sets the
            // blended sky lux and places the sun before the first frame.
            ApplySky(settings, palette, 1, -1);
            Simulate();
        }
        else
        {
            ApplySky(settings, palette, p_phase, -1);
            ApplySun(settings, p_phase);
        }
        // Only a fixed sun follows the light object through ApplySun.
        recordSun = !simulating;
        sunPhase = p_phase;

        caustics?.Release();
        // Built after ApplySky because it is handed the profile that ApplySky fills in.
        caustics = UnderwaterCaustics.For(p_prefix) ? UnderwaterCaustics.Create(p_world, sun, profile, transform) : null;
        if (dome != null)
        {
            // The dome's image and lux replace the sky that ApplySky set.
            ApplyDomeSky(settings, palette, p_phase);
        }
        if (skyGroundLights)
        {
            // The sky/ground source lights overwrite the phase or simulated sun; with those lights
            // off, any earlier fill light is hidden.
            ApplySkyGroundLights(p_phase);
        }
        else if (fill != null)
        {
            fill.gameObject.SetActive(false);
        }
        if (skyGround != null)
        {
            ApplySkyGroundFog();
        }
        // Runs after all fog writes, so CaptureFog records the world's and the sky/ground fog as
        // the base that mission values override.
        ApplyMissionLighting(settings, p_prefix);
        // Sets the far plane from the final fogFar, after the mission fog may have changed it.
        ApplyWorldFar();
        WorldFade.Exclude(p_world.Sky);
        // The ground comes last because it reads skyGround and the palette set above.
        ApplyGround(settings, palette, p_textures, p_prefix);
        if (GameEditions.IsTitanium(AssetSource.World.Edition))
        {
            // Lets caustics take up the final fog for these editions.
            caustics?.RetakeFog();
        }
    }

    /// <summary>
    /// True when a world is shown and its mission prefix is known.
    /// </summary>
    public bool HasMission => world != null && !string.IsNullOrEmpty(missionPrefix);

    /// <summary>
    /// Sets the base sky lux for one game phase and re-applies it.
    /// </summary>
    public float SetPhaseSkyLux(int p_phase)
    {
        // Picks the table that matches the sky mode, e.g. phase 2 gives luxTwilightSky (2000) in
        // lux mode and daySkyLux (15000) otherwise.
        float lux = skyLuxMode ? LuxSkyLux(p_phase) : PhaseSkyLux(p_phase);
        // Once the entry holds a positive SkyLux, Simulate stops blending the sky lux and
        // SaveSkyLux has a value to write.
        mission ??= new MissionLighting.Entry();
        mission.SkyLux = lux;
        GraphicsConfig.SetSceneLux(lux);
        // Reads world.Settings, so a world must be shown when this is called.
        SetSkyLux(world.Settings, lux);
        return lux;
    }

    /// <summary>
    /// Writes the current base sky lux into the mission's MissionData.txt entry.
    /// </summary>
    public bool SaveSkyLux(out string p_message)
    {
        // A SkyLux of zero or less means no value has been set.
        if (mission == null || mission.SkyLux <= 0)
        {
            p_message = "No sky lux set (SetTOD first)";
            return false;
        }
        return MissionLighting.SaveSkyLux(missionPrefix, mission.SkyLux, out p_message);
    }

    /// <summary>
    /// Applies MissionData.txt over the editor's defaults -- fog, the mission
    /// sky lux and the mission sun.
    /// </summary>
    private void ApplyMissionLighting(SceneModel.WorldSettings p_settings, string p_prefix)
    {
        missionPrefix = p_prefix;
        // Returns null when MissionData.txt has no entry for this prefix.
        mission = MissionLighting.For(p_prefix);
        // Capture comes first so the base is the world's fog; ApplyMissionFog then layers the
        // entry on top.
        CaptureFog();
        ApplyMissionFog();
        if (mission == null)
        {
            // No entry yet: record the current sun and sky lux as a blank one.
            if (sun != null && sun.isActiveAndEnabled)
            {
                // The direction written points toward the light, the negation of the sun's
                // forward; the current scene lux is recorded with it.
                MissionLighting.WriteBlank(p_prefix, -sun.transform.forward, sun.color, sun.intensity,
                    GraphicsConfig.SceneLux);
            }
            else
            {
                // Without an active sun, no direction, white and zero intensity are written.
                MissionLighting.WriteBlank(p_prefix, null, Color.white, 0, GraphicsConfig.SceneLux);
            }
            // mission stays null here; FogEntry or SetPhaseSkyLux create a fresh entry when an
            // editor first needs one.
            return;
        }
        // A SkyLux of zero or less leaves the phase lux set by Apply in place.
        if (mission.SkyLux > 0)
        {
            GraphicsConfig.SetSceneLux(mission.SkyLux);
            SetSkyLux(p_settings, mission.SkyLux);
        }
        if (mission.HasSun)
        {
            ApplyMissionSun();
        }
    }

    /// <summary>
    /// True when the active sky reads vertical fog values.
    /// </summary>
    public bool FogHasHeight => skyGround == null;

    /// <summary>
    /// True when the active sky carries a PowerVR density table.
    /// </summary>
    public bool FogHasSkyDensity => pvrSky != null;

    /// <summary>
    /// Reports 0 when the world had no fog of its own.
    /// </summary>
    public float BaseFogDistance => baseFogOn ? baseFogFar : 0;
    public float BaseFogHeight => baseFogHeight;
    public float BaseSkyFogDensity => pvrSky == null ? 0 : pvrSky.FileFogDensity;

    /// <summary>
    /// Mission record the fog editor edits; created on first use.
    /// </summary>
    public MissionLighting.Entry FogEntry => mission ?? (mission = new MissionLighting.Entry());

    void CaptureFog()
    {
        // Without a profile or Fog component nothing is captured and the earlier base values stay.
        if (profile == null || !profile.TryGet(out Fog fog))
        {
            return;
        }
        baseFogOn = fog.enabled.value;
        baseFogPath = fog.meanFreePath.value;
        baseFogHeight = fog.maximumHeight.value;
        baseFogColorMode = fog.colorMode.value;
        baseFogColor = fog.color.value;
        // Takes whatever far distance ApplySky or ApplySkyGroundFog left in fogFar.
        baseFogFar = fogFar;
    }

    void ApplyMissionFog()
    {
        if (profile == null || !profile.TryGet(out Fog fog))
        {
            return;
        }
        // Each call restores the base first, so clearing an override in the entry brings back the
        // world's value.
        fog.enabled.Override(baseFogOn);
        fog.meanFreePath.Override(baseFogPath);
        fog.maximumHeight.Override(baseFogHeight);
        fog.colorMode.Override(baseFogColorMode);
        fog.color.Override(baseFogColor);
        fogFar = baseFogFar;
        if (pvrSky != null)
        {
            // The density table goes back to the file's value before the entry may replace it.
            pvrSky.FogDensity = pvrSky.FileFogDensity;
        }
        if (mission == null)
        {
            return;
        }
        // FogDistance -1 means unset, 0 turns the fog off, and a positive value sets its far
        // distance.
        if (mission.FogDistance >= 0)
        {
            fog.enabled.Override(mission.FogDistance > 0);
            fogFar = mission.FogDistance;
            if (mission.FogDistance > 0)
            {
                // The mean free path is a third of the far distance, e.g. 900 gives 300; ApplySky
                // and ApplySkyGroundFog keep the same 3:1 ratio.
                fog.meanFreePath.Override(mission.FogDistance / 3);
                if (!baseFogOn)
                {
                    // A world without its own fog gets sky-coloured distance fog.
                    fog.colorMode.Override(FogColorMode.SkyColor);
                    fog.mipFogMaxMip.Override(0);
                    fog.baseHeight.Override(0);
                    // The fog top is a quarter of the distance but at least 50, e.g. 120 gives 50
                    // and 900 gives 225.
                    fog.maximumHeight.Override(Mathf.Max(DefaultGroundTile, mission.FogDistance * 0.25f));
                }
            }
        }
        if (mission.HasFogColor)
        {
            fog.colorMode.Override(FogColorMode.ConstantColor);
            // The linear colour is scaled by brightness times scene lux over pi, e.g. brightness 1
            // at 15000 lux gives a factor of about 4775.
            fog.color.Override(mission.FogColor.linear * (mission.FogBrightness * GraphicsConfig.SceneLux / Mathf.PI));
        }
        // The height override needs a world without sky/ground settings and is kept at 1 or more.
        if (mission.FogHeight >= 0 && FogHasHeight)
        {
            fog.maximumHeight.Override(Mathf.Max(1, mission.FogHeight));
        }
        // Only an edition backdrop with a density table takes this value.
        if (mission.SkyFogDensity >= 0 && pvrSky != null)
        {
            pvrSky.FogDensity = mission.SkyFogDensity;
        }
    }

    /// <summary>
    /// Re-applies the current fog setting to the scene and camera (editor).
    /// </summary>
    public void ApplyFog()
    {
        ApplyMissionFog();
        ApplyWorldFar();
    }

    /// <summary>
    /// Puts the mission fog back to the file's own, dropping pending edits.
    /// </summary>
    public void ResetFog()
    {
        if (mission != null)
        {
            // -1 marks the three values as unset, so ApplyMissionFog keeps the world's own for
            // each.
            mission.FogDistance = mission.FogHeight = mission.SkyFogDensity = -1;
            mission.HasFogColor = false;
            mission.FogBrightness = 1;
        }
        ApplyFog();
    }

    /// <summary>
    /// Writes the current fog values into the mission's MissionData.txt entry.
    /// </summary>
    public bool SaveFog(out string p_message)
    {
        // FogEntry creates an empty entry first when the mission has none.
        return MissionLighting.SaveFog(missionPrefix, FogEntry, out p_message);
    }

    private void ApplyMissionSun()
    {
        // A mission sun stands alone, so any sky/ground fill light is turned off.
        if (fill != null)
        {
            fill.gameObject.SetActive(false);
        }
        if (sun == null)
        {
            return;
        }
        // SunForward is used as the light's forward, the direction the light travels.
        sun.transform.rotation = Quaternion.LookRotation(mission.SunForward);
        sun.color = mission.Color;
        sun.intensity = mission.Lux;
    }

    private void ApplyWorldFar()
    {
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        // With fog, the far plane equals the fog's far distance (e.g. 900 stays 900, since the
        // factor is 1); without fog it is 20000.
        float far = fogFar > 0 ? fogFar * FogFarFactor : NoFogFar;
        if (UnderwaterCaustics.IsUnderwaterStrike(applyPrefix) && CausticsConfig.Current.viewDistanceMetres > 0)
        {
            // Underwater parts use the configured view distance instead of the fog.
            far = CausticsConfig.Current.viewDistanceMetres;
        }
        WorldFarPlane.Set(cam, far);
        // Shadows then reach exactly as far as the camera sees.
        ApplyShadowDistance(far);
    }

    /// <summary>
    /// Re-applies the camera's far plane.
    /// </summary>
    public void RefreshWorldFar()
    {
        ApplyWorldFar();
    }

    /// <summary>
    /// Pulls shadow maps in to the far plane and turns on four cascades.
    /// </summary>
    private void ApplyShadowDistance(float p_far)
    {
        if (volume == null)
        {
            return;
        }
        if (profile == null)
        {
            // The profile may not have been fetched yet when this runs before ApplySky.
            profile = volume.profile;
        }
        if (!profile.TryGet(out HDShadowSettings shadow))
        {
            // Adds the shadow settings when the profile has none, so the override always lands.
            shadow = profile.Add<HDShadowSettings>(true);
        }
        shadow.maxShadowDistance.Override(p_far);
        // Four cascades spread the shadow maps over the long distance.
        shadow.cascadeShadowSplitCount.Override(4);
    }

    private static float EyeHeight()
    {
        Camera cam = Camera.main;
        // Metres times 100, e.g. a camera at 12 m gives 1200; 0 without a camera.
        return cam != null ? cam.transform.position.y * 100 : 0;
    }

    /// <summary>
    /// Points the sun at the WRLD's light object, the way the classic renderer
    /// moves its light to the object.
    /// </summary>
    private void FollowLightObject()
    {
        // Runs every LateUpdate; a world without a light object leaves the sun as it is.
        if (world == null || !world.LightObjectPosition(out Vector3 toLight))
        {
            return;
        }
        // A light object drives the sun; it casts no shadows then.
        if (sun != null && sun.shadows != LightShadows.None)
        {
            sun.shadows = LightShadows.None;
        }
        // Writing the vector into the settings lets ApplySun and Simulate aim from the light
        // object.
        world.Settings.Light = toLight;
        // A recorded mission sun stays where it is.
        if (mission != null && mission.HasSun)
        {
            return;
        }
        // These editions aim the sun straight at the object; the rest re-run ApplySun only while
        // the sun is fixed, since Simulate already reads settings.Light each step.
        if (GameEditions.IsTitanium(AssetSource.World.Edition))
        {
            if (sun != null && toLight.sqrMagnitude > 0)
            {
                sun.transform.rotation = SunRotation(toLight.normalized);
            }
        }
        else if (recordSun)
        {
            ApplySun(world.Settings, sunPhase);
        }
    }

    /// <summary>
    /// Rotation aiming a sun's light from the direction toward the light.
    /// </summary>
    private static Quaternion SunRotation(Vector3 p_toLight)
    {
        // Heading is measured from +z toward +x; adding 180 degrees turns the light to shine away
        // from the point it comes from.
        float headingDegrees = Mathf.Atan2(p_toLight.x, p_toLight.z) * Mathf.Rad2Deg;
        // Pitch is the elevation of the direction, kept in 2 to 89 degrees; e.g. toLight (0, 0.5,
        // 0.866) gives Euler(30, 180, 0), whose forward is (0, -0.5, -0.866).
        return Quaternion.Euler(
            Mathf.Clamp(Mathf.Asin(Mathf.Clamp(p_toLight.y, -1, 1)) * Mathf.Rad2Deg, 2, 89),
            headingDegrees + 180, 0);
    }

    /// <summary>
    /// The eye in classic units (centimetres), relative to this environment.
    /// </summary>
    private Vector3 EyePosition()
    {
        Camera cam = Camera.main;
        // Scaled by 100 like EyeHeight; the zero vector without a camera.
        return cam != null ? transform.InverseTransformPoint(cam.transform.position) * 100 : Vector3.zero;
    }

    /// <summary>
    /// Puts the sky dome's image into the HDRI sky and sets its lux and ambient.
    /// </summary>
    private void ApplyDomeSky(SceneModel.WorldSettings p_settings, Color[] p_palette, int p_phase)
    {
        if (profile == null || !profile.TryGet(out HDRISky sky))
        {
            return;
        }
        domePhase = p_phase;
        float eyeHeight = EyeHeight();
        // The dome tracks infrared separately, and DomeClear reads it through domePhase.
        dome.Infrared = p_phase == 4;
        dome.Ground = PaletteColor(p_palette, p_settings.GroundColor);
        // The clear colour depends on eye height, so LateUpdate recomputes it every frame.
        dome.Clear = DomeClear(eyeHeight);
        dome.ComposeBoth(eyeHeight);
        if (skyMap != null)
        {
            // The dome image replaces the CPU cubemap, which is no longer needed.
            Destroy(skyMap);
        }
        skyMap = null;
        sky.hdriSky.Override(dome.Current);
        sky.updateMode.Override(EnvironmentUpdateMode.Realtime);
        float upperLux = dome.UpperLux(eyeHeight, dome.Infrared);
        skyUpperLux = upperLux;
        // The dome always puts the sky into lux mode, using its own upper-hemisphere lux.
        SetLuxMode(sky, upperLux, LuxSkyLux(p_phase));
        float ambientLux;
        // With sky/ground settings and skyAmbient 0, the ambient is the file's ambient luminance
        // times the white-light lux, e.g. grey 0.5 at 10000 gives 5000; otherwise it is the
        // phase's lux-mode value.
        if (skyGround != null && GraphicsConfig.Current.skyAmbient == 0)
        {
            Color ambient = dome.Infrared ? SkyGroundSettings.InfraredRamp(skyGround.Ambient, false) : skyGround.Ambient;
            ambientLux = domeWhiteLightLux * Luminance(ambient);
        }
        else
        {
            ambientLux = LuxSkyLux(p_phase);
        }
        domeAmbientLux = ambientLux;
        SetDomeAmbient(ambientLux);
    }

    /// <summary>
    /// LateUpdate compares this against appliedDomeNits to notice a change of the white-light
    /// slider.
    /// </summary>
    private float DomeMultiplier => domeWhiteLightLux / Mathf.PI;

    /// <summary>
    /// Keeps the indirect-diffuse lighting multiplier at one.
    /// </summary>
    private void SetDomeAmbient(float p_lux)
    {
        if (profile == null)
        {
            return;
        }
        // Adds the controller when the profile lacks one, so the multiplier of one is always
        // written.
        if (!profile.TryGet(out IndirectLightingController indirect))
        {
            indirect = profile.Add<IndirectLightingController>(true);
        }
        indirect.indirectDiffuseLightingMultiplier.Override(1);
    }

    private void ResetDomeAmbient()
    {
        // Unlike SetDomeAmbient this never adds the controller; ApplySky calls it before each
        // rebuild.
        if (profile != null && profile.TryGet(out IndirectLightingController indirect))
        {
            indirect.indirectDiffuseLightingMultiplier.Override(1);
        }
    }

    /// <summary>
    /// Rec. 709 relative luminance.
    /// </summary>
    private static float Luminance(Color p_color)
    {
        // The weights sum to 1, so white gives 1 and black gives 0.
        return 0.2126f * p_color.r + 0.7152f * p_color.g + 0.0722f * p_color.b;
    }

    /// <summary>
    /// The clear colour the dome paints: the sky colour blended toward the fog
    /// colour by the altitude factor.
    /// </summary>
    private Color DomeClear(float p_eyeHeight)
    {
        // Worlds without sky/ground settings get a black clear colour.
        if (skyGround == null)
        {
            return Color.black;
        }
        Color sky = skyGround.SkyColor;
        Vector3 density = skyGround.Density;
        // A zero density x means no altitude blend, leaving the plain sky colour.
        if (density.x != 0)
        {
            // A positive x is also scaled by x / 50000; the result is clamped to [density.y, 1]
            // and blends from the fog colour (0) to the sky colour (1).
            float factor = Mathf.Clamp(AltitudeFactor(density, p_eyeHeight)
                * (density.x > 0 ? density.x / 50000 : 1),
                density.y, 1);
            sky = Color.Lerp(skyGround.FogColor, skyGround.SkyColor, factor);
        }
        return domePhase == 4 ? SkyGroundSettings.InfraredRamp(sky, true) : sky;
    }

    /// <summary>
    /// The sky/ground world's density-over-height altitude factor.
    /// </summary>
    private static float AltitudeFactor(Vector3 p_density, float p_y)
    {
        if (p_density.x == 0)
        {
            return 1;
        }
        // At or below zero height, a positive x gives full sky and a negative x gives the floor
        // density.y.
        if (p_y <= 0)
        {
            return p_density.x >= 0 ? 1 : p_density.y;
        }
        // A positive x thins as x / height, so higher eyes see less sky; a negative x grows as -x
        // times height.
        float thinning = p_density.x > 0 ? p_density.x / p_y : -p_density.x * p_y;
        // Clamped to [density.y, 1], e.g. x 100000 at height 200000 gives 0.5, which stays 0.5
        // with a floor of 0.2.
        return thinning < p_density.y ? p_density.y : (thinning < 1 ? thinning : 1);
    }

    /// <summary>
    /// Sky/ground source lights: the first lights the sun, the optional second
    /// rides on a fill light copied from the sun.
    /// </summary>
    private void ApplySkyGroundLights(int p_phase)
    {
        bool infrared = p_phase == 4;
        // The first light drives the sun only when it is directional and has a non-zero vector.
        if (sun != null && !skyGround.LightA.Point && skyGround.LightA.Vector.sqrMagnitude > 0)
        {
            SetLight(sun, skyGround.LightA, infrared);
        }
        // The fill needs skyLights 0, the sun to clone from, and a directional, non-black second
        // light.
        if (GraphicsConfig.Current.skyLights == 0 && sun != null && !skyGround.LightB.Point
                && skyGround.LightB.Vector.sqrMagnitude > 0 && skyGround.LightB.Color.maxColorComponent > 0)
        {
            if (fill == null)
            {
                // The clone keeps the sun's settings and parent; with shadows off, only the sun
                // casts them.
                fill = Instantiate(sun.gameObject, sun.transform.parent).GetComponent<Light>();
                fill.name = "Sky Fill (wb)";
                fill.shadows = LightShadows.None;
            }
            fill.gameObject.SetActive(true);
            SetLight(fill, skyGround.LightB, infrared);
        }
        else if (fill != null)
        {
            fill.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The sun/fill light multiplier in lux.
    /// </summary>
    private float WhiteLightLux => domeWhiteLightLux;

    private void SetLight(Light p_light, SkyGroundSettings.LightSlot p_slot, bool p_infrared)
    {
        Color color = p_infrared ? SkyGroundSettings.InfraredRamp(p_slot.Color, false) : p_slot.Color;
        float strength = color.maxColorComponent;
        p_light.transform.rotation = Quaternion.LookRotation(p_slot.Vector);
        // Colour is divided by its largest channel and intensity carries that strength, e.g. (0.8,
        // 0.4, 0.2) gives colour (1, 0.5, 0.25) and intensity 10000 × 0.8 = 8000; black gives
        // white at 0 lux.
        p_light.color = strength > 0 ? color / strength : Color.white;
        p_light.intensity = WhiteLightLux * strength;
    }

    /// <summary>
    /// The sky/ground fog: distance in metres = FogEnd centimetres / 100, or the
    /// dome fog distance when set.
    /// </summary>
    private void ApplySkyGroundFog()
    {
        if (profile == null || !profile.TryGet(out Fog fog))
        {
            return;
        }
        // Distance in metres, e.g. a FogEnd of 500000 gives 5000.
        float distance = skyGround.FogEnd / 100;
        fog.enabled.Override(distance > 0);
        // fogFar stays 0 when the file has no fog end, so the far plane falls back to NoFogFar.
        fogFar = 0;
        if (distance <= 0)
        {
            return;
        }
        bool underwater = UnderwaterCaustics.IsUnderwaterStrike(applyPrefix);
        // The slider overrides the file distance everywhere but underwater strikes.
        if (domeFogDistance > 0 && !underwater)
        {
            distance = domeFogDistance;
        }
        fogFar = distance;
        if (underwater)
        {
            // Underwater the fog takes the file's fog colour instead of the sky.
            fog.colorMode.Override(FogColorMode.ConstantColor);
            // The linear fog colour is scaled by scene lux over pi, as with mission fog colours.
            fog.color.Override(skyGround.FogColor.linear * (GraphicsConfig.SceneLux / Mathf.PI));
        }
        else
        {
            fog.colorMode.Override(FogColorMode.SkyColor);
        }
        fog.mipFogMaxMip.Override(0);
        fog.meanFreePath.Override(distance / 3);
        // A maximum distance of 0 is written along with the other overrides.
        fog.maxFogDistance.Override(0);
        // Height fog placed far above the world leaves plain distance fog.
        fog.baseHeight.Override(100000);
        fog.maximumHeight.Override(200000);
    }

    void Update()
    {
        // Nothing advances while the sun is fixed or the world is hidden.
        if (!simulating || world == null)
        {
            return;
        }
        float clock = SimClock.RenderTicks;
        // Game ticks the frame advanced; time never runs backwards.
        elapsedSeconds += Mathf.Max(clock - lastClock, 0) / 181d;
        // E.g. a jump of 362 ticks adds 2 seconds; a clock that restarts lower adds nothing and
        // becomes the new reference.
        lastClock = clock;
        Simulate();
    }

    private void Simulate()
    {
        double lgtm = clockStart + elapsedSeconds;
        // Time is wrapped into one day and any whole days roll the date, e.g. a start of 80000
        // plus 10000 elapsed gives clock 3600 and the next day.
        float clock = (float)(lgtm % 86400d);
        int day = (dayOfYear + (int)(lgtm / 86400d)) % 365;

        // Blend gives the two phases around this clock and the fraction t between them.
        SunSimulation.Blend(clock, out int from, out int to, out float t);
        SceneModel.WorldSettings settings = world.Settings;
        // A mission sky lux holds against the blend.
        if (mission == null || mission.SkyLux <= 0)
        {
            SetSkyLux(settings, skyLuxMode
                ? LogLerp(LuxSkyLux(from), LuxSkyLux(to), t)
                : LogLerp(PhaseSkyLux(from), PhaseSkyLux(to), t));
        }
        // A recorded mission sun stays where it is.
        if (mission != null && mission.HasSun)
        {
            return;
        }
        // Uses the world's light vector, or the default direction when it is missing or zero.
        Vector3 firstNorm = settings.HasLight && settings.Light.sqrMagnitude > 0 ? settings.Light.normalized
            : Quaternion.Euler(DefaultGroundTile, -30, 0) * Vector3.back;
        Vector3 azimuth = new Vector3(firstNorm.x, 0, firstNorm.z);
        // Only the horizontal heading is kept; a vertical light falls back to +z.
        azimuth = azimuth.sqrMagnitude > 1e-6f ? azimuth.normalized : Vector3.forward;

        Vector3 toSun = SunSimulation.ToSun(clock, day, azimuth);
        bool daytime = toSun.y > 0;
        // Below the horizon the light comes from the negated direction, which lies above it.
        Vector3 lit = daytime ? toSun : -toSun;
        // Fades in over the first 0.10471976 rad (6 degrees) of height, e.g. lit.y 0.05 gives x ≈
        // 0.478 and a smoothstep of about 0.467.
        float fade = Mathf.SmoothStep(0, 1, Mathf.Abs(lit.y) / Mathf.Sin(0.10471976f));
        Color color = daytime ? Color.Lerp(PhaseColor(from), PhaseColor(to), t) : PhaseColor(3);
        // Daytime lux is the log blend of the two phase values times the fade; at night it is
        // nightLux times the fade.
        float lux = daytime ? LogLerp(PhaseLux(from), PhaseLux(to), t) * fade : nightLux * fade;
        if (settings.HasLight && settings.Directional == 0)
        {
            // A world whose light is not directional gets 60% sun, as in ApplySun.
            lux *= 0.6f;
        }
        if (sun == null)
        {
            return;
        }
        // The light's forward is -lit, so it shines down and away from the lit direction.
        sun.transform.rotation = Quaternion.LookRotation(-lit);
        sun.color = color;
        sun.intensity = lux;
    }

    /// <summary>
    /// Applies a base sky lux: in lux mode as the sky's desired lux, otherwise
    /// through the dome ambient or the sky multiplier.
    /// </summary>
    private void SetSkyLux(SceneModel.WorldSettings p_settings, float p_baseLux)
    {
        if (profile == null || !profile.TryGet(out HDRISky sky))
        {
            return;
        }
        // Lux mode writes the value as the desired lux; the dome ambient follows only when
        // skyAmbient is not 0.
        if (skyLuxMode)
        {
            sky.desiredLuxValue.Override(p_baseLux);
            if (dome != null && GraphicsConfig.Current.skyAmbient != 0)
            {
                domeAmbientLux = p_baseLux;
                SetDomeAmbient(domeAmbientLux);
            }
            return;
        }
        // The world's ambient over 128, clamped to 0 to 1, or 0.5 without a light, e.g. ambient 64
        // gives 0.5 and a scale of 0.625.
        float intensity = p_settings.HasLight ? Mathf.Clamp01(p_settings.Ambient / 128f) : 0.5f;
        if (dome != null)
        {
            // With a dome the scaled lux goes into the dome ambient and the sky multiplier is left
            // alone.
            domeAmbientLux = Mathf.Lerp(0.25f, 1, intensity) * p_baseLux;
            SetDomeAmbient(domeAmbientLux);
            return;
        }
        // Otherwise the multiplier is the scaled lux over the sky's upper lux, guarded against
        // zero.
        sky.multiplier.Override(
            Mathf.Lerp(0.25f, 1, intensity) * p_baseLux / Mathf.Max(skyUpperLux, 0.0001f));
    }

    /// <summary>
    /// Interpolates between two positive values on a logarithmic scale.
    /// </summary>
    private static float LogLerp(float p_a, float p_b, float p_t)
    {
        // A geometric blend, e.g. 20000 and 7000 at t 0.5 give about 11832; inputs below 0.0001
        // are raised to it so the logarithm stays finite.
        return Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(p_a, 0.0001f)), Mathf.Log(Mathf.Max(p_b, 0.0001f)), p_t));
    }

    /// <summary>
    /// Sun lux for one game phase.
    /// </summary>
    private float PhaseLux(int p_phase)
    {
        // Phase 1 gets full dayLux, phase 3 nightLux, and phases 0, 2 and 4 35% of dayLux, e.g.
        // 7000.
        return p_phase == 3 ? nightLux : p_phase != 1 ? dayLux * 0.35f : dayLux;
    }

    /// <summary>
    /// Base sky lux for one game phase: night or day.
    /// </summary>
    private float PhaseSkyLux(int p_phase)
    {
        // Only phase 3 counts as night here; phase 4 gets the day value.
        return p_phase == 3 ? nightSkyLux : daySkyLux;
    }

    /// <summary>
    /// Sky lux in lux mode for the day, twilight and night/infrared phases.
    /// </summary>
    private float LuxSkyLux(int p_phase)
    {
        // Phases 3 and 4 give the night value, 1 the day value, and 0 and 2 the twilight value.
        return p_phase == 3 || p_phase == 4 ? luxNightSky : (p_phase == 1 ? luxDaySky : luxTwilightSky);
    }

    /// <summary>
    /// Switches the sky to the lux model: a fixed upper-hemisphere
    /// illuminance and a desired lux.
    /// </summary>
    private void SetLuxMode(HDRISky p_sky, float p_upperLux, float p_lux)
    {
        // Lux mode keeps the image's brightness out of the result: HDRP scales the sky so its
        // upper hemisphere yields the desired lux.
        skyLuxMode = true;
        p_sky.skyIntensityMode.Override(SkyIntensityMode.Lux);
        p_sky.upperHemisphereLuxValue.Override(Mathf.Max(p_upperLux, 0.0001f));
        p_sky.desiredLuxValue.Override(p_lux);
    }

    /// <summary>
    /// Sun colour for one game phase.
    /// </summary>
    private static Color PhaseColor(int p_phase)
    {
        // Phase 3 is cool blue, phase 1 white, and every other phase the warm dawn colour.
        return p_phase == 3 ? new Color(0.65f, 0.75f, 1)
            : (p_phase == 1 ? Color.white : new Color(1, 0.72f, 0.5f));
    }

    private Color PaletteColor(Color[] p_palette, int p_index)
    {
        // Grey stands in for a missing palette or an out-of-range index.
        return p_palette != null && p_index >= 0 && p_index < p_palette.Length ? p_palette[p_index] : Color.gray;
    }

    /// <summary>
    /// Builds the sky: the WRLD's ground, sky and horizon colours as a cubemap
    /// (or the GPU gradient map), then the edition's own sky, brightness and fog.
    /// </summary>
    private void ApplySky(SceneModel.WorldSettings p_settings, Color[] p_palette, int p_phase, float p_baseLux = -1)
    {
        if (volume == null)
        {
            return;
        }
        if (profile == null)
        {
            profile = volume.profile;
        }
        // True for night and infrared; it selects nightSkyLux on the gradient path.
        bool warm = p_phase == 3 || p_phase == 4;
        if (!profile.TryGet(out HDRISky sky))
        {
            // Adds the HDRI sky when the profile has none.
            sky = profile.Add<HDRISky>(true);
        }
        if (profile.TryGet(out VisualEnvironment environment))
        {
            environment.skyType.Override((int)SkyType.HDRI);
        }
        // The old cubemap and gradient map are freed and the ambient multiplier reset before the
        // new sky is built.
        if (skyMap != null)
        {
            Destroy(skyMap);
        }
        ReleaseGradientMap();
        ResetDomeAmbient();
        // The gradient look needs an edition that uses it and a skyStyle of 0.
        bool gradient = GradientSky(AssetSource.World.Edition) && GraphicsConfig.Current.skyStyle == 0;
        // The cubemap is always built, if only for its upper lux, even when another image replaces
        // it below.
        skyMap = SkyCubemap(p_settings, p_palette, gradient, out float upperLux);
        sky.hdriSky.Override(skyMap);
        // The GPU map needs no edition backdrop; when it cannot be built, the cubemap stays.
        if (gradient && pvrSky == null && matroxSky == null)
        {
            gradientMap = GradientSkyMap(p_settings, p_palette);
            if (gradientMap != null)
            {
                sky.hdriSky.Override(gradientMap);
            }
        }
        // The PowerVR and Matrox skies replace the backdrop.
        if (pvrSky != null)
        {
            pvrSky.Update(EyePosition());
            sky.hdriSky.Override(pvrSky.Current);
            sky.updateMode.Override(EnvironmentUpdateMode.Realtime);
            upperLux = pvrSky.UpperLux;
        }
        else if (matroxSky != null)
        {
            matroxSky.Update(EyePosition());
            sky.hdriSky.Override(matroxSky.Current);
            sky.updateMode.Override(EnvironmentUpdateMode.Realtime);
            upperLux = matroxSky.UpperLux;
        }
        if (!gradient)
        {
            skyUpperLux = upperLux;
            // Every sky except the gradient runs in lux mode; a p_baseLux of -1 means the phase's
            // lux-mode value.
            SetLuxMode(sky, upperLux, p_baseLux >= 0 ? p_baseLux : LuxSkyLux(p_phase));
        }
        else
        {
            skyLuxMode = false;
            sky.skyIntensityMode.Override(SkyIntensityMode.Multiplier);
            float intensity = p_settings.HasLight ? Mathf.Clamp01(p_settings.Ambient / 128f) : 0.5f;
            float lux = Mathf.Lerp(0.25f, 1, intensity) * (p_baseLux >= 0 ? p_baseLux : (warm ? nightSkyLux : daySkyLux));
            // The gradient path treats the upper lux as pi, the value a uniform white sky
            // integrates to, e.g. ambient 128 at 15000 lux gives a multiplier of about 4775.
            skyUpperLux = Mathf.PI;
            sky.multiplier.Override(lux / skyUpperLux);
        }
        if (profile.TryGet(out Fog fog))
        {
            // FadeDistance is divided by 100 for the path, and the far distance is three times
            // that, e.g. 30000 gives path 300, far 900 and a fog top of max(50, 75) = 75.
            bool fogOn = p_settings.FadeDistance > 0;
            fog.enabled.Override(fogOn);
            fogFar = 0;
            if (fogOn)
            {
                fog.meanFreePath.Override(p_settings.FadeDistance / 100f);
                fogFar = 3 * p_settings.FadeDistance / 100f;
                fog.colorMode.Override(FogColorMode.SkyColor);
                fog.maximumHeight.Override(Mathf.Max(DefaultGroundTile,
                    p_settings.FadeDistance / 100f * 0.25f));
            }
        }
    }

    /// <summary>
    /// Editions that use the classic gradient backdrop.
    /// </summary>
    public static bool GradientSky(GameEdition p_edition)
    {
        // True for every edition except these three.
        return p_edition != GameEdition.PowerVR && !MatroxSky.For(p_edition)
            && p_edition != GameEdition.Titanium16;
    }

    private void ReleaseGradientMap()
    {
        if (gradientMap == null)
        {
            return;
        }
        // The GPU memory is released before the texture object is destroyed.
        gradientMap.Release();
        Destroy(gradientMap);
        gradientMap = null;
    }

    /// <summary>
    /// Renders the gradient backdrop on the GPU into six faces and copies them
    /// into a cube render target used as the HDRI source.
    /// </summary>
    private static RenderTexture GradientSkyMap(SceneModel.WorldSettings p_settings, Color[] p_palette)
    {
        // Entry has no null check; it is only called after the null or empty palette return below.
        Color Entry(int p_index)
        {
            return p_index >= 0 && p_index < p_palette.Length ? p_palette[p_index] : Color.gray;
        }
        // Returns null when compute shaders, the palette, the shader or the kernel are
        // unavailable; ApplySky then keeps the cubemap.
        if (!SystemInfo.supportsComputeShaders || p_palette == null || p_palette.Length == 0)
        {
            return null;
        }
        ComputeShader shader = Resources.Load<ComputeShader>("Shaders/GradientSky");
        if (shader == null || !shader.HasKernel("Compose"))
        {
            return null;
        }
        int kernel = shader.FindKernel("Compose");
        if (!shader.IsSupported(kernel))
        {
            return null;
        }
        // Linear colours are passed as four floats, which matches the buffer's stride of 16 bytes.
        Vector4[] palette = new Vector4[p_palette.Length];
        for (int index = 0; index < palette.Length; index++)
        {
            palette[index] = p_palette[index].linear;
        }
        // An undrawn sky is black above the horizon.
        Color clear = p_settings.DrawSky ? Entry(p_settings.SkyColor) : Color.black;
        // Band rows only under a drawn sky.
        bool band = p_settings.DrawSky && p_settings.HorizonBand && p_settings.HorizonBandHeight > 0;
        // -1: the entry below the ground colour.
        int horizonIndex = p_settings.HorizonIndex >= 0 ? p_settings.HorizonIndex : p_settings.GroundColor - 1;
        RenderTexture equirect = PvrSky.CreateTarget(GradientFaceSize, "Gradient Sky", TextureDimension.Cube, false);
        RenderTexture faces = PvrSky.CreateTarget(GradientFaceSize, "Gradient Sky Faces", TextureDimension.Tex2DArray, true);
        // The buffer is disposed once the dispatch has been issued.
        using (ComputeBuffer buffer = new ComputeBuffer(palette.Length, 16))
        {
            buffer.SetData(palette);
            shader.SetBuffer(kernel, "_Palette", buffer);
            shader.SetTexture(kernel, "_Result", faces);
            shader.SetInt("_Size", GradientFaceSize);
            shader.SetInt("_PaletteCount", palette.Length);
            shader.SetVector("_Ground", Entry(p_settings.GroundColor).linear);
            shader.SetVector("_Sky", clear.linear);
            shader.SetInt("_Band", band ? 1 : 0);
            shader.SetFloat("_BandPixels", Mathf.Max(p_settings.HorizonBandHeight, 1));
            shader.SetFloat("_HorizonIndex", horizonIndex);
            shader.SetFloat("_SkyIndex", p_settings.SkyColor);
            // 512 / 8 gives 64 groups along each face axis, and 6 along z gives one group per cube
            // face.
            int groups = GradientFaceSize / 8;
            shader.Dispatch(kernel, groups, groups, 6);
        }
        for (int face = 0; face < 6; face++)
        {
            // Each array slice is copied into the cube face of the same index.
            Graphics.CopyTexture(faces, face, 0, equirect, face, 0);
        }
        // Only the cube target is returned; the array target is freed here.
        faces.Release();
        Destroy(faces);
        return equirect;
    }

    /// <summary>
    /// Builds the sky cubemap: ground colour below the horizon, the sky colour
    /// above, with the horizon band ramping through the palette from the horizon
    /// entry to the sky entry. Also integrates the upper hemisphere's lux.
    /// </summary>
    private static Cubemap SkyCubemap(SceneModel.WorldSettings p_settings, Color[] p_palette, bool p_stepped, out float p_upperLux)
    {
        // At reads these locals, so they are all assigned below before any call to it.
        Color groundColor;
        bool band;
        float bandPixels;
        int horizonIndex;
        Color skyColor = p_settings.DrawSky ? Entry(p_settings.SkyColor) : Color.black;
        Color Entry(int p_index)
        {
            return p_palette != null && p_index >= 0 && p_index < p_palette.Length ? p_palette[p_index] : Color.gray;
        }
        Color At(float p_y)
        {
            if (p_y < 0)
            {
                return groundColor.linear;
            }
            if (!band)
            {
                return skyColor.linear;
            }
            float horizontal = Mathf.Sqrt(Mathf.Max(1 - p_y * p_y, 0));
            // The blend grows with the tangent of elevation over the band height, e.g. band 16 at
            // y 0.05 gives 0.05006 × 160 / 16 ≈ 0.5, halfway from the horizon entry to the sky
            // entry.
            float blend = horizontal <= 0 ? 1 : Mathf.Clamp01(p_y / horizontal * 160 / bandPixels);
            float index = Mathf.Lerp(horizonIndex, p_settings.SkyColor, blend);
            int lower = Mathf.FloorToInt(index);
            // A stepped sky uses whole palette entries; otherwise it blends the two neighbouring
            // entries.
            if (p_stepped)
            {
                return Entry(lower).linear;
            }
            return Color.Lerp(Entry(lower), Entry(lower + 1), index - lower).linear;
        }
        groundColor = Entry(p_settings.GroundColor);
        // Band rows exist under DrawSky only.
        band = p_settings.DrawSky && p_settings.HorizonBand && p_settings.HorizonBandHeight > 0;
        bandPixels = Mathf.Max(p_settings.HorizonBandHeight, 1);
        // -1: the entry below the ground colour.
        horizonIndex = p_settings.HorizonIndex >= 0 ? p_settings.HorizonIndex : p_settings.GroundColor - 1;
        // Half-float texels, no mip chain, clamped and bilinear.
        Cubemap skybox = new Cubemap(SkyFaceSize, TextureFormat.RGBAHalf, false) { name = "World Sky" };
        skybox.wrapMode = TextureWrapMode.Clamp;
        skybox.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[SkyFaceSize * SkyFaceSize];
        for (int face = 0; face < 6; face++)
        {
            for (int row = 0; row < SkyFaceSize; row++)
            {
                // v runs from +1 at the top row to -1 at the bottom and u from -1 to +1, both
                // sampled at texel centres.
                float v = 1 - 2 * (row + 0.5f) / SkyFaceSize;
                for (int col = 0; col < SkyFaceSize; col++)
                {
                    float u = 2 * (col + 0.5f) / SkyFaceSize - 1;
                    // The height of the view direction through this texel.
                    float y = face == (int)CubemapFace.PositiveY ? 1
                        : face == (int)CubemapFace.NegativeY ? -1
                        : v / Mathf.Sqrt(u * u + v * v + 1);
                    pixels[row * SkyFaceSize + col] = At(y);
                }
            }
            skybox.SetPixels(pixels, (CubemapFace)face);
        }
        // Uploads without updating mipmaps and drops the CPU copy of the pixels.
        skybox.Apply(false, true);
        // Upper-hemisphere illuminance: luminance integrated over elevation.
        const float elevationStep = Mathf.PI * 0.5f / 256;
        float upperLux = 0;
        for (int sample = 0; sample < 256; sample++)
        {
            float elevation = (sample + 0.5f) / 256 * Mathf.PI * 0.5f;
            float luminance = Luminance(At(Mathf.Sin(elevation)));
            upperLux += luminance * Mathf.Sin(elevation) * Mathf.Cos(elevation) * 2 * Mathf.PI * elevationStep;
        }
        p_upperLux = upperLux;
        return skybox;
    }

    /// <summary>
    /// Aims the sun at the WRLD's light (or a default direction) with the
    /// phase's colour and brightness.
    /// </summary>
    private void ApplySun(SceneModel.WorldSettings p_settings, int p_phase)
    {
        if (sun == null)
        {
            return;
        }
        // Falls back to the default direction when the world has no usable light vector.
        Vector3 first = p_settings.HasLight && p_settings.Light.sqrMagnitude > 0
            ? p_settings.Light.normalized : Quaternion.Euler(DefaultGroundTile, -30, 0) * Vector3.back;
        float yaw = Mathf.Atan2(first.x, first.z) * Mathf.Rad2Deg,
            pitch = Mathf.Asin(Mathf.Clamp(first.y, -1, 1)) * Mathf.Rad2Deg;
        float lux = dayLux;
        Color color = Color.white;
        switch (p_phase)
        {
            // Dawn and dusk use a fixed 8-degree pitch, 35% of dayLux and a warm colour.
            case 0:
            case 2:
                pitch = 8;
                lux = dayLux * 0.35f;
                color = new Color(1f, 0.72f, 0.5f);
                break;
            // Night and infrared keep the file's pitch but no lower than 30 degrees, at nightLux
            // in cool blue; phase 1 keeps the defaults above.
            case 3:
            case 4:
                pitch = Mathf.Max(pitch, 30);
                lux = nightLux;
                color = new Color(0.65f, 0.75f, 1);
                break;
        }
        // A world whose light is not directional gets 60% sun.
        if (p_settings.HasLight && p_settings.Directional == 0)
        {
            lux *= 0.6f;
        }
        // Clamped to 2 to 89 degrees; the 180-degree yaw turns the light away from the light
        // vector, as in SunRotation.
        pitch = Mathf.Clamp(pitch, 2, 89);
        sun.transform.rotation = Quaternion.Euler(pitch, yaw + 180, 0);
        sun.color = color;
        sun.intensity = lux;
    }

    private void OnDestroy()
    {
        // Releases every backdrop, texture and render target this component owns.
        caustics?.Release();
        caustics = null;
        dome?.Release();
        dome = null;
        pvrSky?.Release();
        pvrSky = null;
        matroxSky?.Release();
        matroxSky = null;
        if (skyMap != null)
        {
            Destroy(skyMap);
        }
        ReleaseGradientMap();
    }

    /// <summary>
    /// Editions whose ground is drawn with the ground catcher material when it is available.
    /// </summary>
    private static bool InvisibleGround =>
        AssetSource.World.Game != MechWarriorGame.GhostBearsLegacy
        && (AssetSource.World.Edition is GameEdition.Carbon or GameEdition.Pentium or GameEdition.Gold
            or GameEdition.Titanium8);

    private void ApplyGround(SceneModel.WorldSettings p_settings, Color[] p_palette,
        SceneLoad p_textures, string p_prefix)
    {
        if (ground == null)
        {
            // The ground is built once and reused by later worlds.
            ground = CreateGround();
        }
        ground.SetActive(p_settings.DrawGround);
        // Published even when the ground is inactive.
        GroundPlane = ground.transform;

        MeshRenderer renderer = ground.GetComponent<MeshRenderer>();
        renderer.enabled = true;
        // The listed editions show the catcher material when its shader loads, and the lit
        // material otherwise.
        renderer.sharedMaterial = InvisibleGround && GroundCatcher() != null ? groundCatcher : groundLit;
        // All edits go to the lit material; the catcher copies its texture and colour at the end.
        Material material = groundLit;

        Texture2D texture = GroundTexture(p_textures, out string cel);
        // The soccer arena has no textured ground.
        if (SoccerArena.IsArena(p_prefix))
        {
            texture = null;
        }
        float tile = GroundTile(p_prefix);
        // A sky/ground repeat period, e.g. GroundMax 1000 and TileGround 128 give 1000 × 4 × 128 /
        // 128 / 100 = 40; 0 when either value is missing.
        float legacyOn = skyGround != null && skyGround.TileGround > 0 && skyGround.GroundMax > 0
            ? skyGround.GroundMax * 4 * 128 / skyGround.TileGround / 100 : 0;
        MeshFilter meshFilter = ground.GetComponent<MeshFilter>();
        if (meshFilter.sharedMesh != null)
        {
            // The old mesh is destroyed because a new one replaces it on every Apply.
            Destroy(meshFilter.sharedMesh);
        }
        // The full ground width divided by the tile count, e.g. 320,000 / 50 = 6400, so the
        // texture repeats 50 times across; an untextured ground spans UVs -0.5 to 0.5.
        groundPeriod = GroundHalfSize * 2 / 100f / (texture != null ? tile : 1);
        if (texture != null && legacyOn > 0)
        {
            // With a texture, a sky/ground period replaces the tile-based one.
            groundPeriod = legacyOn;
        }
        meshFilter.sharedMesh = GroundGrid(groundPeriod);
        // Position and offset return to zero together, keeping the texture aligned until
        // FollowCamera moves both again.
        ground.transform.localPosition = Vector3.zero;
        SetGroundOffset(material, Vector2.zero);
        TextureOverrides.ResetWorld(material);
        if (texture != null)
        {
            // Repeat wrap is needed because the grid's UVs run far beyond 0 to 1.
            texture.wrapMode = TextureWrapMode.Repeat;
            material.SetTexture("_BaseColorMap", texture);
            material.SetColor("_BaseColor", Color.white);
            TextureOverrides.ApplyWorld(material, TextureOverrides.For(cel), texture);
            TextureOverrides.NoteGroundPeriod(groundPeriod);
            TextureOverrides.GroundFrost(material, groundPeriod);
        }
        else
        {
            material.SetTexture("_BaseColorMap", null);
            // Without a texture the ground is a flat palette colour.
            material.SetColor("_BaseColor", PaletteColor(p_palette, p_settings.GroundColor));
        }
        if (groundCatcher != null)
        {
            // The catcher mirrors the lit material's map and colour, starting at a zero offset.
            groundCatcher.SetTexture("_BaseColorMap", material.GetTexture("_BaseColorMap"));
            groundCatcher.SetColor("_BaseColor", material.GetColor("_BaseColor"));
            groundCatcher.SetTextureOffset("_BaseColorMap", Vector2.zero);
        }
    }

    private Material GroundCatcher()
    {
        if (groundCatcher != null)
        {
            return groundCatcher;
        }
        // Returns null when the shader resource is missing, and ApplyGround then keeps the lit
        // material.
        Shader shader = Resources.Load<Shader>("Shaders/GroundCatcher");
        if (shader == null)
        {
            return null;
        }
        groundCatcher = new Material(shader) { name = "Ground Catcher" };
        return groundCatcher;
    }

    /// <summary>
    /// Slides every world map by the same UV offset...
    /// </summary>
    private static void SetGroundOffset(Material p_material, Vector2 p_offset)
    {
        foreach (string mapName in TextureOverrides.WorldMaps)
        {
            // ...except the normal map, which gets its own offset.
            p_material.SetTextureOffset(mapName, mapName == "_NormalMap"
                ? TextureOverrides.GroundNormalOffset(p_material, p_offset) : p_offset);
        }
    }

    private GameObject CreateGround()
    {
        GameObject go = new GameObject("Ground", typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(transform, false);
        if (GameEditions.IsTitanium(AssetSource.World.Edition) || AssetSource.World.Edition == GameEdition.BattlePack)
        {
            go.layer = 6;
        }
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        // The lit material is made together with the ground, so it exists whenever the ground
        // does.
        groundLit = TextureOverrides.NewWorldMaterial(groundMaterial);
        renderer.sharedMaterial = groundLit;
        // The ground only receives shadows and never casts them.
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return go;
    }

    /// <summary>
    /// The ground as an expanding grid: fine cells near the centre, growing
    /// cells toward the horizon.
    /// </summary>
    private static Mesh GroundGrid(float p_period)
    {
        float size = GroundHalfSize / 100;
        List<float> offsets = new List<float> { 0 };
        float inner = GroundInnerCell;
        // Adds a cell on each side per step, each 12% wider than the last, until the edge is
        // reached, clipping the last cell, e.g. offsets 0, ±25, ±53, ±84.36.
        for (float total = 0; total < size; inner *= GroundCellGrowth)
        {
            total = Mathf.Min(total + inner, size);
            offsets.Add(total);
            offsets.Insert(0, -total);
        }
        // The offsets are symmetric around 0, so the count is odd.
        int count = offsets.Count;
        Vector3[] vertices = new Vector3[count * count];
        Vector2[] uvs = new Vector2[count * count];
        Vector3[] normals = new Vector3[count * count];
        for (int z = 0; z < count; z++)
        {
            for (int x = 0; x < count; x++)
            {
                int index = z * count + x;
                vertices[index] = new Vector3(offsets[x], 0, offsets[z]);
                // UVs come from position over the period, so the tiling ignores how big the cells
                // are.
                uvs[index] = new Vector2(offsets[x] / p_period, offsets[z] / p_period);
                normals[index] = Vector3.up;
            }
        }
        int[] triangles = new int[(count - 1) * (count - 1) * 6];
        int t = 0;
        for (int z = 0; z < count - 1; z++)
        {
            for (int x = 0; x < count - 1; x++)
            {
                int index = z * count + x;
                // Two triangles per cell.
                triangles[t++] = index;
                triangles[t++] = index + count + 1;
                triangles[t++] = index + 1;
                triangles[t++] = index;
                triangles[t++] = index + count;
                triangles[t++] = index + count + 1;
            }
        }
        Mesh mesh = new Mesh { name = "Ground" };
        // 32-bit indices are used once the vertex count passes 65535.
        mesh.indexFormat = count * count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.normals = normals;
        mesh.triangles = triangles;
        mesh.RecalculateTangents();
        // Explicit bounds cover the whole plane, one unit tall.
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(size * 2, 1, size * 2));
        return mesh;
    }

    /// <summary>
    /// Keeps the ground plane under the camera on the inner cell grid, shifting
    /// the texture offset so the texture holds still.
    /// </summary>
    private void FollowCamera()
    {
        // Skipped while the ground is hidden or before ApplyGround has set a period.
        if (ground == null || !ground.activeInHierarchy || groundPeriod <= 0)
        {
            return;
        }
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        Vector3 eye = cam.transform.position;
        Transform parent = ground.transform.parent;
        if (parent != null)
        {
            // The eye is taken into the ground's parent space, where localPosition lives.
            eye = parent.InverseTransformPoint(eye);
        }
        // Snaps to the 25-unit grid, e.g. an eye at x 137 gives round(5.48) × 25 = 125.
        float centerX = Mathf.Round(eye.x / GroundInnerCell) * GroundInnerCell;
        float centerZ = Mathf.Round(eye.z / GroundInnerCell) * GroundInnerCell;
        Vector3 target = new Vector3(centerX, 0, centerZ);
        // Offsets are only rewritten when the snapped centre moves.
        if (ground.transform.localPosition == target)
        {
            return;
        }
        ground.transform.localPosition = target;
        // Offsetting UVs by centre over period gives every world point the same UV as before, e.g.
        // 125 / 6400 ≈ 0.0195.
        float u = centerX / groundPeriod, v = centerZ / groundPeriod;
        // frac keeps the offset in range.
        Vector2 offset = new Vector2(u - Mathf.Floor(u), v - Mathf.Floor(v));
        // The catcher only gets the base map offset.
        SetGroundOffset(groundLit, offset);
        if (groundCatcher != null)
        {
            groundCatcher.SetTextureOffset("_BaseColorMap", offset);
        }
    }

    /// <summary>
    /// The texture slot of the world's ground.
    /// </summary>
    private static int GroundIndex => GameEditions.IsTitanium(AssetSource.World.Edition)
        || AssetSource.World.Edition == GameEdition.BattlePack ? 74 : 8;

    private static Texture2D GroundTexture(SceneLoad p_textures, out string p_cel)
    {
        // p_cel stays null when no ground texture is found.
        p_cel = null;
        if (p_textures == null || p_textures.textures == null)
        {
            return null;
        }
        // The first container whose ground slot has a first frame with a texture wins.
        foreach (BWDTextureContainer container in p_textures.textures)
        {
            if (container.Textures != null && container.Textures.TryGetValue(
                    BWDTextureContainer.FaceSlot(GroundIndex), out BWDTextureID id)
                && id.Frames != null && id.Frames.Count > 0)
            {
                Texture2D texture = id.Frames[0].TextureReference.texture;
                if (texture != null)
                {
                    // Fall back to the frame's own name when the reference carries none.
                    p_cel = id.Frames[0].TextureReference.name ?? id.Frames[0].TextureName;
                    return texture;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The ground texture's tile size for a mission, read from SKYGND.PAR
    /// (mission=, tile_ground=), matched on the first four characters.
    /// </summary>
    private static float GroundTile(string p_prefix)
    {
        // Without a prefix or the file, the default tile count of 50 is used.
        string[] lines = AssetSource.World.ReadLines("SKYGND.PAR");
        if (string.IsNullOrEmpty(p_prefix) || lines == null)
        {
            return DefaultGroundTile;
        }
        foreach (string line in lines)
        {
            string missionName = null;
            float tile = DefaultGroundTile;
            // Each line holds whitespace-separated key=value tokens; tokens without '=' are
            // skipped and tile starts at 50 on every line.
            foreach (string token in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = token.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = token.Substring(0, equals);
                string value = token.Substring(equals + 1);
                if (key == "mission")
                {
                    // Only the first four characters of the mission name are kept.
                    missionName = value.Length > 4 ? value.Substring(0, 4) : value;
                }
                else if (key == "tile_ground")
                {
                    float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out tile);
                }
            }
            // The first line whose name matches the prefix's first four characters, ignoring case,
            // wins, e.g. mission=abcd01 tile_ground=40 gives 40 for prefix ABCD05; prefixes
            // shorter than four never match.
            if (missionName != null && p_prefix.Length >= 4
                && string.Compare(p_prefix, 0, missionName, 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return tile;
            }
        }
        return DefaultGroundTile;
    }

    private void LateUpdate()
    {
        // Ground, light object and backdrops follow the camera after it has moved this frame.
        FollowCamera();
        FollowLightObject();
        caustics?.Update();
        pvrSky?.Update(EyePosition());
        matroxSky?.Update(EyePosition());
        if (dome != null)
        {
            // The dome's clear colour and image follow the eye height every frame.
            float eyeHeight = EyeHeight();
            dome.Clear = DomeClear(eyeHeight);
            dome.Update(eyeHeight);
            // Slider changes re-apply live.
            if (appliedFogDistance != domeFogDistance && skyGround != null)
            {
                // Order matters: the sky/ground fog is set, captured as the new base, mission fog
                // is laid on top, then the far plane and caustics follow.
                appliedFogDistance = domeFogDistance;
                ApplySkyGroundFog();
                CaptureFog();
                ApplyMissionFog();
                ApplyWorldFar();
                caustics?.RetakeFog();
            }
            if (appliedWhiteLux != domeWhiteLightLux && skyGround != null)
            {
                appliedWhiteLux = domeWhiteLightLux;
                // The lights are re-lit unless sky lights are off or a mission sun holds the sun.
                if (GraphicsConfig.Current.skyLights != 2 && (mission == null || !mission.HasSun))
                {
                    ApplySkyGroundLights(domePhase);
                }
                // The file ambient is recomputed only when skyAmbient is 0 and no mission sky lux
                // is set.
                if (GraphicsConfig.Current.skyAmbient == 0 && (mission == null || mission.SkyLux <= 0))
                {
                    Color ambient = dome.Infrared ? SkyGroundSettings.InfraredRamp(skyGround.Ambient, false) : skyGround.Ambient;
                    domeAmbientLux = WhiteLightLux * Luminance(ambient);
                    SetDomeAmbient(domeAmbientLux);
                }
            }
            if (appliedDomeNits != DomeMultiplier && profile != null)
            {
                // A white-light change re-runs SetDomeAmbient, which again writes a multiplier of
                // one.
                appliedDomeNits = DomeMultiplier;
                SetDomeAmbient(domeAmbientLux);
            }
        }
        // Stops after the first success, and otherwise checks at most every 0.25 seconds.
        if (skyReached || world == null || world.Sky == null || Time.unscaledTime < nextSkyCheck)
        {
            return;
        }
        nextSkyCheck = Time.unscaledTime + 0.25f;
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }
        // Extend the far clip once so the whole sky model stays visible.
        bool found = false;
        Bounds bounds = default;
        foreach (Renderer skyRenderer in world.Sky.GetComponentsInChildren<Renderer>())
        {
            // Renderers with zero-size bounds are left out of the union.
            if (skyRenderer.bounds.size == Vector3.zero)
            {
                continue;
            }
            if (!found)
            {
                bounds = skyRenderer.bounds;
            }
            else
            {
                bounds.Encapsulate(skyRenderer.bounds);
            }
            found = true;
        }
        if (!found)
        {
            return;
        }
        // Reach is the distance to the centre plus the half-diagonal, with 10% added, e.g. 3000 +
        // 500 gives 3850.
        float reach = Vector3.Distance(cam.transform.position, bounds.center) + bounds.extents.magnitude;
        WorldFarPlane.ExtendClip(cam, reach * 1.1f);
        WorldFade.Exclude(world.Sky);
        // Set only once the bounds were found, so failed checks are retried.
        skyReached = true;
    }
}
