// Stand-in for Unity's audio module, written from the game's calls: AudioClip keeps its samples for real
// (Create, SetData, GetData, length), AudioSource keeps a play state that runs on the audio clock
// (AudioSettings.dspTime, which follows the Player's unscaled time): a clip that does not loop stops by itself
// once it has played through at clip.frequency * pitch. Nothing is mixed or heard: the listener's filters
// (OnAudioFilterRead) get silent output blocks as the audio clock runs, the sources' filters none. The microphone is the
// WAV file MW2RT_MIC names (none without it).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] m_Data;
        private int m_Samples, m_Channels, m_Frequency;

        private AudioClip() { }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            AudioClip clip = new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
            // A streamed clip is read through its callbacks as it plays; since nothing plays aloud, it holds no data.
            if (!stream)
            {
                clip.m_Data = new float[(long)lengthSamples * channels];
                // A clip that is not streamed is filled through the reader at once, a chunk at a time.
                if (pcmreadercallback != null)
                {
                    pcmsetpositioncallback?.Invoke(0);
                    const int Chunk = 4096;
                    for (int at = 0; at < clip.m_Data.Length; at += Chunk * channels)
                    {
                        float[] part = new float[Math.Min(Chunk * channels, clip.m_Data.Length - at)];
                        pcmreadercallback(part);
                        Array.Copy(part, 0, clip.m_Data, at, part.Length);
                    }
                }
            }
            return clip;
        }

        /// <summary>Fills data from offsetSamples on, wrapping round to the clip's start past its end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_Data == null)
            {
                Debug.LogError("AudioClip.GetData failed; AudioClip " + name + " contains no data");
                return false;
            }
            if (m_Data.Length == 0) return false;
            int at = (int)((long)Math.Max(offsetSamples, 0) * m_Channels % m_Data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_Data[at];
                if (++at == m_Data.Length) at = 0;
            }
            return true;
        }

        /// <summary>Writes data from offsetSamples on, wrapping round to the clip's start past its end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_Data == null)
            {
                Debug.LogError("AudioClip.SetData failed; AudioClip " + name + " contains no data");
                return false;
            }
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            if (m_Data.Length == 0) return false;
            int at = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++)
            {
                m_Data[at] = data[i];
                if (++at == m_Data.Length) at = 0;
            }
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    /// <summary>The one listener: volume and pause are global, as in Unity.</summary>
    public sealed class AudioListener : AudioBehaviour
    {
        private static bool s_Pause;
        private static float s_Volume = 1f;

        public static float volume { get => s_Volume; set => s_Volume = Mathf.Clamp01(value); }

        public static bool pause
        {
            get => s_Pause;
            set
            {
                if (s_Pause == value) return;
                // The sources run up to now under the old state before it changes.
                AudioSource.SyncAll();
                s_Pause = value;
            }
        }

        internal static void Reset() { s_Pause = false; s_Volume = 1f; s_Filtered = 0; }

        private static double s_Filtered;   // the audio clock's time the listener's filters have had the output up to

        /// <summary>The filters on the listener's object (its behaviours' OnAudioFilterRead) get the output a block of
        /// dspBufferSize frames at a time as the audio clock passes, as on Unity's audio thread. The sources' mix is
        /// not computed, so each block comes to them silent.</summary>
        private static void RunFilters()
        {
            AudioConfiguration config = AudioSettings.GetConfiguration();
            double block = (double)config.dspBufferSize / config.sampleRate;
            var filters = new List<(MonoBehaviour, System.Reflection.MethodInfo)>();
            foreach (AudioListener listener in Object.FindObjectsOfType<AudioListener>())
                foreach (MonoBehaviour behaviour in listener.GetComponents<MonoBehaviour>())
                    if (behaviour.isActiveAndEnabled && behaviour.GetType().GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) is { } read)
                        filters.Add((behaviour, read));
            if (filters.Count == 0) s_Filtered = AudioSettings.dspTime;
            for (; s_Filtered + block <= AudioSettings.dspTime; s_Filtered += block)
                foreach (var (behaviour, read) in filters)
                    read.Invoke(behaviour, new object[] { new float[config.dspBufferSize * 2], 2 });
        }

#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            Engine.Resetting += () => { Reset(); AudioSettings.ResetState(); };
            Engine.EndOfFrame += RunFilters;
        }
#pragma warning restore CA2255
    }

    public sealed class AudioSource : AudioBehaviour
    {
        private static readonly List<AudioSource> s_Sources = new List<AudioSource>();

        private AudioClip m_Clip;
        private float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend, m_MaxDistance = 500f;
        private bool m_Loop;
        private bool m_Playing, m_Paused;
        private double m_Position;        // in samples of the clip
        private double m_SyncedAt;        // the dspTime m_Position is for
        private double m_StartsAt;        // PlayScheduled: the dspTime the clip starts at

        internal AudioSource() { s_Sources.Add(this); m_SyncedAt = AudioSettings.dspTime; }

        internal override void OnDestroyed() => s_Sources.Remove(this);
        internal override void OnCloned(Component original)
        {
            s_Sources.Add(this);
            Sync();
        }

        internal static void SyncAll()
        {
            s_Sources.RemoveAll(s => s.m_Destroyed);
            foreach (AudioSource s in s_Sources.ToArray()) s.Sync();
        }

        private bool Running => m_Playing && !m_Paused && !(AudioListener.pause && !ignoreListenerPause);

        /// <summary>Runs the play position on to the audio clock's now.</summary>
        private void Sync()
        {
            double now = AudioSettings.dspTime;
            double from = Math.Max(m_SyncedAt, m_StartsAt);
            m_SyncedAt = now;
            if (!m_Playing) return;
            if (m_Clip == null || !isActiveAndEnabled)
            {
                m_Playing = m_Paused = false;
                m_Position = 0;
                return;
            }
            if (!Running || now <= from) return;
            m_Position += (now - from) * m_Clip.frequency * m_Pitch;
            int length = m_Clip.samples;
            if (m_Position >= length || m_Position < 0)
            {
                if (m_Loop) m_Position = ((m_Position % length) + length) % length;
                else { m_Playing = false; m_Position = 0; }
            }
        }

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                Sync();
                if (ReferenceEquals(m_Clip, value)) return;
                m_Clip = value;
                m_Playing = m_Paused = false;
                m_Position = 0;
            }
        }

        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set { Sync(); m_Pitch = Mathf.Clamp(value, -3f, 3f); } }
        public bool loop { get => m_Loop; set { Sync(); m_Loop = value; } }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get => m_IgnoreListenerPause; set { Sync(); m_IgnoreListenerPause = value; } }
        private bool m_IgnoreListenerPause;
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = Mathf.Max(value, 0f); }
        public AudioRolloffMode rolloffMode { get; set; }
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[type] = curve;

        public bool isPlaying { get { Sync(); return m_Playing && !m_Paused; } }

        public int timeSamples
        {
            get { Sync(); return (int)m_Position; }
            set
            {
                Sync();
                m_Position = m_Clip == null ? 0 : Mathf.Clamp(value, 0, Math.Max(m_Clip.samples - 1, 0));
            }
        }

        /// <summary>Starts the clip: from where timeSamples was put if it was stopped, from the start if it was
        /// already going.</summary>
        public void Play() => PlayScheduled(0);

        public void PlayScheduled(double time)
        {
            Sync();
            if (m_Clip == null) return;
            if (m_Playing) m_Position = 0;
            m_Playing = true;
            m_Paused = false;
            m_StartsAt = time;
            m_SyncedAt = AudioSettings.dspTime;
        }

        public void Stop()
        {
            m_Playing = m_Paused = false;
            m_Position = 0;
            m_StartsAt = 0;
            m_SyncedAt = AudioSettings.dspTime;
        }

        public void Pause()
        {
            Sync();
            if (m_Playing) m_Paused = true;
        }

        public void UnPause()
        {
            Sync();
            m_Paused = false;
        }
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    /// <summary>The output: stereo at 48 kHz, the audio clock running with the Player's unscaled time.</summary>
    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        private const int DefaultRate = 48000;
        private static AudioConfiguration s_Config = Default();

        private static AudioConfiguration Default() => new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = DefaultRate, numRealVoices = 32, numVirtualVoices = 512,
        };

        internal static void ResetState() { s_Config = Default(); }

        public static double dspTime => Time.unscaledTimeAsDouble;
        public static int outputSampleRate => s_Config.sampleRate;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;

        public static AudioConfiguration GetConfiguration() => s_Config;

        /// <summary>Takes the configuration (a sample rate of 0 keeps the default) and tells the listeners.</summary>
        public static bool Reset(AudioConfiguration config)
        {
            if (config.sampleRate <= 0) config.sampleRate = DefaultRate;
            if (config.dspBufferSize <= 0) config.dspBufferSize = 1024;
            AudioSource.SyncAll();
            s_Config = config;
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
    }

    /// <summary>The one recording device: the WAV file the environment's MW2RT_MIC names, taken to one
    /// channel and played over and over at the rate a recording asks for; without it there is no device. A recording
    /// fills its clip as the Player's unscaled time runs, as a device fills it in real time.</summary>
    public static class Microphone
    {
        private sealed class Recording { public AudioClip clip; public bool loop; public double start; public long written; public float[] file; public int fileRate; }

        private static readonly Dictionary<string, Recording> s_Recordings = new Dictionary<string, Recording>();

        private static string File => Environment.GetEnvironmentVariable("MW2RT_MIC");
        private static string Device => string.IsNullOrEmpty(File) || !System.IO.File.Exists(File) ? null : System.IO.Path.GetFileName(File);
        private static string Named(string deviceName) => string.IsNullOrEmpty(deviceName) ? Device : deviceName;

        public static string[] devices => Device == null ? new string[0] : new[] { Device };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Named(deviceName);
            if (device == null || device != Device)
            {
                Debug.LogError("Microphone.Start: no recording device " + deviceName);
                return null;
            }
            var recording = new Recording { clip = AudioClip.Create(device, lengthSec * frequency, 1, frequency, false), loop = loop, start = Time.unscaledTimeAsDouble };
            recording.file = Read(out recording.fileRate);
            s_Recordings[device] = recording;
            return recording.clip;
        }

        public static void End(string deviceName) => s_Recordings.Remove(Named(deviceName) ?? "");
        public static bool IsRecording(string deviceName) => s_Recordings.TryGetValue(Named(deviceName) ?? "", out Recording r) && (r.loop || r.written < r.clip.samples);

        /// <summary>Where the device has written to in its clip, after writing what the time since the start brought.</summary>
        public static int GetPosition(string deviceName)
        {
            if (!s_Recordings.TryGetValue(Named(deviceName) ?? "", out Recording r)) return 0;
            int length = r.clip.samples, rate = r.clip.frequency;
            long now = (long)((Time.unscaledTimeAsDouble - r.start) * rate);
            if (!r.loop) now = Math.Min(now, length);
            if (now > r.written)
            {
                float[] file = r.file;
                long from = Math.Max(r.written, now - length);
                var fresh = new float[now - from];
                for (long i = 0; i < fresh.Length && file.Length > 0; i++) fresh[i] = file[(from + i) * r.fileRate / rate % file.Length];
                if (fresh.Length > 0) r.clip.SetData(fresh, (int)(from % length));
                r.written = now;
            }
            return r.loop ? (int)(r.written % length) : (int)r.written;
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        /// <summary>The file's samples, its channels averaged, and its rate; none from a file that is not a WAV.</summary>
        private static float[] Read(out int rate)
        {
            rate = 1;
            AudioClip wav;
            try { wav = Networking.Wav.Decode(System.IO.File.ReadAllBytes(File), File); }
            catch (FormatException) { return new float[0]; }
            var interleaved = new float[wav.samples * wav.channels];
            wav.GetData(interleaved, 0);
            var samples = new float[wav.samples];
            for (int i = 0; i < interleaved.Length; i++) samples[i / wav.channels] += interleaved[i] / wav.channels;
            rate = wav.frequency;
            return samples;
        }

#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => Engine.Resetting += s_Recordings.Clear;
#pragma warning restore CA2255
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}
