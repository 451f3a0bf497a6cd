/*
 * Serves HUD art from the resource archive that MWArchive.Instance.Prj returns. SHP shapes are
 * indexed by name and decoded on first use, fonts are cached by id, and a 256-colour palette is
 * built from a PAL resource with the display brightness applied. Every lookup goes through Prj
 * first, which notices a replaced archive by reference and empties all three caches. ArtResolution
 * selects one of three page sizes, and that choice also sets the page size, the HUD font id and
 * the shape-name suffix. PaletteVersion rises with each SetPalette so that art built from the
 * palette can tell when it is stale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// HUD art: the resource archive's SHP shapes, fonts, palette and page size.
/// </summary>
public static class HudArt
{
    /// <summary>Index of the HUD font.</summary>
    public const int Font = 1;

    /// <summary>
    /// Rows hold the width and height for resolutions 0, 1 and 2, and ArtResolution indexes them,
    /// so the default of 1 gives 640x480.
    /// </summary>
    static readonly int[,] Sizes = { { 320, 200 }, { 640, 480 }, { 1024, 768 } };
    public static int ArtResolution { get; private set; } = 1;

    /// <summary>
    /// The suffix is appended to shape names per resolution; for example, resolution 1 looks up
    /// "COMPASS6".
    /// </summary>
    static readonly string[] Suffixes = { "", "6", "K" };

    public static int PageWidth { get { return Sizes[ArtResolution, 0]; } }
    public static int PageHeight { get { return Sizes[ArtResolution, 1]; } }
    /// <summary>
    /// The value is 16.16 fixed point, (height &lt;&lt; 16) * 4 / (width * 3), computed in long. At
    /// 640x480 it gives 65536 (1.0), and at 320x200 it gives 54613 (about 0.83).
    /// </summary>
    public static int PixelAspect { get { return (int)(((long)PageHeight << 16) * 4 / (PageWidth * 3)); } }

    public static void UseArtResolution(int p_resolution)
    {
        //  A HUD image's coordinates are 1:1 screen pixels, so a page size without art
        //  falls back to the nearest one that has it, below or above.
        p_resolution = Math.Clamp(p_resolution, 0, 2);
        // If no resolution has art, pick stays at the clamped request.
        int pick = p_resolution;
        // At each distance d, the size above is tried before the size below. A request for 1 when
        // only 0 and 2 have art picks 2. A request for 0 when only 1 and 2 have art picks 1.
        for (int d = 0; d <= 2; d++)
        {
            if (p_resolution + d <= 2 && HasArtResolution(p_resolution + d)) { pick = p_resolution + d; break; }
            if (p_resolution - d >= 0 && HasArtResolution(p_resolution - d)) { pick = p_resolution - d; break; }
        }
        if (pick != p_resolution)
            UnityEngine.Debug.Log($"HudArt: no {Sizes[p_resolution, 0]}x{Sizes[p_resolution, 1]} art; drawing {Sizes[pick, 0]}x{Sizes[pick, 1]}");
        ArtResolution = pick;
        // The bounds are inclusive maximum coordinates, so 640x480 stores 639 and 479.
        Fixed.ScreenWidthMinus1 = PageWidth - 1;
        Fixed.ScreenHeightMinus1 = PageHeight - 1;
    }

    /// <summary>True if the archive has a HUD font and the compass shape for this page size.</summary>
    public static bool HasArtResolution(int p_resolution)
    {
        if (Prj == null || p_resolution < 0 || p_resolution > 2) return false;
        // The font id is resolution + 1, which is the same id that HudFont reads, so fonts 1, 2
        // and 3 serve the three sizes.
        return FontOf(p_resolution + 1) != null && s_shapeIds.ContainsKey("COMPASS" + Suffixes[p_resolution]);
    }

    /// <summary>Bumped whenever the HUD palette is rebuilt, so derived art can rebuild too.</summary>
    public static int PaletteVersion { get; private set; }

    /// <summary>The loaded palette before brightness, re-applied whenever the brightness changes.</summary>
    static byte[] s_preBrightness;

    /// <summary>
    /// A grey ramp stands in until LoadPalette succeeds.
    /// </summary>
    public static Color32[] Palette { get; private set; } = Grey();
    /// <summary>
    /// Text colours start as the identity map from each index to itself, and ResetTextColors
    /// restores it.
    /// </summary>
    public static readonly int[] TextColors = Identity();
    /// <summary>
    /// Keys are resource names with everything from the first dot removed, and matching ignores
    /// case.
    /// </summary>
    static readonly Dictionary<string, int> s_shapeIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null results are cached as well, so a resource that fails to decode is not read again.
    /// </summary>
    static readonly Dictionary<int, Shape> s_shapes = new();
    static readonly Dictionary<int, VfxFont> s_fonts = new();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics () { s_prj = null; s_shapeIds.Clear(); s_shapes.Clear(); s_fonts.Clear(); Palette = Grey(); ResetTextColors(); }
    static MWImporter.PrjFile Prj {
        get {
            MWImporter.PrjFile prj = MWImporter.MWArchive.Instance.Prj;
            // Any change of archive instance clears every cache before the name table is rebuilt.
            if (!ReferenceEquals(prj, s_prj)) {
                s_prj = prj; s_shapeIds.Clear(); s_shapes.Clear(); s_fonts.Clear();
                //  Name -> id for every SHP; resources are decoded on first use.
                if (prj != null) foreach (int id in prj.GetResourceIds("SHP")) {
                    string name = prj.GetResourceName("SHP", id);
                    // TryAdd keeps the first id when two resources share a base name, so
                    // "COMPASS.SHP" becomes the key "COMPASS".
                    if (name != null) { int dot = name.IndexOf('.'); s_shapeIds.TryAdd(dot < 0 ? name : name.Substring(0, dot), id); }
                }
          }
            return s_prj;
        }
    }
    static MWImporter.PrjFile s_prj;
    /// <summary>Shape names by button; an id's three variants are the plain, "6" and "K" suffixed shapes.</summary>
    static readonly string[] s_names11 = { "ALTMKR1", "ALTMKR2", "ALTTAPE", "BTTLDMG", "CMPMKR1", "CMPMKR2", "CMPMKR3", "CMPMKR4", "COMPASS", "CRTDOWN", "CRTLFT", "CRTRGHT", "CRTUP", "DIREDMG", "FIREDMG", "GARGDMG", "HELLDMG", "JENNDMG", "KITFDMG", "MADDDMG", "MARADMG", "MBAR", "MENDL", "MENDR", "MMKR", "MSGBAR", "MSGBKGD", "MSLIDE", "NOVADMG", "NULLOBJ", "NULLSEG", "PAUSED", "RCLGLOC", "RCLGNLK", "RCLINOP", "RCLLOCK", "RCLNOLK", "RCLPLOC", "RCLTGT", "RETICLE", "RGPE", "RGPF", "RGPN", "RIFLDMG", "RNP", "RRNP", "RTGTGP", "RTGTGPE", "RTGTGPF", "RTGTGPN", "RTGTGTE", "RTGTGTF", "RTGTGTN", "RTGTNP", "RTGTOFE", "RTGTOFF", "RTGTOFN", "RUSERGP", "SNOWCLR", "STRMDMG", "SUMMDMG", "TGTGP1", "TGTGP1E", "TGTGP1N", "TGTGP2", "TGTGP2E", "TGTGP2N", "TGTGP3", "TGTGP3E", "TGTGP3N", "TGTGP4", "TGTGP4E", "TGTGP4N", "TGTGTE", "TGTGTF", "TGTGTN", "TGTNP", "TGTOFFE", "TGTOFFF", "TGTOFFN", "TGTOFFP", "TIMBDMG", "VP_DWN", "VP_RER", "VP_WPN", "VTGT_NP", "VTGT_NR", "WARHDMG", "WARKDMG", "WESC", "WESC2", "WESCSIM", "ALTTOP", "RRTGTNP" };

    /// <summary>
    /// Ids start at 1, and each button owns three consecutive ids. For example, 27 gives button
    /// 26/3 = 8 ("COMPASS") with suffix 26%3 = 2, so the lookup is "COMPASSK". An unknown or
    /// out-of-range id is returned unchanged.
    /// </summary>
    public static int ShapeId (int p_id11)
    {
        if (Prj == null || p_id11 < 1) return p_id11;
        int button = (p_id11 - 1) / 3;
        if (button >= s_names11.Length) return p_id11;
        return s_shapeIds.TryGetValue(s_names11[button] + Suffixes[(p_id11 - 1) % 3], out int id) ? id : p_id11;
    }

    public static Shape Shape11 (int p_id11) { return ShapeOf(ShapeId(p_id11)); }

    public static Shape ShapeOf (int p_id) {
        MWImporter.PrjFile prj = Prj;
        if (prj == null || p_id < 1) return null;
        if (!s_shapes.TryGetValue(p_id, out Shape result)) {
            byte[] data = PrjCache.Resource(prj, "SHP", p_id);
            // The frame count is stored at offset 4, and from offset 8 there is one 8-byte table
            // entry per frame. The data must cover that table, and frames are decoded later by
            // Shape.Get.
            if (data != null && data.Length >= 16) {
                int count = BitConverter.ToInt32(data, 4);
                if (count > 0 && 8 + count * 8 <= data.Length) result = new Shape { Id = p_id, Data = data, Frames = new Frame[count] };
            }
            s_shapes[p_id] = result;
        }
        return result;
    }

    /// <summary>The resource archive's FONT records; null without the archive.</summary>
    public static VfxFont FontOf (int p_id) {
        MWImporter.PrjFile prj = Prj;
        if (prj == null) return null;
        if (!s_fonts.TryGetValue(p_id, out VfxFont result)) {
            byte[] data = PrjCache.Resource(prj, "FONT", p_id);
            // A FONT resource shorter than 1040 bytes caches null.
            result = data != null && data.Length >= 1040 ? new VfxFont(data) : null;
            s_fonts[p_id] = result;
        }
        return result;
    }

    public static VfxFont HudFont { get { return FontOf(ArtResolution + 1); } }

    public static void ResetTextColors()
    {
        for (int i = 0; i < 256; i++) TextColors[i] = i;
    }

    /// <summary>Imports the palette named by the first PALG record's given slot.</summary>
    public static void LoadPalette(MWImporter.PrjFile p_prj, List<int> p_tree, int p_slot)
    {
        foreach (int id in p_tree)
        {
            foreach (var rec in BwdStream.Read(p_prj, id))
            {
                if (rec.Tag != "PALG") continue;
                // The palette id is a 16-bit value at offset 8 + slot * 2, so slot 0 reads offset
                // 8 and slot 1 reads offset 10.
                int palId = rec.S16(8 + p_slot * 2);
                var bytes = palId > 0 ? PrjCache.Resource(p_prj, "PAL", palId) : null;
                if (bytes != null && bytes.Length >= 768)
                {
                    s_preBrightness = new byte[768];
                    // Masking with 63 keeps each component in the 6-bit range 0..63 that
                    // VfxImage.Vga takes.
                    for (int k = 0; k < 768; k++) s_preBrightness[k] = (byte)(bytes[k] & 63);
                    ApplyBrightness(DisplayBrightness.Level);
                }
                // Only the first PALG record is used, even when its palette is missing or too
                // short.
                return;
            }
        }
    }
    public static void ApplyBrightness(int p_level)
    {
        // Nothing is rebuilt until LoadPalette has stored a palette.
        if (s_preBrightness == null) return;
        var colors = new Color32[256];
        for (int i = 0; i < 256; i++)
            colors[i] = VfxImage.Vga(DisplayBrightness.Gamma(p_level, s_preBrightness[i * 3]),
                DisplayBrightness.Gamma(p_level, s_preBrightness[i * 3 + 1]),
                DisplayBrightness.Gamma(p_level, s_preBrightness[i * 3 + 2]));
        SetPalette(colors);
    }
    /// <summary>
    /// The array is replaced rather than edited, and the version bump tells dependent art to
    /// rebuild.
    /// </summary>
    public static void SetPalette(Color32[] p_colors) { Palette = p_colors; PaletteVersion++; }

    static int[] Identity() { var t = new int[256]; for (int i = 0; i < 256; i++) t[i] = i; return t; }
    static Color32[] Grey() { var p = new Color32[256]; for (int i = 0; i < 256; i++) p[i] = new Color32((byte)i, (byte)i, (byte)i, 255); return p; }

    public sealed class Frame { public VfxImage Image; public int Left, Top; }

    public sealed class Shape
    {
        public int Id;
        public byte[] Data;
        public Frame[] Frames;
        public int FrameCount { get { return Frames.Length; } }

        /// <summary>
        /// A frame is decoded on its first request and kept in Frames. An index outside the range
        /// returns null.
        /// </summary>
        public Frame Get (int p_frame) {
            if (p_frame < 0 || p_frame >= Frames.Length) return null;
            if (Frames[p_frame] == null) { Frames[p_frame] = new Frame { Image = VfxShape.Decode(Data, p_frame, out int left, out int top), Left = left, Top = top }; }
            return Frames[p_frame];
        }

        /// <summary>The frame's size: width<<16 | height.</summary>
        public int Resolution (int p_frame) {
            // The frame-table entry holds the offset of the frame's header. Width and height are
            // inclusive bound differences, so bounds 0..31 give a width of 32.
            int offset = BitConverter.ToInt32(Data, 8 + p_frame * 8);
            int width = BitConverter.ToInt32(Data, offset + 16) - BitConverter.ToInt32(Data, offset + 8) + 1;
            int height = BitConverter.ToInt32(Data, offset + 20) - BitConverter.ToInt32(Data, offset + 12) + 1;
            // Only the height is masked to 16 bits. For example, 32x16 packs to 0x200010.
            return (width << 16) | (height & 0xFFFF);
        }
        /// <summary>The frame's origin value, stored 4 bytes into its header.</summary>
        public int Origin (int p_frame) { return BitConverter.ToInt32(Data, BitConverter.ToInt32(Data, 8 + p_frame * 8) + 4); }
        /// <summary>The frame's bounds value, the first field of its header.</summary>
        public int Bounds (int p_frame) { return BitConverter.ToInt32(Data, BitConverter.ToInt32(Data, 8 + p_frame * 8)); }
    }
}
