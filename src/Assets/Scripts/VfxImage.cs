using System;
using Unity.Collections;
using UnityEngine;

/// <summary>One decoded sprite: a width x height run of palette indices, row 0 at top, with -1 for
/// pixels the format says to skip.</summary>
public sealed class VfxImage
{
    public const int Transparent = -1;
    public readonly int Width;
    public readonly int Height;
    public readonly int[] Pixels;

    public VfxImage(int width, int height, int fill = Transparent)
    {
        // Negative sizes clamp to 0, leaving an empty Pixels array.
        Width = Math.Max(width, 0);
        Height = Math.Max(height, 0);
        Pixels = new int[Width * Height];
        // A new int array is already all zero, so a fill of 0 skips the pass; the default fill
        // marks every pixel skipped until something draws it.
        if (fill != 0)
        {
            Array.Fill(Pixels, fill);
        }
    }

    /// <summary>Colours the whole image into the texture.</summary>
    public void Colorize(Texture2D texture, Color32[] palette)
    {
        Colorize(texture, palette, 0, 0, Width, Height);
    }

    /// <summary>Colours the left, top, w, h box straight into the texture's first mip when the texture
    /// matches the image; any other texture gets the whole image uploaded.</summary>
    public void Colorize(Texture2D texture, Color32[] palette, int left, int top, int w, int h)
    {
        // The box is clipped to the image. An empty or fully outside box returns before Apply, so
        // the texture is left untouched.
        int x0 = Math.Max(left, 0), y0 = Math.Max(top, 0);
        int x1 = Math.Min(left + w, Width), y1 = Math.Min(top + h, Height);
        if (x1 <= x0 || y1 <= y0)
        {
            return;
        }
        var clear = new Color32(0, 0, 0, 0);
        // Writes go into the texture's own buffer only when its size and format match exactly.
        // With a single mip, Apply has no other levels to rebuild.
        if (texture.format == TextureFormat.RGBA32 && texture.width == Width &&
            texture.height == Height && texture.mipmapCount == 1)
        {
            // Direct store into mip 0.
            var data = texture.GetPixelData<Color32>(0);
            for (int y = y0; y < y1; y++)
            {
                // With Height 4, image row 0 lands in texture row 3.
                int src = y * Width, dst = (Height - 1 - y) * Width;    // image y down, texture y up
                for (int x = x0; x < x1; x++)
                {
                    int index = this.Pixels[src + x];
                    // Masking to 255 keeps any index inside a 256-entry palette. Negative indices
                    // become fully clear black.
                    data[dst + x] = index < 0 ? clear : palette[index & 255];
                }
            }
        }
        else
        {
            // This path ignores the box and converts the whole image, because SetPixels32 replaces
            // all of mip 0.
            var pixels = new Color32[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                int src = y * Width, dst = (Height - 1 - y) * Width;
                for (int x = 0; x < Width; x++)
                {
                    int index = this.Pixels[src + x];
                    pixels[dst + x] = index < 0 ? clear : palette[index & 255];
                }
            }
            texture.SetPixels32(pixels);
        }
        // No mip regeneration, and the texture stays readable so later Colorize calls can write it
        // again.
        texture.Apply(false, false);
    }

    public Texture2D CreateTexture(string name)
    {
        // An empty image still gets a 1x1 texture, since a texture cannot have a zero size.
        var t = new Texture2D(Math.Max(Width, 1), Math.Max(Height, 1), TextureFormat.RGBA32, false)
        {
            name = name
        };
        t.filterMode = FilterMode.Trilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    /// <summary>6 bits per gun with the high bits smeared into the low, as the DAC does, so 63 is
    /// white rather than 252.</summary>
    public static Color32 Vga(int r6, int g6, int b6) =>
        new Color32((byte)((r6 << 2) | (r6 >> 4)), (byte)((g6 << 2) | (g6 >> 4)),
                    (byte)((b6 << 2) | (b6 >> 4)), 255);
}

/// <summary>PCX: 128-byte header, one plane, RLE, and a trailing 256-colour VGA palette rather than
/// the 16 in the header.</summary>
public static class VfxPcx
{
    public static VfxImage Decode(byte[] data)
    {
        // Height is Ymax minus Ymin plus one. With Ymin 0 and Ymax 199 that gives 200 rows. The
        // mask wraps the difference as an unsigned 16-bit value.
        int height = ((ReadU16(data, 10) - ReadU16(data, 6)) & 0xFFFF) + 1;
        // Width comes from bytes per line, so any row padding is kept as pixels.
        int width = ReadU16(data, 66);
        var image = new VfxImage(width, height, 0);
        var row = new byte[width + 64];     // RLE can legitimately run past the row end it pads
        // Pixel data starts right after the 128-byte header.
        int at = 128;
        for (int y = 0; y < height; y++)
        {
            int x = 0;
            while (x < width && at < data.Length)
            {
                int b = data[at++];
                // Top two bits set marks a run: the low six bits give the count, 0 to 63, and the
                // next byte is the value. For example C5 07 writes five 7s.
                if ((b & 0xC0) == 0xC0)
                {
                    int run = b & 0x3F;
                    // If the data ends in the middle of a run, the run value is taken as 0.
                    byte value = at < data.Length ? data[at++] : (byte)0;
                    for (int i = 0; i < run && x + i < row.Length; i++)
                    {
                        row[x + i] = value;
                    }
                    // x advances by the full run even past the width. The overflow ends the row
                    // and is dropped, not carried into the next row.
                    x += run;
                }
                else
                {
                    row[x++] = (byte)b;
                }
            }
            // The row buffer is reused, so bytes not written for this row keep the previous row's
            // values.
            for (int i = 0; i < width; i++)
            {
                image.Pixels[y * width + i] = row[i];
            }
        }
        return image;
    }

    /// <summary>The trailing 256-colour palette, its 8-bit guns taken down to VGA's 6.</summary>
    public static void Palette(byte[] data, Color32[] palette)
    {
        // The palette is the last 768 bytes, so the data must be at least that long.
        int start = data.Length - 768;
        for (int i = 0; i < 256; i++)
        {
            // Each gun goes 8 bits to 6 and back through Vga: 255 gives 63 then 255, and 130 gives
            // 32 then 130.
            palette[i] = VfxImage.Vga(data[start + i * 3] >> 2,
                                      data[start + i * 3 + 1] >> 2,
                                      data[start + i * 3 + 2] >> 2);
        }
    }

    private static int ReadU16(byte[] data, int at)
    {
        // Little-endian 16-bit value.
        return data[at] | (data[at + 1] << 8);
    }
}

/// <summary>A bitmap font: 256 glyph pointers, each glyph a width followed by its rows of bytes.
/// Height comes from the file itself.</summary>
public sealed class VfxFont
{
    private readonly byte[] data;
    public readonly int Height;

    public VfxFont(byte[] data)
    {
        this.data = data;
        Height = BitConverter.ToInt32(data, 8);
    }

    public int CharacterWidth(char c)
    {
        int glyph = Glyph(c);
        return glyph >= 0 ? BitConverter.ToInt32(data, glyph) : 0;
    }

    public int TextWidth(string text)
    {
        int width = 0;
        foreach (char c in text)
        {
            width += CharacterWidth(c);
        }
        return width;
    }

    public int Draw(VfxImage image, int x, int y, char c, byte[] colors)
    {
        int glyph = Glyph(c);
        if (glyph < 0)
        {
            return 0;
        }
        int width = BitConverter.ToInt32(data, glyph);
        // A glyph is a 4-byte width followed by Height rows of width bytes each.
        int at = glyph + 4;
        for (int row = 0; row < Height; row++)
        {
            int targetY = y + row;
            for (int i = 0; i < width; i++)
            {
                int source = at + row * width + i;
                // A glyph cut short by the end of the data stops drawing but still reports its
                // full width.
                if (source >= data.Length)
                {
                    return width;
                }
                // Without a colour table the glyph's own bytes are drawn; with one, 255 is left out.
                int index = colors == null ? data[source] : colors[data[source]];
                if (colors != null && index == 255)
                {
                    continue;
                }
                int tx = x + i;
                // Pixels outside the image are clipped one at a time, so a glyph may be drawn in
                // part.
                if (tx < 0 || targetY < 0 || tx >= image.Width || targetY >= image.Height)
                {
                    continue;
                }
                image.Pixels[targetY * image.Width + tx] = index;
            }
        }
        return width;
    }

    private int Glyph(char c)
    {
        // The table of 256 four-byte pointers starts at byte 16, indexed by the character's low
        // byte only. 'A' (65) reads its pointer at 16 + 260 = 276.
        int pointer = 16 + (c & 0xFF) * 4;
        if (pointer + 4 > data.Length)
        {
            return -1;
        }
        int glyph = BitConverter.ToInt32(data, pointer);
        // A zero pointer means no glyph. The pointer must also leave room for the 4-byte width.
        return glyph > 0 && glyph + 4 <= data.Length ? glyph : -1;
    }
}

/// <summary>Shape frames: the frame count at byte 4, then an 8-byte entry per frame that starts with
/// the frame's offset. Each frame holds four 32-bit bounds at bytes 8-23, then row-run RLE.</summary>
public static class VfxShape
{
    public static int FrameCount(byte[] data)
    {
        // Under 8 bytes there is no frame count to read.
        return data == null || data.Length < 8 ? 0 : BitConverter.ToInt32(data, 4);
    }

    /// <summary>True when the frame's entry and bounds lie inside the data and its size is below 4096
    /// in each direction.</summary>
    public static bool IsValid(byte[] data, int frame)
    {
        // The frame's 8-byte entry starts at 8 + frame * 8; only its first 4 bytes, the offset,
        // need to be present.
        if (data == null || frame < 0 || frame >= FrameCount(data) || 8 + frame * 8 + 4 > data.Length)
        {
            return false;
        }
        int offset = BitConverter.ToInt32(data, 8 + frame * 8);
        // 24 bytes cover the frame's header, bounds included.
        if (offset < 0 || offset + 24 > data.Length)
        {
            return false;
        }
        int x1 = BitConverter.ToInt32(data, offset + 8), y1 = BitConverter.ToInt32(data, offset + 12);
        int x2 = BitConverter.ToInt32(data, offset + 16), y2 = BitConverter.ToInt32(data, offset + 20);
        // Bounds are inclusive, so the limit allows up to 4096 pixels in each direction.
        return x2 >= x1 && y2 >= y1 && x2 - x1 < 4096 && y2 - y1 < 4096;
    }

    /// <summary>
    /// Reads the frame's first 32-bit value without any checks; use only after IsValid.
    /// </summary>
    public static int Bounds(byte[] data, int frame)
    {
        return BitConverter.ToInt32(data, BitConverter.ToInt32(data, 8 + frame * 8));
    }

    /// <summary>
    /// No checks are made here, so call IsValid first. The origin returned is the top-left bound.
    /// </summary>
    public static VfxImage Decode(byte[] data, int frame, out int originX, out int originY)
    {
        int offset = BitConverter.ToInt32(data, 8 + frame * 8);
        int x1 = BitConverter.ToInt32(data, offset + 8), y1 = BitConverter.ToInt32(data, offset + 12);
        int x2 = BitConverter.ToInt32(data, offset + 16), y2 = BitConverter.ToInt32(data, offset + 20);
        originX = x1;
        originY = y1;
        if (x2 < x1 || y2 < y1)
        {
            return new VfxImage(0, 0);
        }
        // Inclusive bounds: x1 0 and x2 31 give a width of 32.
        var image = new VfxImage(x2 - x1 + 1, y2 - y1 + 1);
        int at = offset + 24;
        for (int row = 0; row < image.Height; row++)
        {
            int x = 0;
            // A row ends at a 0 byte or at the end of the data. Pixels not written keep
            // Transparent.
            while (at < data.Length)
            {
                int spec = data[at++];
                if (spec == 0) break;       // end of row
                if (spec == 1)              // skip run
                {
                    // The skip length is the next byte; skipped pixels stay Transparent.
                    x += data[at++];
                    continue;
                }
                // The count is spec >> 1. An odd spec takes count bytes one by one; an even spec
                // repeats the single next byte. So 0x09 copies 4 bytes, and 0x08 writes the next
                // byte 4 times.
                int count = spec >> 1;
                bool runs = (spec & 1) != 0;
                for (int i = 0; i < count; i++)
                {
                    int index = runs ? data[at + i] : data[at];
                    // Pixels past the width are dropped, but their source bytes are still
                    // consumed.
                    if (x + i < image.Width)
                    {
                        image.Pixels[row * image.Width + x + i] = index;
                    }
                }
                at += runs ? count : 1;
                x += count;
            }
        }
        return image;
    }
}
