using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MWImporter;
using UnityEngine;

/// <summary>
/// Textures taken from the mod folder in place of a CEL - PNG or TGA, under the CEL's name.
/// Each replacement is made into an opaque and a clear texture, and remembers the logical size
/// it is drawn at. NetLogo's textures, when <see cref="NetLogoCels.Load" /> finds one, come first.
/// </summary>
public static class TextureMods
{
    /// <summary>Where a replacement texture goes, relative to the mod folder.</summary>
    public const string Folder = "CEL";

    /// <summary>
    /// Further names a replacement may have: the CEL's name with each of these extensions in
    /// place of its own, looked for after the name as it's written.
    /// </summary>
    private static readonly string[] EditionExtensions = { ".XEL", ".555", ".SGL" };

    /// <summary>A replacement found under this extension holds palette indices rather than colours.</summary>
    private const string PalettedExtension = ".XEL";

    // Alpha below this is made fully transparent in the clear texture.
    private const byte FringeAlpha = 26;

    /// <summary>The file types a replacement may be, in the order looked for.</summary>
    private static readonly string[] Extensions = { ".png", ".tga" };

    // Per CEL file name, what Find found - misses too.
    private static readonly Dictionary<string, (string path, bool paletted)> found = new Dictionary<string, (string, bool)>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Image> images = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(string path, Color[] palette, bool flip, bool readable), Replacement> made = new Dictionary<(string, Color[], bool, bool), Replacement>();
    // The logical size of each replacement texture.
    private static readonly ConditionalWeakTable<Texture, Size> logical = new ConditionalWeakTable<Texture, Size>();

    /// <summary>The size of <paramref name="p_texture" />: the logical size of a replacement, the texture's own otherwise.</summary>
    public static Vector2Int LogicalSize(Texture p_texture) => p_texture != null && logical.TryGetValue(p_texture, out var size) ? size.Value : new Vector2Int(p_texture?.width ?? 0, p_texture?.height ?? 0);

    /// <summary>Whether <paramref name="p_texture" /> is a replacement rather than a CEL.</summary>
    public static bool IsReplacement(Texture p_texture) => p_texture != null && logical.TryGetValue(p_texture, out _);

    /// <summary>Gives <paramref name="p_copy" /> <paramref name="p_source" />'s logical size - for copies made of a replacement.</summary>
    public static void CopyLogicalSize(Texture p_source, Texture p_copy)
    {
        if (p_source != null && p_copy != null && logical.TryGetValue(p_source, out var size))
        {
            SetLogicalSize(p_copy, size.Value);
        }
    }

    /// <summary>Sets <paramref name="p_texture" />'s filtering to point, unless it is a replacement.</summary>
    public static void Blocky(Texture p_texture)
    {
        // Replacements keep their trilinear filtering.
        if (p_texture != null && !IsReplacement(p_texture))
        {
            p_texture.filterMode = FilterMode.Point;
        }
    }

    private static void SetLogicalSize(Texture p_texture, Vector2Int p_size)
    {
        // ConditionalWeakTable.Add throws when the key is already present, so any earlier size is
        // removed first. The entry lives only as long as the texture does.
        logical.Remove(p_texture);
        logical.Add(p_texture, new Size { Value = p_size });
    }
    /// <summary>
    /// With domain reload off, statics survive between play-mode entries. Clearing them here stops
    /// textures built in an earlier session from being handed out.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetStatics() { images.Clear(); found.Clear(); made.Clear(); }

    /// <summary>
    /// The named replacement - or null when there isn't one. A paletted replacement's indices go
    /// through <paramref name="p_palette" />, otherwise the mission palette. Built once per
    /// (file, palette, orientation, readability), so looking up a name again returns the same
    /// textures.
    /// </summary>
    public static Replacement Load(string p_name, Vector2Int p_logical, Color[] p_palette = null, bool p_flip = false, bool p_readable = false)
    {
        // NetLogo's textures come first.
        var netLogo = NetLogoCels.Load(p_name, p_logical, p_flip, p_readable);
        if (netLogo != null)
        {
            return netLogo;
        }

        var (path, paletted) = Find(p_name);
        if (path == null)
        {
            return null;
        }

        // Non-paletted files always key on a null palette, so every caller's p_palette shares one
        // entry for them.
        Color[] palette = paletted ? p_palette ?? MissionData.pal : null;

        // The palette part of the key compares by array reference. An equal but separate Color[]
        // builds a new pair of textures.
        var key = (path, palette, p_flip, p_readable);
        // A destroyed Unity texture compares equal to null, so a cached pair whose texture has
        // since been destroyed is built again.
        if (made.TryGetValue(key, out var existing) && existing.Opaque != null)
        {
            return existing;
        }

        var image = Read(path);
        if (image == null)
        {
            return null;
        }

        var replacement = Make(image, palette, p_flip, p_readable, Path.GetFileName(path), p_logical);
        made[key] = replacement;
        return replacement;
    }

    /// <summary>A replacement built from pixels already in hand rather than a file, by the same rules as <see cref="Make" />.</summary>
    public static Replacement FromPixels(Color32[] p_pixels, int p_width, int p_height, string p_name, Vector2Int p_logical, bool p_flip, bool p_readable) =>
        Make(new Image { Pixels = p_pixels, Width = p_width, Height = p_height }, null, p_flip, p_readable, p_name, p_logical);

    /// <summary>
    /// The two textures drawn from one image: its colours - looked up through <paramref name="p_palette" />
    /// when there is one - fully opaque, and the same with alpha below <see cref="FringeAlpha" />
    /// made fully transparent. Both get <paramref name="p_logical" /> as their logical size.
    /// </summary>
    private static Replacement Make(Image p_image, Color[] p_palette, bool p_flip, bool p_readable, string p_name, Vector2Int p_logical)
    {
        Color32[] colors = Colors(p_image, p_palette, p_flip);
        // The opaque copy is cloned before the fringe cut, so it keeps every colour with only its
        // alpha forced to 255.
        var opaque = (Color32[])colors.Clone();
        for (int i = 0; i < opaque.Length; i++)
        {
            opaque[i].a = 255;
        }

        for (int i = 0; i < colors.Length; i++)
        {
            if (colors[i].a < FringeAlpha)
            {
                colors[i].a = 0;
            }
        }

        // This runs after the fringe cut, on the clear pixels only. The opaque array was cloned
        // earlier and is unaffected.
        TransparentFaceRules.BleedIntoClear(colors, p_image.Width, p_image.Height);

        var replacement = new Replacement
        {
            Opaque = Create(opaque, p_image.Width, p_image.Height, p_name, p_readable),
            Clear = Create(colors, p_image.Width, p_image.Height, p_name + " clear", p_readable),
        };

        // Both textures carry the size they are drawn at, which may differ from their pixel size.
        SetLogicalSize(replacement.Opaque, p_logical);
        SetLogicalSize(replacement.Clear, p_logical);

        return replacement;
    }

    // The opaque and the clear texture made from one image.
    public sealed class Replacement { public Texture2D Opaque, Clear; }

    private sealed class Image { public Color32[] Pixels; public int Width, Height; }
    private sealed class Size { public Vector2Int Value; }

    /// <summary>The replacement file for this name and whether it's paletted - a null path when there's none.</summary>
    private static (string path, bool paletted) Find(string p_name)
    {
        // This keeps only the part after the last '/' or '\\'. With neither, LastIndexOfAny gives
        // -1, so the whole name is kept. The cache is keyed on this bare name, so the same name in
        // two folders shares one result.
        string file = p_name.Substring(p_name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        if (found.TryGetValue(file, out var cached))
        {
            return cached;
        }

        // The name as written, without its extension, and with each of the edition extensions.
        string stem = Path.GetFileNameWithoutExtension(file);
        // Each name is tried at most once.
        var tried = new List<string> { file, stem };
        foreach (string extension in EditionExtensions)
        {
            tried.Add(stem + extension);
        }

        (string path, bool paletted) hit = (null, false);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string candidate in tried)
        {
            // A name that already ends in an edition extension, or has no extension, would
            // otherwise be tried twice.
            if (!seen.Add(candidate))
            {
                continue;
            }

            var found = Mods.Replacement("MW2.PRJ", Folder + "/" + candidate, Extensions);
            if (found != null)
            {
                // Only a file found under a .XEL name is treated as palette indices.
                hit = (found, candidate.EndsWith(PalettedExtension, StringComparison.OrdinalIgnoreCase));
                break;
            }
        }
        // Misses are cached as (null, false), so a name without a replacement isn't searched for
        // again.
        found[file] = hit;
        return hit;
    }

    // One read per file regardless of asker or orientation - flipping is a copy of these pixels.
    // Cached as not-found too, per file.
    private static Image Read(string p_file)
    {
        if (images.TryGetValue(p_file, out var cached))
        {
            return cached;
        }

        Image image = null;
        try
        {
            byte[] data = File.ReadAllBytes(p_file);
            // Any file not ending in .tga goes to the PNG decoder.
            image = p_file.EndsWith(".tga", StringComparison.OrdinalIgnoreCase) ? ReadTga(data) : ReadPng(data);
            if (image == null)
            {
                UnityEngine.Debug.LogWarning($"TextureMods: {p_file} couldn't be read");
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            UnityEngine.Debug.LogWarning($"TextureMods: {p_file}: {e.Message}");
        }

        // A null is cached too, so an unreadable file is neither retried nor warned about again.
        return images[p_file] = image;
    }

    private static Image ReadPng(byte[] p_data)
    {
        // This 2x2 size is a placeholder; LoadImage resizes the texture to the file's dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
        try
        {
            if (!texture.LoadImage(p_data))
            {
                return null;
            }

            return new Image { Pixels = texture.GetPixels32(), Width = texture.width, Height = texture.height };
        }
        finally
        {
            UnityEngine.Object.Destroy(texture);
        }
    }

    /// <summary>Decodes a TGA file's pixels, bottom row first - null, with a size of zero, when it can't be read.</summary>
    public static UnityEngine.Color32[] DecodeTga(byte[] p_data, out int p_width, out int p_height)
    {
        var image = ReadTga(p_data);
        p_width = image?.Width ?? 0;
        p_height = image?.Height ?? 0;
        return image?.Pixels;
    }

    // TGA: plain, colour-mapped and greyscale, raw or run-length encoded, turned bottom row first
    // whatever the origin the file declares.
    private static Image ReadTga(byte[] d)
    {
        // The TGA header is 18 bytes.
        if (d.Length < 18)
        {
            return null;
        }

        int idLength = d[0], map = d[1], rawKind = d[2];
        int mapStart = d[3] | d[4] << 8, mapLength = d[5] | d[6] << 8, mapBits = d[7];
        int width = d[12] | d[13] << 8, height = d[14] | d[15] << 8, bits = d[16], descriptor = d[17];
        // 9/10/11 are the run-length encoded kinds.
        bool run = rawKind >= 9;
        // Image types 1, 2 and 3 are colour-mapped, true-colour and greyscale. Masking with 7 maps
        // the RLE types 9 to 11 onto them.
        int kind = rawKind & 7;
        if (width == 0 || height == 0 || kind < 1 || kind > 3)
        {
            return null;
        }

        // Pixel data starts after the header and the image ID field.
        int pixels = 18 + idLength;
        Color32[] colourMap = null;
        if (map == 1)
        {
            // Entries are rounded up to whole bytes: 15 or 16 bits take 2, 24 take 3, 32 take 4.
            int entry = (mapBits + 7) / 8;
            // The map is sized so a file's own indices can be used directly. Slots below mapStart
            // stay default (all zero).
            colourMap = new Color32[mapStart + mapLength];
            for (int i = 0; i < mapLength; i++)
            {
                // Map entries are decoded as true-colour texels, whatever the image kind.
                colourMap[mapStart + i] = Pixel(d, pixels + i * entry, mapBits, 2);
            }

            pixels += mapLength * entry;
        }

        int bytes = (bits + 7) / 8;

        var image = new Color32[width * height];
        int total = width * height, index = 0;
        // A stream that runs past its end can't be read.
        try
        {
            while (index < total)
            {
                if (!run)
                {
                    image[index++] = Next(ref pixels);
                }
                else
                {
                    byte header = d[pixels++];
                    // The low 7 bits hold count minus one, so one packet covers 1 to 128 texels.
                    // The high bit marks a repeated texel rather than a raw span.
                    int count = (header & 127) + 1;
                    if ((header & 128) != 0)
                    {
                        var run_colour = Next(ref pixels);
                        // A packet reaching past the last texel is cut short at the image's end.
                        for (int i = 0; i < count && index < total; i++)
                        {
                            image[index++] = run_colour;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < count && index < total; i++)
                        {
                            image[index++] = Next(ref pixels);
                        }
                    }
                }
            }
        }
        catch (IndexOutOfRangeException)
        {
            // This covers truncated data and a colour index beyond the map. Either way the whole
            // image is rejected.
            return null;
        }

        // Descriptor bit 5 marks a top origin and bit 4 a right-to-left one. Either is reversed
        // here so rows come out bottom first and texels left to right.
        bool vertical = (descriptor & 32) != 0;
        bool horizontal = (descriptor & 16) != 0;
        if (vertical || horizontal)
        {
            // Reordered into a new array rather than flipped in place.
            var flipped = new Color32[image.Length];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    // With height 4 and a top origin, file row 0 lands at row 3.
                    flipped[(vertical ? height - 1 - row : row) * width + (horizontal ? width - 1 - column : column)] = image[row * width + column];
                }
            }

            image = flipped;
        }

        return new Image { Pixels = image, Width = width, Height = height };

        // The texel at p, through the colour map for a mapped image, moving p past it.
        Color32 Next(ref int p)
        {
            // A mapped index is one byte, or two little-endian bytes at 16 bits. Without a map the
            // texel is all zero.
            Color32 colour = kind != 1 ? Pixel(d, p, bits, kind) : colourMap == null ? default(Color32) : colourMap[d[p] | (bytes > 1 ? d[p + 1] << 8 : 0)];
            p += bytes;
            return colour;
        }
    }

    // One TGA texel: greyscale (with alpha at 16 bits), 15/16 bit 555 (the top bit as alpha at
    // 16 bits), 24 bit BGR or 32 bit BGRA.
    private static Color32 Pixel(byte[] d, int p, int bits, int kind)
    {
        if (kind == 3)
        {
            // Greyscale at 16 bits carries alpha in its second byte; otherwise alpha is 255.
            return new Color32(d[p], d[p], d[p], bits == 16 ? d[p + 1] : (byte)255);
        }

        switch (bits)
        {
            case 15:
            case 16:
                int v = d[p] | d[p + 1] << 8;
                // Each 5-bit channel is scaled to 0..255, so 31 gives 255 and 16 gives 131. At 16
                // bits a clear top bit means alpha 0; 15 bits always give 255.
                return new Color32((byte)((v >> 10 & 31) * 255 / 31), (byte)((v >> 5 & 31) * 255 / 31), (byte)((v & 31) * 255 / 31), bits == 16 && (v & 32768) == 0 ? (byte)0 : (byte)255);
            case 24:
                return new Color32(d[p + 2], d[p + 1], d[p], 255);
            case 32:
                return new Color32(d[p + 2], d[p + 1], d[p], d[p + 3]);
            default:
                // Any other depth reads its first byte as grey.
                return new Color32(d[p], d[p], d[p], 255);
        }
    }

    // The image's pixels, looked up through the palette when there is one - an index beyond it
    // draws black, keeping the pixel's alpha - and flipped vertically when asked.
    private static Color32[] Colors(Image p_image, Color[] p_palette, bool p_flip)
    {
        int width = p_image.Width, height = p_image.Height;
        var colors = new Color32[width * height];

        for (int row = 0; row < height; row++)
        {
            // Flipping only changes which row a source row is written to. For height 4, row 0 goes
            // to row 3.
            int from = row * width, onto = (p_flip ? height - 1 - row : row) * width;
            for (int column = 0; column < width; column++)
            {
                var pixel = p_image.Pixels[from + column];
                if (p_palette != null)
                {
                    byte alpha = pixel.a;
                    // The palette index is the red channel alone.
                    pixel = pixel.r < p_palette.Length ? (Color32)p_palette[pixel.r] : new Color32(0, 0, 0, 255);
                    pixel.a = alpha;
                }

                colors[onto + column] = pixel;
            }
        }

        return colors;
    }

    // Mipmapped, repeating and trilinear, readable only when asked.
    private static Texture2D Create(Color32[] p_pixels, int p_width, int p_height, string p_name, bool p_readable)
    {
        var texture = new Texture2D(p_width, p_height, TextureFormat.RGBA32, mipChain: true)
        {
            name = p_name,
        };

        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 8;
        texture.SetPixels32(p_pixels);
        // Unless readable is asked for, the CPU copy is released after upload. GetPixels on the
        // result would then fail.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: !p_readable);

        return texture;
    }
}
