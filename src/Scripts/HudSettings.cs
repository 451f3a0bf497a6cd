using UnityEngine;

// User preferences shared by the whole HUD. The art-resolution pick and the
// radar backdrop both belong to the player rather than to a particular game
// object.
public static class HudSettings
{
    public static int ArtResolution
    {
        // Stored values outside 0..2 are clamped on read. The default is 1.
        get { return Mathf.Clamp(PlayerPrefs.GetInt(ArtKey, 1), 0, 2); }
        // Save writes every change immediately.
        set { PlayerPrefs.SetInt(ArtKey, Mathf.Clamp(value, 0, 2)); PlayerPrefs.Save(); }
    }

    // The radar backdrop defaults off.
    public static bool RadarBackdrop
    {
        get { return PlayerPrefs.GetInt(RadarBackdropKey, 0) != 0; }
        set { PlayerPrefs.SetInt(RadarBackdropKey, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    /// <summary>
    /// One label per ArtResolution value.
    /// </summary>
    public static readonly string[] Names = { "320x200", "640x480", "1024x768" };

    const string ArtKey = "hud.artResolution";
    const string RadarBackdropKey = "hud.radarBackdrop";
}
