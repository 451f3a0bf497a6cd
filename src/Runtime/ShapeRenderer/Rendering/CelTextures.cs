/*
 * Turns a map's CEL resources into Unity textures in three pixel forms, behind two layers of
 * caching. Pixels decodes the raw bytes once per key into a Decoded record, choosing a decoder
 * first by Kind and then by edition: SGL compressed maps, TEX images, raw 16-bit xel grids or
 * 8-bit paletted frames. Get uploads that record as one texture per layer, swaps in a texture mod
 * where one matches, and caches the result. Table builds a TextureInfo around the same decode and
 * takes its textures from Get. Keys carry the palette only when the chosen form depends on it, and
 * local CELs covered by NetLogoCels skip the texture caches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using PrjFile = MWImporter.PrjFile;
using MWArchive = MWImporter.MWArchive;

/// <summary>
/// A map's CELs, decoded from the edition's storage format behind one decode and one cache,
/// each with its ready-made Unity textures per pixel form.
/// </summary>
public static class CelTextures
{
    /// <summary>What we decoded: one <see cref="Images"/> (or <see cref="Colors"/>) per
    /// layer, the rest for <see cref="Upload"/> to build textures out of.</summary>
    public sealed class Decoded
    {
        public string Name;
        public int Width;
        public int Height;
        /// <summary>
        /// A decoder fills either Images or Colors. Upload reads Images when it is set and Colors
        /// otherwise, making one texture per entry.
        /// </summary>
        public Color32[][] Images;
        public Color[][] Colors;
        /// <summary>
        /// Mipmaps is passed to the Texture2D constructor. Readable decides whether Upload keeps
        /// the CPU-side copy after Apply.
        /// </summary>
        public bool Mipmaps = true;
        public bool Readable;
        public FilterMode Filter = FilterMode.Bilinear;
        public TextureWrapMode Wrap;
        /// <summary>
        /// Upload names layer i as Name + Suffixes[i], so Suffixes needs at least one entry per
        /// layer; the default covers two.
        /// </summary>
        public string[] Suffixes = { "", "" };

        /// <summary>The art's own size, which texture mods are matched against.</summary>
        public Vector2Int Logical;

        /// <summary>
        /// A Missing record makes Upload return null, and Get then logs and caches that null.
        /// </summary>
        public bool Missing;

        // The `table` form: the xel pixels and their dimensions ride along.
        public bool TableReplaced;
        public bool TableHasAlpha;
        public bool TableNoTexture;
        /// <summary>
        /// These are the raw 8-bit indices as they sit in the resource, kept for Table to hand on.
        /// XelWidth and XelHeight describe this buffer, not the texture.
        /// </summary>
        public byte[] XelPixels;
        public int XelWidth;
        public int XelHeight;

        // Whether and how a texture mod may replace the art.
        public bool ModAllowed;
        public bool ModFlip;
        public Color[] ModPalette;
    }

    /// <summary>The pixel forms the engine uses CELs in.</summary>
    public enum Kind
    {
        /// <summary>The table form, with its xel pixels.</summary>
        Table,

        /// <summary>Opaque layer first, clear second.</summary>
        Anim,

        /// <summary>A single clamped layer with alpha.</summary>
        Alpha,
    }

    /// <summary>Decoded pixels, shared across threads.</summary>
    private static readonly ConcurrentDictionary<(PrjFile prj, int id, Kind kind, Color[] palette), Decoded> s_decoded =
        new ConcurrentDictionary<(PrjFile, int, Kind, Color[]), Decoded>();

    /// <summary>The uploaded textures per CEL.</summary>
    private static readonly Dictionary<(PrjFile prj, int id, Kind kind, Color[] palette), Texture2D[]> s_textures =
        new Dictionary<(PrjFile prj, int id, Kind kind, Color[] palette), Texture2D[]>();

    /// <summary>
    /// Holds Table's results, keyed without a Kind because they exist only for the table form. In
    /// all three caches the tuple compares the palette array by reference, so equal colors held in
    /// different arrays make separate entries.
    /// </summary>
    private static readonly Dictionary<(PrjFile prj, int id, Color[] palette), TextureHelper.TextureInfo> s_tables =
        new Dictionary<(PrjFile prj, int id, Color[] palette), TextureHelper.TextureInfo>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Every non-null texture in the stored arrays is destroyed before the maps are emptied,
        // including mod replacements that Get stored there.
        foreach (Texture2D[] set in s_textures.Values)
        {
            foreach (Texture2D textureLayer in set)
            {
                if (textureLayer != null)
                {
                    UnityEngine.Object.Destroy(textureLayer);
                }
            }
        }

        s_decoded.Clear();
        s_textures.Clear();
        s_tables.Clear();
    }

    // CELs that don't depend on the level's palette aren't keyed by it, so PRJs with
    // different palettes share one cache entry.
    private static Color[] PaletteKey(AssetSource p_source, Kind p_kind, Color[] p_palette)
    {
        // Only version 0 table CELs build a texture from the palette, so other versions share one
        // entry across palettes.
        if (p_kind == Kind.Table)
        {
            return p_source.Version == 0 ? p_palette : null;
        }

        // Alpha CELs never use a palette and always key on null. Anim CELs key on the palette only
        // in paletted editions.
        return p_kind == Kind.Anim && GameEditions.PalettedCels(p_source.Edition) ? p_palette : null;
    }

    /// <summary>The decoded pixels, cached: decoded once per key.</summary>
    public static Decoded Pixels(PrjFile p_prj, int p_id, Kind p_kind, Color[] p_palette)
    {
        (PrjFile prj, int id, Kind kind, Color[] palette) key = (p_prj, p_id, p_kind, PaletteKey(AssetSource.Of(p_prj), p_kind, p_palette));

        // Under contention, ConcurrentDictionary may run the factory more than once for a key, but
        // only one result is stored and returned to every caller.
        return s_decoded.GetOrAdd(key, _ => Decode(p_prj, p_id, p_kind, p_palette));
    }

    public static Texture2D[] Get(PrjFile p_prj, int p_id, Kind p_kind, Color[] p_palette)
    {
        (PrjFile prj, int id, Kind kind, Color[] palette) key = (p_prj, p_id, p_kind, PaletteKey(AssetSource.Of(p_prj), p_kind, p_palette));

        // Local CELs covered by NetLogoCels skip this lookup and the store below. Their textures
        // are uploaded again on every call, while their decoded pixels still come from s_decoded.
        if (!(AssetSource.Of(p_prj).IsLocal && NetLogoCels.Covers(p_id)) &&
            s_textures.TryGetValue(key, out Texture2D[] existing))
        {
            return existing;
        }

        Decoded decoded = Pixels(p_prj, p_id, p_kind, p_palette);
        Texture2D[] textures = Upload(decoded);

        // A texture mod, where one exists, replaces the decoded art; tables are handled in Table.
        if (p_kind != Kind.Table && textures != null && decoded.Name != null)
        {
            // Mods are matched by the CEL's name and its logical size. For cropped SGL art, that
            // size is the art's rather than the texture's.
            TextureMods.Replacement replacement = TextureMods.Load(decoded.Name, decoded.Logical, null, false, false);

            if (replacement != null)
            {
                if (p_kind == Kind.Alpha)
                {
                    // An alpha CEL keeps only the replacement's clear texture, clamped like the
                    // single layer that Clamped builds.
                    replacement.Clear.wrapMode = TextureWrapMode.Clamp;
                    textures = new[] { replacement.Clear };
                }
                else
                {
                    // Anim replacements supply both layers in the decode's order: opaque first,
                    // then clear.
                    textures = new[] { replacement.Opaque, replacement.Clear };
                }
            }
        }

        // A null result is still stored below, so the warning appears once per key and later calls
        // for that key return the cached null.
        if (textures == null)
        {
            Debug.LogWarning($"CelTextures: CEL {p_id} didn't load");
        }

        if (!(AssetSource.Of(p_prj).IsLocal && NetLogoCels.Covers(p_id)))
        {
            s_textures[key] = textures;
        }

        return textures;
    }

    /// <summary>A CEL in the `table` form: its textures (or a mod's replacement) together
    /// with the xel pixels and their dimensions.
    /// </summary>
    public static TextureHelper.TextureInfo Table(PrjFile p_prj, int p_id, Color[] p_palette)
    {
        (PrjFile prj, int id, Color[] palette) key = (p_prj, p_id, PaletteKey(AssetSource.Of(p_prj), Kind.Table, p_palette));

        // Uses the same bypass as Get, but against the separate table cache.
        if (!(AssetSource.Of(p_prj).IsLocal && NetLogoCels.Covers(p_id)) &&
            s_tables.TryGetValue(key, out TextureHelper.TextureInfo existing))
        {
            return existing;
        }

        Decoded decoded = Pixels(p_prj, p_id, Kind.Table, p_palette);
        TextureHelper.TextureInfo info = new TextureHelper.TextureInfo
        {
            name = decoded.Name != null ? "CEL/" + decoded.Name : null,
            xelPixels = decoded.XelPixels,
            width = decoded.XelWidth,
            height = decoded.XelHeight,
            replaced = decoded.TableReplaced,
            hasAlpha = decoded.TableHasAlpha,
        };

        // Local NetLogoCels art comes first. Otherwise a texture mod is tried only when the decode
        // both has a texture and allows mods, and anything else gets no replacement.
        TextureMods.Replacement replacement = AssetSource.Of(p_prj).IsLocal && NetLogoCels.Covers(p_id) && decoded.Name != null
            ? NetLogoCels.Load(decoded.Name, decoded.Logical, decoded.ModFlip, true)
            : decoded.Name != null && !decoded.TableNoTexture && decoded.ModAllowed
                ? TextureMods.Load(decoded.Name, decoded.Logical, decoded.ModPalette, decoded.ModFlip, true)
                : null;

        if (replacement != null)
        {
            info.texture = replacement.Opaque;
            info.transparentTexture = replacement.Clear;
            info.replaced = true;
        }
        else if (!decoded.TableNoTexture)
        {
            // The call goes through Get with Kind.Table, so the uploaded textures also land in
            // s_textures as well as in the info cached here.
            Texture2D[] textures = Get(p_prj, p_id, Kind.Table, p_palette);

            if (textures != null)
            {
                info.texture = textures[0];
                // A single-layer table texture, as produced by the version 0 paletted path, serves
                // as both the opaque and the transparent texture.
                info.transparentTexture = textures.Length > 1 ? textures[1] : textures[0];
            }
        }

        if (!(AssetSource.Of(p_prj).IsLocal && NetLogoCels.Covers(p_id)))
        {
            // The info is cached even when it has no texture, for example when TableNoTexture is
            // set.
            s_tables[key] = info;
        }
        return info;
    }

    /// <summary>Pixels into Unity's Textures, one per <see cref="Decoded.Images"/> (or
    /// <see cref="Decoded.Colors"/>) entry.</summary>
    private static Texture2D[] Upload(Decoded p_decoded)
    {
        if (p_decoded.Missing)
        {
            return null;
        }

        // Images wins when both arrays are set.
        int layers = p_decoded.Images != null ? p_decoded.Images.Length : p_decoded.Colors.Length;
        Texture2D[] textures = new Texture2D[layers];

        for (int i = 0; i < layers; i++)
        {
            // Every layer is RGBA32 at the record's size, whether its pixels came as Color32 or as
            // Color.
            Texture2D texture = new Texture2D(p_decoded.Width, p_decoded.Height, TextureFormat.RGBA32, p_decoded.Mipmaps)
            {
                name = p_decoded.Name + p_decoded.Suffixes[i],
                wrapMode = p_decoded.Wrap,
                filterMode = p_decoded.Filter,
            };

            if (p_decoded.Images != null)
            {
                texture.SetPixels32(p_decoded.Images[i]);
            }
            else
            {
                texture.SetPixels(p_decoded.Colors[i]);
            }

            // Apply rebuilds the mipmaps and, unless Readable is set, releases the CPU-side copy,
            // after which the texture's pixels can't be read back.
            texture.Apply(true, !p_decoded.Readable);
            textures[i] = texture;
        }

        return textures;
    }

    private static Decoded Decode(PrjFile p_prj, int p_id, Kind p_kind, Color[] p_palette)
    {
        // A null PRJ, or an id of zero or below, leaves data null; the raw-format branches below
        // treat null data as missing.
        byte[] data = p_prj != null && p_id > 0 ? PrjCache.Resource(p_prj, "CEL", p_id) : null;
        string name = p_prj?.GetResourceName("CEL", p_id);
        AssetSource source = AssetSource.Of(p_prj);

        Decoded decoded = p_kind switch
        {
            Kind.Anim => DecodeAnim(source, data, name, p_palette),
            Kind.Table => DecodeTable(source, data, name, p_palette),
            _ => DecodeAlpha(source, data, name),
        };

        // The name is set here for every decoder, so decoders don't fill it in. Upload uses it for
        // texture names, and Get and Table use it for mod lookup.
        decoded.Name = name;
        return decoded;
    }

    private static Decoded Missing()
    {
        return new Decoded { Missing = true };
    }

    /// <summary>The `table` form: the xel pixels, and for an indexed CEL with a palette a
    /// texture built from them; TEX editions carry the image and its alpha in one texture.</summary>
    private static Decoded DecodeTable(AssetSource p_source, byte[] p_data, string p_name, Color[] p_palette)
    {
        if (p_source.Version == MWArchive.ArchiveVersion.MW_3DFX)
        {
            // Depending on the edition, 3DFX archives hold either SGL maps or raw 16-bit xel
            // grids, and mods may replace either kind.
            Decoded fx = GameEditions.SglCels(p_source.Edition) ? TableSgl(p_data, p_name) : Table555(p_source, p_data);
            fx.ModAllowed = true;
            return fx;
        }

        if (GameEditions.TexCels(p_source.Edition) && TexCel.Is(p_data))
        {
            // The image and its alpha ride in one `.tex`.
            TexCel.Image texture = TexCel.Read(p_data);

            if (texture == null)
            {
                // An unreadable TEX yields no texture and no xel pixels.
                return new Decoded { TableNoTexture = true };
            }

            // TableHasAlpha is set when any TEX flag bit is set. XelWidth and XelHeight take the
            // image's height and width in swapped roles, matching the swap the indexed path below
            // makes.
            Decoded tex = new Decoded
            {
                Width = texture.Width,
                Height = texture.Height,
                Images = new[] { TexCel.Pixels(texture, false, false), TexCel.Pixels(texture, true, false) },
                Readable = true,
                Suffixes = new[] { " (TEX)", " (TEX)" },
                Logical = new Vector2Int(texture.Width, texture.Height),
                TableReplaced = true,
                TableHasAlpha = texture.Flags != 0,
                XelWidth = texture.Height,
                XelHeight = texture.Width,
                ModAllowed = p_source.Version == 0 && p_palette != null,
                ModPalette = p_palette,
                ModFlip = true,
            };
            return tex;
        }

        if (p_data == null || p_data.Length < 4)
        {
            return new Decoded { TableNoTexture = true };
        }

        // The table header gives the height first, at offset 0, and the width at offset 2, the
        // reverse of the order the other decoders read.
        int height = BitConverter.ToInt16(p_data, 0);
        int width = BitConverter.ToInt16(p_data, 2);

        // The xel image: 8-bit indexed pixels after a four-byte header.
        int xelBytes = Math.Max(0, Math.Min(height * width, p_data.Length - 4));
        byte[] xels = new byte[xelBytes];
        Buffer.BlockCopy(p_data, 4, xels, 0, xelBytes);
        // TableNoTexture starts as true and is cleared only once a palette texture is built below.
        Decoded result = new Decoded { XelPixels = xels, XelWidth = width, XelHeight = height, TableNoTexture = true };

        // Only version 0 data with a palette and positive dimensions becomes a texture; anything
        // else returns just the xel pixels.
        if (p_source.Version != 0 || p_palette == null || height <= 0 || width <= 0)
        {
            return result;
        }

        result.TableNoTexture = false;
        result.Readable = true;
        result.ModAllowed = true;
        result.ModPalette = p_palette;
        result.ModFlip = true;
        // The texture takes the header's height as its width and the header's width as its height.
        // A header of height 64 and width 32 gives a texture 64 wide and 32 tall, with the same
        // 2048 pixels.
        result.Width = height;
        result.Height = width;
        result.Filter = FilterMode.Trilinear;
        result.Logical = new Vector2Int(height, width);
        Color[] colors = new Color[height * width];

        // When the data was cut short, pixels past the copied xels keep the default Color, with
        // every channel zero.
        for (int i = 0; i < colors.Length && i < xels.Length; i++)
        {
            colors[i] = p_palette[xels[i]];
        }

        result.Colors = new[] { colors };
        return result;
    }

    /// <summary>A compressed SGL map: the opaque image and the clear one, with the art's own
    /// size as the logical size when the map crops to it.</summary>
    private static Decoded TableSgl(byte[] p_data, string p_name)
    {
        SglTexture.Map map = p_data != null ? SglTexture.Decode(p_data, 0) : null;

        if (map == null)
        {
            Debug.LogWarning($"CelTextures: {p_name} isn't an SGL map");
            // Unlike the other decoders, a failed SGL table decode yields a 1 by 1 magenta texture
            // rather than a Missing record, so Upload still produces a texture.
            return new Decoded { Width = 1, Height = 1, Colors = new[] { new[] { Color.magenta } }, Mipmaps = true, Readable = true, Logical = new Vector2Int(1, 1) };
        }

        // The texture stays at the full map size. Only Logical, which is used for mod matching,
        // shrinks to the art when CropToArt finds it.
        Vector2Int logical = SglTexture.CropToArt(map, out int artW, out int artH) != null ? new Vector2Int(artW, artH) : new Vector2Int(map.Size, map.Size);

        return new Decoded
        {
            Width = map.Size,
            Height = map.Size,
            Images = new[] { map.Opaque, map.Clear },
            Readable = true,
            Logical = logical,
        };
    }

    /// <summary>A raw grid of 16-bit xels, ARGB 1555 or ARGB 4444 by edition, rows flipped:
    /// an opaque layer from the 5-bit channels and a clear layer with the alpha.</summary>
    private static Decoded Table555(AssetSource p_source, byte[] p_data)
    {
        if (p_data == null || p_data.Length < 4)
        {
            return Missing();
        }

        // Here the width is read at offset 0 and the height at offset 2.
        int height = BitConverter.ToInt16(p_data, 2);
        int width = BitConverter.ToInt16(p_data, 0);

        // Each xel takes two bytes after the 4-byte header, so a 16 by 8 grid needs 260 bytes.
        if (height <= 0 || width <= 0 || p_data.Length < 4 + (height * width * 2))
        {
            return Missing();
        }

        // Some editions store ARGB 1555, the rest ARGB 4444.
        bool argb1555 = GameEditions.Argb1555Cels(p_source.Edition);

        Color[] opaque = new Color[height * width];
        Color[] clear = new Color[height * width];

        for (int y = 0; y < height; y++)
        {
            // Source row y goes to row height-1-y, so the first stored row ends up at the bottom
            // of the texture.
            int dest = (height - 1 - y) * width;

            for (int x = 0; x < width; x++)
            {
                int xel = BitConverter.ToUInt16(p_data, 4 + (((y * width) + x) * 2));
                // In ARGB 1555, 0xFC00 gives full red with alpha 1, and 0x7C00 gives the same red
                // with alpha 0. In ARGB 4444 each nibble is scaled by 1/15, with the top nibble as
                // alpha.
                Color color = argb1555
                    ? new Color(((xel >> 10) & 0x1F) / 31f, ((xel >> 5) & 0x1F) / 31f, (xel & 0x1F) / 31f, (xel & 0x8000) != 0 ? 1f : 0f)
                    : new Color(((xel >> 8) & 0xF) / 15f, ((xel >> 4) & 0xF) / 15f, (xel & 0xF) / 15f, ((xel >> 12) & 0xF) / 15f);
                clear[dest + x] = color;
                // The opaque layer reads the 5-5-5 fields in both formats and forces alpha to 1.
                opaque[dest + x] = new Color(((xel >> 10) & 0x1F) / 31f, ((xel >> 5) & 0x1F) / 31f, (xel & 0x1F) / 31f, 1f);
            }
        }

        return new Decoded
        {
            Width = width,
            Height = height,
            Colors = new[] { opaque, clear },
            Readable = true,
            Logical = new Vector2Int(width, height),
        };
    }

    private static Decoded DecodeAnim(AssetSource p_source, byte[] p_data, string p_name, Color[] p_palette)
    {
        if (GameEditions.SglCels(p_source.Edition))
        {
            // A compressed map: the opaque mip and the clear one, bled so filtering doesn't
            // pull transparent color into the silhouette.
            SglTexture.Map clearMap = p_data != null ? SglTexture.Decode(p_data, 0) : null;

            if (clearMap == null)
            {
                return Missing();
            }

            // Cloning lets BleedIntoClear edit a copy instead of the map's own clear array.
            Color32[] clearPixels = (Color32[])clearMap.Clear.Clone();
            TransparentFaceRules.BleedIntoClear(clearPixels, clearMap.Size, clearMap.Size);
            // As in TableSgl, only the logical size follows the cropped art; the texture keeps the
            // full map size.
            Vector2Int logical = SglTexture.CropToArt(clearMap, out int artW, out int artH) != null
                ? new Vector2Int(artW, artH)
                : new Vector2Int(clearMap.Size, clearMap.Size);

            return new Decoded
            {
                Width = clearMap.Size,
                Height = clearMap.Size,
                Images = new[] { clearMap.Opaque, clearPixels },
                Logical = logical,
            };
        }

        if (GameEditions.TexCels(p_source.Edition) && TexCel.Is(p_data))
        {
            // A `TEX`: an opaque and a clear layer, both flipped.
            TexCel.Image texture = TexCel.Read(p_data);

            if (texture == null)
            {
                return Missing();
            }

            return new Decoded
            {
                Width = texture.Width,
                Height = texture.Height,
                Images = new[] { TexCel.Pixels(texture, false, true), TexCel.Pixels(texture, true, true) },
                Suffixes = new[] { " (TEX)", " (TEX)" },
                Logical = new Vector2Int(texture.Width, texture.Height),
            };
        }

        if (p_data == null || p_data.Length < 4)
        {
            return Missing();
        }

        // The sizes are read unsigned, so they are never negative, but a zero size still counts as
        // missing.
        int width = BitConverter.ToUInt16(p_data, 0);
        int height = BitConverter.ToUInt16(p_data, 2);

        if (width <= 0 || height <= 0)
        {
            return Missing();
        }

        // Paletted frames need a palette and one byte per pixel after the header, so a 10 by 10
        // frame needs 104 bytes.
        if (GameEditions.PalettedCels(p_source.Edition))
        {
            // Paletted editions store an 8-bit indexed frame, drawn with the level's palette.
            if (p_data.Length < 4 + (width * height) || p_palette == null)
            {
                return Missing();
            }

            return new Decoded
            {
                Width = width,
                Height = height,
                Images = new[] { Paletted(p_data, width, height, p_palette, false), Paletted(p_data, width, height, p_palette, true) },
                Logical = new Vector2Int(width, height),
            };
        }

        // Other frames need two bytes per pixel, so a 10 by 10 frame needs 204 bytes.
        if (p_data.Length < 4 + (width * height * 2))
        {
            return Missing();
        }

        return new Decoded
        {
            Width = width,
            Height = height,
            Images = new[] { Rgb555(p_source, p_data, width, height, false), Rgb555(p_source, p_data, width, height, true) },
            Logical = new Vector2Int(width, height),
        };
    }

    /// <summary>A 5-bit channel up to 8 bits, with its low bits filled by its high ones - the
    /// cheap way to expand a color without it drifting toward black.</summary>
    private static byte Expand5(int p_value)
    {
        int v = p_value & 0x1F;
        // For example, 31 becomes 248 with 7 in its low bits, giving 255; 16 becomes 132; and 0
        // stays 0. The full 0 to 255 range is reached.
        return (byte)((v << 3) | (v >> 2));
    }

    private static Color32[] Rgb555(AssetSource p_source, byte[] p_data, int p_width, int p_height, bool p_transparent)
    {
        bool argb1555 = GameEditions.Argb1555Cels(p_source.Edition);
        Color32[] pixels = new Color32[p_width * p_height];

        for (int y = 0; y < p_height; y++)
        {
            int dest = (p_height - 1 - y) * p_width;

            for (int x = 0; x < p_width; x++)
            {
                int color = BitConverter.ToUInt16(p_data, 4 + (((y * p_width) + x) * 2));
                // In ARGB 1555 editions a clear top bit marks a transparent pixel. Elsewhere only
                // pure black (low 15 bits zero) is transparent, whatever the top bit.
                bool transparent = argb1555 ? (color & 0x8000) == 0 : (color & 0x7FFF) == 0;
                pixels[dest + x] = new Color32(
                    Expand5(color >> 10),
                    Expand5(color >> 5),
                    Expand5(color),
                    (byte)(p_transparent && transparent ? 0 : 255));
            }
        }

        if (p_transparent)
        {
            // Bleeding runs only on the clear layer, since only that layer has transparent pixels
            // for filtering to sample.
            TransparentFaceRules.BleedIntoClear(pixels, p_width, p_height);
        }

        return pixels;
    }

    private static Color32[] Paletted(byte[] p_data, int p_width, int p_height, Color[] p_palette, bool p_transparent)
    {
        Color32[] pixels = new Color32[p_width * p_height];

        for (int y = 0; y < p_height; y++)
        {
            int dest = (p_height - 1 - y) * p_width;

            for (int x = 0; x < p_width; x++)
            {
                int index = p_data[4 + (y * p_width) + x];
                // An index past the end of the palette draws as opaque black.
                Color32 visual = index < p_palette.Length ? (Color32)p_palette[index] : new Color32(0, 0, 0, 255);
                // Index 255 is transparent only in the clear layer; the opaque layer draws its
                // palette color at alpha 255.
                visual.a = (byte)(p_transparent && index == 255 ? 0 : 255);
                pixels[dest + x] = visual;
            }
        }

        if (p_transparent)
        {
            // Index 255 is the transparent color.
            TransparentFaceRules.BleedIntoClear(pixels, p_width, p_height);
        }

        return pixels;
    }

    private static Decoded DecodeAlpha(AssetSource p_source, byte[] p_data, string p_name)
    {
        if (GameEditions.SglCels(p_source.Edition))
        {
            // The compressed map's clear mip, cropped to its art where it has one.
            SglTexture.Map map = p_data != null ? SglTexture.Decode(p_data, 0) : null;

            if (map == null)
            {
                return Missing();
            }

            // CropToArt returns the cropped pixels and their size, or null when it finds no art to
            // crop to.
            Color32[] pixels = SglTexture.CropToArt(map, out int artW, out int artH);

            if (pixels == null)
            {
                // Without a crop the whole clear mip is used, cloned so that bleeding doesn't
                // change the map's array.
                pixels = (Color32[])map.Clear.Clone();
                artW = artH = map.Size;
            }

            TransparentFaceRules.BleedIntoClear(pixels, artW, artH);
            return Clamped(pixels, artW, artH, " (SGL)");
        }

        if (GameEditions.TexCels(p_source.Edition) && TexCel.Is(p_data))
        {
            // A `TEX` image with its alpha, flipped.
            TexCel.Image texture = TexCel.Read(p_data);

            if (texture == null)
            {
                return Missing();
            }

            Decoded tex = Clamped(TexCel.Pixels(texture, true, true), texture.Width, texture.Height, " (TEX)");
            tex.Readable = false;
            return tex;
        }

        if (p_data == null || p_data.Length < 4)
        {
            return Missing();
        }

        int width = BitConverter.ToUInt16(p_data, 0);
        int height = BitConverter.ToUInt16(p_data, 2);

        if (width <= 0 || height <= 0 || p_data.Length < 4 + (width * height * 2))
        {
            return Missing();
        }

        bool argb1555 = GameEditions.Argb1555Cels(p_source.Edition);
        Color32[] alpha = new Color32[width * height];

        for (int y = 0; y < height; y++)
        {
            int dest = (height - 1 - y) * width;

            for (int x = 0; x < width; x++)
            {
                int value = BitConverter.ToUInt16(p_data, 4 + (((y * width) + x) * 2));
                alpha[dest + x] = argb1555
                    ? new Color32(Expand5(value >> 10), Expand5(value >> 5), Expand5(value), (byte)((value & 0x8000) != 0 ? 255 : 0))
                    : new Color32((byte)(((value >> 8) & 0xF) * 17), (byte)(((value >> 4) & 0xF) * 17), (byte)((value & 0xF) * 17), (byte)(((value >> 12) & 0xF) * 17));
            }
        }

        TransparentFaceRules.BleedIntoClear(alpha, width, height);
        return Clamped(alpha, width, height, argb1555 ? " (ARGB1555)" : " (ARGB4444)");
    }

    /// <summary>A single layer, clamped at the edges rather than wrapped, so one edge doesn't
    /// bleed into the opposite one.</summary>
    private static Decoded Clamped(Color32[] p_pixels, int p_width, int p_height, string p_suffix)
    {
        // All other fields keep their defaults: mipmapped, bilinear and not readable.
        return new Decoded
        {
            Width = p_width,
            Height = p_height,
            Images = new[] { p_pixels },
            Wrap = TextureWrapMode.Clamp,
            Suffixes = new[] { p_suffix },
            Logical = new Vector2Int(p_width, p_height),
        };
    }
}
