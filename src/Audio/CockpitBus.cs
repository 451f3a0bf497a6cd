/*
 * Mixes short one-shot clips into the output of a single hidden AudioSource. Play converts each
 * clip to a cached mono array, queues a Voice, and returns at once; OnAudioFilterRead on the audio
 * thread resamples and pans every queued voice into the buffer. Update on the main thread copies
 * the listener pause flag and drops finished voices. The voice list is locked on every access, and
 * outputRate and paused are volatile because the audio thread reads them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class CockpitBus : MonoBehaviour
{
    /// <summary>
    /// Handle to one queued clip. position is a fractional index into samples and advances by step
    /// on each output frame; Volume and Pan are read once per buffer.
    /// </summary>
    public sealed class Voice
    {
        internal float[] samples;
        internal double position;
        internal double step;
        internal bool pausable;
        internal bool done;

        public float Volume;
        public float Pan;

        public bool IsPlaying
        {
            get { return !done; }
        }

        public void Stop()
        {
            done = true;
        }
    }

    private const int Center = 2;

    private static CockpitBus s_instance;
    private static readonly Dictionary<AudioClip, float[]> s_samples =
        new Dictionary<AudioClip, float[]>();

    private readonly List<Voice> voices = new List<Voice>();
    private AudioSource source;
    private volatile bool paused;
    private volatile int outputRate;

    /// <summary>
    /// Clears the cached instance and sample arrays when a play session starts, so none carry over
    /// from a previous session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_instance = null;
        s_samples.Clear();
    }

    // Queues the voice for the audio thread and returns at once.
    public static Voice Play(
        AudioClip clip, float volume, float pan = 0f, bool pausable = true)
    {
        if (clip == null)
        {
            return null;
        }
        // Reading Instance first ensures that Awake has set outputRate. Step is the clip rate over
        // the output rate: a 22050 Hz clip at 48000 Hz output gives 0.459375. Max(…, 1) guards
        // against a zero rate.
        var bus = Instance;
        var voice = new Voice
        {
            samples = Samples(clip),
            step = (double)clip.frequency / Mathf.Max(bus.outputRate, 1),
            pausable = pausable,
            Volume = volume,
            Pan = pan,
        };
        lock (bus.voices)
        {
            bus.voices.Add(voice);
        }
        return voice;
    }

    /// <summary>
    /// Keeps only the first channel of interleaved data, cached per clip. A stereo clip of 1000
    /// frames reads 2000 floats, and data[i] takes all[2i].
    /// </summary>
    private static float[] Samples(AudioClip clip)
    {
        float[] data;
        if (s_samples.TryGetValue(clip, out data))
        {
            return data;
        }
        int channels = Mathf.Max(clip.channels, 1);
        var all = new float[clip.samples * channels];
        clip.GetData(all, 0);
        data = new float[clip.samples];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = all[i * channels];
        }
        s_samples[clip] = data;
        return data;
    }

    public static void EnsureRunning()
    {
        _ = Instance;
    }

    /// <summary>
    /// Creates the bus on a persistent GameObject on first use. AddComponent runs Awake before
    /// returning.
    /// </summary>
    private static CockpitBus Instance
    {
        get
        {
            if (s_instance != null)
            {
                return s_instance;
            }
            var holder = new GameObject("CockpitBus");
            DontDestroyOnLoad(holder);
            s_instance = holder.AddComponent<CockpitBus>();
            return s_instance;
        }
    }

    private void Awake()
    {
        outputRate = AudioSettings.outputSampleRate;
        paused = AudioListener.pause;
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        // The looping source keeps the filter callback running. ignoreListenerPause stops
        // AudioListener.pause from silencing the source, which lets non-pausable voices go on
        // playing.
        source.loop = true;
        source.ignoreListenerPause = true;
        source.clip = AudioClip.Create(
            "CockpitBus", 1024, 1, 44100, false);
        source.Play();
        AudioConfig.Restarted += Restart;
    }

    // Rescales the phase step of the queued voices to the new output rate.
    private void Restart()
    {
        int rate = AudioSettings.outputSampleRate;
        lock (voices)
        {
            foreach (var voice in voices)
            {
                // Multiplies by old rate over new rate. A step of 0.5 at 48000 becomes about 0.544
                // at 44100.
                voice.step *= (double)Mathf.Max(outputRate, 1) /
                    Mathf.Max(rate, 1);
            }
        }
        outputRate = rate;
        if (source != null)
        {
            source.Play();
        }
    }

    private void Update()
    {
        paused = AudioListener.pause;
        lock (voices)
        {
            // Voices leave the list only here, once the audio thread or Stop has marked them done.
            voices.RemoveAll(v => v.done);
        }
    }

    private void OnDestroy()
    {
        AudioConfig.Restarted -= Restart;
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        // Clears whatever the source produced, so the buffer holds only the mixed voices.
        Array.Clear(data, 0, data.Length);
        // Reads the volatile flag once, so every voice in this buffer sees the same value.
        bool paused = this.paused;
        // 5.1 and 7.1 layouts take the clip on the centre channel.
        bool centered = channels == 6 || channels == 8;
        int frames = data.Length / channels;
        lock (voices)
        {
            foreach (var voice in voices)
            {
                if (voice.done || (paused && voice.pausable))
                {
                    continue;
                }
                var samples = voice.samples;
                float volume = voice.Volume;
                // With Pan 0.5 the left gain is half the volume and the right gain is the full
                // volume. A negative pan mirrors this.
                float left = volume * Mathf.Min(1f, 1f - voice.Pan);
                float right = volume * Mathf.Min(1f, 1f + voice.Pan);
                for (int f = 0; f < frames; f++)
                {
                    int i = (int)voice.position;
                    // Past the last sample the voice is marked done and mixes nothing more.
                    if (i >= samples.Length)
                    {
                        voice.done = true;
                        break;
                    }
                    float t = (float)(voice.position - i);
                    // Interpolates linearly between neighbouring samples. The last sample is used
                    // as it is.
                    float sample = i + 1 < samples.Length
                        ? samples[i] + (samples[i + 1] - samples[i]) * t
                        : samples[i];
                    voice.position += voice.step;
                    int o = f * channels;
                    if (centered)
                    {
                        data[o + Center] += sample * (left + right) * 0.5f;
                    }
                    else if (channels == 1)
                    {
                        data[o] += sample * volume;
                    }
                    else
                    {
                        data[o] += sample * left;
                        data[o + 1] += sample * right;
                    }
                }
            }
        }
        VoiceBus.Mix(data, channels, outputRate);
    }
}
