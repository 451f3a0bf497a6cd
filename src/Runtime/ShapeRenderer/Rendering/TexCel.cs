using System;
using UnityEngine;

/// <summary>
/// The "tex" cels of the Titanium 16-bit and Mercenaries 3D Enhanced editions: the text "1.2" and a
/// zero, the width, height and flags as 16-bit values, then the texels, rows from the top. Flags of
/// zero mean opaque RGB 555 texels; any other flags, ARGB 4444 texels whose alpha counts.
/// </summary>
public static class TexCel
{
    private const int HeaderSize = 10;

    /// <summary>A decoded tex cel: its size, its flags and its 16-bit texels.</summary>
    public sealed class Image
    {
        public int Width;
        public int Height;
        public int Flags;
        public ushort[] Texels;
    }

    /// <summary>Whether the data begins as a tex cel does.</summary>
    public static bool Is(byte[] p_data)
    {
        return p_data != null && p_data.Length >= HeaderSize && p_data[0] == '1' && p_data[1] == '.' && p_data[2] == '2';
    }

    /// <summary>The cel, or null when the data isn't one or is cut short.</summary>
    public static Image Read(byte[] p_data)
    {
        if (!Is(p_data))
        {
            return null;
        }

        Image image = new Image
        {
            Width = BitConverter.ToUInt16(p_data, 4),
            Height = BitConverter.ToUInt16(p_data, 6),
            Flags = BitConverter.ToUInt16(p_data, 8),
        };

        if (image.Width == 0 || image.Height == 0 || p_data.Length < HeaderSize + image.Width * image.Height * 2)
        {
            return null;
        }

        image.Texels = new ushort[image.Width * image.Height];
        Buffer.BlockCopy(p_data, HeaderSize, image.Texels, 0, image.Texels.Length * 2);
        return image;
    }

    /// <summary>The texels as colours: opaque, or with the cel's alpha; flipped, the bottom row comes
    /// first as Unity's textures have it.</summary>
    public static Color32[] Pixels(Image p_image, bool p_alpha, bool p_flip)
    {
        Color32[] pixels = new Color32[p_image.Texels.Length];
        for (int y = 0; y < p_image.Height; y++)
        {
            int dest = (p_flip ? p_image.Height - 1 - y : y) * p_image.Width;
            for (int x = 0; x < p_image.Width; x++)
            {
                int texel = p_image.Texels[y * p_image.Width + x];
                Color32 color = p_image.Flags == 0
                    ? new Color32((byte)((texel >> 10 & 31) * 255 / 31), (byte)((texel >> 5 & 31) * 255 / 31), (byte)((texel & 31) * 255 / 31), 255)
                    : new Color32((byte)((texel >> 8 & 15) * 17), (byte)((texel >> 4 & 15) * 17), (byte)((texel & 15) * 17), (byte)((texel >> 12 & 15) * 17));
                if (!p_alpha)
                {
                    color.a = 255;
                }

                pixels[dest + x] = color;
            }
        }

        return pixels;
    }
}
