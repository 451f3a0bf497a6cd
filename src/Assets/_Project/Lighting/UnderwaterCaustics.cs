/*
 * Builds and drives an underwater light effect on the HDRP pipeline. Create loads two shaders and
 * finds light directions from the sky dome's floating quads, falling back to a fixed pair. The
 * constructor then makes two 256×256 textures, two materials, a hard-shadow directional light and
 * a global custom pass after post-processing. Update is meant to be called repeatedly: each call
 * re-reads CausticsConfig, re-picks the wave spectrum only when its inputs change, renders the
 * wave field and caustic pattern, aims the shadow light, and pushes shader and fog values. On
 * Titanium editions fog values are snapshotted before being overridden, so RetakeFog and Release
 * can put them back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Instances come only from Create, because the constructor is private.
/// </summary>
public sealed class UnderwaterCaustics
{
    /// <summary>Whether caustics are on for this strike: the graphics setting is on and it is an underwater strike.</summary>
    public static bool For(string p_prefix) => GraphicsConfig.Current.caustics && IsUnderwaterStrike(p_prefix);

    /// <summary>Whether this is a PETE underwater strike, the only missions caustics are for whatever the setting says.</summary>
    public static bool IsUnderwaterStrike(string p_prefix)
    {
        // Both conditions must hold, and the prefix test ignores case, so "PETE" and "Pete" both
        // match.
        return AssetSource.World.Game == MechWarriorGame.GhostBearsLegacy
               && String.Equals(p_prefix, "pete", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Property IDs are hashed once per type load so the per-frame Set calls skip string lookups;
    /// each name must match the property the shader declares.
    /// </summary>
    static readonly int CausticMapId = Shader.PropertyToID("_CausticMap");
    static readonly int SurfaceYId = Shader.PropertyToID("_SurfaceY");
    static readonly int InvTileId = Shader.PropertyToID("_InvTile");
    static readonly int Dir0Id = Shader.PropertyToID("_Dir0");
    static readonly int Dir1Id = Shader.PropertyToID("_Dir1");
    static readonly int SurfaceStrengthId = Shader.PropertyToID("_SurfaceStrength");
    static readonly int ShaftRadianceId = Shader.PropertyToID("_ShaftRadiance");
    static readonly int InvMeanFreePathId = Shader.PropertyToID("_InvMeanFreePath");
    static readonly int ShaftDistanceId = Shader.PropertyToID("_ShaftDistance");
    static readonly int ShaftStepsId = Shader.PropertyToID("_ShaftSteps");
    static readonly int FadeDistanceId = Shader.PropertyToID("_FadeDistance");
    static readonly int AnisotropyId = Shader.PropertyToID("_Anisotropy");
    static readonly int GlowId = Shader.PropertyToID("_Glow");
    static readonly int GlowPowerId = Shader.PropertyToID("_GlowPower");
    static readonly int GlowBreakupId = Shader.PropertyToID("_GlowBreakup");
    static readonly int WaveFieldId = Shader.PropertyToID("_WaveField");
    static readonly int RefractiveIndexId = Shader.PropertyToID("_RefractiveIndex");
    static readonly int WaterColorId = Shader.PropertyToID("_WaterColor");
    static readonly int SkyBrightnessId = Shader.PropertyToID("_SkyBrightness");
    static readonly int DistortionId = Shader.PropertyToID("_Distortion");
    static readonly int Time0Id = Shader.PropertyToID("_Time0");
    static readonly int TileMetresId = Shader.PropertyToID("_TileMetres");
    static readonly int WaveHeightId = Shader.PropertyToID("_WaveHeight");
    static readonly int WaveSpeedId = Shader.PropertyToID("_WaveSpeed");
    static readonly int FocusId = Shader.PropertyToID("_Focus");
    static readonly int TexelMetresId = Shader.PropertyToID("_TexelMetres");
    static readonly int TexelUvId = Shader.PropertyToID("_TexelUV");
    static readonly int SunDirId = Shader.PropertyToID("_SunDir");
    static readonly int WavesId = Shader.PropertyToID("_Waves");

    /// <summary>Light directions used when the sky dome has no floating quads to take them from.</summary>
    static readonly Vector3[] TitaniumQuadFacings =
    {
        new Vector3(0.5076f, -0.4656f, -0.7249f),
        new Vector3(-0.5076f, -0.4656f, 0.7249f),
    };

    /// <summary>Edge length of the wave field and pattern textures.</summary>
    const int WaveSize = 256;
    /// <summary>
    /// Converts the config's surface height from world units to metres: for example, 1500 units
    /// gives a _SurfaceY of 15.
    /// </summary>
    const float MetresPerUnit = 0.01f;

    /// <summary>
    /// PickWaves fills waves[0] to waves[WaveCount - 1], so this must stay equal to the literal 64
    /// that sizes the waves array; it also caps the shaft step count.
    /// </summary>
    const int WaveCount = 64;
    /// <summary>
    /// The spectrum grid runs from -24 to 24 on each axis, giving 49 × 49 cells minus the origin,
    /// so 2400 candidate wave vectors in multiples of the tile's base wave number.
    /// </summary>
    const int WaveReach = 24;

    /// <summary>
    /// The extra directional light is kept to this tiny illuminance; what it contributes is its
    /// hard shadow map.
    /// </summary>
    const float ShadowLightLux = 1e-3f;

    /// <summary>
    /// Shared by all instances and loaded once; Create retries the load while either is still null.
    /// </summary>
    static Shader s_shader;
    static Shader s_waveShader;
    readonly Light sun;
    readonly VolumeProfile profile;
    readonly Transform dome;
    readonly Vector3[] directions;
    readonly Light shadowLight;
    readonly HDAdditionalLightData shadowData;
    readonly GameObject passObject;
    readonly Material material;
    readonly UnderwaterCausticsPass pass;
    readonly Material waveMaterial;
    readonly RenderTexture waveField;
    readonly RenderTexture caustics;
    readonly CommandBuffer waveCommands = new CommandBuffer { name = "Water waves" };
    /// <summary>
    /// Per wave: x and y are the grid cell, z the amplitude and w the phase in radians.
    /// </summary>
    readonly Vector4[] waves = new Vector4[64];

    /// <summary>The settings that produced the current wave spectrum: it is only picked again when they change.</summary>
    string pickedWavesKey;

    /// <summary>
    /// Set once TakeFog has snapshotted the fog; Release only restores fog when this is true.
    /// </summary>
    bool fogTaken;

    float baseMaxFogDistance;

    float baseBaseHeight;

    float baseMaximumHeight;

    /// <summary>
    /// A value of -1 means no mission fog was found; a non-positive haze skips the meanFreePath
    /// override in ApplyFog.
    /// </summary>
    float missionMeanFreePath = -1f;
    /// <summary>
    /// NaN differs from every value, so the first Update only records the view distance and does
    /// not refresh the world's far plane.
    /// </summary>
    float appliedViewDistance = float.NaN;

    /// <summary>
    /// Null forces the next ApplyFog to run; RetakeFog resets it to null for that reason.
    /// </summary>
    string appliedFogKey;
    string appliedShadowKey;

    /// <summary>Loads the shaders and builds the caustics for the world, taking the light direction from the sky
    /// dome's floating quads when it has any; null when the shaders didn't load.</summary>
    public static UnderwaterCaustics Create(SceneModel p_world, Light p_sun, VolumeProfile p_profile, Transform p_parent)
    {
        if (s_shader == null)
            s_shader = Resources.Load<Shader>("Shaders/UnderwaterCaustics");
        if (s_waveShader == null)
            s_waveShader = Resources.Load<Shader>("Shaders/WaterWaves");
        // Callers get null here and must handle having no caustics.
        if (s_shader == null || s_waveShader == null)
        {
            Debug.LogError("UnderwaterCaustics: Shaders/UnderwaterCaustics or Shaders/WaterWaves didn't load; no caustics.");
            return null;
        }

        // The mesh transform is preferred over the dome root when both exist.
        Transform skyDome = p_world.SkyDomeMesh != null ? p_world.SkyDomeMesh : p_world.SkyDome;
        Vector3[] facings = FloatingQuadFacings(p_world.SkyDomeShape);
        // Without a dome transform or any floating quads, the fixed facings are read in the world
        // root's space instead.
        if (skyDome == null || facings.Length == 0)
        {
            skyDome = p_world.transform;
            facings = TitaniumQuadFacings;
        }
        return new UnderwaterCaustics(p_sun, p_profile, p_parent, skyDome, facings);
    }

    UnderwaterCaustics(
        Light p_sun, VolumeProfile p_profile, Transform p_parent,
        Transform p_dome, Vector3[] p_directions)
    {
        sun = p_sun;
        profile = p_profile;
        dome = p_dome;
        directions = p_directions;

        // Half-float linear storage for the wave field; Repeat wrap lets the tile repeat
        // seamlessly across the sea.
        waveField = new RenderTexture(WaveSize, WaveSize, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                    {
                        name = "Water waves",
                        wrapMode = TextureWrapMode.Repeat,
                        filterMode = FilterMode.Bilinear,
                    };
        caustics = new RenderTexture(WaveSize, WaveSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                   {
                       name = "Water caustics",
                       wrapMode = TextureWrapMode.Repeat,
                       filterMode = FilterMode.Bilinear,
                   };
        waveMaterial = new Material(s_waveShader) { name = "WaterWaves" };
        material = new Material(s_shader) { name = "UnderwaterCaustics" };
        // Both textures are bound once here; they are never re-created, so these bindings stay
        // valid until Release.
        material.SetTexture(CausticMapId, caustics);
        material.SetTexture(WaveFieldId, waveField);

        // Settings that are not per-frame look values: started once, here, from the current ones.
        CausticsConfig.Settings look = CausticsConfig.Current;
        GameObject shadowObject = new GameObject("Caustic shadow");
        shadowObject.transform.SetParent(p_parent, false);
        shadowLight = shadowObject.AddComponent<Light>();
        shadowData = shadowObject.AddComponent<HDAdditionalLightData>();
        shadowLight.type = LightType.Directional;
        shadowLight.lightUnit = LightUnit.Lux;
        shadowLight.intensity = ShadowLightLux;
        shadowLight.shadows = LightShadows.Hard;
        // The shadow resolution comes from the config at construction only; Update never changes
        // it.
        shadowData.SetShadowResolutionOverride(true);
        shadowData.SetShadowResolution(look.shadowResolution);
        // The volumetric fog ignores this light, so only its shadows matter.
        shadowData.affectsVolumetric = false;

        passObject = new GameObject("Caustic pass");
        passObject.transform.SetParent(p_parent, false);
        CustomPassVolume customPassVolume = passObject.AddComponent<CustomPassVolume>();
        // A global volume runs the pass for every camera, whatever its position, once
        // post-processing is done.
        customPassVolume.isGlobal = true;
        customPassVolume.injectionPoint = CustomPassInjectionPoint.AfterPostProcess;

        pass = new UnderwaterCausticsPass { name = "Underwater caustics", Material = material };
        customPassVolume.customPasses.Add(pass);

        // Records the mission's own fog path before anything overrides it; TakeFog may replace it
        // later.
        if (profile != null && profile.TryGet(out Fog fog))
            missionMeanFreePath = fog.meanFreePath.value;
        // Runs one Update so the materials and textures hold valid data before the first frame
        // draws.
        Update();
    }

    /// <summary>Normals of the shape's quads whose corners belong to no other face, turned to face inward and
    /// leaving out the near-vertical ones.</summary>
    static Vector3[] FloatingQuadFacings(WtbShape p_shape)
    {
        Vector3 Corner(WtbShape.Face p_face, int p_i)
        {
            WtbShape.Vertex vertex = p_shape.Vertices[p_face.Indices[p_i]];
            return new Vector3((float)vertex.X, (float)vertex.Y, (float)vertex.Z);
        }

        List<Vector3> facings = new List<Vector3>();
        // A null shape or null face list yields an empty array, which makes Create use the fixed
        // facings.
        if (p_shape?.Faces == null)
            return facings.ToArray();

        // Counts how many face corners reference each vertex; a count of 1 means the vertex
        // belongs to a single face.
        int[] uses = new int[p_shape.Vertices.Length];
        foreach (WtbShape.Face face in p_shape.Faces)
        {
            foreach (ushort index in face.Indices)
                uses[index]++;
        }

        foreach (WtbShape.Face face in p_shape.Faces)
        {
            if (face.Indices.Length != 4)
                continue;

            bool floating = true;
            Vector3 centre = Vector3.zero;
            for (int i = 0; i < 4; i++)
            {
                // The quad counts as floating only if all four corners are unshared; the centre is
                // the average of the four corners.
                if (uses[face.Indices[i]] != 1)
                    floating = false;
                centre += Corner(face, i) * 0.25f;
            }
            if (!floating)
                continue;

            // The sign of the normal depends on the winding of the quad's vertices; the
            // dot-product test below corrects it.
            Vector3 normal = Vector3.Cross(Corner(face, 1) - Corner(face, 0), Corner(face, 2) - Corner(face, 0)).normalized;
            // Quads whose normal is within about 8° of vertical, so nearly flat quads, give no
            // light direction.
            if (Mathf.Abs(normal.y) > 0.99f)
                continue;
            // A normal on the same side as the centre points away from the origin, so it is
            // flipped: centre (10, 5, 0) with normal (1, 0, 0) becomes (-1, 0, 0).
            if (Vector3.Dot(normal, centre) > 0f)
                normal = -normal;
            facings.Add(normal);
        }
        return facings.ToArray();
    }

    /// <summary>Wave shaping, spectrum selection and the pass settings, re-read from CausticsConfig each call: the
    /// settings panel's sliders take effect the next one without releasing or re-creating anything.</summary>
    public void Update()
    {
        CausticsConfig.Settings look = CausticsConfig.Current;
        UpdateWaves(look);

        // The comparison is exact; any slider change after the first call refreshes the world's
        // far distance.
        if (look.viewDistanceMetres != appliedViewDistance)
        {
            if (!float.IsNaN(appliedViewDistance))
                WorldEnvironment.Current?.RefreshWorldFar();
            appliedViewDistance = look.viewDistanceMetres;
        }

        Camera camera = Camera.main;
        // With no main camera, the far value is 0: the fog edge is left alone and the fade falls
        // back to 10000.
        float cameraFar = camera != null ? camera.farClipPlane : 0f;

        // Only the first direction is used, and it follows the dome's rotation.
        Vector3 incoming = dome.TransformDirection(directions[0]).normalized;
        Vector3 refracted = Refract(incoming, look.refractiveIndex);
        material.SetVector(SunDirId, new Vector4(incoming.x, incoming.y, incoming.z, 0f));

        // Shadow light along the refracted direction, turned only when that direction changes.
        string shadowKey = $"{refracted}";
        if (shadowKey != appliedShadowKey && shadowLight != null)
        {
            appliedShadowKey = shadowKey;
            // The up hint switches to forward when the direction is near vertical, because
            // LookRotation is degenerate when forward is parallel to up.
            shadowLight.transform.rotation = Quaternion.LookRotation(
                refracted, Mathf.Abs(refracted.y) > 0.99f ? Vector3.forward : Vector3.up);
        }

        // A zero shadow distance falls back to 1.5 times the depth extent: a depth of 40 gives 60,
        // and a depth of 0 gives 1.5.
        float farthest = look.shadowDistanceMetres > 0f
                             ? look.shadowDistanceMetres
                             : Mathf.Max(look.depthExtentMetres, 1f) * 1.5f;
        // Only raises the profile's maximum shadow distance and never lowers it.
        if (profile != null && profile.TryGet(out HDShadowSettings shadows)
                            && shadows.maxShadowDistance.value < farthest)
            shadows.maxShadowDistance.Override(farthest);

        Fog fog = null;
        if (profile != null)
            profile.TryGet(out fog);
        ApplyFog(look, fog, cameraFar);

        // Reads the fog's current value, which may already be the haze override, and falls back to
        // the recorded mission path.
        float meanFreePath = fog != null ? fog.meanFreePath.value : missionMeanFreePath;
        float airMeanFreePath = look.meanFreePath > 0f ? look.meanFreePath : meanFreePath;
        // Sun colour times intensity over π, then tinted and dimmed: intensity 100000 gives about
        // 31831 per channel before the tint.
        Color radiance = (sun != null ? sun.color * sun.intensity : Color.white)
                         / Mathf.PI * look.shaftColor * look.volumetricDimmer;

        material.SetFloat(SurfaceYId, look.surfaceUnits * MetresPerUnit);
        // The tile is floored at 0.1 m, so _InvTile never exceeds 10.
        material.SetFloat(InvTileId, 1f / Mathf.Max(0.1f, look.tileMetres));
        material.SetVector(Dir0Id, new Vector4(refracted.x, refracted.y, refracted.z, 1f));
        material.SetVector(Dir1Id, Vector4.zero);
        material.SetFloat(SurfaceStrengthId, look.lightShare);
        material.SetVector(ShaftRadianceId, new Vector4(radiance.r, radiance.g, radiance.b, 0f));
        // A non-positive path gives 0, which the shader receives instead of a division by zero.
        material.SetFloat(InvMeanFreePathId, airMeanFreePath > 0f ? 1f / airMeanFreePath : 0f);
        material.SetFloat(ShaftDistanceId, Mathf.Max(1f, look.depthExtentMetres));
        // Steps are clamped to between 1 and 64.
        material.SetFloat(ShaftStepsId, Mathf.Clamp(look.shaftSteps, 1, WaveCount));
        material.SetFloat(FadeDistanceId, cameraFar > 0f ? cameraFar : 10000f);
        // Anisotropy is kept within ±0.95.
        material.SetFloat(AnisotropyId, Mathf.Clamp(look.anisotropy, -0.95f, 0.95f));
        material.SetFloat(GlowId, look.glow);
        material.SetFloat(GlowPowerId, Mathf.Max(1f, look.glowTightness));
        material.SetFloat(GlowBreakupId, look.glowBreakup);

        material.SetFloat(RefractiveIndexId, Mathf.Max(1f, look.refractiveIndex));
        // The configured tint is converted to linear space to match the linear textures.
        Color tint = look.surfaceTint.linear;
        material.SetVector(WaterColorId, new Vector4(tint.r, tint.g, tint.b, 0f));
        material.SetFloat(SkyBrightnessId, look.surfaceBrightness);
        material.SetFloat(DistortionId, look.waterDistortion);
        pass.DrawWater = look.showSurface;
    }

    /// <summary>Picks a new spectrum when its settings changed, then renders the wave field and the caustic pattern
    /// from it.</summary>
    void UpdateWaves(CausticsConfig.Settings p_look)
    {
        float tile = Mathf.Max(0.1f, p_look.tileMetres);
        // Only the spectrum inputs form the key; wave height, speed and focus apply every call
        // without a re-pick.
        string key = $"{tile},{p_look.windSpeed},{p_look.windDirection},{p_look.turbulence},{p_look.waveSeed}";
        if (key != pickedWavesKey)
        {
            pickedWavesKey = key;
            PickWaves(p_look, tile);
            // The array is uploaded only after a re-pick; the material keeps it until then.
            waveMaterial.SetVectorArray(WavesId, waves);
        }

        waveMaterial.SetFloat(Time0Id, Time.time);
        waveMaterial.SetFloat(TileMetresId, tile);
        waveMaterial.SetFloat(WaveHeightId, p_look.waveHeight);
        waveMaterial.SetFloat(WaveSpeedId, p_look.waveSpeed);
        waveMaterial.SetFloat(FocusId, p_look.causticFocus);
        waveMaterial.SetFloat(RefractiveIndexId, Mathf.Max(1f, p_look.refractiveIndex));
        // Metres per texel: a 20 m tile gives about 0.078 m.
        waveMaterial.SetFloat(TexelMetresId, tile / WaveSize);
        waveMaterial.SetFloat(TexelUvId, 1f / WaveSize);
        waveMaterial.SetTexture(WaveFieldId, waveField);

        // The buffer is reused: it is cleared, then pass 0 writes the wave field and pass 1 writes
        // the caustic pattern, so the pattern pass can sample this frame's field.
        waveCommands.Clear();
        CoreUtils.SetRenderTarget(waveCommands, waveField, ClearFlag.None);
        CoreUtils.DrawFullScreen(waveCommands, waveMaterial, null, 0);
        CoreUtils.SetRenderTarget(waveCommands, caustics, ClearFlag.None);
        CoreUtils.DrawFullScreen(waveCommands, waveMaterial, null, 1);
        // Runs immediately, outside any camera's rendering.
        Graphics.ExecuteCommandBuffer(waveCommands);
    }

    void ApplyFog(CausticsConfig.Settings p_look, Fog p_fog, float p_far)
    {
        // The camera's far value is part of the key, so a change in it re-applies the fog.
        string key = $"{p_look.uniformHaze},{p_look.hazeMetres},{p_look.matchFogEdge},{p_far}";
        if (p_fog == null || key == appliedFogKey)
            return;
        appliedFogKey = key;

        // On Titanium the fog is snapshotted once and restored before each re-apply, so options
        // that were switched off return to the mission's values.
        if (Titanium)
        {
            if (!fogTaken)
                TakeFog(p_fog);
            RestoreFog(p_fog);
        }

        if (p_look.matchFogEdge && p_far > 0f)
            p_fog.maxFogDistance.Override(p_far);

        // Raising the base and maximum heights far above the scene keeps the fog density even at
        // every height in view.
        if (p_look.uniformHaze && !Titanium)
        {
            p_fog.baseHeight.Override(100000f);
            p_fog.maximumHeight.Override(200000f);
        }

        // Falls back to the mission path; the -1 sentinel skips the override.
        float haze = p_look.hazeMetres > 0f ? p_look.hazeMetres : missionMeanFreePath;
        if (haze > 0f)
            p_fog.meanFreePath.Override(haze);
    }

    /// <summary>Remembers the fog values as they stand, so they can be put back.</summary>
    void TakeFog(Fog p_fog)
    {
        fogTaken = true;
        // Overwrites the mission path recorded at construction with the fog's current value.
        missionMeanFreePath = p_fog.meanFreePath.value;
        baseMaxFogDistance = p_fog.maxFogDistance.value;
        baseBaseHeight = p_fog.baseHeight.value;
        baseMaximumHeight = p_fog.maximumHeight.value;
    }

    void RestoreFog(Fog p_fog)
    {
        p_fog.meanFreePath.Override(missionMeanFreePath);
        p_fog.maxFogDistance.Override(baseMaxFogDistance);
        p_fog.baseHeight.Override(baseBaseHeight);
        p_fog.maximumHeight.Override(baseMaximumHeight);
    }

    /// <summary>Takes the fog values again the next time the fog is applied.</summary>
    public void RetakeFog()
    {
        // Clearing the key makes the next ApplyFog run even if the settings are unchanged, and on
        // Titanium it snapshots the fog again.
        fogTaken = false;
        appliedFogKey = null;
    }

    static bool Titanium => GameEditions.IsTitanium(AssetSource.World.Edition);

    /// <summary>The downward direction bent through a surface of the given refractive index; unchanged when it
    /// points up or is totally reflected.</summary>
    static Vector3 Refract(Vector3 p_incoming, float p_index)
    {
        // A non-positive index or an upward direction is returned unchanged.
        if (p_index <= 0f || p_incoming.y >= 0f)
            return p_incoming;

        // For index 1.33, a 45° ray (0.707, -0.707, 0) gives k ≈ 0.717 and a result of (0.532,
        // -0.847, 0), about 32° from vertical, which matches Snell's law.
        float eta = 1f / p_index;
        float cosIncoming = -p_incoming.y;
        float k = 1f - eta * eta * (1f - cosIncoming * cosIncoming);
        // k goes negative only when the index is below 1.
        if (k < 0f)
            return p_incoming;
        return (eta * p_incoming + (eta * cosIncoming - Mathf.Sqrt(k)) * Vector3.up).normalized;
    }

    /// <summary>Draws the wave components from a wind-driven spectrum over the tile's grid of wave numbers, each
    /// picked by its energy and not picked twice.</summary>
    void PickWaves(CausticsConfig.Settings p_look, float p_tile)
    {
        float windSpeed = Mathf.Max(0.1f, p_look.windSpeed);
        // Wind speed 10 gives a peak frequency of about 0.853 rad/s.
        float peakFrequency = 8.5347f / windSpeed;
        float windDirection = p_look.windDirection;
        float turbulence = Mathf.Clamp01(p_look.turbulence);
        // A 20 m tile gives a base wave number of about 0.314 rad/m.
        float baseWaveNumber = 2f * Mathf.PI / p_tile;
        // Seeding makes the same settings reproduce the same spectrum.
        System.Random random = new System.Random(p_look.waveSeed);

        List<(Vector2 cell, float energy)> candidates = new List<(Vector2 cell, float energy)>();
        for (int x = -WaveReach; x <= WaveReach; x++)
        {
            for (int y = -WaveReach; y <= WaveReach; y++)
            {
                if (x == 0 && y == 0)
                    continue;

                float waveNumber = new Vector2(x, y).magnitude * baseWaveNumber;
                // Deep-water dispersion with g = 9.81; the group speed is half the phase speed.
                float frequency = Mathf.Sqrt(9.81f * waveNumber);
                float groupSpeed = 9.81f / (2f * frequency);
                float spectrum = 0.7795125f / Mathf.Pow(frequency, 5f)
                                 * Mathf.Exp(-1.291f * Mathf.Pow(peakFrequency / frequency, 4f));
                // DeltaAngle wraps the direction relative to the wind into -180° to 180° before
                // converting it to radians.
                float angle = Mathf.DeltaAngle(windDirection, Mathf.Atan2(y, x) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                float cos = Mathf.Cos(angle);
                // Downwind cells get a cos² lobe plus a turbulence floor, and upwind cells get
                // only the floor; at turbulence 0 upwind cells have zero energy and are dropped.
                float spread = Mathf.Abs(angle) < Mathf.PI * 0.5f
                                   ? 0.63661975f * cos * cos * (1f - turbulence) + 0.33661976f * turbulence
                                   : 0.33661976f * turbulence;
                // The energy density is scaled by the cell's area in wave-number space and by
                // groupSpeed / waveNumber.
                float energy = spectrum * spread * baseWaveNumber * baseWaveNumber * groupSpeed / waveNumber;
                if (energy > 0f)
                    candidates.Add((new Vector2(x, y), energy));
            }
        }

        for (int w = 0; w < WaveCount; w++)
        {
            waves[w] = Vector4.zero;

            // The total is recomputed on each draw because the chosen candidate is removed; once
            // it reaches zero, the remaining waves stay zero.
            double total = 0d;
            foreach ((Vector2 cell, float energy) candidate in candidates)
                total += candidate.energy;
            if (total <= 0d)
                continue;

            double pick = random.NextDouble() * total;
            int index = 0;
            // Roulette selection: for energies [1, 3] and a pick of 2.5, the first subtraction
            // leaves 1.5, and the loop stops at the last index, so index 1 is chosen; stopping
            // before the end keeps the index valid despite rounding.
            for (; index < candidates.Count - 1; index++)
            {
                pick -= candidates[index].energy;
                if (pick <= 0d)
                    break;
            }
            (Vector2 cell, float energy) chosen = candidates[index];
            candidates.RemoveAt(index);

            // A Box–Muller draw with u1 floored so the log stays finite; its absolute value scaled
            // by sqrt(2E) gives the amplitude.
            double u1 = Math.Max(random.NextDouble(), 1e-6);
            double u2 = random.NextDouble();
            float amplitude = Mathf.Abs((float)(Math.Sqrt(-2d * Math.Log(u1)) * Math.Cos(2d * Math.PI * u2)))
                              * Mathf.Sqrt(2f * chosen.energy);
            // Phases are uniform from 0 to 2π.
            waves[w] = new Vector4(chosen.cell.x, chosen.cell.y, amplitude, (float)(random.NextDouble() * 2d * Math.PI));
        }
    }

    /// <summary>Destroys the objects and GPU resources and puts back any fog values that were taken.</summary>
    public void Release()
    {
        // Destroy runs at the end of the frame, so the pass object and shadow light disappear
        // together with the materials.
        if (passObject != null)
            UnityEngine.Object.Destroy(passObject);
        if (shadowLight != null)
            UnityEngine.Object.Destroy(shadowLight.gameObject);
        UnityEngine.Object.Destroy(waveMaterial);
        waveField.Release();
        caustics.Release();
        waveCommands.Release();
        // Fog is restored only on Titanium and only if it was snapshotted.
        if (Titanium && fogTaken && profile != null && profile.TryGet(out Fog fog))
            RestoreFog(fog);
        UnityEngine.Object.Destroy(material);
    }
}
