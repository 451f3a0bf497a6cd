using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Per-mission lighting overrides. Each mission prefix may have one ini file with optional
/// <c>[Sun]</c>, <c>[Sky]</c> and <c>[Fog]</c> sections. The file is read when the mission loads,
/// written blank (all comments) for a mission that has none, and updated section by section.
/// </summary>
public static class MissionLighting
{
    /// <summary>
    /// Where the mission lighting overrides live under the application folder. There is one file
    /// per mission: <c>MissionLighting/&lt;game&gt;/&lt;edition&gt;/&lt;MISSION&gt;.ini</c>.
    /// </summary>
    public const string Folder = "MissionLighting";

    /// <summary>The lighting file of a mission.</summary>
    public static string FilePath(MechWarriorGame p_game, GameEdition p_edition, string p_mission)
    {
        // The mission part is upper-cased, so "abcd" and "ABCD" name the same file; game and
        // edition go in by their enum names.
        return Path.Combine(GameFiles.AppFolder, Folder, p_game.ToString(), p_edition.ToString(), p_mission.ToUpperInvariant() + ".ini");
    }

    /// <summary>
    /// The file that corrects one mission prefix, if there is one. <c>null</c>: none, or it
    /// cannot be read.<br/>
    /// The file is keyed by the first four letters of the prefix.
    /// </summary>
    public static Entry For(string p_prefix)
    {
        if (string.IsNullOrEmpty(p_prefix)) return null;

        // Only the first four characters pick the file: "ABCD12" and "ABCD7" share ABCD.ini.
        // WriteBlank and SaveSection cut the key the same way, and all three must agree or reads
        // and writes go to different files.
        string key = p_prefix.Length > 4 ? p_prefix.Substring(0, 4) : p_prefix;
        string file = FilePath(AssetSource.World.Game, AssetSource.World.Edition, key);
        // A missing file is the usual case and returns null without a warning; only a read failure
        // is logged.
        if (!File.Exists(file)) return null;

        try
        { return Parse(File.ReadAllLines(file), file); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            // An unreadable file is logged and then treated like a missing one.
            Debug.LogWarning("MissionLighting: " + file + ": " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes a mission file that is all comments (the values the mission got without one), unless a
    /// file is there already.
    /// </summary>
    public static void WriteBlank(string p_prefix, Vector3? p_toSun, Color p_color, float p_lux, float p_skyLux)
    {
        if (string.IsNullOrEmpty(p_prefix)) return;
        string key = p_prefix.Length > 4 ? p_prefix.Substring(0, 4) : p_prefix;
        string file = FilePath(AssetSource.World.Game, AssetSource.World.Edition, key);
        // An existing file is never overwritten, so hand edits and SaveSection's changes survive
        // later loads.
        if (File.Exists(file)) return;

        // Invariant culture keeps '.' as the decimal point, which TryFloat reads back whatever the
        // machine's locale.
        CultureInfo culture = CultureInfo.InvariantCulture;
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        text.AppendLine("; " + key.ToUpperInvariant()
            + " (auto-generated: the values it got without a file; uncomment to override)");
        if (p_toSun.HasValue)
        {
            // Azimuth and elevation, in degrees, of the direction towards the sun.
            Vector3 toSun = p_toSun.Value.normalized;
            // This inverts Entry.SunForward, where Euler(-elevation, azimuth, 0) * forward is (sin
            // az·cos el, sin el, cos az·cos el). So toSun (0, 0.5, 0.866) comes back as azimuth 0
            // and elevation 30. The clamp keeps Asin in its domain when rounding pushes y just
            // past ±1.
            float azimuth = Mathf.Atan2(toSun.x, toSun.z) * Mathf.Rad2Deg;
            float elevation = Mathf.Asin(Mathf.Clamp(toSun.y, -1f, 1f)) * Mathf.Rad2Deg;
            text.AppendLine(";[Sun]");
            text.AppendLine(";Azimuth = " + azimuth.ToString("0.#", culture));
            text.AppendLine(";Elevation = " + elevation.ToString("0.#", culture));
            // Colors are written as 0-255 integers because TryColor divides by 255 on the way
            // back; 1.0 becomes 255.
            text.AppendLine(";Color = " + Mathf.RoundToInt(p_color.r * 255f) + ","
                + Mathf.RoundToInt(p_color.g * 255f) + "," + Mathf.RoundToInt(p_color.b * 255f));
            text.AppendLine(";Lux = " + p_lux.ToString("0.###", culture));
        }
        else
        {
            // This line is itself a comment, so the file parses with HasSun false.
            text.AppendLine("; no sun");
        }
        // The header is written commented so that SaveSection can uncomment it in place instead of
        // appending a second [Sky].
        text.AppendLine(";[Sky]");
        text.AppendLine(";Lux = " + p_skyLux.ToString("0.###", culture));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text.ToString());
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            Debug.LogWarning("MissionLighting: " + file + ": " + exception.Message);
        }
    }

    /// <summary>Writes the <c>[Sky]</c> section's Lux into the mission's file.</summary>
    public static bool SaveSkyLux(string p_prefix, float p_lux, out string p_message)
    {
        return SaveSection(p_prefix, "Sky", new (string, string)[] { ("Lux", Format(p_lux)) }, out p_message);
    }

    /// <summary>Writes the <c>[Fog]</c> section into the mission's file; values that are not set are removed.</summary>
    public static bool SaveFog(string p_prefix, Entry p_entry, out string p_message)
    {
        Color fogColor = p_entry.FogColor;
        // -1 marks an unset fog value, and a null here removes the live key. Brightness is written
        // only with a color, because Parse sets HasFogColor only when Color is present.
        return SaveSection(p_prefix, "Fog", new (string, string)[]
        {
            ("Distance", p_entry.FogDistance >= 0f ? Format(p_entry.FogDistance) : null),
            ("Color", p_entry.HasFogColor ? Mathf.RoundToInt(fogColor.r * 255f)
                + "," + Mathf.RoundToInt(fogColor.g * 255f) + "," + Mathf.RoundToInt(fogColor.b * 255f) : null),
            ("Brightness", p_entry.HasFogColor ? Format(p_entry.FogBrightness) : null),
            ("Height", p_entry.FogHeight >= 0f ? Format(p_entry.FogHeight) : null),
            ("SkyDensity", p_entry.SkyFogDensity >= 0f ? Format(p_entry.SkyFogDensity) : null),
        }, out p_message);
    }

    /// <summary>A dim, bluish moon high in the sky.</summary>
    public static readonly Entry NightMoon = new Entry
    {
        HasSun = true,
        Azimuth = -34.7f,
        Elevation = 38.8f,
        Color = new Color(170f / 255f, 190f / 255f, 1f),
        Lux = 33f,
    };

    /// <summary>
    /// One mission file. The sun's forward is computed from its azimuth and elevation rather than stored.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>
        /// Parse sets this when it meets a [Sun] header, even one with no keys.
        /// </summary>
        public bool HasSun;
        public float Azimuth;
        /// <summary>
        /// These defaults stand when a [Sun] section leaves a key out.
        /// </summary>
        public float Elevation = 45f;
        public Color Color = Color.white;
        public float Lux = 1000f;

        /// <summary>
        /// The fog values; -1 where the file sets none.
        /// </summary>
        public float FogDistance = -1f;
        public float FogHeight = -1f;
        public float SkyFogDensity = -1f;
        public Color FogColor = Color.white;
        /// <summary>
        /// FogColor and FogBrightness only count when HasFogColor is set.
        /// </summary>
        public float FogBrightness = 1f;

        /// <summary>
        /// The direction the sun's light travels: the negated forward of the azimuth and elevation.
        /// </summary>
        public Vector3 SunForward
        {
            get
            {
                // Negated because azimuth and elevation give the direction towards the sun, while
                // this is the way the light travels.
                return -(Quaternion.Euler(-Elevation, Azimuth, 0f) * Vector3.forward);
            }
        }

        public bool HasFogColor;

        /// <summary>
        /// Stays 0 when the file has no [Sky] Lux.
        /// </summary>
        public float SkyLux;
    }

    /// <summary>
    /// Reads a mission file's sections. Keys that are not understood are reported and ignored.
    /// </summary>
    private static Entry Parse(string[] p_lines, string p_path)
    {
        Entry entry = new Entry();
        string section = null;

        for (int lineIndex = 0; lineIndex < p_lines.Length; lineIndex++)
        {
            string line = p_lines[lineIndex].Trim();
            // Whole-line comments may start with ';' or '#'.
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;

            if (line[0] == '[')
            {
                int close = line.IndexOf(']');
                // A header missing its ']' takes the rest of the line. It is lower-cased, so
                // "[SUN]" and "[sun]" are the same section.
                section = (close < 0 ? line.Substring(1) : line.Substring(1, close - 1)).Trim().ToLowerInvariant();
                if (section == "sun") entry.HasSun = true;
                continue;
            }

            int equals = line.IndexOf('=');
            // Keys before the first header and lines without '=' are skipped without a warning.
            if (section == null || equals < 0) continue;

            string key = line.Substring(0, equals).Trim();
            string value = line.Substring(equals + 1).Trim();
            int comment = value.IndexOf(';');
            // Only ';' starts a comment after a value; a '#' stays part of it.
            if (comment >= 0) value = value.Substring(0, comment).Trim();

            // A key given twice ends with the later value.
            if (!Set(entry, section, key, value))
                Debug.LogWarning("MissionLighting: " + p_path + ": [" + section + "] " + key + "=" + value + " not understood (line " + (lineIndex + 1) + ")");
        }
        return entry;
    }

    private static bool Set(Entry p_entry, string p_section, string p_key, string p_value)
    {
        if (p_section == "sky")
        {
            // Sections arrive lower-cased from Parse; keys are lower-cased here, so key case does
            // not matter.
            if (p_key.ToLowerInvariant() != "lux") return false;
            return TryFloat(p_value, out p_entry.SkyLux);
        }
        if (p_section == "fog")
        {
            switch (p_key.ToLowerInvariant())
            {
                case "distance": return TryFloat(p_value, out p_entry.FogDistance);
                case "height": return TryFloat(p_value, out p_entry.FogHeight);
                case "skydensity": return TryFloat(p_value, out p_entry.SkyFogDensity);
                case "brightness": return TryFloat(p_value, out p_entry.FogBrightness);
                case "color":
                    if (!TryColor(p_value, out p_entry.FogColor)) return false;
                    // Set only after the color has parsed.
                    p_entry.HasFogColor = true;
                    return true;
                default: return false;
            }
        }
        if (p_section != "sun") return false;
        switch (p_key.ToLowerInvariant())
        {
            case "azimuth": return TryFloat(p_value, out p_entry.Azimuth);
            case "elevation": return TryFloat(p_value, out p_entry.Elevation);
            case "lux": return TryFloat(p_value, out p_entry.Lux);
            case "color": return TryColor(p_value, out p_entry.Color);
            default: return false;
        }
    }

    private static bool TryColor(string p_value, out Color p_color)
    {
        p_color = Color.white;
        string[] parts = p_value.Split(',');
        // Exactly three comma-separated components on a 0-255 scale, such as "170,190,255".
        if (parts.Length != 3 || !TryFloat(parts[0], out float red) || !TryFloat(parts[1], out float green)
            || !TryFloat(parts[2], out float blue)) return false;
        p_color = new Color(red / 255f, green / 255f, blue / 255f);
        return true;
    }

    private static bool TryFloat(string p_value, out float p_result)
    {
        // NumberStyles.Float allows a sign, a decimal point and an exponent, but not group
        // separators, so "1,5" fails.
        return float.TryParse(p_value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out p_result);
    }

    /// <summary>Adds (or corrects) one section of a mission's lighting file, line by line (comments
    /// kept). A <c>null</c> value removes the key's live line.<br/>
    /// A commented header of the section (as in the file <see cref="WriteBlank"/> writes) is
    /// uncommented in place; a key the section already has, live or commented, is replaced, and a
    /// key it lacks is added at the section's end.</summary>
    private static bool SaveSection(string p_prefix, string p_section, (string Key, string Value)[] p_keys, out string p_message)
    {
        string key = p_prefix.Length > 4 ? p_prefix.Substring(0, 4) : p_prefix;
        string file = FilePath(AssetSource.World.Game, AssetSource.World.Edition, key);
        // Headers match case-insensitively, because the scanned line is lower-cased too.
        string marker = "[" + p_section.ToLowerInvariant() + "]";
        try
        {
            List<string> lines = new List<string>(File.Exists(file)
                ? File.ReadAllLines(file) : new string[0]);
            int section = -1;
            int sectionEnd = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                // Leading ';' is stripped before matching, so the commented headers WriteBlank
                // writes count as headers. A commented header of another section therefore also
                // ends this one.
                string trimmed = lines[i].Trim().TrimStart(';').Trim();
                if (trimmed.StartsWith("["))
                {
                    // The first header after the found one ends the section; the scan stops there.
                    if (section >= 0) { sectionEnd = i; break; }
                    // StartsWith lets "[Fog] ; note" match as well.
                    if (trimmed.ToLowerInvariant().StartsWith(marker))
                    {
                        section = i;
                        lines[i] = "[" + p_section + "]";   // the commented header of the auto-written case
                    }
                }
            }
            // With no header, live or commented, the section is appended at the end of the file.
            if (section < 0)
            {
                lines.Add("[" + p_section + "]");
                section = lines.Count - 1;
                sectionEnd = lines.Count;
            }
            foreach ((string name, string value) in p_keys)
            {
                int existing = -1;
                for (int i = section + 1; i < sectionEnd && existing < 0; i++)
                {
                    string trimmed = lines[i].Trim().TrimStart(';').Trim();
                    // The name must be followed by '=', possibly after spaces, so "Lux" does not
                    // match a "LuxMax = ..." line. Commented lines count too.
                    if (trimmed.ToLowerInvariant().StartsWith(name.ToLowerInvariant())
                        && trimmed.Substring(name.Length).TrimStart().StartsWith("=")) existing = i;
                }
                if (value == null)
                {
                    // A null value removes only a live line; a commented default stays in place.
                    if (existing >= 0 && !lines[existing].TrimStart().StartsWith(";"))
                    {
                        lines.RemoveAt(existing);
                        // Keeps sectionEnd on the next header after the removal.
                        sectionEnd--;
                    }
                }
                else if (existing >= 0)
                {
                    // Replacing a commented line also uncomments it.
                    lines[existing] = name + " = " + value;
                }
                else
                {
                    // Inserting before the next header and advancing sectionEnd keeps later new
                    // keys after this one, in the given order.
                    lines.Insert(sectionEnd++, name + " = " + value);   // stays inside its section
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
            // On success the message is the path that was written.
            p_message = file;
            return true;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            p_message = file + ": " + exception.Message;
            return false;
        }
    }

    /// <summary>A value in the invariant culture, with up to six decimals.</summary>
    private static string Format(float p_value)
    {
        // 1000 gives "1000" and 0.25 gives "0.25"; invariant culture, so Parse reads it back.
        return p_value.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
