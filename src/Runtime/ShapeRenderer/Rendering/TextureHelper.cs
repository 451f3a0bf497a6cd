using MWImporter;
using UnityEngine;

/// <summary>
/// A CEL of the running installation's archive in the `table` form the world's BMPJ records and the
/// texture dump hold, as <see cref="CelTextures.Table"/> decodes it: an 8-bit cel as its xel pixels, to
/// be given a palette by <see cref="ProcessXEL"/>; a 16-bit, TEX or SGL cel as an opaque and a clear texture.
/// </summary>
public static class TextureHelper
{
    /// <summary>A CEL's textures and, for an 8-bit cel, its xel pixels and their dimensions.</summary>
    public sealed class TextureInfo
    {
        public string name;
        public Texture2D texture;
        public Texture2D transparentTexture;
        public Texture normal;
        public byte[] xelPixels;
        public int width;
        public int height;
        public bool replaced;
        public bool hasAlpha;
    }

    /// <summary>The CEL at <paramref name="p_path"/> ("CEL/NAME"), without a palette. The rows lie as
    /// <see cref="CelTextures"/> lays out each format's table form, whatever <paramref name="flip"/> asks.</summary>
    public static TextureInfo GetTexture(string p_path, bool flip)
    {
        MWArchive archive = MWArchive.Instance;
        return CelTextures.Table(archive.Prj, archive.Find("CEL", p_path.Substring(p_path.IndexOf('/') + 1)), null);
    }

    /// <summary>
    /// The same CEL with its xel pixels through the palette (or a mod's replacement); the info itself
    /// when it has no xel pixels.
    /// </summary>
    public static TextureInfo ProcessXEL(TextureInfo p_info, MWColFile p_palette)
    {
        if (p_info.xelPixels == null)
        {
            return p_info;
        }

        MWArchive archive = MWArchive.Instance;
        return CelTextures.Table(archive.Prj, archive.Find("CEL", p_info.name.Substring(p_info.name.IndexOf('/') + 1)), p_palette.colors);
    }
}
