using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>Per-world texture, palette and animation setup.
///
/// Each MAP#.BWD declares which palettes, LUMA table and BMPJ/BMID/BSEC scripts a
/// world uses; the animation scripts resolve their references against the resource
/// banks. Called once per map load because the palettes and animations are replaced
/// wholesale.</summary>
public static class WorldTextures {
    private const int LumaTable = 13;

    public static readonly int[] PaletteResourceIds = new int[20];
    public static Color32[] Palette { get; private set; } = Grey();

    public static List<string> ListWorlds(PrjFile p_prj) {
        List<string> worlds = new List<string>();
        foreach (int id in p_prj.GetResourceIds("BWD")) {
            string name = p_prj.GetResourceName("BWD", id);
            // Only names of exactly 12 characters count, so the world prefix is always four
            // characters; for example "ABCDMAP1.BWD" yields "ABCD".
            if (name != null && name.Length == 12 && name.EndsWith("MAP1.BWD", System.StringComparison.OrdinalIgnoreCase))
                worlds.Add(name.Substring(0, 4));
        }
        worlds.Sort(System.StringComparer.OrdinalIgnoreCase);
        return worlds;
    }

    public static void Load(PrjFile p_prj, string p_prefix) {
        AnimatedTextures.Reset(p_prj);
        System.Array.Clear(PaletteResourceIds, 0, PaletteResourceIds.Length);

        // PAL1 runs before MAP1, so a PALG or BMEN record in MAP1 overwrites what PAL1 set.
        Run(p_prj, FindBwd(p_prj, p_prefix + "PAL1.BWD"));
        Run(p_prj, FindBwd(p_prj, p_prefix + "MAP1.BWD"));

        // When the world names no palette, fall back to greyscale rather than
        // keeping whatever palette the previous world left behind.
        Palette = LoadPalette(p_prj, PaletteResourceIds[0]) ?? Grey();
    }

    /// <summary>Restart the world's animations without rebuilding the palettes.</summary>
    public static void LoadAnimations(PrjFile p_prj, IEnumerable<int> p_bwds) {
        // PALG records in these resources still overwrite PaletteResourceIds, but Palette itself
        // is not reloaded here.
        AnimatedTextures.Reset(p_prj);
        foreach (int bwd in p_bwds)
            Run(p_prj, bwd);
    }

    private static int FindBwd(PrjFile p_prj, string p_name) {
        foreach (int id in p_prj.GetResourceIds("BWD")) {
            if (string.Equals(p_prj.GetResourceName("BWD", id), p_name, System.StringComparison.OrdinalIgnoreCase))
                return id;
        }
        Debug.LogWarning($"WorldTextures: no {p_name}");
        // Returning -1 makes Run do nothing for this name.
        return -1;
    }

    /// <summary>Executes the typed records of one BWD resource.</summary>
    private static void Run(PrjFile p_prj, int p_bwd) {
        if (p_bwd < 0)
            return;

        foreach (BwdRecord record in BwdStream.Read(p_prj, p_bwd)) {
            switch (record.Tag) {
                case "PALG":
                    for (int i = 0; i < 20; i++)
                        PaletteResourceIds[i] = record.S16(8 + i * 2);
                    break;
                case "LUMA": {
                    BwdResourceRef reference = record.Ref(8);
                    int id = reference.Resolve(p_prj, LumaTable);
                    if (id == -1)
                        continue; // no animated lighting for this world
                    AnimatedTextures.For(p_prj).LumaResourceId = id;
                    break;
                }
                case "BMPJ": {
                    BwdResourceRef reference = record.Ref(8);
                    int id = reference.Resolve(p_prj, 8);
                    if (id != -1)
                        id = TitaniumCels.Prefer(p_prj, id, reference.Name);
                    if (id != -1) {
                        AnimatedTextures.For(p_prj).AddAnimFrame(id, -1);
                    } else {
                        Debug.LogError($"WorldTextures: 3dbitmap_prj {reference.Name} not found (Error 0x28)");
                    }
                    break;
                }
                case "BMID":
                    AnimatedTextures.For(p_prj).StartAnimation(record.Ref(8).Id, -1);
                    break;
                case "BSEC": {
                    short mapIndex = record.S16(8);
                    short delay = record.S16(10);
                    AnimatedTextures.For(p_prj).SetAnimDelay(mapIndex, delay);
                    // BSEC always sets mode 1; BMEN is the record that sets an explicit mode.
                    AnimatedTextures.For(p_prj).SetAnimMode(mapIndex, 1);
                    break;
                }
                case "BMEN":
                    AnimatedTextures.For(p_prj).SetAnimMode(record.S16(8), record.S16(10));
                    break;
            }
        }
    }

    /// <summary>Reads the first 256 VGA RGB triplets of a PAL resource as 8-bit
    /// colours; returns null when the resource is missing or too short.</summary>
    private static Color32[] LoadPalette(PrjFile p_prj, int p_id) {
        // Ids of zero or below, including the zero left by clearing when no PALG record was seen,
        // skip the lookup so the caller falls back to greyscale.
        byte[] bytes = p_id > 0 ? PrjCache.Resource(p_prj, "PAL", p_id) : null;
        if (bytes == null || bytes.Length < 3 * 256)
            return null;

        Color32[] colors = new Color32[256];
        for (int i = 0; i < 256; i++) {
            // Each component goes through Vga, which drops the top two bits and scales 0..63 to
            // 0..255; for example 63 gives 255 and 32 gives 129.
            colors[i] = new Color32(Vga(bytes[i * 3]), Vga(bytes[i * 3 + 1]), Vga(bytes[i * 3 + 2]), 255);
        }
        return colors;
    }

    /// <summary>Scales a 6-bit VGA component (0..63) to 8 bits.</summary>
    private static byte Vga(byte p_value) => (byte)((p_value & 0x3F) * 255 / 63);

    private static Color32[] Grey() {
        Color32[] colors = new Color32[256];
        for (int i = 0; i < 256; i++)
            colors[i] = new Color32((byte)i, (byte)i, (byte)i, 255);
        return colors;
    }
}
