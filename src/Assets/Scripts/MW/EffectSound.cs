using UnityEngine;

/// Plays effect sounds as AudioSources at the sound's world position, with a
/// distance cut-off and a random sample-rate roll.
public static class EffectSound
{
    private static readonly int[] SampleRates =
        {9922, 10143, 10364, 10584, 10804, 11025, 11246, 11466, 11686, 11907};

    public static float PlaySoundAt(Vector3 p_offset, int p_sound, bool p_half,
                                    bool p_explosion = false)
    {
        float distanceUnits = p_offset.magnitude;
        // Distances past 50,000 units give volume 0 and nothing plays. The distance is returned
        // either way.
        if (GetDistanceVolume((int) distanceUnits) <= 0)
            return distanceUnits;

        RandomSampleRate();
        // `p_offset` points from the sound to the listener, so the sound sits at eye minus offset.
        // `p_half` halves the volume.
        Play(p_sound, p_half ? 0.5f : 1f, EyeUnits - p_offset, false, p_explosion);
        return distanceUnits;
    }

    /// Full volume at the listener, playing through a listener pause.
    public static void PlayMenuSound(int p_sound)
    {
        RandomSampleRate();
        Play(p_sound, 1f, EyeUnits, true);
    }

    /// 0..100. Cut off past 50,000 units.
    public static int GetDistanceVolume(int p_distance)
    {
        if (p_distance > 50000)
            return 0;
        // Integer steps of 100 units. Under 100 units gives full volume. Example: 30,000 becomes
        // 300, squared is 90,000, so 100 - 36 = 64. 50,000 gives exactly 0.
        p_distance /= 100;
        p_distance *= p_distance;
        return 100 - (p_distance * 100) / 250000;
    }

    public static int RandomSampleRate() =>
        SampleRates[SimRandom.Cosmetic.RandomIntBelow(SampleRates.Length)];

    /// The listener's position in units.
    public static Vector3 EyeUnits => ToUnits(SoundWavefront.ListenerPosition);

    /// World to mw units (1/100 m) about `SimShapeObject.Root`. No root scales
    /// the world position only.
    public static Vector3 ToUnits(Vector3 p_world)
    {
        Transform root = SimShapeObject.Root;
        // The scale by 100 comes after the inverse transform, so any scale on the root is undone
        // as well.
        return (root != null ? root.InverseTransformPoint(p_world) : p_world) * 100f;
    }

    /// The inverse of `ToUnits`.
    public static Vector3 ToWorld(Vector3 p_units)
    {
        Transform root = SimShapeObject.Root;
        Vector3 p = p_units / 100f;
        return root != null ? root.TransformPoint(p) : p;
    }

    public static AudioClip Clip(int p_sound) => Clip(p_sound, null);

    /// Reads the clip from `p_archive`, or from `MWArchive.Instance` when that
    /// is null. Null when there is no clip of that key.
    public static AudioClip Clip(int p_sound, MWImporter.MWArchive p_archive)
    {
        // Keys below 1 return null without touching any archive.
        return p_sound < 1 ? null
            : (p_archive ?? MWImporter.MWArchive.Instance).Load<MWImporter.MWSFLFile>("SNDS", p_sound)?.audioClip;
    }

    private static void Play(int p_sound, float p_volume, Vector3 p_at,
                             bool p_ignorePause = false, bool p_explosion = false)
    {
        AudioClip clip = Clip(p_sound);
        // This check comes before the GameObject exists, so a refused sound allocates nothing.
        if (clip == null || !SoundLimits.MayStart(p_sound))
            return;

        Vector3 world = ToWorld(p_at);

        GameObject voice = new GameObject("Effect sound " + p_sound);
        SoundLimits.Started(p_sound, voice);
        voice.transform.position = world;

        AudioSource source = voice.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = p_volume * SoundConfig.EffectsScale;
        source.playOnAwake = false;
        source.ignoreListenerPause = p_ignorePause;
        if (p_explosion)
            AudioFalloff.ApplyClassic(source);
        else
            AudioFalloff.Apply(source, 500f);

        // The voice lives 0.1 s past the clip's length.
        SoundWavefront.Launch(source, world, clip.length + 0.1f);
    }

}
