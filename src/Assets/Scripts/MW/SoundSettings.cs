/// The world sound options the audio dialog sets beside AudioConfig's levels.
public static class SoundSettings
{
    /// The sound wavefront: world sounds start once they have travelled from
    /// their source to the listener at the speed of sound (SoundWavefront).
    public static bool SpeedOfSoundDelay;

    /// The engine hum as a held MIDI note (EngineNote).
    public static bool EngineNote;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => SpeedOfSoundDelay = EngineNote = false;
}
