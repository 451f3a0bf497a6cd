using UnityEngine;

/// How a world sound fades with the listener's distance.
public static class AudioFalloff
{
    /// Where the classic curve falls silent: EffectSound.GetDistanceVolume
    /// gives 0 past 50,000 units, 500 metres.
    public const float ClassicRange = 500f;

    /// A world sound that fades evenly to silence at `p_range` metres.
    public static void Apply(AudioSource p_source, float p_range)
    {
        p_source.spatialBlend = 1f;
        p_source.rolloffMode = AudioRolloffMode.Linear;
        p_source.maxDistance = p_range;
    }

    /// A world sound on the classic curve of EffectSound.GetDistanceVolume:
    /// 1 - (d / 500 m)^2, silent at 500 metres.
    public static void ApplyClassic(AudioSource p_source)
    {
        p_source.spatialBlend = 1f;
        p_source.rolloffMode = AudioRolloffMode.Custom;
        p_source.maxDistance = ClassicRange;
        // The curve runs over distance / maxDistance; its tangents make the
        // segment the parabola itself.
        p_source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
            new Keyframe(0f, 1f, 0f, 0f), new Keyframe(1f, 0f, -2f, -2f)));
    }
}
