using UnityEngine;

/// <summary>
/// A face's color as <see cref="ColorFaceRules"/> resolve a material word: a palette entry (lit or
/// unlit), the mesh's vertex palette, or the face's own color.
/// </summary>
public struct ColorFace
{
    public enum Kind
    {
        PaletteEntry,
        VertexPalette,
        FaceColor,
    }

    public Kind What;

    /// <summary>The palette entry, for <see cref="Kind.PaletteEntry"/>.</summary>
    public int Entry;

    /// <summary>Drawn at full brightness, without lighting.</summary>
    public bool Unlit;

    /// <summary>The face's own color, for <see cref="Kind.FaceColor"/>.</summary>
    public Color32 Color;
}
