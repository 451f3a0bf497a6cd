using System.Collections.Generic;
using UnityEngine;

/// How many copies of a sound may play or wait at once, and the priority a
/// speech line queues with when its caller names none. The game keeps no
/// table of these per sound: every sound takes the limits the cockpit sound
/// calls pass (CockpitSound.PlaySoundEffect(id, volume, pan, 5, 50)).
public static class SoundLimits
{
    public const int DefaultMaxCount = 5;
    public const int DefaultPriority = 50;

    /// The world sounds started, by sound id, until their objects go.
    private static readonly Dictionary<int, List<GameObject>> s_voices =
        new Dictionary<int, List<GameObject>>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => s_voices.Clear();

    public static int MaxCount(int p_sound) => DefaultMaxCount;

    public static int Priority(int p_sound) => DefaultPriority;

    /// Whether another copy of the sound may start.
    public static bool MayStart(int p_sound)
    {
        if (!s_voices.TryGetValue(p_sound, out List<GameObject> voices))
            return true;
        voices.RemoveAll(voice => voice == null);
        return voices.Count < MaxCount(p_sound);
    }

    /// Counts `p_voice` as a copy of the sound while its object lives.
    public static void Started(int p_sound, GameObject p_voice)
    {
        if (!s_voices.TryGetValue(p_sound, out List<GameObject> voices))
            s_voices[p_sound] = voices = new List<GameObject>();
        voices.Add(p_voice);
    }
}
