using MWImporter;
using UnityEngine;

/// <summary>
/// How a material word addresses a face's color. The word's high bits are the mode, its low
/// four bits a palette row; the rules differ by archive version.
/// </summary>
public abstract class ColorFaceRules
{
    /// <summary>
    /// The rules an archive was authored for.
    /// </summary>
    public static ColorFaceRules For(MWImporter.MWArchive.ArchiveVersion p_version)
    {
        // Only the default version uses the software rules; every other version uses the card
        // rules.
        return p_version != default(MWImporter.MWArchive.ArchiveVersion) ? (ColorFaceRules)Card : Software;
    }

    /// <summary>
    /// The rules of the software renderer.
    /// </summary>
    public static readonly ColorFaceRules Software = new SoftwareColorFaceRules();

    /// <summary>
    /// The rules of the card renderer.
    /// </summary>
    public static readonly ColorFaceRules Card = new CardColorFaceRules();

    /// <summary>
    /// The word's mode (high bits).
    /// </summary>
    protected static int Mode(int p_materialId)
    {
        // Everything above the low nibble is the mode: 0x14 is mode 1, row 4.
        return p_materialId >> 4;
    }

    /// <summary>The word's low four bits: the palette row.</summary>
    protected static int Row(int p_materialId)
    {
        return p_materialId & 0xF;
    }

    /// <summary>The face color a material word gives; false when the word's mode has no rule.</summary>
    public abstract bool TryResolve(int p_materialId, int p_textureId, bool p_hasColor,
        Color32 p_color, out ColorFace p_face);
}

/// <summary>The software renderer's rules: modes 0 and 1 address a palette entry, mode 4 the
/// vertex palette.</summary>
public sealed class SoftwareColorFaceRules : ColorFaceRules
{
    /// <summary>Mode 0: an unlit palette entry; mode 1: a shaded palette entry; mode 4: the
    /// vertex palette.</summary>
    public override bool TryResolve(int p_materialId, int p_textureId, bool p_hasColor, Color32 p_color,
        out ColorFace p_face)
    {
        p_face = default;
        int mode = Mode(p_materialId);
        if (mode == 0)
        {
            // Unlit: the row, and the texture id's high nibble as the column.
            p_face = new ColorFace { What = ColorFace.Kind.PaletteEntry, Entry = (Row(p_materialId) << 4) | (p_textureId >> 4), Unlit = true };
            return true;
        }

        if (mode == 1)
        {
            // With light 128 and texture 255: 128·127/1088 = 14 in integer division. Texture 0
            // gives column 0.
            p_face = new ColorFace { What = ColorFace.Kind.PaletteEntry, Entry = (Row(p_materialId) << 4) | Shade(128, p_textureId) };
            return true;
        }

        // The vertex palette: the mesh carries the colors.
        if (mode == 4)
        {
            p_face = new ColorFace { What = ColorFace.Kind.VertexPalette };
            return true;
        }

        // Any other mode is left to the caller.
        return false;
    }

    /// <summary>
    /// The palette column for a light and a value, clamped to the row's 16 entries.
    /// </summary>
    private static int Shade(int p_light, int p_value)
    {
        return Mathf.Clamp(p_light * (p_value >> 1) / 1088, 0, 15);
    }
}

/// <summary>
/// The card renderer's rules: modes 0 and 1 address a palette entry, mode 4 the face's own color.
/// </summary>
public sealed class CardColorFaceRules : ColorFaceRules
{
    /// <summary>
    /// Card-renderer color rules; mode 4 uses the face's own color, not the vertex palette.
    /// </summary>
    public override bool TryResolve(int p_materialId, int p_textureId, bool p_hasColor, 
        Color32 p_color, out ColorFace p_face)
    {
        p_face = default;
        int mode = Mode(p_materialId);
        if (mode == 0)
        {
            // The palette entry, unlit.
            p_face = new ColorFace { What = ColorFace.Kind.PaletteEntry, Entry = (Row(p_materialId) << 4) | (p_textureId >> 4), Unlit = true };
            return true;
        }

        // Mode 1: the palette row's bright end.
        if (mode == 1)
        {
            // Column 15 always; the texture id plays no part here.
            p_face = new ColorFace { What = ColorFace.Kind.PaletteEntry, Entry = (Row(p_materialId) << 4) | 15 };
            return true;
        }

        // Mode 4: the face's own color.
        if (mode == 4)
        {
            // With no face color the word stays unresolved rather than falling back to a default.
            if (!p_hasColor) return false;
            p_face = new ColorFace { What = ColorFace.Kind.FaceColor, Color = p_color };
            return true;
        }

        return false;
    }
}
