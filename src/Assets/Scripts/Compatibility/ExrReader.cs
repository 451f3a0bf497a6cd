using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads the OpenEXR images a mod's texture overrides point at: single-part scanline files
/// whose R, G, B and A (or Y) channels are half, float or uint, stored plain or with RLE, ZIPS
/// or ZIP compression - what painting and baking tools write for normal and glow maps. The
/// pixels come back linear, bottom row first as Texture2D.SetPixels takes them.
/// </summary>
public static class ExrReader
{
    private const int Magic = 20000630;

    private const int Uint = 0;
    private const int Half = 1;
    private const int Float = 2;

    private const int NoCompression = 0;
    private const int Rle = 1;
    private const int Zips = 2;
    private const int Zip = 3;

    private static readonly string[] CompressionNames = { "none", "RLE", "ZIPS", "ZIP", "PIZ", "PXR24", "B44", "B44A", "DWAA", "DWAB" };

    private sealed class Channel
    {
        public string Name;
        public int Type;
        public int Size => Type == Half ? 2 : 4;
    }

    /// <summary>The image's pixels, or null with why it couldn't be read.</summary>
    public static Color[] Decode(byte[] p_data, out int p_width, out int p_height, out string p_why)
    {
        p_width = p_height = 0;
        try
        {
            return Read(p_data, out p_width, out p_height, out p_why);
        }
        catch (Exception p_e) when (p_e is EndOfStreamException || p_e is ArgumentException || p_e is InvalidDataException || p_e is IndexOutOfRangeException)
        {
            p_why = "not a whole OpenEXR file (" + p_e.Message + ")";
            return null;
        }
    }

    private static Color[] Read(byte[] p_data, out int p_width, out int p_height, out string p_why)
    {
        p_width = p_height = 0;
        var reader = new BinaryReader(new MemoryStream(p_data));
        if (p_data.Length < 8 || reader.ReadInt32() != Magic)
        {
            p_why = "not an OpenEXR file";
            return null;
        }
        int version = reader.ReadInt32();
        if ((version & 0x200) != 0) { p_why = "tiled OpenEXR files are not read; save it as scanlines"; return null; }
        if ((version & 0x1800) != 0) { p_why = "deep or multi-part OpenEXR files are not read"; return null; }

        var channels = new List<Channel>();
        int compression = NoCompression;
        int xMin = 0, yMin = 0, xMax = -1, yMax = -1;
        for (string name = Text(reader); name.Length > 0; name = Text(reader))
        {
            Text(reader);
            int size = reader.ReadInt32();
            long end = reader.BaseStream.Position + size;
            switch (name)
            {
                case "channels":
                    for (string channel = Text(reader); channel.Length > 0; channel = Text(reader))
                    {
                        int type = reader.ReadInt32();
                        reader.ReadInt32(); // pLinear and reserved
                        if (reader.ReadInt32() != 1 || reader.ReadInt32() != 1)
                        {
                            p_why = "subsampled channels are not read";
                            return null;
                        }
                        channels.Add(new Channel { Name = channel, Type = type });
                    }
                    break;
                case "compression":
                    compression = reader.ReadByte();
                    break;
                case "dataWindow":
                    xMin = reader.ReadInt32();
                    yMin = reader.ReadInt32();
                    xMax = reader.ReadInt32();
                    yMax = reader.ReadInt32();
                    break;
            }
            reader.BaseStream.Position = end;
        }

        if (compression > Zip)
        {
            p_why = (compression < CompressionNames.Length ? CompressionNames[compression] : "unknown") +
                    " compression is not read; save it with ZIP, ZIPS, RLE or none";
            return null;
        }
        int width = xMax - xMin + 1, height = yMax - yMin + 1;
        if (width <= 0 || height <= 0 || channels.Count == 0)
        {
            p_why = "no pixels";
            return null;
        }

        int lines = compression == Zip ? 16 : 1;
        int chunks = (height + lines - 1) / lines;
        var offsets = new long[chunks];
        for (int i = 0; i < chunks; i++)
            offsets[i] = reader.ReadInt64();

        int lineBytes = 0;
        foreach (Channel channel in channels)
            lineBytes += width * channel.Size;

        var pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color(0f, 0f, 0f, 1f);
        bool grey = channels.Exists(c => c.Name == "Y") && !channels.Exists(c => c.Name == "G");

        foreach (long offset in offsets)
        {
            reader.BaseStream.Position = offset;
            int first = reader.ReadInt32() - yMin;
            int packed = reader.ReadInt32();
            int count = Math.Min(lines, height - first);
            byte[] block = Unpack(reader.ReadBytes(packed), count * lineBytes, compression);
            int at = 0;
            for (int line = 0; line < count; line++)
            {
                int row = (height - 1 - (first + line)) * width;
                foreach (Channel channel in channels)
                {
                    for (int x = 0; x < width; x++, at += channel.Size)
                        Put(ref pixels[row + x], channel.Name, Value(block, at, channel.Type), grey);
                }
            }
        }

        p_width = width;
        p_height = height;
        p_why = null;
        return pixels;
    }

    private static string Text(BinaryReader p_reader)
    {
        var text = new StringBuilder();
        for (byte b = p_reader.ReadByte(); b != 0; b = p_reader.ReadByte())
            text.Append((char)b);
        return text.ToString();
    }

    private static float Value(byte[] p_block, int p_at, int p_type)
    {
        switch (p_type)
        {
            case Half: return (float)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(p_block, p_at));
            case Float: return BitConverter.ToSingle(p_block, p_at);
            default: return BitConverter.ToUInt32(p_block, p_at);
        }
    }

    private static void Put(ref Color p_pixel, string p_channel, float p_value, bool p_grey)
    {
        switch (p_channel)
        {
            case "R": p_pixel.r = p_value; break;
            case "G": p_pixel.g = p_value; break;
            case "B": p_pixel.b = p_value; break;
            case "A": p_pixel.a = p_value; break;
            case "Y": if (p_grey) p_pixel.r = p_pixel.g = p_pixel.b = p_value; break;
        }
    }

    /// <summary>A chunk's bytes as stored: a chunk that would not shrink is kept plain.</summary>
    private static byte[] Unpack(byte[] p_packed, int p_size, int p_compression)
    {
        if (p_compression == NoCompression || p_packed.Length >= p_size)
            return p_packed;
        byte[] raw = new byte[p_size];
        if (p_compression == Rle)
            UnRle(p_packed, raw);
        else
        {
            using var zlib = new ZLibStream(new MemoryStream(p_packed), CompressionMode.Decompress);
            zlib.ReadExactly(raw, 0, p_size);
        }
        // Undo the predictor, then the split of each value's bytes into two halves.
        for (int i = 1; i < raw.Length; i++)
            raw[i] = (byte)(raw[i - 1] + raw[i] - 128);
        byte[] result = new byte[p_size];
        int half = (p_size + 1) / 2;
        for (int i = 0; i < p_size; i++)
            result[i] = (i & 1) == 0 ? raw[i / 2] : raw[half + i / 2];
        return result;
    }

    /// <summary>A negative count copies that many bytes; any other repeats the next byte count+1 times.</summary>
    private static void UnRle(byte[] p_packed, byte[] p_raw)
    {
        int from = 0, to = 0;
        while (from < p_packed.Length && to < p_raw.Length)
        {
            int count = (sbyte)p_packed[from++];
            if (count < 0)
            {
                Array.Copy(p_packed, from, p_raw, to, -count);
                from -= count;
                to -= count;
            }
            else
            {
                for (int i = 0; i <= count; i++)
                    p_raw[to++] = p_packed[from];
                from++;
            }
        }
    }
}
