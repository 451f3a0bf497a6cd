using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The cutoff at the world's edge, kept per camera: the mission's far distance, an optional
/// extended clip, and, for the editions whose ground must reach the horizon, per-layer
/// culling that keeps everything but the ground at the mission's distance.
/// </summary>
public static class WorldFarPlane
{
    /// <summary>
    /// The far distance each camera was given through Set. Get falls back to the camera's own far
    /// clip plane when a camera has none.
    /// </summary>
    static readonly Dictionary<Camera, float> s_far = new Dictionary<Camera, float>();
    /// <summary>
    /// Apply takes the larger of this and the far distance plus its margin, so a reach shorter than
    /// that has no effect.
    /// </summary>
    static readonly Dictionary<Camera, float> s_reach = new Dictionary<Camera, float>();

    /// <summary>Ground layer: its culling distance is zero, so only the far plane cuts it.</summary>
    public const int GroundLayer = 6;

    /// <summary>How far Titanium's floor reaches when it needs the layer's culling distance.</summary>
    public const float GroundReach = 1000000f;

    /// <summary>The fraction of the far distance the world fade spans.</summary>
    public const float FadeBand = 0.25f;

    /// <summary>Room kept past the mark so the fade finishes before the clip.</summary>
    public const float ClipMargin = 1.05f;

    /// <summary>
    /// Records the far distance and reapplies the camera's clip at once. A null camera is ignored.
    /// </summary>
    public static void Set(Camera p_camera, float p_far)
    {
        if (p_camera == null)
        {
            return;
        }
        s_far[p_camera] = p_far;
        Apply(p_camera);
    }

    /// <summary>
    /// Asks for the clip to reach at least p_reach. It never pulls the clip in below the far
    /// distance plus its margin.
    /// </summary>
    public static void ExtendClip(Camera p_camera, float p_reach)
    {
        if (p_camera == null)
        {
            return;
        }
        s_reach[p_camera] = p_reach;
        Apply(p_camera);
    }

    static void Apply(Camera p_camera)
    {
        float far;
        float reach;
        // The clip is the far distance plus 5%, or the reach if that is further. Far 2000 with no
        // reach gives 2100, and far 2000 with reach 5000 gives 5000. With no far distance
        // recorded, the camera's current far clip plane is the floor.
        float clip = Mathf.Max(
            s_far.TryGetValue(p_camera, out far) ? far * ClipMargin : p_camera.farClipPlane,
            s_reach.TryGetValue(p_camera, out reach) ? reach : 0f);
        // Every other edition culls by the far plane alone. An all-zero array turns per-layer
        // culling off and clears any distances set while another edition was loaded.
        if (!GameEditions.IsTitanium(AssetSource.World.Edition) &&
            AssetSource.World.Edition != GameEdition.BattlePack)
        {
            p_camera.layerCullDistances = new float[32];
            p_camera.farClipPlane = clip;
            return;
        }
        // The far plane reaches at least GroundReach so the ground shows to the horizon, while
        // every other layer is cut back to the clip by its layer distance. For example, clip 2100
        // gives a far plane of 1000000 and culls the other layers at 2100.
        p_camera.farClipPlane = Mathf.Max(clip, GroundReach);
        float[] distances = new float[32];
        for (int p_index = 0; p_index < distances.Length; p_index++)
        {
            distances[p_index] = clip;
        }
        // A zero layer distance falls back to the far plane, so only the ground reaches it.
        distances[GroundLayer] = 0f;
        p_camera.layerCullDistances = distances;
    }

    /// <summary>
    /// Null gives 0. A camera without a recorded far distance reports its own far clip plane, which
    /// may already include the margin or a reach.
    /// </summary>
    public static float Get(Camera p_camera)
    {
        if (p_camera == null)
        {
            return 0f;
        }
        float far;
        return s_far.TryGetValue(p_camera, out far) ? far : p_camera.farClipPlane;
    }

    /// <summary>
    /// Unlike Get, this reports only a distance set through Set, so callers can tell a camera that
    /// has no world fade.
    /// </summary>
    public static bool TryGet(Camera p_camera, out float p_far)
    {
        return s_far.TryGetValue(p_camera, out p_far);
    }

    public static void CopyTo(Camera p_from, Camera p_to)
    {
        if (p_from == null || p_to == null)
        {
            return;
        }
        float reach;
        // The reach is copied or cleared before Set, because Set applies the clip and must see
        // p_to's final reach.
        if (s_reach.TryGetValue(p_from, out reach))
        {
            s_reach[p_to] = reach;
        }
        else
        {
            s_reach.Remove(p_to);
        }
        // Get falls back to p_from's far clip plane, so p_to always ends with a recorded far
        // distance, even when p_from had none.
        Set(p_to, Get(p_from));
    }
}

/// <summary>
/// The world fade's HDRP half: hands the world shaders (WorldLit, WorldUnlit) the eye and
/// the fade range for every camera with a far distance, swaps materials to and from their
/// world twins, and in Alpha mode adds a fullscreen blend pass.
/// </summary>
public static class WorldFade
{
    static readonly int EyeId = Shader.PropertyToID("_WorldFadeEye");
    static readonly int RangeId = Shader.PropertyToID("_WorldFadeRange");
    static readonly int EnableId = Shader.PropertyToID("_WorldFade");

    /// <summary>The stencil bit the blend pass claims for the fragments it must leave alone.</summary>
    const int UnblendedBit = 64;

    // HDRP's stencil references, one property apiece with its write mask.
    static readonly string[,] StencilProps =
    {
        { "_StencilRef", "_StencilWriteMask" },
        { "_StencilRefDepth", "_StencilWriteMaskDepth" },
        { "_StencilRefMV", "_StencilWriteMaskMV" },
        { "_StencilRefGBuffer", "_StencilWriteMaskGBuffer" },
    };

    static readonly HashSet<Renderer> s_excluded = new HashSet<Renderer>();
    static readonly List<Renderer> s_dead = new List<Renderer>();

    static Shader s_lit;
    static Shader s_worldLit;
    static Shader s_unlit;
    static Shader s_worldUnlit;
    static bool s_loaded;
    static bool s_alpha;
    static CustomPassVolume s_volume;

    /// <summary>Whether the blend pass runs.</summary>
    public static bool AlphaOn { get { return s_alpha; } }

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, so the statics are reset here.
    /// Unsubscribing first keeps the handler from being added twice.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Init()
    {
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        // This is the same zero range OnBeginCamera gives cameras without a far distance.
        Shader.SetGlobalVector(RangeId, Vector4.zero);
        s_alpha = false;
        // A volume from an earlier session is not reused; SetAlpha builds a new one.
        s_volume = null;
        s_excluded.Clear();
    }

    /// <summary>Turns the blend on or off, creating the global pass volume the first time it is on.</summary>
    public static void SetAlpha(bool p_alpha)
    {
        // The flag is set even if the shader fails to load below, in which case there is no pass
        // to draw the blend.
        s_alpha = p_alpha;
        // Only the first switch on builds the volume. Switching off keeps it, and WorldFadePass
        // checks AlphaOn each frame instead.
        if (!p_alpha || s_volume != null)
        {
            return;
        }
        Shader shader = Resources.Load<Shader>("Shaders/WorldFadeBlend");
        if (shader == null)
        {
            Debug.LogError("WorldFade: Shaders/WorldFadeBlend didn't load; Alpha mode draws unfaded.");
            return;
        }
        GameObject host = new GameObject("World fade pass");
        // The pass outlives scene loads, so Alpha mode holds across missions.
        Object.DontDestroyOnLoad(host);
        s_volume = host.AddComponent<CustomPassVolume>();
        s_volume.isGlobal = true;
        s_volume.injectionPoint = CustomPassInjectionPoint.AfterOpaqueColor;
        s_volume.customPasses.Add(new WorldFadePass
        {
            name = "World fade",
            material = CoreUtils.CreateEngineMaterial(shader)
        });
    }

    /// <summary>
    /// The globals are shared by all cameras, so each camera sets or clears them before it renders;
    /// otherwise it would inherit the previous camera's fade.
    /// </summary>
    static void OnBeginCamera(ScriptableRenderContext p_context, Camera p_camera)
    {
        float far;
        if (p_camera != null && WorldFarPlane.TryGet(p_camera, out far) && far > 0f)
        {
            Shader.SetGlobalVector(EyeId, p_camera.transform.position);
            // The fade spans the last quarter of the far distance: far 2000 fades from 1500 to
            // 2000. The z component tells the shaders whether the blend pass is on.
            Shader.SetGlobalVector(RangeId, new Vector4(far * 0.75f, far,
                s_alpha ? 1f : 0f, 0f));
            if (s_alpha)
            {
                // Marking happens here, each frame the blend is on, so renderers excluded while
                // Alpha mode was off get marked once it is switched on.
                MarkExcluded();
            }
        }
        else
        {
            Shader.SetGlobalVector(RangeId, Vector4.zero);
        }
    }

    /// <summary>
    /// Unity compares destroyed renderers equal to null. They are collected and removed after the
    /// loop, since the set can't change while it is enumerated.
    /// </summary>
    static void MarkExcluded()
    {
        foreach (Renderer excluded in s_excluded)
        {
            if (excluded == null)
            {
                s_dead.Add(excluded);
                continue;
            }
            foreach (Material material in excluded.sharedMaterials)
            {
                Unblended(material);
            }
        }
        foreach (Renderer dead in s_dead)
        {
            s_excluded.Remove(dead);
        }
        s_dead.Clear();
    }

    /// <summary>Sets the unblended bit in each of a material's stencil references and write
    /// masks, where the shader has them and the bit isn't set yet.</summary>
    static void Unblended(Material p_material)
    {
        if (p_material == null)
        {
            return;
        }
        Shader shader = p_material.shader;
        for (int p_index = 0; p_index < StencilProps.GetLength(0); p_index++)
        {
            string reference = StencilProps[p_index, 0];
            string mask = StencilProps[p_index, 1];
            // A shader missing either property of a pair is left alone for that pair.
            if (shader.FindPropertyIndex(reference) < 0 ||
                shader.FindPropertyIndex(mask) < 0)
            {
                continue;
            }
            // The stencil values are stored as floats. For example, reference 2 with mask 3
            // becomes reference 66 and mask 67.
            int valueReference = (int)p_material.GetFloat(reference);
            int valueMask = (int)p_material.GetFloat(mask);
            // The pair counts as marked only when the bit is in both values. Otherwise both are
            // ORed again, which leaves a bit that is already set unchanged.
            if ((valueReference & valueMask & UnblendedBit) != 0)
            {
                continue;
            }
            p_material.SetFloat(reference, valueReference | UnblendedBit);
            p_material.SetFloat(mask, valueMask | UnblendedBit);
        }
    }

    /// <summary>
    /// The shaders are looked up once. A world shader that fails to load is logged once, and
    /// Counterpart then returns null for its pair.
    /// </summary>
    static bool Load()
    {
        if (!s_loaded)
        {
            s_loaded = true;
            s_lit = Shader.Find("HDRP/Lit");
            s_worldLit = Resources.Load<Shader>("Shaders/WorldLit");
            s_unlit = Shader.Find("HDRP/Unlit");
            s_worldUnlit = Resources.Load<Shader>("Shaders/WorldUnlit");
            if (s_worldLit == null || s_worldUnlit == null)
            {
                Debug.LogError("WorldFade: Shaders/WorldLit or WorldUnlit didn't load; " +
                    "those materials won't fade.");
            }
        }
        return true;
    }

    /// <summary>The world twin of a stock shader (or the stock shader of a twin when
    /// p_toPlain), or null when the shader has none.</summary>
    static Shader Counterpart(Shader p_shader, bool p_toPlain)
    {
        if (p_shader == null)
        {
            return null;
        }
        if (p_toPlain)
        {
            if (p_shader == s_worldLit)
            {
                return s_lit;
            }
            return p_shader == s_worldUnlit ? s_unlit : null;
        }
        if (p_shader == s_lit)
        {
            return s_worldLit;
        }
        return p_shader == s_unlit ? s_worldUnlit : null;
    }

    /// <summary>Gives a material with a stock shader its world twin, so it fades.</summary>
    public static void Adopt(Material p_material)
    {
        if (p_material == null || !Load())
        {
            return;
        }
        Shader world = Counterpart(p_material.shader, false);
        if (world != null)
        {
            Swap(p_material, world);
        }
    }

    public static void Adopt(Material[] p_materials)
    {
        if (p_materials == null)
        {
            return;
        }
        foreach (Material material in p_materials)
        {
            Adopt(material);
        }
    }

    /// <summary>HDMaterial.ValidateMaterial for a material that may carry a world twin: the
    /// twin is validated as its stock shader, then swapped back keeping the keywords and
    /// render queue.</summary>
    public static void Validate(Material p_material)
    {
        if (p_material == null)
        {
            return;
        }
        Load();
        // Here plain holds the material's current shader, which is put back afterwards, and world
        // holds the stock shader that is validated in its place.
        Shader plain = p_material.shader;
        Shader world = Counterpart(plain, true);
        if (world == null)
        {
            HDMaterial.ValidateMaterial(p_material);
            return;
        }
        p_material.shader = world;
        HDMaterial.ValidateMaterial(p_material);
        // Swap keeps the keywords and queue that validation set, so they survive the switch back.
        Swap(p_material, plain);
    }

    /// <summary>Takes everything under p_root out of the fade: twins go back to their stock
    /// shaders, other materials get the fade switched off, and the renderers are kept out
    /// of the blend.</summary>
    public static void Exclude(Transform p_root)
    {
        if (p_root == null || !Load())
        {
            return;
        }
        // A material shared by several renderers under the root is handled once.
        HashSet<Material> adopted = new HashSet<Material>();
        // Passing true includes inactive children, so renderers switched on later are excluded
        // too.
        foreach (Renderer renderer in p_root.GetComponentsInChildren<Renderer>(true))
        {
            s_excluded.Add(renderer);
            // Shared materials are edited in place, so every other renderer using the same
            // material leaves the fade as well.
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null || !adopted.Add(material))
                {
                    continue;
                }
                Shader plain = Counterpart(material.shader, true);
                if (plain != null)
                {
                    Swap(material, plain);
                }
                else if (material.HasProperty(EnableId))
                {
                    material.SetFloat(EnableId, 0f);
                }
            }
        }
    }

    /// <summary>Switches the shader and keeps what the material carries: its keyword set and
    /// render queue.</summary>
    static void Swap(Material p_material, Shader p_shader)
    {
        string[] keywords = p_material.shaderKeywords;
        int queue = p_material.renderQueue;
        p_material.shader = p_shader;
        p_material.shaderKeywords = keywords;
        p_material.renderQueue = queue;
    }
}

/// <summary>One fullscreen draw of the blend material into the camera's color and depth
/// buffers, for cameras with a far distance while Alpha mode is on.</summary>
sealed class WorldFadePass : CustomPass
{
    public Material material;

    /// <summary>
    /// Scene view cameras never get the blend.
    /// </summary>
    protected override bool executeInSceneView
    {
        get { return false; }
    }

    protected override void Execute(CustomPassContext p_context)
    {
        // The volume stays after Alpha mode is switched off, so the flag is checked on every
        // execution.
        if (material == null || !WorldFade.AlphaOn)
        {
            return;
        }
        float farLimit;
        // Cameras with no far distance, or a zero one, are drawn unblended, matching the zero
        // range OnBeginCamera gives them.
        if (!WorldFarPlane.TryGet(p_context.hdCamera.camera, out farLimit) || farLimit <= 0f)
        {
            return;
        }
        CoreUtils.SetRenderTarget(p_context.cmd,
            p_context.cameraColorBuffer, p_context.cameraDepthBuffer);
        CoreUtils.DrawFullScreen(p_context.cmd, material, null, 0);
    }

    protected override void Cleanup()
    {
        // The pass owns the material made by CreateEngineMaterial and destroys it along with
        // itself.
        CoreUtils.Destroy(material);
    }
}
