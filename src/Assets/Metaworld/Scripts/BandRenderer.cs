/*
 * Collects band sources registered through Add and, in every LateUpdate, turns each visible band
 * into a camera-facing quad appended to a batch keyed by project, animation index, boost and unlit
 * flag. Each batch owns one dynamic mesh rebuilt every frame, a base material, lazily built alpha,
 * additive and dithered variants picked from the graphics settings, and optionally a reflection
 * twin on a hidden layer. Frames come from the animated textures for the batch and are swapped for
 * cached copies with a transparent border. Batches that received no band this frame are disabled,
 * not destroyed; OnDestroy releases their meshes and materials.
 */
using System.Collections.Generic;
using UnityEngine;
using MWImporter;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Draws the Bands — quads stretched between two world points — as one batch
/// per PRJ/animation/boost/unlit key.
/// </summary>
public sealed partial class BandRenderer : MonoBehaviour
{
    /// <summary>
    /// Created by the first Add; OnDestroy clears it only while it still points at that component,
    /// so a later Add builds a fresh "Bands" object.
    /// </summary>
    private static BandRenderer s_instance;

    /// <summary>
    /// Shared by every instance; Add keeps it free of duplicates and LateUpdate walks it in
    /// insertion order.
    /// </summary>
    private static readonly List<IBandSource> s_sources = new List<IBandSource>();

    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
    private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissiveColorMap = Shader.PropertyToID("_EmissiveColorMap");
    private static readonly int EmissiveExposureWeight = Shader.PropertyToID("_EmissiveExposureWeight");

    /// <summary>Frames with their one-pixel border made transparent.</summary>
    private static readonly Dictionary<Texture2D, Texture2D> s_edgeCleared = new Dictionary<Texture2D, Texture2D>();

    /// <summary>Frames whose alpha is scaled by their brightness.</summary>
    private static readonly Dictionary<Texture2D, Texture2D> s_brightness = new Dictionary<Texture2D, Texture2D>();

    /// <summary>
    /// Key is (project, animation index, boost, unlit). Boost is a float compared exactly, so
    /// sources whose boosts differ at all get separate batches and game objects; the template is
    /// not in the key, so the first source to reach a key decides its base material.
    /// </summary>
    private readonly Dictionary<(MWImporter.PrjFile, int, float, bool), Batch> batches =
        new Dictionary<(MWImporter.PrjFile, int, float, bool), Batch>();

    /// <summary>True when the loaded archive is the 3dfx version.</summary>
    private static bool AlphaTextures =>
        MWArchive.Instance.Version == MWArchive.ArchiveVersion.MW_3DFX;

    /// <summary>
    /// Property IDs of the HDRP/Unlit texture and colour, used by the unlit variants and the
    /// reflection twin.
    /// </summary>
    private static readonly int UnlitColorMap = Shader.PropertyToID("_UnlitColorMap");
    private static readonly int UnlitColor = Shader.PropertyToID("_UnlitColor");

    /// <summary>
    /// Judged per project rather than from the global archive; it selects the dithered cutout base
    /// material and the alpha frames in LateUpdate.
    /// </summary>
    private static bool CardFrames(PrjFile p_prj) => AssetSource.Of(p_prj).Version == MWArchive.ArchiveVersion.MW_3DFX;

    /// <summary>A cached copy of the frame whose one-pixel border is fully transparent.</summary>
    private static Texture2D EdgeCleared(Texture2D p_frame)
    {
        // Null passes through so LateUpdate can hand in the null texture of an empty batch.
        if (p_frame == null) return null;
        // A cached copy that has been destroyed compares equal to null in Unity, so it is rebuilt
        // instead of returned.
        if (s_edgeCleared.TryGetValue(p_frame, out Texture2D cached) && cached != null) return cached;

        // Pixels are row-major, width times height long: for a 4x3 frame the top row is 0-3, the
        // bottom row 8-11, the left column 0, 4, 8 and the right column 3, 7, 11; corners are
        // cleared twice.
        int width = p_frame.width, height = p_frame.height;
        var pixels = TextureOverrides.Pixels(p_frame);
        for (int x = 0; x < width; x++)
        {
            pixels[x].a = 0;
            pixels[(height - 1) * width + x].a = 0;
        }
        for (int y = 0; y < height; y++)
        {
            pixels[y * width].a = 0;
            pixels[y * width + width - 1].a = 0;
        }

        cached = new Texture2D(width, height, TextureFormat.RGBA32, p_frame.mipmapCount > 1)
                     { name = p_frame.name + " edge cleared" };
        // Clamp makes samples past the edge read the transparent border instead of wrapping to the
        // opposite side.
        cached.wrapMode = TextureWrapMode.Clamp;
        cached.filterMode = p_frame.filterMode;
        cached.anisoLevel = p_frame.anisoLevel;
        cached.SetPixels32(pixels);
        // Drops the CPU-side pixel copy after upload, so the result can't be read back with
        // GetPixels.
        cached.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        TextureMods.CopyLogicalSize(p_frame, cached);
        s_edgeCleared[p_frame] = cached;
        // Passing the cleared copy back in returns it unchanged.
        s_edgeCleared[cached] = cached;
        return cached;
    }

    /// <summary>
    /// Adds a band source.
    /// </summary>
    /// <param name="p_source">The source of the band.</param>
    public static void Add(IBandSource p_source)
    {
        // The first Add builds the GameObject that carries the renderer, so nothing draws until a
        // source is registered.
        if (s_instance == null) s_instance = new GameObject("Bands").AddComponent<BandRenderer>();
        if (!s_sources.Contains(p_source)) s_sources.Add(p_source);
    }

    /// <summary>
    /// Removes band source.
    /// </summary>
    /// <param name="p_source">The source being removed.</param>
    public static void Remove(IBandSource p_source)
    {
        // Leaves the batches alone; a batch whose sources are all gone gets no vertices and is
        // disabled in the next LateUpdate.
        s_sources.Remove(p_source);
    }

    /// <summary>
    /// Removes the sources that belong to objects.
    /// </summary>
    public static void RemoveObjects()
    {
        // Only sources of type ObjectBands are removed; other sources stay registered.
        s_sources.RemoveAll(source => source is ObjectBands);
    }

    /// <summary>
    /// Hides all bands while set.
    /// </summary>
    public static bool Hidden;

    /// <summary>
    /// Builds a transparent HDRP/Lit material for an effect frame with its texture override applied.
    /// </summary>
    /// <param name="p_entry">The entry.</param>
    /// <param name="p_frame">The frame.</param>
    /// <param name="p_additive">Whether the effect adds instead of blending by alpha.</param>
    /// <param name="p_boost">The factor applied to the emissive colour.</param>
    public static Material LitEffectMaterial(TextureOverrides.Entry p_entry, Texture2D p_frame,
                                             bool p_additive, float p_boost)
    {
        var material = new Material(Shader.Find("HDRP/Lit")) { name = p_additive ? "Band lit additive" : "Band lit alpha" };
        material.SetTexture(BaseColorMap, p_frame);
        // White keeps the frame at its own colour.
        material.SetColor("_BaseColor", Color.white);
        material.SetFloat("_Smoothness", 0f);
        // _BlendMode 1 is Additive in HDRP/Lit.
        HDMaterial.SetSurfaceType(material, transparent: true);
        // 0 selects alpha blending.
        material.SetFloat("_BlendMode", p_additive ? 1f : 0f);
        material.SetFloat("_ZWrite", 0f);
        material.SetFloat("_TransparentZWrite", 0f);
        // Double-sided, no culling.
        material.SetFloat("_DoubleSidedEnable", 1f);
        material.SetFloat("_CullMode", 0f);
        material.SetFloat("_CullModeForward", 0f);
        material.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
        HDMaterial.SetAlphaClipping(material, true);
        // A cutoff of 1/255 discards only fully transparent pixels, such as the border EdgeCleared
        // makes.
        HDMaterial.SetAlphaCutoff(material, 1f / 255);
        // The override is applied after the defaults above so its values win; the emissive colour
        // it leaves is read back below.
        TextureOverrides.Apply(material, p_entry, p_frame);
        if (p_entry.Emissive)
        {
            // Scales whatever emissive colour the override set, e.g. red and green of (1, 0.5)
            // with boost 2 become (2, 1).
            material.SetColor("_EmissiveColor", material.GetColor("_EmissiveColor") * p_boost);
            material.SetFloat(EmissiveExposureWeight, 0.8f);
        }
        WorldFade.Adopt(material);
        return material;
    }

    /// <summary>True for cel names whose file part starts with "A9".</summary>
    public static bool IsEffectCel(string p_name)
    {
        if (string.IsNullOrEmpty(p_name)) return false;
        // LastIndexOfAny gives -1 when there is no separator, so the test then starts at index 0.
        int slash = p_name.LastIndexOfAny(new[] { '/', '\\' });
        // For "fx\a9spark" slash is 2 and "a9" at index 3 matches ignoring case; a file part
        // shorter than two characters, such as "x/A", never matches.
        return string.Compare(p_name, slash + 1, "A9", 0, 2, System.StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Builds a transparent, double-sided HDRP/Unlit material for effect bands.
    /// </summary>
    /// <param name="p_boost">The factor applied to the unlit colour.</param>
    /// <param name="p_additive">Whether the Band adds instead of blending by alpha.</param>
    public static Material EffectAlphaMaterial(float p_boost, bool p_additive)
    {
        var material = new Material(Shader.Find("HDRP/Unlit")) { name = p_additive ? "Band additive" : "Band alpha" };
        // Boost tints the frame, e.g. 1.5 brightens each channel by half; alpha stays 1.
        material.SetColor(UnlitColor, new Color(p_boost, p_boost, p_boost, 1f));
        HDMaterial.SetSurfaceType(material, transparent: true);
        material.SetFloat("_BlendMode", p_additive ? 1f : 0f);
        material.SetFloat("_ZWrite", 0f);
        material.SetFloat("_TransparentZWrite", 0f);
        material.SetFloat("_DoubleSidedEnable", 1f);
        material.SetFloat("_CullMode", 0f);
        material.SetFloat("_CullModeForward", 0f);
        HDMaterial.SetAlphaClipping(material, true);
        HDMaterial.SetAlphaCutoff(material, 1f / 255);
        material.SetFloat("_EnableFogOnTransparent", 1f);
        // Refreshes the shader keywords after the surface, blend and clip properties changed.
        HDMaterial.ValidateMaterial(material);
        WorldFade.Adopt(material);
        return material;
    }

    /// <summary>
    /// Builds a double-sided, alpha-clipped HDRP/Unlit material.
    /// </summary>
    /// <param name="p_boost">The factor applied to the unlit colour.</param>
    /// <param name="p_dither">Whether to dither; defaults to whether the archive is the 3dfx version.</param>
    public static Material DitheredUnlitMaterial(float p_boost, bool? p_dither = null)
    {
        var material = new Material(Shader.Find("HDRP/Unlit")) { name = "Band unlit dithered" };
        material.SetColor(UnlitColor, new Color(p_boost, p_boost, p_boost, 1f));
        material.SetFloat("_DoubleSidedEnable", 1f);
        material.SetFloat("_CullMode", 0f);
        material.SetFloat("_CullModeForward", 0f);
        HDMaterial.SetAlphaClipping(material, true);
        // A cutoff of -1 lets the clip test pass every pixel; otherwise pixels under half alpha
        // are cut. A null p_dither falls back to the global archive version, not the batch's
        // project.
        HDMaterial.SetAlphaCutoff(material, (p_dither ?? AlphaTextures) ? -1f : 0.5f);
        HDMaterial.ValidateMaterial(material);
        WorldFade.Adopt(material);
        return material;
    }

    /// <summary>
    /// Per-key render state: Material is the base cutout, Alpha, Additive and Dithered are variants
    /// built on demand, Blended is the one on the renderer and Shown the frame last set on
    /// Material.
    /// </summary>
    private sealed class Batch
    {
        public Mesh Mesh;
        public Material Material;
        public MeshRenderer Renderer;
        /// <summary>
        /// Compared by reference every frame; a new frame triggers the override lookup and
        /// retexturing in LateUpdate.
        /// </summary>
        public Texture2D Shown;
        /// <summary>The entry the holder applies — compared by reference, so a texture that gains
        /// or loses its entry mid-run drops the batch's blend materials.</summary>
        public TextureOverrides.Entry Entry;
        public bool Emissive;
        /// <summary>
        /// Null forces ChooseBlend to push the frame again and reassign the renderer's material.
        /// </summary>
        public Material Blended;
        public Material Alpha;
        public Material Additive;
        public Material Dithered;
        public bool Unlit;
        public MWImporter.PrjFile Prj;
        public bool CardFrames;
        public MeshRenderer Twin;
        public Material TwinMaterial;
        /// <summary>
        /// -1 means no twin material matches the current kind; otherwise one of the Twin constants
        /// below.
        /// </summary>
        public int TwinKind = -1;
        /// <summary>
        /// Cleared at the start of each LateUpdate and refilled by Add: four vertices, four UVs and
        /// twelve indices per band.
        /// </summary>
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int> Triangles = new List<int>();
    }

    /// <summary>
    /// Twin material kinds; when the settings move to another kind the twin material is destroyed
    /// and rebuilt.
    /// </summary>
    private const int TwinDithered = 0;
    private const int TwinAlpha = 1;
    private const int TwinAdditive = 2;

    /// <summary>
    /// Loaded from Resources by the first card-frames batch; a failed load leaves it null, so each
    /// later card-frames batch tries again.
    /// </summary>
    private static Shader s_dithered;

    /// <summary>
    /// NameToLayer yields -1 when the layer isn't defined; ReflectionTwin checks for that. Looked
    /// up on every access.
    /// </summary>
    public static int NoRecursiveLayer => LayerMask.NameToLayer("NoRecursive");

    /// <summary>A cached copy of the frame whose alpha is scaled by its luminance.</summary>
    private static Texture2D BrightnessAlpha(Texture2D p_frame)
    {
        // A destroyed cached copy compares equal to null and is rebuilt.
        if (s_brightness.TryGetValue(p_frame, out Texture2D cached) && cached != null) return cached;

        var pixels = TextureOverrides.Pixels(p_frame);
        for (int i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            // Rec. 709 weights sum to 1, so luma runs 0 to 1: white keeps its alpha, while pure
            // red at alpha 255 gives 0.2126 and alpha round(54.2) = 54.
            float luma = (0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b) / 255f;
            pixels[i].a = (byte)Mathf.RoundToInt(p.a * luma);
        }
        cached = new Texture2D(p_frame.width, p_frame.height, TextureFormat.RGBA32, p_frame.mipmapCount > 1)
        { name = p_frame.name + " brightness alpha" };
        cached.wrapMode = p_frame.wrapMode;
        cached.filterMode = p_frame.filterMode;
        cached.anisoLevel = p_frame.anisoLevel;
        cached.SetPixels32(pixels);
        cached.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        TextureMods.CopyLogicalSize(p_frame, cached);
        s_brightness[p_frame] = cached;
        return cached;
    }

    /// <summary>Reflection twin: a copy of the batch's mesh on the hidden layer, shown
    /// while the batch is emissive and recursive reflections are on; its material
    /// follows the effect settings.</summary>
    private static void ReflectionTwin(Batch p_batch, GraphicsConfig.Settings p_settings, float p_boost,
                                Texture2D p_frame)
    {
        int hidden = ViewHiddenTwin.HiddenLayer;
        // Mirroring needs an emissive frame, both layers defined and recursive reflections on; the
        // batch itself moves to the NoRecursive layer while mirrored and back to layer 0
        // otherwise.
        bool mirrored = p_batch.Emissive && hidden >= 0 && NoRecursiveLayer >= 0
            && p_settings.Recursive;
        p_batch.Renderer.gameObject.layer = mirrored ? NoRecursiveLayer : 0;
        if (!mirrored)
        {
            // The twin is only disabled, so turning mirroring back on reuses its GameObject.
            if (p_batch.Twin != null) p_batch.Twin.enabled = false;
            return;
        }

        if (p_batch.Twin == null)
        {
            // A child of the batch renderer at identity local transform sharing the batch mesh, so
            // each rebuild shows in both without copying.
            var go = new GameObject("Band reflection") { layer = hidden };
            go.transform.SetParent(p_batch.Renderer.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = p_batch.Mesh;
            p_batch.Twin = go.AddComponent<MeshRenderer>();
            p_batch.Twin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p_batch.Twin.receiveShadows = false;
            p_batch.Twin.rayTracingMode = UnityEngine.Experimental.Rendering.RayTracingMode.DynamicGeometry;
        }

        // No alpha effects gives dithered; alpha with additive gives additive; alpha alone gives
        // alpha.
        int kind = !p_settings.alphaEffects ? TwinDithered
            : (p_settings.additiveEffects ? TwinAdditive : TwinAlpha);
        if (p_batch.TwinKind != kind && p_batch.TwinMaterial != null)
        {
            Object.Destroy(p_batch.TwinMaterial);
            p_batch.TwinMaterial = null;
        }
        if (p_batch.TwinMaterial == null)
        {
            p_batch.TwinMaterial = kind == TwinDithered
                ? DitheredUnlitMaterial(p_boost, p_batch.CardFrames)
                : EffectAlphaMaterial(p_boost, p_additive: false);
            p_batch.TwinMaterial.name = "Band reflection";
            p_batch.TwinKind = kind;
        }
        var brightness = kind == TwinAdditive ? BrightnessAlpha(p_frame) : p_frame;
        // The texture is reassigned only when it changed.
        if (p_batch.TwinMaterial.GetTexture(UnlitColorMap) != brightness)
            p_batch.TwinMaterial.SetTexture(UnlitColorMap, brightness);
        p_batch.Twin.sharedMaterial = p_batch.TwinMaterial;
        p_batch.Twin.enabled = true;
    }

    /// <summary>Picks the batch's material from the effect settings: without alpha effects the
    /// batch's own cutout (dithered when unlit), with them the alpha material, or the additive
    /// one for an emissive frame; the frame goes onto the one chosen, and the reflection twin
    /// follows.</summary>
    private static void ChooseBlend(Batch p_batch, float p_boost, Texture2D p_frame)
    {
        // Read every frame, so a settings toggle takes effect on the next LateUpdate.
        var settings = GraphicsConfig.Current;
        Material chosen;
        if (!settings.alphaEffects)
        {
            // Dithered is built once and kept: DropBlended does not destroy it.
            if (p_batch.Unlit && p_batch.Dithered == null)
                p_batch.Dithered = DitheredUnlitMaterial(p_boost, p_batch.CardFrames);
            chosen = p_batch.Unlit ? p_batch.Dithered : p_batch.Material;
        }
        else if (settings.additiveEffects && p_batch.Emissive)
        {
            // Only emissive frames go additive; others use the alpha material even with additive
            // effects on.
            if (p_batch.Additive == null) p_batch.Additive = EffectMaterial(p_batch, p_frame, true, p_boost);
            chosen = p_batch.Additive;
        }
        else
        {
            if (p_batch.Alpha == null) p_batch.Alpha = EffectMaterial(p_batch, p_frame, false, p_boost);
            chosen = p_batch.Alpha;
        }

        // The frame and override reach a material only when the chosen one changes; LateUpdate
        // resets Blended on every new frame, so this runs once per frame change.
        if (chosen != p_batch.Blended)
        {
            // Unlit materials sample _UnlitColorMap, lit ones _BaseColorMap.
            if (chosen.HasProperty(UnlitColorMap)) chosen.SetTexture(UnlitColorMap, p_frame);
            else chosen.SetTexture(BaseColorMap, p_frame);
            // The base material is skipped because LateUpdate already textured it.
            if (p_batch.Entry != null && chosen != p_batch.Material) TextureOverrides.ShowFrame(chosen, p_batch.Entry, p_frame);
            p_batch.Blended = chosen;
            p_batch.Renderer.sharedMaterial = chosen;
        }
        // Runs every frame even when the choice is unchanged, so layer and twin follow the
        // settings at once.
        ReflectionTwin(p_batch, settings, p_boost, p_frame);
    }

    /// <summary>A batch's alpha or additive material: lit with the frame's override where it has
    /// one and the batch is not unlit, else unlit.</summary>
    private static Material EffectMaterial(Batch p_batch, Texture2D p_frame, bool p_additive, float p_boost)
    {
        // Lit needs an override entry because LitEffectMaterial applies it.
        return p_batch.Entry != null && !p_batch.Unlit
            ? LitEffectMaterial(p_batch.Entry, p_frame, p_additive, p_boost)
            : EffectAlphaMaterial(p_boost, p_additive);
    }

    /// <summary>
    /// Runs after every Update, so camera and sources are in their moved positions. Three passes:
    /// empty all batches, append quads for visible bands, then per batch pick the frame, refresh
    /// materials and upload the mesh.
    /// </summary>
    void LateUpdate()
    {
        // Clearing keeps the lists' capacity for the next rebuild.
        foreach (var batch in batches.Values)
        {
            batch.Vertices.Clear();
            batch.Uvs.Clear();
            batch.Triangles.Clear();
        }

        var camera = Camera.main;
        var eye = camera != null ? camera.transform.position : Vector3.zero;
        // With no main camera or Hidden set, every batch stays empty and the last pass disables
        // all renderers.
        if (camera != null && !Hidden)
        {
            foreach (var source in s_sources)
            {
                if (!source.Visible) continue;
                var matrix = source.Matrix;
                foreach (var band in source.Bands)
                {
                    // Bands whose animation isn't drawn this frame are skipped, which can leave
                    // their batch empty.
                    if (!AnimatedTextures.For(source.Prj).IsDrawn(band.Animation)) continue;
                    // BatchFor may add to batches here, which is allowed because this loop walks
                    // s_sources, not batches.
                    Add(BatchFor(source.Prj, band.Animation, source.Boost, source.Unlit,
                                 source.Template), band, matrix, eye);
                }
            }
        }

        foreach (var pair in batches)
        {
            var batch = pair.Value;
            // An empty batch gets no texture; card-frames projects take the alpha frame, others
            // the regular one.
            Texture2D texture = batch.Vertices.Count == 0 ? null
                : (batch.CardFrames ? AnimatedTextures.CurrentAlphaTexture(batch.Prj, pair.Key.Item2)
                                    : AnimatedTextures.CurrentTexture(batch.Prj, pair.Key.Item2, true));
            texture = EdgeCleared(texture);
            // Hidden when no band of the batch was added this frame.
            batch.Renderer.enabled = texture != null;
            if (texture == null)
            {
                if (batch.Twin != null) batch.Twin.enabled = false;
                continue;
            }
            if (texture != batch.Shown)
            {
                // The override is looked up by the current cel name, not by the texture.
                var entry = TextureOverrides.For(AnimatedTextures.CurrentCelName(batch.Prj, pair.Key.Item2));
                if (!ReferenceEquals(entry, batch.Entry))
                {
                    batch.Entry = entry;
                    // The blended and twin materials carry the old entry's settings, so they are
                    // destroyed and rebuilt on demand.
                    DropBlended(batch);
                }
                // A frame without an entry counts as not emissive; emissive frames cast no
                // shadows, others cast two-sided ones.
                batch.Emissive = entry is { Emissive: true };
                batch.Renderer.shadowCastingMode = batch.Emissive
                    ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                bool first = batch.Shown == null;
                batch.Material.SetTexture(BaseColorMap, texture);
                // The dithered cutout material of card frames gets no emissive map.
                if (batch.Material.HasProperty(EmissiveColorMap) && !batch.CardFrames)
                    batch.Material.SetTexture(EmissiveColorMap, texture);
                if (first) WorldFade.Validate(batch.Material);
                batch.Shown = texture;
                // Forces ChooseBlend to put the new frame onto whichever variant it picks.
                batch.Blended = null;
            }
            // Item3 of the key is the boost.
            ChooseBlend(batch, pair.Key.Item3, texture);
            var mesh = batch.Mesh;
            // Clearing first keeps the old triangles from pointing past a smaller new vertex list.
            mesh.Clear();
            mesh.SetVertices(batch.Vertices);
            mesh.SetUVs(0, batch.Uvs);
            mesh.SetTriangles(batch.Triangles, 0);
            // Bounds are recomputed for culling, since the quads move every frame.
            mesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Only the blended variants go; the base Material and Dithered survive.
    /// </summary>
    private static void DropBlended(Batch p_batch)
    {
        if (p_batch.Alpha != null) { Object.Destroy(p_batch.Alpha); p_batch.Alpha = null; }
        if (p_batch.Additive != null) { Object.Destroy(p_batch.Additive); p_batch.Additive = null; }
        if (p_batch.TwinMaterial != null) { Object.Destroy(p_batch.TwinMaterial); p_batch.TwinMaterial = null; }
        p_batch.Blended = p_batch.Alpha = p_batch.Additive = null;
        // Makes ReflectionTwin rebuild its material on the next call.
        p_batch.TwinKind = -1;
    }

    private BandRenderer.Batch BatchFor(MWImporter.PrjFile p_prj, int p_animation, float p_boost, bool p_unlit, Material p_template)
    {
        // The template and card-frames choice matter only when a batch is created.
        if (batches.TryGetValue((p_prj, p_animation, p_boost, p_unlit), out Batch batch)) return batch;

        bool cardFrames = CardFrames(p_prj);
        var go = new GameObject($"Band {p_animation} x{p_boost}",
            typeof(MeshFilter), typeof(MeshRenderer));
        // Parented to this renderer, so the batch objects are destroyed with it.
        go.transform.SetParent(transform, false);
        batch = new Batch
        {
            Mesh = new Mesh { name = "Bands " + p_animation, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 },
            Material = BandMaterial(p_template, p_boost, cardFrames),
            Renderer = go.GetComponent<MeshRenderer>(),
            Unlit = p_unlit,
            Prj = p_prj,
            CardFrames = cardFrames,
        };
        // Rebuilt every frame.
        batch.Mesh.MarkDynamic();
        go.GetComponent<MeshFilter>().sharedMesh = batch.Mesh;
        batch.Renderer.sharedMaterial = batch.Material;
        // Off until LateUpdate sets it from the frame's entry.
        batch.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        batch.Renderer.receiveShadows = false;
        batch.Renderer.rayTracingMode = UnityEngine.Experimental.Rendering.RayTracingMode.DynamicGeometry;
        batches[(p_prj, p_animation, p_boost, p_unlit)] = batch;
        return batch;
    }

    private static void Add(Batch p_batch, Band p_band, Matrix4x4 p_matrix, Vector3 p_eye)
    {
        // Band endpoints go from source space to world space.
        var start = p_matrix.MultiplyPoint3x4(p_band.Start);
        var end = p_matrix.MultiplyPoint3x4(p_band.End);
        var mid = (start + end) * 0.5f;
        // Perpendicular to both the view direction and the band, with magnitude half the band
        // length times the sine of their angle: a band from (0,0,0) to (0,2,0) seen from (0,1,5)
        // gives (-1,0,0), a quad 2 wide; seen end-on it collapses to a line.
        var width = Vector3.Cross((p_eye - mid).normalized, end - start) * 0.5f;

        // Index of this quad's first vertex, used as the base for its triangles.
        int i = p_batch.Vertices.Count;
        p_batch.Vertices.Add(start - width);
        p_batch.Vertices.Add(start + width);
        p_batch.Vertices.Add(end + width);
        p_batch.Vertices.Add(end - width);

        // Flip mirrors u only; v runs 1 at the start to 0 at the end either way.
        if (p_band.Flip)
        {
            p_batch.Uvs.Add(new Vector2(1, 1));
            p_batch.Uvs.Add(new Vector2(0, 1));
            p_batch.Uvs.Add(new Vector2(0, 0));
            p_batch.Uvs.Add(new Vector2(1, 0));
        }
        else
        {
            p_batch.Uvs.Add(new Vector2(0, 1));
            p_batch.Uvs.Add(new Vector2(1, 1));
            p_batch.Uvs.Add(new Vector2(1, 0));
            p_batch.Uvs.Add(new Vector2(0, 0));
        }

        // Each triangle appears in both windings, so the quad shows from both sides whatever the
        // material culls.
        foreach (var t in new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 })
        {
            p_batch.Triangles.Add(i + t);
        }
    }

    private static Material BandMaterial(Material p_template, float p_boost, bool p_cardFrames)
    {
        // Card frames use the dithered cutout shader at full brightness, with boost in the base
        // colour.
        if (p_cardFrames)
        {
            if (s_dithered == null)
                s_dithered = Resources.Load<Shader>("Shaders/DitheredCutout");
            if (s_dithered != null)
            {
                var material = new Material(s_dithered) { name = "Band" };
                material.SetVector(BaseColor, new Vector4(p_boost, p_boost, p_boost, 1f));
                material.SetFloat("_FullBright", 1f);
                material.SetTextureScale(BaseColorMap, Vector2.one);
                HDMaterial.ValidateMaterial(material);
                return material;
            }
            // Falls through to the lit material below.
            Debug.LogError("BandRenderer: Shaders/DitheredCutout didn't load; bands clip at half alpha.");
        }

        // The template is copied only when it has an emissive map; otherwise a plain HDRP/Lit is
        // built.
        var result = p_template != null && p_template.HasProperty(EmissiveColorMap)
            ? new Material(p_template) : new Material(Shader.Find("HDRP/Lit"));
        result.name = "Band";
        result.SetTextureScale(BaseColorMap, Vector2.one);
        result.SetTextureOffset(BaseColorMap, Vector2.zero);
        // Black base colour leaves the frame visible only through the boosted emissive channel.
        result.SetColor(BaseColor, new Color(0, 0, 0, 1));
        if (result.HasProperty(EmissiveColorMap))
        {
            result.SetTextureScale(EmissiveColorMap, Vector2.one);
            result.SetTextureOffset(EmissiveColorMap, Vector2.zero);
            result.SetVector(EmissiveColor, new Vector4(p_boost, p_boost, p_boost, 1f));
            result.SetFloat(EmissiveExposureWeight, 0f);
        }
        HDMaterial.SetAlphaClipping(result, true);
        // Pixels under half alpha are cut.
        HDMaterial.SetAlphaCutoff(result, 0.5f);
        HDMaterial.ValidateMaterial(result);
        WorldFade.Adopt(result);
        return result;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
        // Batch GameObjects go with this one as children, but meshes and materials are separate
        // assets and must be destroyed here.
        foreach (var batch in batches.Values)
        {
            Object.Destroy(batch.Mesh);
            Object.Destroy(batch.Material);
            if (batch.Alpha != null) Object.Destroy(batch.Alpha);
            if (batch.Additive != null) Object.Destroy(batch.Additive);
            if (batch.Dithered != null) Object.Destroy(batch.Dithered);
            if (batch.TwinMaterial != null) Object.Destroy(batch.TwinMaterial);
        }
    }
}
