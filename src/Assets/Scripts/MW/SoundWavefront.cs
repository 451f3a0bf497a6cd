using UnityEngine;

/// Starts the world sounds: at once, or with the sound wavefront on
/// (SoundSettings.SpeedOfSoundDelay) once the sound has travelled from its
/// source to the listener.
public static class SoundWavefront
{
    /// Metres a second, in air.
    public const float SpeedOfSound = 343f;

    /// The listener's world position: the AudioListener's, else the main
    /// camera's.
    public static Vector3 ListenerPosition
    {
        get
        {
            AudioListener listener = Object.FindObjectOfType<AudioListener>();
            if (listener != null)
                return listener.transform.position;
            Camera camera = Camera.main;
            return camera != null ? camera.transform.position : Vector3.zero;
        }
    }

    /// Plays `p_source`, a sound sent out at `p_origin`, and removes its
    /// object once the sound has run `p_lifetime` seconds.
    public static void Launch(AudioSource p_source, Vector3 p_origin, float p_lifetime)
    {
        float delay = SoundSettings.SpeedOfSoundDelay
            ? Vector3.Distance(p_origin, ListenerPosition) / SpeedOfSound : 0f;
        p_source.PlayScheduled(AudioSettings.dspTime + delay);
        Object.Destroy(p_source.gameObject, delay + p_lifetime);
    }
}
