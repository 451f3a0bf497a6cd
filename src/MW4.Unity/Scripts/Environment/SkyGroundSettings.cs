using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// A Titanium mission's sky and ground from SKYGND.PAR: the line whose mission= matches the mission's
/// first four letters gives the sky, fog and ambient colours (r,g,b of 0-255), the fog density per
/// axis and its end, the ground's tile and height, and two lights (r,g,b,x,y,z, and a 1 for a point light).
/// </summary>
public sealed class SkyGroundSettings
{
    public sealed class LightSlot
    {
        public Color Color = Color.black;
        public Vector3 Vector;
        public bool Point;
    }

    public Color SkyColor = Color.gray;
    public Color FogColor = Color.gray;
    public Color Ambient = Color.gray;
    public Vector3 Density;
    public float FogEnd;
    public float TileGround;
    public float GroundMax;
    public LightSlot LightA = new LightSlot();
    public LightSlot LightB = new LightSlot();

    /// <summary>The settings of a mission; null when SKYGND.PAR has no line for it.</summary>
    public static SkyGroundSettings Load(string p_prefix)
    {
        string[] lines = AssetSource.World.ReadLines("SKYGND.PAR");
        if (lines == null || string.IsNullOrEmpty(p_prefix))
        {
            return null;
        }
        foreach (string line in lines)
        {
            SkyGroundSettings settings = Parse(line, p_prefix);
            if (settings != null)
            {
                return settings;
            }
        }
        return null;
    }

    private static SkyGroundSettings Parse(string p_line, string p_prefix)
    {
        SkyGroundSettings settings = new SkyGroundSettings();
        bool ours = false;
        foreach (string token in p_line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = token.IndexOf('=');
            if (equals < 0)
            {
                continue;
            }
            string key = token.Substring(0, equals);
            float[] v = Numbers(token.Substring(equals + 1));
            switch (key)
            {
                case "mission":
                    string name = token.Substring(equals + 1);
                    ours = name.Length >= 4 && p_prefix.Length >= 4
                        && string.Compare(name, 0, p_prefix, 0, 4, StringComparison.OrdinalIgnoreCase) == 0;
                    break;
                case "sky_color": settings.SkyColor = Rgb(v); break;
                case "fog_color": settings.FogColor = Rgb(v); break;
                case "ambient": settings.Ambient = Rgb(v); break;
                case "fog_density": settings.Density = new Vector3(At(v, 0), At(v, 1), At(v, 2)); break;
                case "fog_end": settings.FogEnd = At(v, 0); break;
                case "tile_ground": settings.TileGround = At(v, 0); break;
                case "ground_max": settings.GroundMax = At(v, 0); break;
                case "light_a": settings.LightA = Slot(v); break;
                case "light_b": settings.LightB = Slot(v); break;
            }
        }
        return ours ? settings : null;
    }

    private static float[] Numbers(string p_text)
    {
        string[] parts = p_text.Split(',');
        float[] values = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
        }
        return values;
    }

    private static float At(float[] p_values, int p_index) => p_index < p_values.Length ? p_values[p_index] : 0f;

    private static Color Rgb(float[] p_values) => new Color(At(p_values, 0) / 255f, At(p_values, 1) / 255f, At(p_values, 2) / 255f);

    private static LightSlot Slot(float[] p_values) => new LightSlot
    {
        Color = Rgb(p_values),
        Vector = new Vector3(At(p_values, 3), At(p_values, 4), At(p_values, 5)),
        Point = At(p_values, 6) != 0f,
    };

    /// <summary>A colour as the infrared view shows it: its brightness on a green ramp, the sky a step darker.</summary>
    public static Color InfraredRamp(Color p_color, bool p_sky)
    {
        float heat = p_color.grayscale * (p_sky ? 0.5f : 1f);
        return new Color(heat * 0.25f, heat, heat * 0.25f, p_color.a);
    }
}
