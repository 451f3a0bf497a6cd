using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>
/// The materials shared by every rendered shape, plus the animation bookkeeping that drives
/// them.
///
/// Each distinct (animation, transparency) pair gets one material, and every face of every
/// shape showing that animation shares it. Each update, the material takes the animation's
/// current texture. While there is no texture, the material's colour is fully transparent.
///
/// The class keeps its own list of the materials it makes, so that they can all be released.
/// </summary>
public sealed class ShapeMaterials {
    private static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    private readonly Material template;
    private readonly PrjFile prj;
    private readonly Dictionary<int, Material> animated = new Dictionary<int, Material>();
    private readonly Dictionary<int, Texture2D> shown = new Dictionary<int, Texture2D>();
    private readonly List<Material> owned = new List<Material>();

    public ShapeMaterials(PrjFile p_prj, Material p_template) {
        prj = p_prj;
        template = p_template;
    }

    public Material ForAnimation(int p_index, bool p_transparent) {
        // The index takes the low 12 bits and transparency the 0x1000 bit, so index 0x2A
        // transparent gives 0x102A. Show unpacks it the same way, and ShapeMesh builds its part
        // keys identically.
        int key = p_index | (p_transparent ? 0x1000 : 0);
        if (!animated.TryGetValue(key, out var material)) {
            material = Make($"Anim {p_index:x3}{(p_transparent ? " clear" : "")}");
            animated[key] = material;
            // Set the current frame at once, so a new material starts textured or fully
            // transparent rather than showing the template.
            Show(key, material);
        }
        return material;
    }

    /// <summary>
    /// This is not cached, so every call makes a new material. It is left out of animated, so
    /// Update never retextures it.
    /// </summary>
    public Material ForColors(Texture2D p_strip) {
        var material = Make("Colors");
        SetTexture(material, p_strip);
        return material;
    }

    /// <summary>Call once per frame.</summary>
    public void Update() {
        foreach (var pair in animated) Show(pair.Key, pair.Value);
    }

    private void Show(int p_key, Material p_material) {
        var texture = AnimatedTextures.CurrentTexture(prj, p_key & 0xFFF, (p_key & 0x1000) != 0);
        // On a key's first call there is no entry yet, so the colour is always set once, even
        // while the texture is null.
        if (shown.TryGetValue(p_key, out var current) && current == texture) return;
        shown[p_key] = texture;
        if (texture != null) SetTexture(p_material, texture);
        // Without its texture an animated face is invisible, so its colour is fully transparent.
        p_material.SetColor(BaseColor, texture != null ? Color.white : new Color(1f, 1f, 1f, 0f));
    }

    private Material Make(string p_name) {
        var material = new Material(template) { name = p_name };
        WorldFade.Adopt(material);
        owned.Add(material);
        return material;
    }

    private static void SetTexture(Material p_material, Texture p_texture) {
        // This falls back to mainTexture for templates without _BaseColorMap.
        if (p_material.HasProperty(BaseColorMap)) p_material.SetTexture(BaseColorMap, p_texture);
        else p_material.mainTexture = p_texture;
    }

    /// <summary>
    /// Releases the materials. Destroying a shape frees its mesh, but the material mounted on
    /// it is not its; one is kept per animation, and most shapes share them.
    /// </summary>
    public void Destroy() {
        foreach (var material in owned) Object.Destroy(material);
        owned.Clear();
        // Clearing these makes a later ForAnimation build fresh materials instead of returning
        // destroyed ones.
        animated.Clear();
        shown.Clear();
    }
}
