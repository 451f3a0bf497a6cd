using System;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// A song played from one audio file, looped without gaps by two voices
/// that take turns.
/// </summary>
/// <remarks>
/// Calling code sees one <see cref="IShellSong"/>: it calls
/// <see cref="Start"/>, <see cref="Stop"/> and <see cref="Resume"/>.
/// </remarks>
public sealed class ShellAudioSequence : IShellSong, IDisposable
{
    /// <summary>
    /// Next to the sequence's music: a text file with <c>start=</c> and
    /// <c>end=</c> lines giving the loop's start and end in seconds. Without
    /// a start the loop begins at the start of the file, and without an end
    /// it runs through to the end.
    /// </summary>
    public const string LoopFile = ".loop.txt";

    private readonly Player player;

    /// <summary>
    /// Plays <paramref name="p_file"/>, with <paramref name="p_loopFile"/>
    /// read for where to loop (<see langword="null"/> loops the whole file).
    /// </summary>
    public ShellAudioSequence(string p_file, string p_loopFile = null)
    {
        // The player lives on its own GameObject that survives scene loads, so the song carries on
        // across scenes until Dispose destroys it.
        player = new GameObject("ShellAudioSequence").AddComponent<Player>();
        UnityEngine.Object.DontDestroyOnLoad(player.gameObject);
        player.Load(p_file, p_loopFile);
    }

    /// <summary>Stops the song and everything it made.</summary>
    public void Dispose()
    {
        // Destroy takes effect at the end of the frame. After that, Unity's overloaded null test
        // makes player compare equal to null, so every later call here does nothing.
        if (player != null) UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>Whether the song has been asked to play and can carry on.</summary>
    public bool IsPlaying => player != null && player.wanted && !player.failed;

    /// <summary>Begins the song from the start, as soon as it has loaded.</summary>
    public void Start()
    {
        if (player == null) return;
        player.wanted = true;
        player.Begin();
    }

    /// <summary>Pauses the song, to be picked up again by <see cref="Resume"/>.</summary>
    public void Stop()
    {
        if (player == null) return;
        player.wanted = false;
        player.Pause();
    }

    /// <summary>
    /// Picks the song back up where <see cref="Stop"/> left it, or
    /// <see cref="Start"/>s it over when there was nothing to pick up.
    /// </summary>
    public void Resume()
    {
        if (player == null) return;
        player.wanted = true;
        // Unpause returns false when the song isn't running or isn't paused, for example after
        // Pause halted a first take that hadn't started. In that case the song starts again from
        // the top.
        if (!player.Unpause()) Start();
    }

    /// <summary>Reads the loop points out of a loop file (see <see cref="LoopFile"/>).</summary>
    private static bool ReadLoopFile(string path, out double start, out double end)
    {
        // NaN means the key wasn't given, and Loaded then uses the clip's start or end. The method
        // returns true even when it finds neither key. It returns false only when the file can't
        // be read.
        start = end = double.NaN;

        try
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string trimmed = line.Trim();
                int separator = trimmed.IndexOf('=');
                // Blank lines, lines starting with '#' or ';', and lines without '=' are skipped
                // without a warning.
                if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';' || separator < 0) continue;

                string key = trimmed.Substring(0, separator).Trim().ToLowerInvariant();
                double value;
                // The invariant culture makes "1.5" parse the same whatever the machine's locale.
                // Negative values are rejected. Unknown keys with good numbers are ignored, and a
                // repeated key keeps its last value.
                if (!double.TryParse(trimmed.Substring(separator + 1).Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0)
                {
                    Debug.LogWarning("ShellAudioSequence: " + path + ": \"" + trimmed +
                        "\" isn't a number of seconds");
                }
                else if (key == "start") start = value;
                else if (key == "end") end = value;
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            Debug.LogWarning("ShellAudioSequence: " + path + ": " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs the song: loads the file's clip into two voices, then plays them
    /// back in turns, scheduled on the audio system's own clock (updates keep
    /// the next take scheduled).
    /// </summary>
    protected internal sealed class Player : MonoBehaviour
    {
        /// <summary>
        /// Used only when there is no loop: the overlap between takes, at most a quarter of the
        /// clip.
        /// </summary>
        private const double CrossfadeSeconds = 0.05;
        private const double TailFadeSeconds = 0.5;
        /// <summary>
        /// The next take is scheduled once the clock is within this many seconds of when it must
        /// start.
        /// </summary>
        private const double ScheduleAhead = 1d;

        /// <summary>The two voices, taking turns.</summary>
        private readonly Voice[] voices = new Voice[2];

        /// <summary>
        /// Where the sample is heard to loop, or not at all
        /// (<see cref="LoopFile"/>, <see cref="ShellAudioSequence.ReadLoopFile"/>).
        /// </summary>
        private double loopStartSeconds = double.NaN;
        private double loopEndSeconds = double.NaN;

        /// <summary>How many voices are still waiting for their clip.</summary>
        private int pending;

        /// <summary>The song should be playing as soon as it can start up.</summary>
        public bool wanted;

        /// <summary>A track couldn't be made into sound, so there is nothing to play.</summary>
        public bool failed;

        /// <summary>
        /// True only when a loop file was read and its end lies after its start.
        /// </summary>
        private bool hasLoop;
        private int startSample;
        private int endSample;
        private int length;
        private int rate;
        private bool running;
        private int nextVoice;
        private double nextTime;
        /// <summary>
        /// Schedule records these four values before it advances, so Pause can take back a take
        /// that has been arranged but hasn't started yet.
        /// </summary>
        private double scheduledAt;
        private int voiceBefore;
        private double nextTimeBefore;
        private bool scheduledFirst;
        /// <summary>
        /// NaN means not paused. A number is the dspTime at which Pause was called.
        /// </summary>
        private double pausedAt = double.NaN;
        /// <summary>
        /// Which voices were actually sounding at the pause, so that Unpause restarts only those.
        /// </summary>
        private readonly bool[] paused = new bool[2];

        /// <summary>
        /// Reads the loop file, makes the voices and asks for each voice's
        /// clip.
        /// </summary>
        public void Load(string file, string loopFile)
        {
            // Without a loop file, hasLoop stays false and both points stay NaN, so the whole clip
            // repeats with a short crossfade.
            if (loopFile != null)
                hasLoop = ReadLoopFile(loopFile, out loopStartSeconds, out loopEndSeconds);

            // Set before any load starts. StartCoroutine runs a coroutine up to its first yield,
            // so a load that finishes at once still counts down from the full number.
            pending = voices.Length;

            for (int pass = 0; pass < voices.Length; pass++)
            {
                Voice voice = new GameObject("Pass " + pass).AddComponent<Voice>();
                voice.transform.SetParent(transform, false);
                voices[pass] = voice;
                // Each voice loads its own copy of the file. voice is declared inside the loop, so
                // each callback captures its own voice.
                StartCoroutine(RedbookAudio.LoadClip(file, clip => Loaded(voice, clip)));
            }
        }

        /// <summary>
        /// A voice's clip has loaded. Once every voice has its clip, works
        /// out the loop in samples and starts the song if it is wanted.
        /// </summary>
        private void Loaded(Voice voice, AudioClip clip)
        {
            // A failed load sets failed and never counts down pending, so Begin never gets past
            // its guard.
            if (clip == null) { failed = true; return; }
            voice.source.clip = clip;
            // Only the last clip to arrive gets past here. Rate and length are taken from it,
            // since both clips come from the same file.
            if (--pending > 0) return;

            rate = clip.frequency;
            length = clip.samples;

            // For example, start=2.5 at 44100 Hz gives sample 110250. The start is capped at
            // length - 1 and the end at length, so both stay inside the clip.
            startSample = double.IsNaN(loopStartSeconds) ? 0 :
                (int)Math.Min(Math.Round(loopStartSeconds * rate), length - 1);
            endSample = double.IsNaN(loopEndSeconds) ? length :
                (int)Math.Min(Math.Round(loopEndSeconds * rate), length);
            // Catches an end at or before the start, including a start past the clip's end that
            // was capped to length - 1.
            if (endSample <= startSample)
            {
                Debug.LogWarning("ShellAudioSequence: " + clip.name +
                    ": loop end isn't after its start; the whole file loops");
                hasLoop = false;
                startSample = 0;
                endSample = length;
            }

            // A Start that came before loading finished left wanted set, so the song begins now.
            if (wanted) Begin();
        }

        /// <summary>
        /// Starts playing the song from the start, once its clips have
        /// loaded.
        /// </summary>
        public void Begin()
        {
            // Until both clips are in, this does nothing; wanted keeps the request for Loaded.
            if (pending > 0 || failed) return;
            Halt();

            running = true;
            nextVoice = 0;
            // The first take always reads from sample 0, so anything before the loop start plays
            // once. The 0.1 s lead gives PlayScheduled a time still in the future.
            Schedule(0, AudioSettings.dspTime + 0.1, true);
        }

        /// <summary>Stops the song; the next <see cref="Begin"/> starts it over.</summary>
        public void Halt()
        {
            running = false;
            // Clearing pausedAt makes a later Unpause return false.
            pausedAt = double.NaN;

            foreach (Voice voice in voices)
                if (voice != null) voice.source.Stop();
        }

        /// <summary>
        /// Holds the song where it is, to be picked up from there by
        /// <see cref="Unpause"/>. Any take arranged but not started yet is
        /// given back, so it can be planned afresh once the song is going
        /// again.
        /// </summary>
        public void Pause()
        {
            // A second Pause must not move pausedAt, or Unpause would shift the schedule by too
            // little.
            if (!running || !double.IsNaN(pausedAt)) return;

            double now = AudioSettings.dspTime;
            // Nothing has been heard yet, so the song is halted outright. Resume then starts it
            // fresh.
            if (scheduledAt > now && scheduledFirst)
            {
                Halt();
                return;
            }

            pausedAt = now;
            // A later take is arranged but not yet sounding. Stopping its voice cancels the
            // PlayScheduled, and the rollback lets Update schedule it again after Unpause.
            if (scheduledAt > now)
            {
                voices[voiceBefore].source.Stop();
                nextVoice = voiceBefore;
                nextTime = nextTimeBefore;
            }

            for (int pass = 0; pass < voices.Length; pass++)
            {
                // The assignment inside the condition records each voice's state before it is
                // paused.
                if (paused[pass] = voices[pass].source.isPlaying) voices[pass].source.Pause();
            }
        }

        /// <summary>
        /// Picks the song back up where <see cref="Pause"/> left it: the
        /// scheduling slides on by however long it was paused, so nothing
        /// already arranged is heard twice. False when there was nothing
        /// paused to pick up.
        /// </summary>
        public bool Unpause()
        {
            if (!running || double.IsNaN(pausedAt)) return false;

            // For example, paused at 10.0 and resumed at 13.5 gives a gap of 3.5, so a nextTime of
            // 20.0 becomes 23.5. The resumed voices carry on from their samples, and their
            // envelopes move by the same gap.
            double gap = AudioSettings.dspTime - pausedAt;
            pausedAt = double.NaN;
            nextTime += gap;
            scheduledAt += gap;

            for (int pass = 0; pass < voices.Length; pass++)
            {
                voices[pass].Shift(gap);
                if (paused[pass]) voices[pass].source.UnPause();
            }
            return true;
        }

        /// <summary>
        /// Arranges for the next take of the song: the next voice in the
        /// round starts reading at <paramref name="from"/> at <paramref
        /// name="at"/> on the clock, and the take's tail fades out as the
        /// next take begins.
        /// </summary>
        private void Schedule(int from, double at, bool first)
        {
            // Recorded before nextVoice advances, for Pause's rollback.
            voiceBefore = nextVoice;
            nextTimeBefore = nextTime;
            scheduledAt = at;
            scheduledFirst = first;

            Voice voice = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Length;
            // With two voices, this is the voice of the take before last. Stopping it cuts off
            // whatever of its tail is left.
            voice.source.Stop();
            voice.source.timeSamples = from;

            // When the clip's last sample would be heard. For example, 441000 samples at 44100 Hz
            // from 0 at 5.0 ends at 15.0.
            double end = at + (length - from) / (double)rate;
            if (hasLoop)
            {
                // The song ends where the loop's end says it does, with the
                // rest of the take fading out under it (over half a second,
                // or what there is of the take), so the next take can start
                // above where this one ends.
                nextTime = at + (endSample - from) / (double)rate;
                // For example, with the loop end at 8 s in a 10 s clip and at = 5, nextTime is 13
                // and heard is 2, so the fade runs from 14.5 to 15. A loop end at the clip's end
                // gives heard = 0, so there is no fade and the takes join back to back.
                double heard = end - nextTime;
                // An in-ramp from at to at is a step, so every looped take starts at full volume.
                voice.SetFades(at, at, end - Math.Min(TailFadeSeconds, heard), end);
            }
            else
            {
                // A short crossfade, at most a quarter of the track: this
                // take fades out while the next one fades in.
                double crossfade = Math.Min(CrossfadeSeconds, (double)length / rate / 4);
                // For example, a 0.1 s clip gives 0.1 / 4 = 0.025 s instead of 0.05.
                nextTime = end - crossfade;
                // The next take's at is this nextTime, so its fade-in over crossfade lines up
                // exactly with this take's fade-out. Only the very first take starts at full
                // volume.
                voice.SetFades(at, first ? at : at + crossfade, nextTime, end);
            }

            voice.source.PlayScheduled(at);
        }

        private void Update()
        {
            // The volume is read here every time, so changed settings take
            // effect straight away.
            float scale = SoundConfig.MidiScale;
            // Set even while paused or still loading, so the level is right the moment a voice
            // sounds.
            foreach (Voice voice in voices) voice.source.volume = scale;

            // While paused, nothing new is scheduled: nextTime is frozen until Unpause shifts it.
            if (!running || !double.IsNaN(pausedAt)) return;

            // Keep about a second of the track always scheduled.
            if (AudioSettings.dspTime >= nextTime - ScheduleAhead)
                Schedule(hasLoop ? startSample : 0, nextTime, false);
        }

        private void OnDestroy()
        {
            foreach (Voice voice in voices)
            {
                // Each voice holds its own loaded clip, and the clips are destroyed along with the
                // player.
                if (voice != null && voice.source.clip != null) Destroy(voice.source.clip);
            }
        }
    }

    /// <summary>
    /// One of the two voices of the song, and where it applies its fades:
    /// running on the audio thread, the clock it asks is the mixer's, so the
    /// fades are on the track's own time.
    /// </summary>
    protected internal sealed class Voice : MonoBehaviour
    {
        public AudioSource source;

        // The window: full volume from in-end to out-start, with the ramps
        // outside them, all in dspTime.
        private double fadeInStart, fadeInEnd, fadeOutStart, fadeOutEnd;
        /// <summary>
        /// Read once in Awake, so the audio callback doesn't need to ask for it.
        /// </summary>
        private double outputRate;

        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0;      // flat: no distance rolloff or panning
            outputRate = AudioSettings.outputSampleRate;
        }

        /// <summary>
        /// Sets where the envelope ramps: up from silence to full volume
        /// between <paramref name="p_inStart"/> and
        /// <paramref name="p_inEnd"/>, and back down between
        /// <paramref name="p_outStart"/> and <paramref name="p_outEnd"/>.
        /// All on the <c>dspTime</c> clock.
        /// </summary>
        public void SetFades(double p_inStart, double p_inEnd, double p_outStart, double p_outEnd)
        {
            fadeInStart = p_inStart;
            fadeInEnd = p_inEnd;
            fadeOutStart = p_outStart;
            fadeOutEnd = p_outEnd;
        }

        /// <summary>
        /// Moves the whole envelope on by a paused gap, so a take that is
        /// still sounding is none the shorter for having waited.
        /// </summary>
        public void Shift(double p_seconds)
        {
            fadeInStart += p_seconds; fadeInEnd += p_seconds;
            fadeOutStart += p_seconds; fadeOutEnd += p_seconds;
        }

        /// <summary>
        /// The value of the line that goes from 0 at <paramref name="from"/>
        /// to 1 at <paramref name="to"/> (held at either end), at
        /// <paramref name="t"/>.
        /// </summary>
        private static double Ramp(double t, double from, double to)
        {
            // A zero-width ramp is a step: 0 before to, and 1 from to onwards.
            if (to <= from) return t >= to ? 1 : 0;
            return Math.Max(0, Math.Min(1, (t - from) / (to - from)));
        }

        /// <summary>
        /// Scales each of the frame's samples by the envelope at its time.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Each frame holds one interleaved sample per channel and moves t on by one output
            // sample, about 20.8 µs at 48000 Hz.
            double t = AudioSettings.dspTime;
            double step = 1.0 / outputRate;
            for (int index = 0; index < data.Length;)
            {
                // The fields start at 0, so before SetFades both ramps read 1 for t >= 0 and the
                // gain is 0: silent. The gain is also 0 before fadeInStart and after fadeOutEnd.
                double gain = Ramp(t, fadeInStart, fadeInEnd) * (1.0 - Ramp(t, fadeOutStart, fadeOutEnd));
                // At full gain the samples are left untouched.
                if (gain < 1)
                    for (int channel = 0; channel < channels; channel++) data[index + channel] *= (float)gain;
                index += channels;
                t += step;
            }
        }
    }
}
