using UnityEngine;

/// <summary>Mech Soccer's arena (Ghost Bear's Legacy's AZTE): its sky keeps the daylight palette.</summary>
public static class SoccerArena
{
    public const string Prefix = "AZTE";

    public static bool IsArena(string p_prefix)
    {
        return p_prefix != null && p_prefix.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The palette the sky is drawn from: the arena's sky colour and its horizon take the
    /// palette's brightest entry, elsewhere the mission's palette as it is.</summary>
    public static Color[] SkyPalette(SceneModel.WorldSettings p_settings, Color[] p_palette, string p_prefix)
    {
        if (!IsArena(p_prefix) || p_palette == null || p_settings == null)
        {
            return p_palette;
        }
        Color[] palette = (Color[])p_palette.Clone();
        int brightest = 0;
        for (int i = 1; i < palette.Length; i++)
        {
            if (palette[i].grayscale > palette[brightest].grayscale)
            {
                brightest = i;
            }
        }
        if (p_settings.SkyColor >= 0 && p_settings.SkyColor < palette.Length)
        {
            palette[p_settings.SkyColor] = palette[brightest];
        }
        return palette;
    }
}
