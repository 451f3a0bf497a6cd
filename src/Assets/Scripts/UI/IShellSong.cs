/// <summary>
/// A piece of the shell's music, whatever plays it: a MIDI sequence (ShellMidiSequence) or an audio file
/// (ShellAudioSequence).
/// </summary>
public interface IShellSong : System.IDisposable
{
    /// <summary>Whether the song is playing, or asked to play and able to.</summary>
    bool IsPlaying { get; }

    /// <summary>Plays the song from its start.</summary>
    void Start();

    /// <summary>Holds the song where it is.</summary>
    void Stop();

    /// <summary>Plays on from where Stop held it.</summary>
    void Resume();
}
