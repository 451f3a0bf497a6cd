using UnityEngine;

// USE: Per-effect-type HDR boost override.
// Create one per type in Assets/Resources/EffectHdr: context menu, then Create / MekEngine / Effect HDR.
// Any type without an asset, or with the asset set to follow the preset, uses the preset boost.
// SYSTEM: Keyed by EffectType. BoostFor returns 1.0 when HDR is off, so SDR output never loses range to effects.
[CreateAssetMenu(menuName = "MekEngine/Effect HDR", fileName = "EffectHdr")]
public sealed class EffectHdr : ScriptableObject
{
    // True makes this asset own the value, false makes it follow the preset.
    public bool Override;

    // The effect type this asset applies to.
    public EffectType EffectType = EffectType.None;

    // Brightness multiplier for this effect type, used only while HDR is active.
    [Min(0f)] public float Boost = 1f;

    // Number of EffectType values that can have an asset.
    public const int TypeCount = 36;

    /// <summary>
    /// Filled on the first BoostFor call made while HDR is active, indexed by the EffectType value.
    /// Null means not loaded yet.
    /// </summary>
    private static EffectHdr[] s_types;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Forces a fresh load on the next play, even when statics survive between plays in the
        // editor.
        s_types = null;
    }

    public static string GeneratedName(int p_type)
    {
        // Two hex digits then the enum name, so type 10 gives "Hdr0A" followed by the name of
        // EffectType 10.
        return string.Format("Hdr{0:X2} {1}", p_type, (EffectType)p_type);
    }

    // The boost an effect spawns with. Asset wins when it overrides, otherwise the preset.
    public static float BoostFor(int p_type)
    {
        GraphicsConfig.Settings preset = GraphicsConfig.Current;
        // Returns before loading, so the assets are never loaded while HDR is off.
        if (!GraphicsConfig.HdrActive)
            return 1f;
        if (s_types == null)
        {
            s_types = new EffectHdr[EffectHdr.TypeCount];
            var all = Resources.LoadAll<EffectHdr>("EffectHdr");
            foreach (EffectHdr asset in all)
            {
                int t = (int)asset.EffectType;
                if (t < 0 || t >= EffectHdr.TypeCount)
                    continue;

                // A generated asset keeps its slot, anything else replaces what is there.
                if (s_types[t] != null && s_types[t].name == GeneratedName(t))
                    continue;

                s_types[t] = asset;
            }
        }

        // Types outside 0-35 always use the preset boost.
        EffectHdr onType = (p_type >= 0 && p_type < EffectHdr.TypeCount) ? s_types[p_type] : null;
        return onType != null && onType.Override ? onType.Boost : preset.highlightBoost;
    }
}
