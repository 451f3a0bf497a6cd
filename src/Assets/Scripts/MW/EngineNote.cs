using UnityEngine;

/// The engine hum as one held MIDI note on a locked channel.
public static class EngineNote
{
    private const int LockChannel = 15;
    /// <summary>
    /// -1 means no note is held. `Start` only acts from this state.
    /// </summary>
    private static int s_lockedChannel = -1;

    /// <summary>
    /// Runs on every play-mode entry, so a held channel does not survive into the next run when
    /// domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => s_lockedChannel = -1;

    public static void Start()
    {
        if (!SoundSettings.EngineNote || s_lockedChannel >= 0 || !MidiOut.Open())
            return;

        s_lockedChannel = LockChannel;

        // Program 3, pitch bend 48<<7, pan 64 (centre), then channel volume 0. The note starts
        // silent until `Update` sets the volume.
        MidiOut.Send(s_lockedChannel | 0xB0, 0x72, 0);
        MidiOut.Send(s_lockedChannel | 0xC0, 3, 0);
        MidiOut.Send(s_lockedChannel | 0xE0, 0, 48);
        MidiOut.Send(s_lockedChannel | 0xB0, 0x0A, 64);
        MidiOut.Send(s_lockedChannel | 0xB0, 0x07, 0);
        MidiOut.Send(s_lockedChannel | 0x90, 38, 127);
    }

    /// Bends the note by `p_pitch` and sets the effects volume. Power states
    /// up to 1 leave the note as it is.
    public static void Update(uint p_pitch, int p_powerState)
    {
        if (s_lockedChannel < 0)
            return;
        if (!SoundSettings.EngineNote)
        {
            Stop();
            return;
        }
        if (p_powerState <= 1)
            return;

        // 14-bit pitch bend around centre 8192. Example: 100 becomes 8592, sent as LSB 16 and MSB
        // 67. Only values up to 2047 stay in range; above that the masks drop the high bits.
        p_pitch <<= 2;
        p_pitch += 8192;
        MidiOut.Send(s_lockedChannel | 0xE0, (int) p_pitch & 0x7F, ((int) p_pitch & 0x3F80) >> 7);
        MidiOut.Send(s_lockedChannel | 0xB0, 7, EffectsVolume);
    }

    /// <summary>
    /// 65536 gives 100 and 32768 gives 50. The byte cast keeps the low 8 bits.
    /// </summary>
    private static int EffectsVolume => (byte) (SoundConfig.Live.EffectsVolume * 100L >> 16);

    public static void Stop()
    {
        if (s_lockedChannel < 0)
            return;

        // Releases key 38, the key `Start` pressed.
        MidiOut.Send(s_lockedChannel | 0x80, 38, 127);
        s_lockedChannel = -1;
    }

    /// Sets the channel volume to zero; the channel stays locked.
    public static void Mute()
    {
        if (s_lockedChannel >= 0)
            MidiOut.Send(s_lockedChannel | 0xB0, 7, 0);
    }
}
