using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Overrides the look of textures with settings from mods. Read from
/// TextureOverrides/(game).ini in the app folder and in every mod down the load order,
/// each [section] naming a CEL sheet or a wildcard and setting that material's shader
/// inputs: normal map, smoothness and metallicity, tint, emission and frost.
/// </summary>
public static class TextureOverrides
{
    public const string Folder = "TextureOverrides";

    /// <summary>The sections, each paired with the entry it fills. Checked last to first,
    /// so a later file's section wins over an earlier one's.</summary>
    private static readonly List<(Regex Pattern, Entry Entry)> sections = new List<(Regex Pattern, Entry Entry)>();
    private static string loadedKey;

    /// <summary>What one [section] of an INI file sets. The defaults set nothing, so a
    /// section that tunes one thing leaves the rest alone.</summary>
    public sealed class Entry
    {
        public string Name;
        /// <summary>The folder its file paths are read from.</summary>
        public string Root = GameFiles.ModsFolder;
        public string NormalMap = "none";
        public float NormalStrength = 1f;
        public bool AutoNormal => Is(NormalMap, "auto");
        public bool UsesMask => BrightnessToSmoothness || BrightnessToMetallic;
        public bool BrightnessToSmoothness;
        public bool BrightnessToMetallic;
        /// <summary>A flat value, recorded as set only when the file sets it.</summary>
        public float Smoothness;
        public float Metallic;
        public bool SmoothnessSet;
        public bool MetallicSet;
        public float SmoothnessMax = 1f;
        public float MetallicMax = 1f;
        public float SmoothnessMin;
        public float MetallicMin;
        public Color Tint = Color.white;
        public bool Emissive;
        /// <summary>The texture shown in a material's EmissiveColorMap; "none" or "albedo"
        /// use the sheet's own albedo.</summary>
        public string EmissiveTexture = "none";
        public Color EmissiveColor = Color.white;

        /// <summary>
        /// Emission counts as set when any of its three settings differs from its default.
        /// </summary>
        private bool EmissiveSet => Emissive || !Is(EmissiveTexture, "none") || EmissiveColor != Color.white;
        public bool EmissionChanged => EmissiveSet;
        public bool EmissiveAlbedo => Emissive && (Is(EmissiveTexture, "albedo") || Is(EmissiveTexture, "none"));

        public float FrostAngle;
        public float FrostDensity = 4f;
        public float FrostTiling;
        /// <summary>
        /// Frost is on only for an angle above 0.
        /// </summary>
        public bool Frosted => FrostAngle > 0f;

        /// <summary>Sets nothing, so there's nothing to change a material with.</summary>
        public bool IsDefault => !Frosted && Is(NormalMap, "none") && !UsesMask
            && !SmoothnessSet && !MetallicSet && Tint == Color.white && !EmissiveSet;
    }

    /// <summary>The world shader and its flat smoothness.</summary>
    public const string WorldShaderName = "MekEngine/WorldGround";
    public const float WorldSmoothness = 0.05f;

    /// <summary>The size of the ground frost tile.</summary>
    public const int GroundFrostSize = 256;

    /// <summary>Each frosted ground material's period and tiling, as GroundFrost set them.</summary>
    private static readonly Dictionary<Material, (float Period, float Tiling)> groundFrost
        = new Dictionary<Material, (float Period, float Tiling)>();

    /// <summary>The period last noted, for refreshing a material GroundFrost hasn't
    /// frosted yet.</summary>
    private static float lastGroundPeriod;

    /// <summary>The combined normal map per albedo and frost strength, each built once.</summary>
    private static readonly Dictionary<(Texture2D, Texture2D, float, float, float), Texture2D> frosts
        = new Dictionary<(Texture2D, Texture2D, float, float, float), Texture2D>();

    /// <summary>Each "auto" albedo's made normal map, and each made map's pixels.</summary>
    private static readonly Dictionary<Texture2D, Texture2D> normals = new Dictionary<Texture2D, Texture2D>();
    private static readonly Dictionary<Texture2D, Color[]> autoNormalData = new Dictionary<Texture2D, Color[]>();

    /// <summary>Each mask map per albedo and the channels it fills.</summary>
    private static readonly Dictionary<(Texture2D, bool, bool), Texture2D> masks
        = new Dictionary<(Texture2D, bool, bool), Texture2D>();

    /// <summary>Each file a mod's overrides point at, read only once however many
    /// materials take it as a map.</summary>
    private static readonly Dictionary<(string Path, bool Linear), Texture2D> files
        = new Dictionary<(string Path, bool Linear), Texture2D>();

    /// <summary>The entry each material was last built from.</summary>
    private static readonly ConditionalWeakTable<Material, Entry> applied = new ConditionalWeakTable<Material, Entry>();

    /// <summary>The maps a world material gives its albedo's scale and offset.</summary>
    public static readonly string[] WorldMaps = { "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap" };

    /// <summary>The ground frost tile per frost angle.</summary>
    private static readonly Dictionary<float, Texture2D> frostTiles = new Dictionary<float, Texture2D>();

    /// <summary>
    /// This runs before scenes load, so state from a previous play session doesn't carry over when
    /// domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        sections.Clear();
        loadedKey = null;
        files.Clear();
        normals.Clear();
        frosts.Clear();
        frostTiles.Clear();
        groundFrost.Clear();
        autoNormalData.Clear();
        masks.Clear();
    }

    /// <summary>Whether overrides apply to an edition.</summary>
    public static bool Active(GameEdition p_edition) => true;

    /// <summary>The INI file that sets a game's overrides.</summary>
    public static string FilePath(MechWarriorGame p_game) => Path.Combine(GameFiles.AppFolder, Folder, p_game + ".ini");

    /// <summary>Its entry for a sheet, null where none matches or the matching one sets
    /// nothing.</summary>
    public static Entry For(string p_cel)
    {
        // A sheet with no name gets no entry and doesn't trigger a load.
        if (string.IsNullOrEmpty(p_cel) || !Active(GameFiles.Edition)) return null;
        Load();
        var stem = Stem(p_cel);
        // Last to first, so a later mod beats the game file. Within one file, a later section
        // beats an earlier one.
        for (int i = sections.Count - 1; i >= 0; i -= 1)
            if (sections[i].Pattern.IsMatch(stem))
                return sections[i].Entry.IsDefault ? null : sections[i].Entry;
        return null;
    }

    /// <summary>Whether Name sets some of its entries with a wildcard rather than naming
    /// one sheet.</summary>
    private static bool IsWildcard(string p_name) => p_name.IndexOfAny(new[] { '*', '?' }) >= 0;

    /// <summary>Name's whole, as a regex that compares case-insensitively.</summary>
    private static Regex Pattern(string p_name)
        => new Regex("^" + Regex.Escape(p_name).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The entry a material was built from, if this was what built it.</summary>
    public static Entry Of(Material p_material)
        => p_material != null && applied.TryGetValue(p_material, out var entry) ? entry : null;

    /// <summary>A file path's file name without its extension.</summary>
    private static string Stem(string p_name)
        => Path.GetFileNameWithoutExtension(p_name.Substring(p_name.LastIndexOfAny(new[] { '/', '\\' }) + 1));

    /// <summary>Parse the game's file, then every mod's down the load order - a later
    /// file's value for a section it already named wins over the first one's.</summary>
    private static void Load()
    {
        var game = MechWarriorGames.Current;
        var edition = GameFiles.Edition;
        var mods = Mods.LoadOrder;
        // The game, the edition and the whole load order all go into the key, so a change to any
        // of them reparses every file.
        var key = game + "/" + edition + "|" + string.Join("|", mods);
        if (loadedKey == key) return;
        loadedKey = key;
        // Cleared before reparsing, so sections from a load order that no longer applies don't
        // linger.
        sections.Clear();
        // The game's own file resolves paths against the mods folder; each mod's resolves against
        // its own folder.
        ParseFile(FilePath(game), GameFiles.ModsFolder);
        foreach (var id in mods)
        {
            var root = Path.Combine(GameFiles.ModsFolder, id);
            ParseFile(Path.Combine(root, Folder, game + ".ini"), root);
        }
    }

    /// <summary>One INI file's sections into its entries.</summary>
    private static void ParseFile(string p_path, string p_root)
    {
        if (!File.Exists(p_path)) return;
        try { Parse(File.ReadAllLines(p_path), p_root); }
        catch (Exception p_e) when (p_e is IOException || p_e is UnauthorizedAccessException)
        { Debug.LogWarning("TextureOverrides: " + p_path + ": " + p_e.Message); }
    }

    private static void Parse(string[] p_lines, string p_root)
    {
        Entry current = null;
        for (int i = 0; i < p_lines.Length; i += 1)
        {
            var line = p_lines[i].Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[')
            {
                var close = line.IndexOf(']');
                // A header with no ] takes the rest of the line as its name.
                var name = (close < 0 ? line.Substring(1) : line.Substring(1, close - 1)).Trim();
                current = new Entry { Name = name, Root = p_root };
                // A plain name is cut to its stem, so "[dir/name.cel]" matches name. A wildcard is
                // used as written and matched against the sheet's stem.
                sections.Add((Pattern(IsWildcard(name) ? name : Stem(name)), current));
                continue;
            }
            var equals = line.IndexOf('=');
            // Keys before the first section and lines without = are skipped without a warning.
            if (current == null || equals < 0) continue;
            var key = line.Substring(0, equals).Trim();
            var value = line.Substring(equals + 1).Trim();
            if (!Set(current, key, value))
                Debug.LogWarning($"TextureOverrides: [{current.Name}] {key}={value} not understood (line {i + 1})");
        }
    }

    /// <summary>Whether a key is one this knows, setting its entry field when its value
    /// parses as it says it should. Smoothness and Metallicity record that they were set,
    /// so writing only a remap doesn't also write those flat values.</summary>
    private static bool Set(Entry p_entry, string p_key, string p_value)
    {
        switch (p_key.ToLowerInvariant())
        {
            case "normalmap": p_entry.NormalMap = p_value; return true;
            case "normalstrength": return Float(p_value, out p_entry.NormalStrength);
            case "brightnesstosmoothness": return Bool(p_value, out p_entry.BrightnessToSmoothness);
            case "brightnesstometallicity": return Bool(p_value, out p_entry.BrightnessToMetallic);
            // The set flag is raised only after the value parses.
            case "smoothness": if (!Float(p_value, out p_entry.Smoothness)) return false; p_entry.SmoothnessSet = true; return true;
            case "metallicity": if (!Float(p_value, out p_entry.Metallic)) return false; p_entry.MetallicSet = true; return true;
            case "smoothnessmin": return Float(p_value, out p_entry.SmoothnessMin);
            case "smoothnessmax": return Float(p_value, out p_entry.SmoothnessMax);
            case "metallicitymin": return Float(p_value, out p_entry.MetallicMin);
            case "metallicitymax": return Float(p_value, out p_entry.MetallicMax);
            case "tint": return Tint(p_value, out p_entry.Tint);
            case "emissive": return Bool(p_value, out p_entry.Emissive);
            case "emissivetexture": p_entry.EmissiveTexture = p_value; return true;
            case "emissivecolor": return Floats(p_value, out p_entry.EmissiveColor);
            case "frostangle": return Float(p_value, out p_entry.FrostAngle);
            // A density must be above 0, and a tiling 0 or more, for the line to count as
            // understood.
            case "frostdensity": return Float(p_value, out p_entry.FrostDensity) && p_entry.FrostDensity > 0f;
            case "frosttiling": return Float(p_value, out p_entry.FrostTiling) && p_entry.FrostTiling >= 0f;
            default: return false;
        }
    }

    private static bool Is(string p_value, string p_word) => p_value.Equals(p_word, StringComparison.OrdinalIgnoreCase);

    /// <summary>A boolean as true/false, 1/0 or yes/no; whether it parsed.</summary>
    private static bool Bool(string p_value, out bool p_result)
    {
        // An unknown word leaves the field false and reports the line as not understood.
        p_result = Is(p_value, "true") || p_value == "1" || Is(p_value, "yes");
        return p_result || Is(p_value, "false") || p_value == "0" || Is(p_value, "no");
    }

    private static bool Float(string p_value, out float p_result)
        => float.TryParse(p_value, NumberStyles.Float, CultureInfo.InvariantCulture, out p_result);

    /// <summary>Whether a list of colour channels is RGB or RGBA, unread ones left at 1.</summary>
    private static bool Floats(string p_value, out Color p_result)
    {
        p_result = Color.white;
        var parts = p_value.Split(',');
        // Three or four channels; alpha stays 1 with three, so "1,0.5,0.5" gives (1, 0.5, 0.5, 1).
        if (parts.Length < 3 || parts.Length > 4) return false;
        var channels = new[] { 1f, 1f, 1f, 1f };
        for (int i = 0; i < parts.Length; i += 1)
        {
            if (!Float(parts[i].Trim(), out channels[i])) return false;
        }
        p_result = new Color(channels[0], channels[1], channels[2], channels[3]);
        return true;
    }

    /// <summary>A Tint as a #rrggbb or #rrggbbaa hex code, white as the word white, or
    /// a comma list of how much of each channel when _BaseColor is multiplied in.</summary>
    private static bool Tint(string p_value, out Color p_result)
    {
        if (Is(p_value, "white")) { p_result = Color.white; return true; }
        if (p_value.StartsWith("#"))
            return ColorUtility.TryParseHtmlString(p_value, out p_result) && (p_value.Length == 7 || p_value.Length == 9);
        return Floats(p_value, out p_result);
    }

    /// <summary>The map files and values an entry sets, over the material's own; the
    /// entry is remembered so Of can tell what built the material.</summary>
    public static void Apply(Material p_material, Entry p_entry, Texture2D p_texture)
    {
        if (p_material == null || p_entry == null) return;
        // ConditionalWeakTable.Add throws on a key it already holds, so the old entry is removed
        // first.
        applied.Remove(p_material);
        applied.Add(p_material, p_entry);
        var shader = p_material.shader;
        bool Has(string p_name) => shader.FindPropertyIndex(p_name) >= 0;
        if (Has("_FullBright")) p_material.SetFloat("_FullBright", 0f);
        // This multiplies the material's current colour. Applying the same tint twice to one
        // material compounds it: 0.5 becomes 0.25.
        if (Has("_BaseColor")) p_material.SetColor("_BaseColor", p_material.GetColor("_BaseColor") * p_entry.Tint);
        if (!p_entry.UsesMask)
        {
            if (p_entry.SmoothnessSet && Has("_Smoothness")) p_material.SetFloat("_Smoothness", p_entry.Smoothness);
            if (p_entry.MetallicSet && Has("_Metallic")) p_material.SetFloat("_Metallic", p_entry.Metallic);
        }
        else if (Has("_MaskMap"))
        {
            // The mask map's brightness is scaled by the flat value the file gave, where it
            // gave one, else whatever's already there.
            var smoothness = p_entry.BrightnessToSmoothness
                ? (p_entry.SmoothnessSet ? p_entry.Smoothness : 1f) : p_entry.SmoothnessSet ? p_entry.Smoothness : Get(p_material, "_Smoothness");
            var metallic = p_entry.BrightnessToMetallic
                ? (p_entry.MetallicSet ? p_entry.Metallic : 1f) : p_entry.MetallicSet ? p_entry.Metallic : Get(p_material, "_Metallic");
            p_material.SetFloat("_SmoothnessRemapMin", p_entry.BrightnessToSmoothness ? smoothness * p_entry.SmoothnessMin : 0f);
            p_material.SetFloat("_SmoothnessRemapMax", p_entry.BrightnessToSmoothness ? smoothness * p_entry.SmoothnessMax : smoothness);
            p_material.SetFloat("_MetallicRemapMin", p_entry.BrightnessToMetallic ? metallic * p_entry.MetallicMin : 0f);
            p_material.SetFloat("_MetallicRemapMax", p_entry.BrightnessToMetallic ? metallic * p_entry.MetallicMax : metallic);
        }
        if (!Is(p_entry.NormalMap, "none") && !p_entry.AutoNormal && Has("_NormalMap"))
        {
            var normal = ModFile(p_entry.Root, p_entry.NormalMap, true);
            if (normal != null) { p_material.SetTexture("_NormalMap", normal); if (Has("_NormalScale")) p_material.SetFloat("_NormalScale", p_entry.NormalStrength); }
        }
        if (p_entry.EmissionChanged && Has("_EmissiveColor"))
        {
            Texture2D glow = null;
            // An EmissiveTexture file whose read fails falls back to the sheet's albedo, as "none"
            // and "albedo" do.
            if (p_entry.Emissive && !p_entry.EmissiveAlbedo) glow = ModFile(p_entry.Root, p_entry.EmissiveTexture, false);
            if (p_entry.Emissive && glow == null) glow = p_texture;
            if (Has("_EmissiveColorMap"))
            {
                // When Emissive is off but emission was otherwise changed, the map is cleared and
                // the colour set to black below, turning emission off.
                p_material.SetTexture("_EmissiveColorMap", p_entry.Emissive ? glow : null);
                // The glow keeps the albedo map's UV layout.
                if (Has("_BaseColorMap"))
                {
                    p_material.SetTextureScale("_EmissiveColorMap", p_material.GetTextureScale("_BaseColorMap"));
                    p_material.SetTextureOffset("_EmissiveColorMap", p_material.GetTextureOffset("_BaseColorMap"));
                }
            }
            if (Has("_UseEmissiveIntensity")) p_material.SetFloat("_UseEmissiveIntensity", 0f);
            p_material.SetColor("_EmissiveColor", p_entry.Emissive ? p_entry.EmissiveColor : Color.black);
            // The exposure weight is 0.8 only while emissive.
            if (Has("_EmissiveExposureWeight")) p_material.SetFloat("_EmissiveExposureWeight", p_entry.Emissive ? 0.8f : 0f);
        }
        // This comes after the file maps above, so a frost or auto normal replaces the normal map
        // set there.
        ShowFrame(p_material, p_entry, p_texture);
        // This runs after every property change so the material's keywords follow the maps and
        // values just written.
        HDMaterial.ValidateMaterial(p_material);
        RecursiveSurfaces.Mark(p_material, PeakSmoothness(p_entry));
    }

    /// <summary>The most smoothness a material built from this entry can show - the
    /// remap's top end where there's a mask map, else the flat value the entry gave,
    /// else 0.</summary>
    private static float PeakSmoothness(Entry p_entry)
    {
        // An unset Smoothness scales 1, so Max 0.9 gives 0.9, while Smoothness 0.8 with Max 0.5
        // gives 0.4. A mask used only for metallicity falls through to the flat value or 0, not
        // the material's own.
        if (p_entry.BrightnessToSmoothness) return (p_entry.SmoothnessSet ? p_entry.Smoothness : 1f) * p_entry.SmoothnessMax;
        if (!p_entry.SmoothnessSet) return 0f;
        return p_entry.Smoothness;
    }

    /// <summary>Whether p_entry sets the smoothness/metallicity of a world material, and
    /// so needs the world shader.</summary>
    public static bool NeedsWorldShader(Entry p_entry)
        => p_entry != null && (p_entry.UsesMask || p_entry.SmoothnessSet || p_entry.MetallicSet);

    /// <summary>The world shader, found by name or through a kept material that uses it.</summary>
    private static Shader FindWorldShader()
    {
        var shader = Shader.Find(WorldShaderName);
        if (shader == null)
        {
            var material = Resources.Load<Material>("ShaderKeep/WorldGround face");
            shader = material != null ? material.shader : null;
        }
        if (shader == null) Debug.LogError("WorldGround shader not found (" + WorldShaderName + "); check the shader graph imported without errors.");
        return shader;
    }

    /// <summary>A copy of p_template, or a fresh world shader material where there's
    /// none, with depth offset on.</summary>
    public static Material NewWorldMaterial(Material p_template)
    {
        var material = p_template != null ? new Material(p_template) : new Material(FindWorldShader());
        material.EnableKeyword("_DEPTHOFFSET_ON");
        material.EnableKeyword("_CONSERVATIVE_DEPTH_OFFSET");
        return material;
    }

    /// <summary>Back to a world material's own defaults, before a change applies.</summary>
    public static void ResetWorld(Material p_material)
    {
        // Forgotten, so Of returns null and GroundFrost leaves the material unfrosted until an
        // entry is applied again.
        applied.Remove(p_material);
        RecursiveSurfaces.Mark(p_material, WorldSmoothness);
        p_material.SetTexture("_NormalMap", null);
        p_material.SetFloat("_NormalScale", 1f);
        p_material.SetTexture("_MaskMap", null);
        p_material.SetTexture("_EmissiveColorMap", null);
        p_material.SetFloat("_Smoothness", WorldSmoothness);
        p_material.SetFloat("_Metallic", 0f);
        p_material.SetFloat("_SmoothnessRemapMin", 0f);
        p_material.SetFloat("_SmoothnessRemapMax", 1f);
        p_material.SetFloat("_MetallicRemapMin", 0f);
        p_material.SetFloat("_MetallicRemapMax", 1f);
        p_material.SetColor("_EmissiveColor", Color.black);
    }

    /// <summary>p_entry's maps and values over a world material: everything Apply does,
    /// plus the albedo's scale and offset on every map.</summary>
    public static void ApplyWorld(Material p_material, Entry p_entry, Texture2D p_texture)
    {
        if (p_material == null || p_entry == null) return;
        Apply(p_material, p_entry, p_texture);
        // With a mask map, _Smoothness and _Metallic multiply it; the remap range already
        // in it is what scales it.
        if (p_entry.UsesMask)
        {
            p_material.SetFloat("_Smoothness", 1f);
            p_material.SetFloat("_Metallic", 1f);
        }
        // Every world map, the normal map included, shares the albedo's scale and offset.
        // GroundFrost later sets the normal map's own.
        var scale = p_material.GetTextureScale("_BaseColorMap");
        var offset = p_material.GetTextureOffset("_BaseColorMap");
        foreach (var name in WorldMaps)
        {
            p_material.SetTextureScale(name, scale);
            p_material.SetTextureOffset(name, offset);
        }
        // The keywords are enabled again after Apply, so they hold whatever ValidateMaterial did
        // to them.
        p_material.EnableKeyword("_DEPTHOFFSET_ON");
        p_material.EnableKeyword("_CONSERVATIVE_DEPTH_OFFSET");
    }

    /// <summary>A world shader material in place of p_source, with its name, albedo map,
    /// colour and alpha clipping, and otherwise the world defaults.</summary>
    public static Material WorldFaceMaterial(Material p_source)
    {
        var material = NewWorldMaterial(null);
        material.name = p_source.name;
        material.SetTexture("_BaseColorMap", p_source.GetTexture("_BaseColorMap"));
        material.SetTextureScale("_BaseColorMap", p_source.GetTextureScale("_BaseColorMap"));
        material.SetTextureOffset("_BaseColorMap", p_source.GetTextureOffset("_BaseColorMap"));
        material.SetColor("_BaseColor", p_source.GetColor("_BaseColor"));
        material.SetFloat("_DepthBias", 0f);
        // A cutoff of 0 clips no texel, since alpha is never below it, so clipping can stay on for
        // every face.
        var clipping = p_source.HasProperty("_AlphaCutoffEnable") && p_source.GetFloat("_AlphaCutoffEnable") > 0f;
        HDMaterial.SetAlphaClipping(material, true);
        HDMaterial.SetAlphaCutoff(material, clipping ? p_source.GetFloat("_AlphaCutoff") : 0f);
        material.SetFloat("_WorldFade", 1f);
        // ResetWorld comes last, so every map and value besides those copied above starts from the
        // world defaults.
        ResetWorld(material);
        return material;
    }

    /// <summary>The maps made from p_texture's current frame over p_material: the auto
    /// normal map, the frost, the mask map and the albedo as emissive map.</summary>
    public static void ShowFrame(Material p_material, Entry p_entry, Texture2D p_texture)
    {
        if (p_material == null || p_entry == null || p_texture == null) return;
        var shader = p_material.shader;
        if (p_entry.AutoNormal && shader.FindPropertyIndex("_NormalMap") >= 0)
        {
            p_material.SetTexture("_NormalMap", AutoNormal(p_texture));
            if (shader.FindPropertyIndex("_NormalScale") >= 0) p_material.SetFloat("_NormalScale", p_entry.NormalStrength);
        }
        if (p_entry.Frosted && shader.FindPropertyIndex("_NormalMap") >= 0)
        {
            // The material's own normal map, where it has one, under the frost at
            // NormalStrength.
            Color[] under = null;
            int wide = 1, high = 1;
            Texture2D mapFile = null;
            if (p_entry.AutoNormal) mapFile = AutoNormal(p_texture);
            else if (!Is(p_entry.NormalMap, "none")) mapFile = ModFile(p_entry.Root, p_entry.NormalMap, true);
            if (mapFile != null)
            {
                // The auto map's pixels come from the copy kept beside it, since Apply(true, true)
                // left the map unreadable. A file map is read back through Pixels and taken as
                // linear bytes.
                under = p_entry.AutoNormal ? autoNormalData[mapFile] : Linear(Pixels(mapFile));
                wide = mapFile.width;
                high = mapFile.height;
            }
            p_material.SetTexture("_NormalMap", Frost(p_texture, mapFile, under, wide, high,
                mapFile != null ? p_entry.NormalStrength : 1f, p_entry));
            // The strength is already baked into the frost map, so the material's scale is 1.
            if (shader.FindPropertyIndex("_NormalScale") >= 0) p_material.SetFloat("_NormalScale", 1f);
            p_material.EnableKeyword("_NORMALMAP");
        }
        if (p_entry.UsesMask && shader.FindPropertyIndex("_MaskMap") >= 0)
            p_material.SetTexture("_MaskMap", Mask(p_texture, p_entry.BrightnessToMetallic, p_entry.BrightnessToSmoothness));
        if (p_entry.EmissiveAlbedo && shader.FindPropertyIndex("_EmissiveColorMap") >= 0)
            p_material.SetTexture("_EmissiveColorMap", p_texture);
    }

    /// <summary>A material property's value, 0 where it has none.</summary>
    private static float Get(Material p_material, string p_name)
        => p_material.HasProperty(p_name) ? p_material.GetFloat(p_name) : 0f;

    /// <summary>p_pixels as linear colour channels alone, A left 1.</summary>
    private static Color[] Linear(Color32[] p_pixels)
    {
        var result = new Color[p_pixels.Length];
        for (int i = 0; i < result.Length; i += 1)
            result[i] = new Color(p_pixels[i].r / 255f, p_pixels[i].g / 255f, p_pixels[i].b / 255f, 1);
        return result;
    }

    /// <summary>p_albedo's normal map, made from the grayscale slope between neighbouring
    /// texels, wrapping at the edges, and kept while the game runs.</summary>
    private static Texture2D AutoNormal(Texture2D p_albedo)
    {
        // A cached map that has been destroyed compares equal to null and is rebuilt.
        if (normals.TryGetValue(p_albedo, out var cached) && cached != null) return cached;
        var pixels = Pixels(p_albedo);
        int wide = p_albedo.width, high = p_albedo.height;
        float Gray(int x, int y)
        {
            // Double modulo wraps negatives, so x = -1 reads column wide-1.
            var pixel = pixels[(y % high + high) % high * wide + (x % wide + wide) % wide];
            return (0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255;
        }
        var normalPixels = new Color[wide * high];
        for (int y = 0; y < high; y += 1)
        {
            for (int x = 0; x < wide; x += 1)
            {
                // The sign is flipped against the rightward and downward slope, then packed to
                // 0-1. A left of 0.6 and a right of 0.4 give 0.6, and flat ground gives 0.5. Z
                // stays 1 without normalising.
                var nx = (Gray(x - 1, y) - Gray(x + 1, y) + 1) * 0.5f;
                var ny = (Gray(x, y - 1) - Gray(x, y + 1) + 1) * 0.5f;
                normalPixels[y * wide + x] = new Color(nx, ny, 1, 1);
            }
        }
        var normalMap = new Texture2D(wide, high, TextureFormat.RGBAHalf, true, true)
        {
            name = p_albedo.name + " normal",
            wrapMode = p_albedo.wrapMode,
            filterMode = p_albedo.filterMode
        };
        normalMap.SetPixels(normalPixels);
        normalMap.Apply(true, true);
        normals[p_albedo] = normalMap;
        // The pixels are kept because Apply below makes the texture unreadable. Frost reads its
        // under normals from here, so both tables must always gain an entry together.
        autoNormalData[normalMap] = normalPixels;
        return normalMap;
    }

    /// <summary>p_albedo's frost over p_under's normal map where there is one, else the
    /// frost alone, at FrostDensity times the albedo's size; cached per albedo, under map,
    /// strength, angle and density.</summary>
    private static Texture2D Frost(Texture2D p_albedo, Texture2D p_underMap, Color[] p_under, int p_underWidth,
        int p_underHeight, float p_strength, Entry p_entry)
    {
        var key = (p_albedo, p_underMap, p_strength, p_entry.FrostAngle, p_entry.FrostDensity);
        if (frosts.TryGetValue(key, out var cached) && cached != null) return cached;
        // A density of 4 on a 256-texel albedo gives 1024. The result is never below 1.
        int wide = Mathf.Max(1, Mathf.RoundToInt(p_albedo.width * p_entry.FrostDensity));
        int high = Mathf.Max(1, Mathf.RoundToInt(p_albedo.height * p_entry.FrostDensity));
        var frost = FrostMap(wide, high, p_under, p_underWidth, p_underHeight, p_strength, p_entry.FrostAngle,
            p_albedo.name + " frost", p_entry.FrostDensity > 0 ? p_albedo.wrapMode : p_albedo.wrapMode);
        frosts[key] = frost;
        return frost;
    }

    /// <summary>A normal map of hashed per-texel tilts, each up to p_angle off straight up,
    /// blended over p_under's tangent-space normals (straight up where there are none).</summary>
    private static Texture2D FrostMap(int p_width, int p_height, Color[] p_under, int p_underWidth, int p_underHeight,
        float p_strength, float p_angle, string p_name, TextureWrapMode p_wrap)
    {
        // The angle is clamped to 0-89 degrees so minCosine stays above 0 and local.z never
        // reaches 0 in the blend. For example, 30 degrees gives minCosine 0.866.
        float minCosine = Mathf.Cos(Mathf.Clamp(p_angle, 0f, 89f) * Mathf.Deg2Rad), PI2 = 2 * Mathf.PI;
        var pixels = new Color[p_width * p_height];
        for (int y = 0; y < p_height; y += 1)
        {
            for (int x = 0; x < p_width; x += 1)
            {
                var under = Vector3.forward;
                if (p_under != null)
                {
                    // Nearest texel of the under map, scaled by integer division. With a 256-wide
                    // under map and a 1024-wide frost, frost columns 0-3 all read under column 0.
                    var pixel = p_under[y * p_underHeight / p_height * p_underWidth + x * p_underWidth / p_width];
                    under = new Vector3((pixel.r * 2 - 1) * p_strength, (pixel.g * 2 - 1) * p_strength,
                        Mathf.Max(pixel.b * 2 - 1, 0.001f));
                }
                // The hash depends only on the texel, so the same size and angle always give the
                // same map.
                var hash = Hash((uint) x, (uint) y);
                // The low 16 bits choose the tilt and the high 16 bits choose its direction.
                // Drawing cos(theta) uniformly between minCosine and 1 spreads the tilts evenly
                // over the cone's cap.
                var cosTheta = Mathf.Lerp(minCosine, 1f, (hash & 0xffff) / 65535f);
                var sinTheta = Mathf.Sqrt(1 - cosTheta * cosTheta);
                var phi = (hash >> 16) / 65535f * PI2;
                var local = new Vector3(sinTheta * Mathf.Cos(phi), sinTheta * Mathf.Sin(phi), cosTheta);
                // The tilt and the under normal are blended by adding their slopes (x/z and y/z)
                // and renormalising, so a frosted flat texel tilts by exactly its hashed angle and
                // a sloped one keeps its slope underneath.
                var blended = new Vector3(under.x / under.z + local.x / local.z, under.y / under.z + local.y / local.z, 1).normalized;
                pixels[y * p_width + x] = new Color(blended.x * 0.5f + 0.5f, blended.y * 0.5f + 0.5f, blended.z * 0.5f + 0.5f, 1);
            }
        }
        var frost = new Texture2D(p_width, p_height, TextureFormat.RGBAHalf, true, true) { name = p_name, wrapMode = p_wrap, filterMode = FilterMode.Bilinear };
        frost.SetPixels(pixels);
        frost.Apply(true, true);
        return frost;
    }

    /// <summary>A repeating frost tile over a frosted ground material, tiled by FrostTiling
    /// where set, else by p_period's worth of world at FrostDensity.</summary>
    public static void GroundFrost(Material p_material, float p_period)
    {
        // This is removed first, so a material that is no longer frosted drops out and
        // GroundNormalOffset passes its offset through unchanged.
        groundFrost.Remove(p_material);
        var entry = Of(p_material);
        if (entry == null || !entry.Frosted || p_period <= 0) return;
        // Period 512 at density 4 over the 256 tile gives a tiling of 8.
        var tiling = entry.FrostTiling > 0 ? entry.FrostTiling : (p_period * entry.FrostDensity / GroundFrostSize);
        groundFrost[p_material] = (p_period, tiling);
        // Tiles are cached per angle alone; density only changes the tiling.
        if (!frostTiles.TryGetValue(entry.FrostAngle, out var tile) || tile == null)
            tile = frostTiles[entry.FrostAngle] = FrostMap(GroundFrostSize, GroundFrostSize, null, 1, 1, 1,
                entry.FrostAngle, "Ground frost", TextureWrapMode.Repeat);
        p_material.SetTexture("_NormalMap", tile);
        p_material.SetFloat("_NormalScale", entry.NormalStrength);
        p_material.SetTextureScale("_NormalMap", p_material.GetTextureScale("_BaseColorMap") * tiling);
        p_material.SetTextureOffset("_NormalMap", GroundNormalOffset(p_material, p_material.GetTextureOffset("_BaseColorMap")));
    }

    /// <summary>GroundFrost again with the material's own period, or the last noted one
    /// where it has none yet.</summary>
    public static void RefreshGroundFrost(Material p_material)
    {
        if (p_material == null) return;
        GroundFrost(p_material, groundFrost.TryGetValue(p_material, out var frost) ? frost.Period : lastGroundPeriod);
    }

    /// <summary>The ground period, for RefreshGroundFrost.</summary>
    public static void NoteGroundPeriod(float p_period) => lastGroundPeriod = p_period;

    /// <summary>The frost map's offset for an albedo offset on a frosted ground material,
    /// wrapped into 0-1; the offset as it is elsewhere.</summary>
    public static Vector2 GroundNormalOffset(Material p_material, Vector2 p_offset)
    {
        if (!groundFrost.TryGetValue(p_material, out var frost)) return p_offset;
        var u = p_offset.x * frost.Tiling;
        var v = p_offset.y * frost.Tiling;
        // Only the fractional part is kept. Offset 0.3 at tiling 8 gives 2.4, which becomes 0.4.
        // Floor keeps negatives in 0-1 as well: -0.8 becomes 0.2.
        return new Vector2(u - Mathf.Floor(u), v - Mathf.Floor(v));
    }

    /// <summary>A texel's 32-bit hash.</summary>
    private static uint Hash(uint p_x, uint p_y)
    {
        var a = p_x * 2376512323U ^ p_y * 3625334849U;
        var b = (a ^ a >> 13) * 1540483477U;
        return b ^ b >> 15;
    }

    /// <summary>p_albedo's mask map: its brightness in R for metallicity and in A for
    /// smoothness, where asked for, else 255. Cached per albedo and channels.</summary>
    private static Texture2D Mask(Texture2D p_albedo, bool p_metallic, bool p_smoothness)
    {
        var key = (p_albedo, p_metallic, p_smoothness);
        if (masks.TryGetValue(key, out var cached) && cached != null) return cached;
        var pixels = Pixels(p_albedo);
        for (int i = 0; i < pixels.Length; i += 1)
        {
            // Rec.709 luma.
            var red = pixels[i];
            var luma = (byte) Mathf.Clamp(Mathf.RoundToInt(0.2126f * red.r + 0.7152f * red.g + 0.0722f * red.b), 0, 255);
            // G and B stay 255, leaving the other mask map channels at full. Unasked channels are
            // 255 too, so the remap's top end applies there.
            pixels[i] = new Color32(p_metallic ? luma : (byte) 255, 255, 255, p_smoothness ? luma : (byte) 255);
        }
        // The mask is linear so the luma bytes are read as data, not colour.
        var mask = new Texture2D(p_albedo.width, p_albedo.height, TextureFormat.RGBA32, true, true)
        {
            name = p_albedo.name + " mask",
            wrapMode = p_albedo.wrapMode,
            filterMode = p_albedo.filterMode
        };
        mask.SetPixels32(pixels);
        mask.Apply(true, true);
        masks[key] = mask;
        return mask;
    }

    /// <summary>p_texture's pixels, read directly where it's readable, else from its GPU
    /// copy.</summary>
    public static Color32[] Pixels(Texture2D p_texture)
    {
        if (p_texture.isReadable) return p_texture.GetPixels32();
        // The blit target matches the source's sRGB-ness, so the bytes read back are encoded as
        // the source was.
        var linear = !GraphicsFormatUtility.IsSRGBFormat(p_texture.graphicsFormat);
        var temp = RenderTexture.GetTemporary(p_texture.width, p_texture.height, 0, RenderTextureFormat.ARGB32,
            linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        // The active render texture is restored after ReadPixels, since ReadPixels reads from
        // whichever is active.
        var previous = RenderTexture.active;
        Graphics.Blit(p_texture, temp);
        RenderTexture.active = temp;
        var copy = new Texture2D(p_texture.width, p_texture.height, TextureFormat.RGBA32, false, linear);
        copy.ReadPixels(new Rect(0, 0, p_texture.width, p_texture.height), 0, 0);
        copy.Apply();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temp);
        var pixels = copy.GetPixels32();
        UnityEngine.Object.Destroy(copy);
        return pixels;
    }

    /// <summary>A file in a mod's own folder as a repeating, filtered texture, read once
    /// however many materials take it as a map; linear for data such as normal maps.
    /// Null (and a warning) where there's no such file, it's the wrong format, or it
    /// would be read from outside the folder.</summary>
    private static Texture2D ModFile(string p_root, string p_path, bool p_linear)
    {
        // The root with a trailing separator, so the prefix check below catches a name
        // built to walk back out of the folder with ..
        var folder = Path.GetFullPath(p_root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string path;
        // Forward slashes are allowed in INI paths on every platform. A rooted p_path comes back
        // as itself and is then refused by the prefix check.
        try { path = Path.GetFullPath(Path.Combine(folder, p_path.Replace('/', Path.DirectorySeparatorChar))); }
        catch (Exception p_e) when (p_e is ArgumentException || p_e is NotSupportedException || p_e is PathTooLongException)
        { Debug.LogWarning("TextureOverrides: bad path " + p_path); return null; }
        // The check ignores case, matching folder names on case-insensitive file systems.
        if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogWarning("TextureOverrides: " + p_path + " isn't inside " + folder);
            return null;
        }

        // Cached, a missing or undecodable file included, so it warns only once.
        var key = (path, p_linear);
        if (files.TryGetValue(key, out var cached)) return cached;
        Texture2D texture = null;
        try
        {
            if (!File.Exists(path)) Debug.LogWarning("TextureOverrides: no " + path);
            else texture = Decode(path, File.ReadAllBytes(path), p_linear);
        }
        catch (Exception p_e) when (p_e is IOException || p_e is UnauthorizedAccessException)
        { Debug.LogWarning("TextureOverrides: " + path + ": " + p_e.Message); }
        return files[key] = texture;
    }

    private static Texture2D Decode(string p_file, byte[] p_data, bool p_linear)
    {
        var extension = Path.GetExtension(p_file).ToLowerInvariant();
        Texture2D texture;
        if (extension == ".exr")
        {
            var pixels = ExrReader.Decode(p_data, out int wide, out int high, out string why);
            if (pixels == null) { Debug.LogWarning("TextureOverrides: " + p_file + ": " + why); return null; }
            // EXR is always half-float linear, whatever p_linear says.
            texture = new Texture2D(wide, high, TextureFormat.RGBAHalf, true, true);
            texture.SetPixels(pixels);
        }
        else if (extension == ".tga")
        {
            var pixels = TextureMods.DecodeTga(p_data, out int wide, out int high);
            if (pixels == null) { Debug.LogWarning("TextureOverrides: " + p_file + " couldn't be read"); return null; }
            texture = new Texture2D(wide, high, TextureFormat.RGBA32, true, p_linear);
            texture.SetPixels32(pixels);
        }
        else if (extension == ".png")
        {
            // LoadImage resizes this 2x2 placeholder to the file's size.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, p_linear);
            if (!texture.LoadImage(p_data, false)) { Debug.LogWarning("TextureOverrides: " + p_file + " couldn't be read"); UnityEngine.Object.Destroy(texture); return null; }
        }
        else
        {
            Debug.LogWarning("TextureOverrides: " + p_file + ": use .png, .tga or .exr"); return null;
        }
        texture.name = Path.GetFileName(p_file);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 8;
        // This builds mipmaps and releases the CPU copy, so Pixels reads these textures back from
        // the GPU.
        texture.Apply(true, true);
        return texture;
    }
}
