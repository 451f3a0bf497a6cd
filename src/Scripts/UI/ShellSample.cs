using System;
using System.IO;
using UnityEngine;

/// <summary>
/// One of the shell's sounds: a WAV item of a database played from its own AudioSource on the host object.
/// Volume runs 0-127. A fade moves the volume in a straight line from one value to another between two times,
/// in milliseconds from SetFade, as DoFade is called with the time passed. Data that is no WAV plays as silence.
/// </summary>
public sealed class ShellSample : IDisposable
{
    private const int MaxVolume = 127;

    private AudioSource source;
    private int volume = MaxVolume;

    private bool fading;
    private float fadeClock;
    private int fadeStart;
    private int fadeEnd;
    private int fadeFrom;
    private int fadeTo;

    public ShellSample(GameObject host, byte[] data, string name)
    {
        if (data == null)
        {
            Debug.LogWarning("ShellSample: " + name + ": no sound");
            return;
        }
        AudioClip clip;
        try
        {
            clip = WavUtility.ToAudioClip(data, 0, name);
        }
        catch (Exception e) when (e is InvalidDataException || e is NotSupportedException || e is ArgumentException)
        {
            Debug.LogWarning("ShellSample: " + name + ": " + e.Message);
            return;
        }
        source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.clip = clip;
        SetVolume(volume);
    }

    public bool IsPlaying { get { return source != null && source.isPlaying; } }

    /// <summary>Plays the sound from its start.</summary>
    public void Start()
    {
        if (source != null)
        {
            source.Play();
        }
    }

    public void Stop()
    {
        if (source != null)
        {
            source.Stop();
        }
    }

    public void EnableLoop()
    {
        if (source != null)
        {
            source.loop = true;
        }
    }

    public void SetVolume(int p_volume)
    {
        volume = Mathf.Clamp(p_volume, 0, MaxVolume);
        if (source != null)
        {
            source.volume = volume / (float)MaxVolume;
        }
    }

    /// <summary>From p_from until p_start milliseconds, to p_to at p_end, in a line between.</summary>
    public void SetFade(int p_start, int p_end, int p_from, int p_to)
    {
        fadeStart = p_start;
        fadeEnd = p_end;
        fadeFrom = p_from;
        fadeTo = p_to;
        fadeClock = 0f;
        fading = true;
        SetVolume(p_from);
    }

    public void DoFade(float deltaTime)
    {
        if (!fading)
        {
            return;
        }
        fadeClock += deltaTime * 1000f;
        if (fadeClock >= fadeEnd)
        {
            fading = false;
            SetVolume(fadeTo);
        }
        else if (fadeClock > fadeStart)
        {
            SetVolume(Mathf.RoundToInt(Mathf.Lerp(fadeFrom, fadeTo, (fadeClock - fadeStart) / (fadeEnd - fadeStart))));
        }
    }

    public void Dispose()
    {
        if (source == null)
        {
            return;
        }
        source.Stop();
        UnityEngine.Object.Destroy(source.clip);
        UnityEngine.Object.Destroy(source);
        source = null;
    }
}
