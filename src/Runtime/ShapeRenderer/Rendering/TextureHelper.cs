using System;
using MWImporter;
using UnityEngine;

/// <summary>
/// A CEL of the running installation's archive as the world's BMPJ records and the texture dump
/// hold it: an 8-bit cel as its xel pixels, to be given a palette by <see cref="ProcessXEL"/>; a
/// 16-bit, TEX or SGL cel as an opaque and a clear texture.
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

    /// <summary>The CEL at <paramref name="p_path"/> ("CEL/NAME"); with <paramref name="flip"/> its
    /// textures' rows run bottom-up, as Unity's textures do, else as the cel stores them.</summary>
    public static TextureInfo GetTexture(string p_path, bool flip)
    {
        MWArchive archive = MWArchive.Instance;
        string name = p_path.Substring(p_path.IndexOf('/') + 1);
        int id = archive.Find("CEL", name);
        return Decode(archive.Prj, id > 0 ? PrjCache.Resource(archive.Prj, "CEL", id) : null, p_path, flip);
    }

    /// <summary>A cel's bytes decoded as <paramref name="p_prj"/>'s edition stores its cels.</summary>
    internal static TextureInfo Decode(PrjFile p_prj, byte[] p_data, string p_name, bool p_flip)
    {
        TextureInfo info = new TextureInfo { name = p_name };
        AssetSource source = AssetSource.Of(p_prj);
        if (p_data == null || p_data.Length < 4)
        {
            return info;
        }

        if (GameEditions.TexCels(source.Edition) && TexCel.Is(p_data))
        {
            TexCel.Image image = TexCel.Read(p_data);
            if (image != null)
            {
                info.width = image.Width;
                info.height = image.Height;
                info.hasAlpha = image.Flags != 0;
                info.texture = Make(TexCel.Pixels(image, false, p_flip), image.Width, image.Height, p_name);
                info.transparentTexture = Make(TexCel.Pixels(image, true, p_flip), image.Width, image.Height, p_name);
            }
            return info;
        }

        if (source.Version == MWArchive.ArchiveVersion.MW_DOS)
        {
            // A height and a width, then one palette index a texel.
            info.height = BitConverter.ToInt16(p_data, 0);
            info.width = BitConverter.ToInt16(p_data, 2);
            info.xelPixels = new byte[Math.Max(0, Math.Min(info.height * info.width, p_data.Length - 4))];
            Buffer.BlockCopy(p_data, 4, info.xelPixels, 0, info.xelPixels.Length);
            return info;
        }

        if (GameEditions.SglCels(source.Edition))
        {
            SglTexture.Map map = SglTexture.Decode(p_data, 0);
            if (map != null)
            {
                info.width = info.height = map.Size;
                info.texture = Make(map.Opaque, map.Size, map.Size, p_name);
                info.transparentTexture = Make(map.Clear, map.Size, map.Size, p_name);
            }
            return info;
        }

        // A width and a height, then 16-bit texels: ARGB 1555 on the editions that store alpha, else
        // RGB 555 with black as the clear colour.
        int width = BitConverter.ToUInt16(p_data, 0), height = BitConverter.ToUInt16(p_data, 2);
        if (width == 0 || height == 0 || p_data.Length < 4 + width * height * 2)
        {
            return info;
        }

        bool argb1555 = GameEditions.Argb1555Cels(source.Edition);
        Color32[] opaque = new Color32[width * height], clear = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            int row = (p_flip ? height - 1 - y : y) * width;
            for (int x = 0; x < width; x++)
            {
                int texel = BitConverter.ToUInt16(p_data, 4 + (y * width + x) * 2);
                Color32 color = new Color32((byte)((texel >> 10 & 31) * 255 / 31), (byte)((texel >> 5 & 31) * 255 / 31), (byte)((texel & 31) * 255 / 31), 255);
                opaque[row + x] = color;
                color.a = (byte)((argb1555 ? (texel & 0x8000) != 0 : (texel & 0x7FFF) != 0) ? 255 : 0);
                clear[row + x] = color;
            }
        }

        info.width = width;
        info.height = height;
        info.texture = Make(opaque, width, height, p_name);
        info.transparentTexture = Make(clear, width, height, p_name);
        return info;
    }

    /// <summary>
    /// A copy of <paramref name="p_info"/> whose texture is its xel pixels through the palette; the
    /// info itself when it has no xel pixels.
    /// </summary>
    public static TextureInfo ProcessXEL(TextureInfo p_info, MWColFile p_palette)
    {
        return Paletted(p_info, p_palette.colors);
    }

    internal static TextureInfo Paletted(TextureInfo p_info, Color[] p_palette)
    {
        if (p_info.xelPixels == null || p_info.width <= 0 || p_info.height <= 0)
        {
            return p_info;
        }

        // The first dimension runs across, as the xels lie.
        Color32[] colors = new Color32[p_info.width * p_info.height];
        for (int i = 0; i < colors.Length && i < p_info.xelPixels.Length; i++)
        {
            colors[i] = p_palette[p_info.xelPixels[i]];
        }

        Texture2D texture = Make(colors, p_info.height, p_info.width, p_info.name);
        return new TextureInfo
        {
            name = p_info.name,
            texture = texture,
            transparentTexture = texture,
            xelPixels = p_info.xelPixels,
            width = p_info.width,
            height = p_info.height,
        };
    }

    private static Texture2D Make(Color32[] p_pixels, int p_width, int p_height, string p_name)
    {
        Texture2D texture = new Texture2D(p_width, p_height, TextureFormat.RGBA32, true) { name = p_name, filterMode = FilterMode.Trilinear };
        texture.SetPixels32(p_pixels);
        texture.Apply(true, false);
        return texture;
    }
}
