using System.Collections.Generic;

/// The cockpit's own sounds: flat, through the cockpit bus. Pans run from 0
/// (left) to 127 (right), 64 the centre.
public static class CockpitSound
{
    /// Plays sound `p_sound` at `p_volume` percent of `p_scale`, through a
    /// paused game too: the settings menus' test sounds play while the sim is
    /// paused. Every voice of the bus is mixed, so the priority cuts none.
    public static void PlaySample(int p_sound, int p_volume, float p_scale, int p_pan, int p_priority)
    {
        CockpitBus.Play(EffectSound.Clip(p_sound), p_volume / 100f * p_scale, (p_pan - 64) / 64f, false);
    }

    /// The sim's copies of each sound still playing, by sound, with the time
    /// each clip has played through by.
    private static readonly Dictionary<int, List<(CockpitBus.Voice voice, float ends)>> s_playing =
        new Dictionary<int, List<(CockpitBus.Voice, float)>>();

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_playing.Clear();
    }

    /// Plays sound `p_sound` at `p_volume` percent, panned `p_pan`, as the sim
    /// does: it pauses with the game, and a sound already playing
    /// `p_maxCount` times does not start again. Every voice of the bus is
    /// mixed, so the priority cuts none.
    public static void PlaySoundEffect(int p_sound, int p_volume, int p_pan, int p_maxCount, int p_priority)
    {
        float now = UnityEngine.Time.unscaledTime;
        if (!s_playing.TryGetValue(p_sound, out var playing))
            s_playing[p_sound] = playing = new List<(CockpitBus.Voice, float)>();
        playing.RemoveAll(copy => !copy.voice.IsPlaying || now >= copy.ends);
        if (playing.Count >= p_maxCount)
            return;
        UnityEngine.AudioClip clip = EffectSound.Clip(p_sound);
        CockpitBus.Voice started = CockpitBus.Play(clip, p_volume / 100f, (p_pan - 64) / 64f);
        if (started != null)
            playing.Add((started, now + clip.length));
    }
}
