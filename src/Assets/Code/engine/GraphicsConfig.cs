using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

/// <summary>
/// The PC version's graphics options - resolution and window mode, the frame cap with V-Sync,
/// resolution scale, shadows, reflections, ambient occlusion, bloom, the eye-adaptation
/// auto-exposure, fog and HDR output - applied live and saved to <c>graphics.json</c>. The
/// pipeline's effects are driven through a global <see cref="Volume"/>, overriding the quality
/// volumes, and through the cameras' frame settings.
/// <para>Nothing sits in any scene: a fresh scene inherits the live graphics
/// through <see cref="ApplyAtStart"/> and the scene load, and the pipeline asset's stored values
/// are never changed.</para>
/// </summary>
public static class GraphicsConfig
{
    /// <summary>
    /// Effect modes are stored by these numbers in the settings file and index EffectNames, so the
    /// values and their order must stay.
    /// </summary>
    public const int EffectOff = 0;
    public const int EffectScreenSpace = 1;
    public const int EffectRayTraced = 2;

    public const bool RayTracingAvailable = true;

    public const int SkyAmbientScaled = 0;
    public const int SkyAmbientFromSky = 1;
    public const int SkyLightsBoth = 0;
    public const int SkyLightsSun = 1;
    public const int SkyLightsRecord = 2;
    public const int SkyStyleOriginal = 0;
    public const int SkyStyleSmooth = 1;
    public const int TonemapNeutral = 0;
    public const int TonemapAces = 1;

    /// <summary>The number of effect modes.</summary>
    public static int EffectCount { get { return EffectNames.Length; } }

    /// <summary>The effect mode at a stepper value.</summary>
    public static int ApplicableEffect(int p_value)
    {
        // A stepper value maps straight to the effect mode, so steppers step through EffectNames
        // in order.
        return p_value;
    }

    /// <summary>
    /// The fixed exposure: the exposure the scene's light wants, never below the
    /// night-vision floor.
    /// </summary>
    public static float FixedExposureEv
    {
        // At the default 15000 lux the meter gives about 12.55 EV and wins. At 0.1 lux it gives
        // about -4.64 EV, so the 5 EV floor holds instead.
        get { return Mathf.Max(MeterEv, NightVisionFloorEv); }
    }

    /// <summary>
    /// The exposure the scene's light wants, in EV: its lux against a 250-lux white point.
    /// </summary>
    private static float MeterEv
    {
        // Example: 15000 lux gives 15000 * 100 / 250 = 6000, and log2(6000) is about 12.55 EV. The
        // 0.01 lux floor keeps the log finite at zero or negative lux.
        get { return Mathf.Log(Mathf.Max(sceneLux, 0.01f) * 100f / 250f, 2f); }
    }

    /// <summary>The scene's lux.</summary>
    public static float SceneLux { get { return sceneLux; } }

    /// <summary>
    /// Sets the scene's lux, re-applying the volume once it exists.
    /// </summary>
    public static void SetSceneLux(float p_lux)
    {
        sceneLux = p_lux;

        // Before the first apply this only stores the lux. The volume's creation later picks it up
        // through FixedExposureEv.
        if (overrides != null)
        {
            ApplyVolume(Current);
        }
    }

    /// <summary>
    /// Puts one camera on the map's own volume: it sees the default layer and the map volume's layer,
    /// and renders without bloom.
    /// </summary>
    public static void MarkMapCamera(Camera p_camera, HDAdditionalCameraData p_data)
    {
        mapCameras.Add(p_camera);
        // Bit 0 is the default layer. The map camera's mask also takes the map volume's layer,
        // which other cameras don't see.
        p_data.volumeLayerMask = 1 | (1 << MapVolumeLayer);
        SetFrame(p_data, FrameSettingsField.Bloom, false);
        EnsureMapVolume();
        ApplyMapVolume();
    }

    /// <summary>Whether the display takes HDR output.</summary>
    public static bool HdrAvailable { get { return HDROutputSettings.main.available; } }

    /// <summary>Whether HDR is requested AND available on the display.</summary>
    public static bool HdrActive { get { return Current.hdr && HdrAvailable; } }

    public static string FilePath { get { return GameFiles.SimFile("graphics.json"); } }

    /// <summary>The live settings - the file's, or <see cref="Defaults"/> where there is none.</summary>
    public static Settings Current
    {
        get
        {
            if (current == null)
            {
                // Load returns null both when the file is missing and when it cannot be read, so
                // either case falls back to Defaults.
                current = Load() ?? Defaults();
            }

            return current;
        }
    }

    /// <summary>
    /// Runs before any scene loads, so play sessions without a domain reload start from a fresh
    /// state.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        current = null;
        hooked = false;
        overrides = null;
        mapOverrides = null;
        mapCameras.Clear();
        sceneLux = 15000f;
    }

    /// <summary>Applies the live settings to the new scene - without the window work, unless the file holds settings.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void ApplyAtStart()
    {
        // False here means the resolution and window mode are touched only when a settings file
        // exists.
        Apply(Current, false);
    }

    private static Settings Defaults()
    {
        Resolution resolution = Screen.currentResolution;

        // Only the resolution and V-Sync come from the machine; every other field keeps its
        // initializer.
        return new Settings
        {
            width = resolution.width,
            height = resolution.height,
            vSync = QualitySettings.vSyncCount > 0
        };
    }

    private static Settings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            return JsonUtility.FromJson<Settings>(File.ReadAllText(FilePath));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            Debug.LogWarning("GraphicsConfig: " + FilePath + " could not be read: " + e.Message);
            return null;
        }
    }

    /// <summary>Saves and applies the settings; the window work runs on explicit changes alone.</summary>
    public static void Save(Settings p_settings)
    {
        // The copy keeps later edits to the caller's instance away from the live settings until
        // the next Save.
        current = p_settings.Clone();

        try
        {
            // A failed write is only logged, and the settings still apply for this session.
            File.WriteAllText(FilePath, JsonUtility.ToJson(current, true));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("GraphicsConfig: " + FilePath + " could not be written: " + e.Message);
        }

        Apply(current, true);
    }

    /// <summary>The monitor's resolutions and the current one, largest first.</summary>
    public static List<Vector2Int> Resolutions()
    {
        List<Vector2Int> resolutions = new List<Vector2Int>();

        foreach (Resolution resolution in Screen.resolutions)
        {
            Vector2Int size = new Vector2Int(resolution.width, resolution.height);

            // Screen.resolutions can list one size several times at different refresh rates, so
            // each size is kept once.
            if (!resolutions.Contains(size))
            {
                resolutions.Add(size);
            }
        }

        Resolution current = Screen.currentResolution;
        Vector2Int currentSize = new Vector2Int(current.width, current.height);

        // The current size may be missing from the monitor's list. It is added so the menu can
        // still show it.
        if (!resolutions.Contains(currentSize))
        {
            resolutions.Add(currentSize);
        }

        // Width descending, then height: 2560x1440 comes before 1920x1200, which comes before
        // 1920x1080.
        resolutions.Sort((a, b) => b.x != a.x ? b.x.CompareTo(a.x) : b.y.CompareTo(a.y));

        return resolutions;
    }

    private static void Apply(Settings p_settings, bool p_screen)
    {
        // The window work runs only on a save or where the file holds settings, and never in
        // the editor, whose game window a resolution change would otherwise disturb.
        if (p_screen || File.Exists(FilePath))
        {
            // Borderless, the enum's zero value, maps to FullScreenWindow.
            FullScreenMode mode = p_settings.mode == WindowMode.Exclusive ? FullScreenMode.ExclusiveFullScreen
                                : (p_settings.mode == WindowMode.Windowed ? FullScreenMode.Windowed
                                                                          : FullScreenMode.FullScreenWindow);

            // A size of zero, as in a file without width or height, leaves the resolution alone.
            if (p_settings.width > 0 && p_settings.height > 0 && !Application.isEditor)
            {
                Screen.SetResolution(p_settings.width, p_settings.height, mode);
            }
        }

        QualitySettings.vSyncCount = p_settings.vSync ? 1 : 0;
        // A frame cap of -1 hands the frame rate back to the platform default.
        Application.targetFrameRate = p_settings.frameCap;

        // These hooks are added once per session; ResetStatics clears the flag.
        if (!hooked)
        {
            hooked = true;
            RenderPipelineManager.beginContextRendering += BeginContext;

            // Lights placed by a new scene take the shadow settings too.
            SceneManager.sceneLoaded += delegate { ApplyLights(); };
            // The scaler reads Current on every call, so a new render scale takes effect without
            // re-registering. A value of 67 means 67 percent.
            DynamicResolutionHandler.SetDynamicResScaler(() => (float)Current.renderScale, DynamicResScalePolicyType.ReturnsPercentage);
        }

        // An unsupported display never takes the request, but a stored HDR request applies once
        // a display comes up with support.
        if (p_settings.hdr || hdrRequested)
        {
            // The mode is only requested when it differs from the display's current state.
            if (HdrAvailable && HDROutputSettings.main.active != p_settings.hdr)
            {
                HDROutputSettings.main.RequestHDRModeChange(p_settings.hdr);
            }

            // Remembers the last request, so a later false still enters this branch and switches
            // HDR off.
            hdrRequested = p_settings.hdr;
        }

        ApplyVolume(p_settings);
        ApplyLights();
    }

    /// <summary>Applies candidate settings to the live view during a Preview - the file stays the settled choice.</summary>
    public static void Preview(Settings p_settings)
    {
        ApplyVolume(p_settings);
    }

    /// <summary>Applies the effect settings as a global volume, creating it on first use.</summary>
    private static void ApplyVolume(Settings p_settings)
    {
        // Built once and kept across scene loads. Priority 1000 puts it over the quality volumes.
        if (overrides == null)
        {
            overrides = ScriptableObject.CreateInstance<VolumeProfile>();
            overrides.name = "Graphics settings";

            GameObject o = new GameObject("Graphics settings volume");
            UnityEngine.Object.DontDestroyOnLoad(o);
            Volume v = o.AddComponent<Volume>();
            v.isGlobal = true;
            v.priority = 1000;
            v.sharedProfile = overrides;
        }

        ScreenSpaceReflection reflection = Get<ScreenSpaceReflection>();
        reflection.enabled.Override(p_settings.reflections != EffectOff);
        reflection.tracing.Override(ApplicableEffect(p_settings.reflections) == EffectRayTraced
                                        ? RayCastingMode.RayTracing : RayCastingMode.RayMarching);

        RecursiveRendering recursive = Get<RecursiveRendering>();
        recursive.enable.Override(p_settings.Recursive);
        // The depth is held within 1..10. A depth of 0 already turns Recursive off.
        recursive.maxDepth.Override(Mathf.Clamp(p_settings.recursiveDepth, 1, MaxRecursiveDepth));
        recursive.minSmoothness.Override(0.9f);
        recursive.rayLength.Override(RecursiveRayLength);
        int noReflection = BandRenderer.NoRecursiveLayer;
        // A negative layer means there is no layer to exclude, so -1 lets every layer through.
        // Otherwise that one layer's bit is cleared.
        recursive.layerMask.Override(noReflection >= 0 ? ~(1 << noReflection) : -1);
        RecursiveSurfaces.SetOn(p_settings.Recursive);
        WorldFade.SetAlpha(p_settings.alphaFade);

        GlobalIllumination gi = Get<GlobalIllumination>();
        gi.enable.Override(p_settings.globalIllumination != EffectOff);
        gi.tracing.Override(ApplicableEffect(p_settings.globalIllumination) == EffectRayTraced
                                ? RayCastingMode.RayTracing : RayCastingMode.RayMarching);

        ScreenSpaceAmbientOcclusion occlusion = Get<ScreenSpaceAmbientOcclusion>();
        // Ambient occlusion is switched on and off through the camera frame settings in
        // BeginContext. Here only ray tracing versus ray marching is chosen.
        occlusion.rayTracing.Override(ApplicableEffect(p_settings.occlusion) == EffectRayTraced);

        ContactShadows contact = Get<ContactShadows>();
        contact.enable.Override(p_settings.contactShadows);

        // Motion blur stays off on the Titanium editions.
        MotionBlur motionBlur = Get<MotionBlur>();
        motionBlur.intensity.Override(p_settings.motionBlur && !MotionBlurLocked ? 0.5f : 0f);

        // The slider scales the default intensity; the bloom checkbox switches the effect off.
        Bloom bloom = Get<Bloom>();
        // Example: a slider value of 50 gives 0.2 * 50 / 100 = 0.1. Values outside 0..100 are
        // clamped first.
        bloom.intensity.Override(DefaultBloomIntensity * Mathf.Clamp(p_settings.bloomIntensity, 0, 100) / 100f);

        ApplyEyeAdaptation(p_settings);

        Exposure exposure = Get<Exposure>();

        // The fixed exposure holds while eye adaptation is off.
        exposure.active = !p_settings.eyeAdaptation;
        exposure.mode.Override(ExposureMode.Fixed);
        // Fixed exposure uses FixedExposureEv, so it never drops below NightVisionFloorEv.
        exposure.fixedExposure.Override(FixedExposureEv);

        ApplyNightVision();
        ApplyMapVolume();
        ApplyTonemap(p_settings);
    }

    /// <summary>Night vision: below 3 lux the grading desaturates and tints towards blue, fully at 0.1 lux.</summary>
    private static void ApplyNightVision()
    {
        // The interpolation runs in log lux, kept finite at a floor.
        float shift = Mathf.InverseLerp(
            Mathf.Log10(PurkinjeStartLux),
            Mathf.Log10(PurkinjeFullLux),
            Mathf.Log10(Mathf.Max(sceneLux, 0.001f)));

        // InverseLerp clamps to 0..1. Example: 1 lux gives (0 - 0.477) / (-1 - 0.477), about 0.32,
        // so saturation is about -26. Above 3 lux the shift is 0 and the component goes inactive.
        ColorAdjustments colors = Get<ColorAdjustments>();
        colors.active = shift > 0f;
        colors.saturation.Override(PurkinjeSaturation * shift);
        colors.colorFilter.Override(Color.Lerp(Color.white, PurkinjeTint, shift));
    }

    /// <summary>The graphics menu's eye-adaptation toggle.</summary>
    private static void ApplyEyeAdaptation(Settings p_settings)
    {
        EyeAdaptationTuning.Create().SetActive(p_settings.eyeAdaptation);
    }

    /// <summary>The HDR tonemapping - on only where HDR is requested and the display supports it.</summary>
    private static void ApplyTonemap(Settings p_settings)
    {
        bool hdr = p_settings.hdr && HdrAvailable;
        Tonemapping tonemapping = Get<Tonemapping>();
        tonemapping.active = hdr;
        SystemSettings.EnhancedTonemap(!hdr);

        // Without HDR the component is inactive, so its remaining parameters are left as they are.
        if (!hdr)
        {
            return;
        }

        tonemapping.mode.Override(p_settings.tonemap == TonemapAces ? TonemappingMode.ACES : TonemappingMode.Neutral);
        // An out-of-range stored index lands on the nearest end of the three presets.
        tonemapping.acesPreset.Override(AcesPresets[Mathf.Clamp(p_settings.acesPreset, 0, AcesPresets.Length - 1)]);
        // Detection is off so that the stored paper white and nit limits are the ones used.
        tonemapping.detectPaperWhite.Override(false);
        tonemapping.paperWhite.Override(p_settings.paperWhite);
        tonemapping.detectBrightnessLimits.Override(false);
        tonemapping.minNits.Override(p_settings.minNits);
        tonemapping.maxNits.Override(p_settings.maxNits);
    }

    /// <summary>The override profile's component, added on first use.</summary>
    private static T Get<T>() where T : VolumeComponent
    {
        return Get<T>(overrides);
    }

    private static T Get<T>(VolumeProfile p_profile) where T : VolumeComponent
    {
        T component;

        // Add with false leaves every parameter un-overridden; only those later given Override
        // replace the quality volumes' values.
        if (!p_profile.TryGet(out component))
        {
            component = p_profile.Add<T>(false);
        }

        return component;
    }

    /// <summary>The map cameras' own global volume, on a layer only they see.</summary>
    private static void EnsureMapVolume()
    {
        if (mapOverrides != null)
        {
            return;
        }

        mapOverrides = ScriptableObject.CreateInstance<VolumeProfile>();
        mapOverrides.name = "Satellite view";

        GameObject o = new GameObject("Satellite view volume");
        o.layer = MapVolumeLayer;
        UnityEngine.Object.DontDestroyOnLoad(o);
        Volume v = o.AddComponent<Volume>();
        v.isGlobal = true;
        // Layer 31 limits this volume to cameras whose mask holds that layer, which only
        // MarkMapCamera sets.
        v.priority = 1002; // over the graphics volume
        v.sharedProfile = mapOverrides;
    }

    /// <summary>Keeps the map cameras' bloom at zero and their exposure fixed at the metered value.</summary>
    private static void ApplyMapVolume()
    {
        if (mapOverrides == null)
        {
            return;
        }

        Bloom bloom = Get<Bloom>(mapOverrides);
        bloom.intensity.Override(0f);

        Exposure exposure = Get<Exposure>(mapOverrides);
        exposure.mode.Override(ExposureMode.Fixed);
        // Map cameras get the raw meter value, without the night-vision floor.
        exposure.fixedExposure.Override(MeterEv);
    }

    /// <summary>Sets one frame-settings field, raising its override mask.</summary>
    private static void SetFrame(HDAdditionalCameraData p_data, FrameSettingsField p_field, bool p_on)
    {
        // Without the mask bit the custom value would be ignored and the field would follow the
        // default frame settings.
        p_data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)p_field] = true;
        p_data.renderingPathCustomFrameSettings.SetEnabled(p_field, p_on);
    }

    /// <summary>
    /// Motion blur is locked off on the Titanium editions.
    /// </summary>
    public static bool MotionBlurLocked { get { return GameEditions.IsTitanium(GameFiles.Edition); } }

    private static void BeginContext(ScriptableRenderContext p_context, List<Camera> p_cameras)
    {
        Settings settings = Current;

        HDAdditionalCameraData.AntialiasingMode mode =
            settings.antialiasing == Antialiasing.Fxaa ? HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing
          : settings.antialiasing == Antialiasing.Smaa ? HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing
          : settings.antialiasing == Antialiasing.Taa ? HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing
                                                      : HDAdditionalCameraData.AntialiasingMode.None;

        foreach (Camera camera in p_cameras)
        {
            HdrCalibration calibration;

            // Scene-view and preview cameras are skipped, as are cameras carrying HdrCalibration.
            if (camera == null || camera.cameraType != CameraType.Game || camera.TryGetComponent<HdrCalibration>(out calibration))
            {
                continue;
            }

            HDAdditionalCameraData data;

            if (!camera.TryGetComponent(out data))
            {
                // Added so every game camera takes the anti-aliasing and frame settings.
                data = camera.gameObject.AddComponent<HDAdditionalCameraData>();
            }

            // Below 100 the camera runs at the resolution the dynamic scaler hands it.
            camera.allowDynamicResolution = settings.renderScale < 100;
            data.antialiasing = mode;

            // Enhanced vision keeps its own frame settings.
            if (SystemSettings.EnhancedVisionOn)
            {
                // Anti-aliasing and dynamic resolution are still applied before this skip.
                continue;
            }

            // The effect toggles are served through frame settings overrides; the unmasked
            // fields stay with the quality level.
            data.customRenderingSettings = true;
            SetFrame(data, FrameSettingsField.SSR, settings.reflections != EffectOff);
            SetFrame(data, FrameSettingsField.TransparentSSR, settings.reflections != EffectOff);
            SetFrame(data, FrameSettingsField.SSGI, settings.globalIllumination != EffectOff);
            SetFrame(data, FrameSettingsField.SSAO, settings.occlusion != EffectOff);
            SetFrame(data, FrameSettingsField.RayTracing, settings.UsesRayTracing);

            // Map cameras render without bloom.
            SetFrame(data, FrameSettingsField.Bloom, settings.bloom && !mapCameras.Contains(camera));
            SetFrame(data, FrameSettingsField.ContactShadows, settings.contactShadows);
            SetFrame(data, FrameSettingsField.MotionBlur, settings.motionBlur && !MotionBlurLocked);
            SetFrame(data, FrameSettingsField.AtmosphericScattering, settings.fog);
        }
    }

    /// <summary>Applies the shadow settings to every directional light.</summary>
    private static void ApplyLights()
    {
        // FindObjectsByType with this overload finds only active lights, so inactive lights are
        // picked up later through ApplyLight.
        foreach (Light light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (light.type == LightType.Directional)
            {
                ApplyLight(light);
            }
        }
    }

    /// <summary>Applies the shadow settings to one light.</summary>
    public static void ApplyLight(Light p_light)
    {
        int level = Current.shadows;

        p_light.shadows = level > 0 ? LightShadows.Soft : LightShadows.None;

        HDAdditionalLightData data;

        if (level > 0 && p_light.TryGetComponent(out data))
        {
            data.SetShadowResolutionOverride(false);
            // Levels 1..4 (Low..Ultra) map to shadow resolution tiers 0..3. With the override off,
            // the tier's size comes from the quality level.
            data.SetShadowResolutionLevel(level - 1);
            // At shadow level 0 this is skipped, so the ray-traced flag keeps its last value.
            data.useRayTracedShadows = Current.rayTracedShadows;
        }
    }

    /// <summary>
    /// Index 0, -1, means uncapped.
    /// </summary>
    public static readonly int[] FrameCaps = { -1, 30, 60, 120, 144, 240 };
    public static readonly int[] RenderScales = { 50, 67, 75, 85, 100 };
    public static readonly string[] ShadowNames = { "Off", "Low", "Medium", "High", "Ultra" };
    public static readonly string[] EffectNames = { "Off", "Ray marched", "Ray traced" };

    /// <summary>Transparent surfaces' transition style.</summary>
    public static readonly string[] EffectAlphaNames = { "Dither", "Alpha" };

    /// <summary>How objects fade out at a distance.</summary>
    public static readonly string[] DistanceFadeNames = { "Dither", "Alpha" };
    public static readonly int[] SkyDetails = { 256, 512, 1024, 2048 };

    /// <summary>The sky ambient choices, by <see cref="SkyAmbientScaled"/> and <see cref="SkyAmbientFromSky"/>.</summary>
    public static readonly string[] SkyAmbientNames = { "Scaled to amb", "From sky" };

    /// <summary>The sky light choices, by <see cref="SkyLightsBoth"/>, <see cref="SkyLightsSun"/> and <see cref="SkyLightsRecord"/>.</summary>
    public static readonly string[] SkyLightNames = { "Sun and fill", "Sun only", "Light record" };

    /// <summary>The sky style choices, by <see cref="SkyStyleOriginal"/> and <see cref="SkyStyleSmooth"/>.</summary>
    public static readonly string[] SkyStyleNames = { "Original", "Smooth" };

    /// <summary>How highlights roll off under HDR output: Neutral, or ACES.</summary>
    public static readonly string[] TonemapNames = { "Neutral", "ACES" };

    /// <summary>The ACES peak presets, in nits.</summary>
    public static readonly int[] AcesPresetNits = { 1000, 2000, 4000 };
    /// <summary>
    /// Parallel to AcesPresetNits; the two arrays must keep the same order and length.
    /// </summary>
    private static readonly HDRACESPreset[] AcesPresets =
    {
        HDRACESPreset.ACES1000Nits, HDRACESPreset.ACES2000Nits, HDRACESPreset.ACES4000Nits
    };

    /// <summary>The highlight boosts - 1 keeps every highlight where it lands.</summary>
    public static readonly float[] HighlightBoosts = { 1f, 1.5f, 2f, 3f, 4f, 6f, 8f, 12f, 16f };
    public static readonly float[] BloomSteps = { 0f, 10f, 20f, 30f, 40f, 50f, 60f, 70f, 80f, 90f, 100f };

    /// <summary>The HDR output's black level steps, in nits.</summary>
    public static readonly float[] MinNitsSteps = { 0f, 0.005f, 0.01f, 0.02f, 0.05f, 0.1f, 0.2f, 0.5f, 1f };
    public static readonly float[] MaxNitsSteps = { 400f, 500f, 600f, 700f, 800f, 1000f, 1200f, 1400f, 1600f, 2000f, 2500f, 3000f, 4000f };
    public static readonly float[] PaperWhiteSteps = { 80f, 100f, 120f, 140f, 160f, 180f, 200f, 240f, 280f, 320f, 360f, 400f };

    /// <summary>The bloom intensity at a slider value of 100.</summary>
    public const float DefaultBloomIntensity = 0.2f;

    private const float RecursiveRayLength = 100000f;

    public const int MaxRecursiveDepth = 10;

    private static Settings current;
    private static bool hooked;

    /// <summary>Set once HDR has been requested, so a later request to turn it off still goes through.</summary>
    private static bool hdrRequested;
    private static VolumeProfile overrides;
    private static readonly HashSet<Camera> mapCameras = new HashSet<Camera>();
    /// <summary>
    /// Any other volume placed on this layer would affect only the map cameras.
    /// </summary>
    private const int MapVolumeLayer = 31;
    private static VolumeProfile mapOverrides;
    /// <summary>
    /// Default of 15000 lux, which meters at about 12.55 EV.
    /// </summary>
    private static float sceneLux = 15000f;

    /// <summary>
    /// The lowest fixed exposure, in EV.
    /// </summary>
    public const float NightVisionFloorEv = 5f;

    private const float PurkinjeStartLux = 3f;
    private const float PurkinjeFullLux = 0.1f;
    private const float PurkinjeSaturation = -80f;
    private static readonly Color PurkinjeTint = new Color(0.8f, 0.9f, 1f);

    /// <summary>
    /// The graphics settings as saved to the file.
    /// </summary>
    [Serializable]
    public sealed class Settings
    {
        public int width;
        public int height;
        public WindowMode mode;
        /// <summary>
        /// The field initializers are the defaults for a fresh install, and JsonUtility keeps them
        /// for fields absent from the file.
        /// </summary>
        public bool vSync = true;
        public int frameCap = -1;
        public int renderScale = 100;
        public Antialiasing antialiasing;
        /// <summary>
        /// Index into ShadowNames, where 0 is Off and 3 is High.
        /// </summary>
        public int shadows = 3;
        public int reflections = EffectRayTraced;
        public int recursiveDepth = 4;
        public int occlusion = EffectScreenSpace;
        public int globalIllumination = EffectOff;
        public bool rayTracedShadows; // requires shadows > 0
        public bool contactShadows;
        public bool motionBlur;

        /// <summary>Bloom on - never on the map cameras.</summary>
        public bool bloom = true;

        /// <summary>The bloom strength's 0-100 slider, scaling <see cref="DefaultBloomIntensity"/>.</summary>
        public int bloomIntensity = 50;

        /// <summary>The eye-adaptation auto-exposure; off, the exposure stays fixed.</summary>
        public bool eyeAdaptation = true;

        /// <summary>Distance fog.</summary>
        public bool fog = true;

        public bool additiveEffects = true;
        public bool caustics = true;

        public bool realisticExplosions;
        /// <summary>
        /// Recursive rendering needs ray-traced reflections and a depth above 0.
        /// </summary>
        public bool Recursive { get { return reflections == EffectRayTraced && recursiveDepth > 0; } }
        /// <summary>
        /// Any one ray-traced effect turns on the cameras' RayTracing frame setting.
        /// </summary>
        public bool UsesRayTracing { get { return reflections == EffectRayTraced || globalIllumination == EffectRayTraced
                                               || occlusion == EffectRayTraced || (rayTracedShadows && shadows > 0); } }
        public bool alphaEffects;
        public bool alphaFade;
        public bool simulateSun;
        public int skyAmbient; // SkyAmbient*
        public int skyLights; // SkyLights*
        public int skyDetail = 512; // the sky mirror cube resolution
        public int skyStyle = SkyStyleSmooth;

        /// <summary>
        /// HDR output, where the display supports it; the live display is retested on every apply.
        /// </summary>
        public bool hdr;

        public int tonemap = TonemapNeutral;

        /// <summary>The ACES preset, an index into <see cref="AcesPresetNits"/>.</summary>
        public int acesPreset;

        public float highlightBoost = 2f;
        public float minNits = 0.005f;
        public float maxNits = 1000f;
        public float paperWhite = 200f;

        public Settings Clone()
        {
            // All fields are value types, so a member-wise copy is a full copy.
            return (Settings)MemberwiseClone();
        }
    }

    /// <summary>
    /// Borderless comes first so it is the zero default; Settings.mode is stored by this number.
    /// </summary>
    public enum WindowMode { Borderless, Exclusive, Windowed }
    public enum Antialiasing { Off, Fxaa, Smaa, Taa }
}
