using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

// USE: Brightness levels 0-15, applied to the HUD art and to the scene.
// SYSTEM: Owns the Brightness volume. The level is saved in SoundConfig.
public static class DisplayBrightness
{
    private static readonly byte[,] s_gamma = BuildGammaTable();

    public static int Level = 9;

    // Shown but not committed, Restore reverts to Level.
    public static int Setting = 9;

    // Drops the Brightness volume so the next scene builds against the 9 default.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Level = Setting = 9;
        s_volume = null;
        s_profile = null;
    }

    private static byte[,] BuildGammaTable()
    {
        var t = new byte[16, 64];
        for (int p_level = 0; p_level < 16; p_level++)
        {
            // Level 0 gives exponent 2 (darker), level 8 gives 1 (unchanged), level 15 gives about
            // 0.70 (brighter). The default 9 gives about 0.94.
            double exponent = 1.0 / (p_level * 0.0625 + 0.5);
            for (int i = 0; i < 64; i++)
                t[p_level, i] = (byte)(System.Math.Pow(i / 63.0, exponent) * 63);
        }

        return t;
    }

    public static int Gamma(int p_level, int p_component)
    {
        // Components above 63 wrap through the mask rather than clamp, so 64 reads entry 0.
        return s_gamma[Mathf.Clamp(p_level, 0, 15), p_component & 0x3F];
    }

    public static void Load()
    {
        Level = Setting = Mathf.Clamp(SoundConfig.Saved.DisplayBrightness, 0, 15);
        Show(Level);
    }

    public static void Show(int p_level)
    {
        HudArt.ApplyBrightness(p_level);
        ApplyToScene(p_level);
    }

    // Display menu fraction interface, ints only. 16 steps over 0-1.
    public static int GetFraction(int p_arg)
    {
        return Fixed.Mul16((long)Level << 16, Fixed.Div16(1, 15));
    }

    public static void PreviewFraction(int p_arg, int p_value)
    {
        // Nearest of the 16 steps, done in long so the product cannot overflow int. For example,
        // 0x8000 gives (491520 + 32768) >> 16 = 8.
        int fraction = (int)((p_value * 15L + 0x8000) >> 16);
        // Skips the rebuild while a drag stays within one step.
        if (fraction == Setting)
            return;

        Setting = fraction;
        Show(fraction);
    }

    public static void SetFraction(int p_arg, int p_value)
    {
        Level = Setting = (int)((p_value * 15L + 0x8000) >> 16);   // rounded back to the step GetFraction gave
        SoundConfig.Saved.DisplayBrightness = Level;
        Show(Level);
    }

    public static void Restore(int p_arg)
    {
        Setting = Level;
        Show(Level);
    }

    // Applied through a global volume of its own.
    private static Volume s_volume;
    private static VolumeProfile s_profile;

    private static void ApplyToScene(int p_level)
    {
        if (s_volume == null)
        {
            var go = new GameObject("Brightness");
            s_volume = go.AddComponent<Volume>();
            s_volume.isGlobal = true;
            // A high priority so this volume's curves win over the scene's own global volumes.
            s_volume.priority = 1000f;
            s_profile = ScriptableObject.CreateInstance<VolumeProfile>();
            s_volume.sharedProfile = s_profile;
        }
        // Reuses the component made on an earlier call instead of adding another.
        if (!s_profile.TryGet(out ColorCurves curves))
        {
            curves = s_profile.Add<ColorCurves>(true);
        }

        const int steps = 16;
        var keys = new Keyframe[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            float input = i / (float)steps;
            // Samples the table at 17 points, so i = 8 reads entry 32 (31.5 rounded).
            float output = Gamma(p_level, Mathf.RoundToInt(input * 63)) / 63f;
            keys[i] = new Keyframe(input, output);
        }

        var curve = new AnimationCurve(keys);
        for (int i = 0; i < keys.Length; i++)
            curve.SmoothTangents(i, 0f);

        curves.master.Override(new TextureCurve(curve, 0f, false, new Vector2(0f, 1f)));
    }
}
