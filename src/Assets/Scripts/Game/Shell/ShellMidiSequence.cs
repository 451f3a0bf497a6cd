using System;
using UnityEngine;

/// <summary>
/// A shell song that is an XMIDI sequence, played on the MIDI output device at the MIDI volume of the audio
/// settings. Without a MIDI device (there is none off Windows) it stays silent.
/// </summary>
public sealed class ShellMidiSequence : IShellSong
{
    private readonly XmiSequence sequence;

    /// <summary>The first sequence in an XMIDI item; null when the data holds none.</summary>
    public static ShellMidiSequence Create(byte[] data)
    {
        XmiSequence sequence = XmiSequence.Create(data, 0);
        return sequence == null ? null : new ShellMidiSequence(sequence);
    }

    private ShellMidiSequence(XmiSequence sequence)
    {
        this.sequence = sequence;
        sequence.SetLoopCount(0);
        try
        {
            MidiOut.Open();
        }
        catch (DllNotFoundException)
        {
            Debug.LogWarning("ShellMidiSequence: no MIDI output on this system");
        }
    }

    public bool IsPlaying { get { return sequence.Status == XmiSequence.State.Playing; } }

    public void Start()
    {
        sequence.Start();
        ApplyCurrentVolume();
    }

    public void Stop()
    {
        sequence.Stop();
    }

    public void Resume()
    {
        if (sequence.Status == XmiSequence.State.Stopped)
        {
            sequence.Resume();
        }
        else
        {
            Start();
        }
    }

    /// <summary>Takes the MIDI volume the audio settings have now.</summary>
    public void ApplyCurrentVolume()
    {
        sequence.SetVolume(Mathf.RoundToInt(AudioConfig.Live.midi * 127f), 0);
    }

    public void Dispose()
    {
        sequence.Release();
    }
}
