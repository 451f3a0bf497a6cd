using System;
using UnityEngine;

/// <summary>
/// The PowerVR edition's compressed "sgl" cels: a square map as vector-quantised 2x2 blocks. A
/// codebook of 256 blocks of four ARGB 1555 texels (top-left, top-right, bottom-left,
/// bottom-right) comes first, then one codebook index per block, rows of blocks from the top.
/// </summary>
public static class SglTexture
{
    private const int CodebookSize = 256 * 4 * 2;

    /// <summary>A decoded map, bottom row first: opaque, and with the texels' alpha.</summary>
    public sealed class Map
    {
        public int Size;
        public Color32[] Opaque;
        public Color32[] Clear;
    }

    /// <summary>The map that starts at <paramref name="p_offset"/>; null when the data doesn't hold a
    /// square map.</summary>
    public static Map Decode(byte[] p_data, int p_offset)
    {
        int blocks = p_data.Length - p_offset - CodebookSize;
        int side = (int)Math.Round(Math.Sqrt(Math.Max(blocks, 0)));
        if (blocks <= 0 || side * side != blocks)
        {
            return null;
        }

        Map map = new Map { Size = side * 2 };
        map.Opaque = new Color32[map.Size * map.Size];
        map.Clear = new Color32[map.Size * map.Size];
        int indices = p_offset + CodebookSize;
        for (int by = 0; by < side; by++)
        {
            for (int bx = 0; bx < side; bx++)
            {
                int entry = p_offset + p_data[indices + by * side + bx] * 8;
                for (int t = 0; t < 4; t++)
                {
                    int texel = BitConverter.ToUInt16(p_data, entry + t * 2);
                    int x = bx * 2 + (t & 1);
                    int y = map.Size - 1 - (by * 2 + (t >> 1));
                    Color32 color = new Color32((byte)((texel >> 10 & 31) * 255 / 31), (byte)((texel >> 5 & 31) * 255 / 31), (byte)((texel & 31) * 255 / 31), 255);
                    map.Opaque[y * map.Size + x] = color;
                    color.a = (byte)((texel & 0x8000) != 0 ? 255 : 0);
                    map.Clear[y * map.Size + x] = color;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// The clear texels of the art alone: the smallest rectangle from the map's top-left corner that
    /// holds every texel with alpha. Null when the art fills the map (or it has none).
    /// </summary>
    public static Color32[] CropToArt(Map p_map, out int p_width, out int p_height)
    {
        p_width = 0;
        p_height = 0;
        for (int y = 0; y < p_map.Size; y++)
        {
            for (int x = 0; x < p_map.Size; x++)
            {
                if (p_map.Clear[(p_map.Size - 1 - y) * p_map.Size + x].a != 0)
                {
                    p_width = Math.Max(p_width, x + 1);
                    p_height = Math.Max(p_height, y + 1);
                }
            }
        }

        if (p_width == 0 || (p_width == p_map.Size && p_height == p_map.Size))
        {
            return null;
        }

        Color32[] art = new Color32[p_width * p_height];
        for (int y = 0; y < p_height; y++)
        {
            Array.Copy(p_map.Clear, (p_map.Size - p_height + y) * p_map.Size, art, y * p_width, p_width);
        }

        return art;
    }
}
