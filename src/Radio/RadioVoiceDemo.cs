/*
 * Records a voice take from a chosen microphone and plays it back through a RadioProcessor on the
 * audio thread, with an optional Opus encode and decode pass in between. Update runs on the main
 * thread: it reads new microphone frames, mixes them to mono and pushes them into a ring under a
 * lock. Render is called from ListenerTap's OnAudioFilterRead on the audio thread; it drains the
 * ring at the output rate by linear interpolation, feeds the detector, then hands the block to
 * TakeBlock. TakeBlock and Update share a state machine through volatile fields: Recording fills
 * the take buffer, Coding hands off to Update for RoundTrip, and Playing mixes the processed take
 * into the output. OnGUI offers device choice, meters, squelch sample loading and
 * reflection-driven editing of Settings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

using Concentus;
using Concentus.Enums;

using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Test harness for RadioProcessor: records a take from a microphone, optionally runs it through an Opus round
/// trip, and plays it back through the radio chain on the listener's audio thread.
///
/// The microphone and the output device each run at their own rate, so the mic ring is resampled to the output
/// rate by linear interpolation with a fractional read position.
/// </summary>
public sealed class RadioVoiceDemo : MonoBehaviour
{
    /// <summary>
    /// Indices are masked with RingSize - 1 instead of taken modulo, so this must stay a power of
    /// two; ringWrite and ringRead only ever count up and the mask does the wrapping.
    /// </summary>
    const int RingSize = 65536;
    /// <summary>
    /// Counted in output frames; Render multiplies it by step to get ring frames, e.g. 1024 *
    /// (44100 / 48000) gives 940 microphone frames.
    /// </summary>
    const int TargetBacklog = 1024;   // frames kept in reserve after a resync

    /// <summary>
    /// The mode value is written by both the main thread and the audio thread, which is why the
    /// field holding it is volatile.
    /// </summary>
    const int Live = 0, Recording = 1, Playing = 2, Coding = 3;

    /// <summary>
    /// Replace copies field values into this instance instead of reassigning it, so anything
    /// holding this reference sees every edit.
    /// </summary>
    RadioProcessor.Settings settings = new RadioProcessor.Settings();
    RadioProcessor radio;
    readonly RadioProcessor.Detector detector = new RadioProcessor.Detector();

    string device;
    AudioClip micClip;
    /// <summary>
    /// micRead is the clip sample index up to which Update has already consumed the looping
    /// microphone clip.
    /// </summary>
    int micRate, micRead;
    /// <summary>
    /// Reused across Update calls and reallocated only when the number of fresh samples changes.
    /// </summary>
    float[] micChunk = Array.Empty<float>();
    readonly float[] ring = new float[RingSize];
    int ringWrite, ringRead;
    double ringFraction;      // fractional read position between ring[ringRead] and ring[ringRead + 1]
    int outputRate;
    /// <summary>
    /// Audio-thread scratch buffer that only grows: it first holds the dry resampled input, then
    /// TakeBlock overwrites it with the block that is actually played.
    /// </summary>
    float[] mono = Array.Empty<float>();

    /// <summary>
    /// Written by OnGUI on the main thread and read by TakeBlock on the audio thread.
    /// </summary>
    volatile bool bypass;
    bool opusRoundTrip = true;
    /// <summary>
    /// Incremented on the audio thread and only displayed by OnGUI.
    /// </summary>
    volatile int resyncs, underruns;

    // The take: recorded off the microphone, run through the codec, replayed through the radio chain.
    const float TakeSeconds = 10f;
    /// <summary>
    /// Allocated once in Awake; RoundTrip writes its decoded output back into this same array and
    /// shortens takeLength to match.
    /// </summary>
    float[] take;
    int takeLength, takePlayed;
    volatile int mode = Live;
    /// <summary>
    /// keyDown is sampled from the keyboard in Update; openPending is raised by Update after coding
    /// and consumed by the first Playing block in TakeBlock.
    /// </summary>
    volatile bool keyDown, openPending;

    float meterInput, meterOutput, rawPeak;
    int capsMin, capsMax;
    Vector2 scroll;
    string status = "", opusStatus = "", openPath, closePath, openStatus = "", closeStatus = "";
    /// <summary>
    /// An absolute amplitude: LoadSample cuts leading and trailing samples whose magnitude falls
    /// below it.
    /// </summary>
    float trimLevel = 0.01f;

    static string SavePath { get => Path.Combine(Application.persistentDataPath, "RadioVoiceSettings.json"); }

    void Awake()
    {
        // The radio has to exist before LoadSamples, because LoadSamples hands its setters to
        // LoadSample.
        radio = new RadioProcessor(settings);
        outputRate = AudioSettings.outputSampleRate;
        // The floor of 8000 keeps the buffer usable if the output rate reads as 0; at 48000 Hz
        // this gives 480000 frames.
        take = new float[(int)(TakeSeconds * Math.Max(outputRate, 8000))];

        // If the scene already has a listener the tap goes on that instead.
        AudioListener listener = FindAnyObjectByType<AudioListener>();

        if (listener == null)
        {
            listener = gameObject.AddComponent<AudioListener>();
        }

        // OnAudioFilterRead on the listener's GameObject receives the mixed output, so that is
        // where Render gets its buffers.
        listener.gameObject.AddComponent<ListenerTap>().demo = this;

        openPath  = Path.Combine(Application.dataPath, "Resources/RadioVoice/RadioClick.wav");
        closePath = Path.Combine(Application.dataPath, "Resources/RadioVoice/Squelch.wav");
        LoadSamples();
    }

    void LoadSamples()
    {
        // Both samples are reloaded together, since each Load button and the trim slider call
        // LoadSamples.
        openStatus  = LoadSample(openPath,  radio.SetOpenSample);
        closeStatus = LoadSample(closePath, radio.SetCloseSample);
    }

    // Everything below the trim level at either end is cut, so the sample starts on its first transient and
    // ends on its last rather than padding around them.
    string LoadSample(string p_path, Action<float[], int> p_set)
    {
        try
        {
            float[] samples = ReadWav(p_path, out int rate);
            int head = 0;

            // If every sample is below the trim level, head reaches the end, tail stops at head
            // and the trimmed sample is empty.
            while (head < samples.Length && Math.Abs(samples[head]) < trimLevel)
            {
                head++;
            }

            int tail = samples.Length;

            while (tail > head && Math.Abs(samples[tail - 1]) < trimLevel)
            {
                tail--;
            }

            float[] trimmed = new float[tail - head];
            Array.Copy(samples, head, trimmed, 0, trimmed.Length);
            p_set(trimmed, rate);
            // For example 22050 kept frames at 44100 Hz report as 0.500 s.
            return $"{trimmed.Length / (float)rate:0.000} s at {rate} Hz "
                 + $"({head / (float)rate:0.000} s cut from the start, {(samples.Length - tail) / (float)rate:0.000} s from the end)";
        }
        catch (Exception error)
        {
            // A missing file or a malformed header becomes a status string, and the radio's sample
            // is left as it was.
            return "Load failed: " + error.Message;
        }
    }

    // A minimal WAV reader: 8, 16, 24 or 32 bit PCM or 32 bit float, mixed down to mono.
    static float[] ReadWav(string p_path, out int p_rate)
    {
        byte[] bytes = File.ReadAllBytes(p_path);

        // A RIFF file starts with "RIFF", a 32-bit size and "WAVE", so the first chunk begins at
        // byte 12.
        if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
        {
            throw new Exception("not a WAV");
        }

        int format = 0, channels = 0, bits = 0, cursor = 12;
        p_rate = 0;

        // Each chunk is an 8-byte header (four-character id, little-endian size) followed by its
        // body.
        while (cursor + 8 <= bytes.Length)
        {
            string id = Encoding.ASCII.GetString(bytes, cursor, 4);
            int size = BitConverter.ToInt32(bytes, cursor + 4);
            int body = cursor + 8;

            if (id == "fmt ")
            {
                // The fmt body holds the format tag at offset 0, channels at 2, sample rate at 4
                // and bits per sample at 14; byte rate and block align are skipped.
                format = BitConverter.ToUInt16(bytes, body);
                channels = BitConverter.ToUInt16(bytes, body + 2);
                p_rate = BitConverter.ToInt32(bytes, body + 4);
                bits = BitConverter.ToUInt16(bytes, body + 14);

                // In the extensible format the real format code is the first two bytes of the
                // subformat GUID, 24 bytes into the fmt body.
                if (format == 0xFFFE)
                {
                    format = BitConverter.ToUInt16(bytes, body + 24);
                }
            }
            else if (id == "data")
            {
                // Without a preceding fmt chunk, channels would still be zero and the frame
                // division below would divide by zero.
                if (channels == 0)
                {
                    throw new Exception("data before fmt");
                }

                int bytesPerSample = bits / 8;
                // Clamped to the bytes actually present, so a truncated file yields fewer frames;
                // 16-bit stereo takes 4 bytes per frame.
                int frames = Math.Min(size, bytes.Length - body) / (bytesPerSample * channels);
                float[] result = new float[frames];

                for (int frame = 0; frame < frames; frame++)
                {
                    float mixed = 0f;

                    for (int channel = 0; channel < channels; channel++)
                    {
                        int at = body + (frame * channels + channel) * bytesPerSample;
                        float sample;

                        // Format 3 is IEEE float; every other combination is decoded as integer
                        // PCM.
                        if (format == 3 && bits == 32)
                        {
                            sample = BitConverter.ToSingle(bytes, at);
                        }
                        else
                        {
                            // 8-bit PCM is unsigned and centred on 128; 24-bit is assembled
                            // little-endian with the top byte cast to sbyte so the sign extends;
                            // any other width is read as a 32-bit integer.
                            sample = bits switch
                            {
                                16 => BitConverter.ToInt16(bytes, at) / 32768f,
                                8  => (bytes[at] - 128) / 128f,
                                24 => ((bytes[at] | (bytes[at + 1] << 8) | ((sbyte)bytes[at + 2] << 16)) / 8388608f),
                                _  => BitConverter.ToInt32(bytes, at) / 2147483648f,
                            };
                        }

                        mixed += sample;
                    }

                    // Averaging rather than summing keeps a stereo mixdown within the source
                    // range.
                    result[frame] = mixed / channels;
                }

                return result;
            }

            // Chunk bodies are padded to an even length, so an odd size skips one extra byte.
            cursor = body + size + (size & 1);
        }

        throw new Exception("no data chunk");
    }

    void OnDestroy()
    {
        StopDevice();
    }

    void StartDevice(string p_device)
    {
        // Ends any previous recording first, so switching devices never leaves two running.
        StopDevice();

        // Ask the hardware for its range rather than assuming a rate; a range of 0 to 0 means any rate.
        Microphone.GetDeviceCaps(p_device, out int minRate, out int maxRate);
        capsMin = minRate;
        capsMax = maxRate;

        int wanted = outputRate > 0 ? outputRate : 48000;
        // For example, caps of 8000 to 44100 with a 48000 Hz output give 44100.
        micRate = minRate == 0 && maxRate == 0 ? wanted : Mathf.Clamp(wanted, minRate, maxRate);
        // A one-second looping clip: samples not read by Update within one clip length are
        // overwritten.
        micClip = Microphone.Start(p_device, loop: true, lengthSec: 1, micRate);

        // The driver can substitute a rate of its own choosing after all, so take what it actually granted.
        micRate = micClip != null ? micClip.frequency : micRate;

        device = p_device;
        micRead = 0;

        // Reset under the lock because Render reads these on the audio thread.
        lock (ring)
        {
            ringWrite = ringRead = 0;
            ringFraction = 0.0;
        }

        status = $"{p_device}: {micRate} Hz in, {outputRate} Hz out";
    }

    void StopDevice()
    {
        if (device != null)
        {
            Microphone.End(device);
        }

        device = null;
        micClip = null;
    }

    void Update()
    {
        // Ignored while a GUI control has keyboard focus, so typing a T into a path field doesn't
        // start a recording.
        keyDown = Keyboard.current != null && Keyboard.current.tKey.isPressed && GUIUtility.keyboardControl == 0;

        // RoundTrip runs here on the main thread while TakeBlock keeps returning -1; openPending
        // is raised before mode becomes Playing so the first Playing block sees it.
        if (mode == Coding)
        {
            if (opusRoundTrip)
            {
                RoundTrip();
            }

            openPending = true;
            mode = Playing;
        }

        if (micClip == null)
        {
            return;
        }

        int position = Microphone.GetPosition(device);
        int samples = micClip.samples;
        int channels = micClip.channels;
        // Wraps around the clip: with 48000 samples, micRead 47000 and position 1000, fresh is
        // (1000 - 47000 + 48000) % 48000 = 2000.
        int fresh = ((position - micRead) + samples) % samples;

        // Zero when the position hasn't moved since the last read.
        if (fresh <= 0)
        {
            return;
        }

        if (micChunk.Length != fresh * channels)
        {
            micChunk = new float[fresh * channels];
        }

        float[] raw = micChunk;
        micClip.GetData(raw, micRead);

        // The peak of this chunk alone, for the device line in OnGUI.
        rawPeak = 0f;

        for (int i = 0; i < raw.Length; i++)
        {
            rawPeak = Math.Max(rawPeak, Math.Abs(raw[i]));
        }

        micRead = position;

        lock (ring)
        {
            for (int frame = 0; frame < fresh; frame++)
            {
                float mixed = 0f;

                for (int channel = 0; channel < channels; channel++)
                {
                    mixed += raw[frame * channels + channel];
                }

                // Channels are averaged to mono, and the write index is masked into the ring.
                ring[ringWrite & (RingSize - 1)] = mixed / channels;
                ringWrite++;
            }

            // Caps the queue at half the ring by dropping the oldest frames, so the writer never
            // overtakes the reader.
            if (ringWrite - ringRead > RingSize / 2)
            {
                ringRead = ringWrite - RingSize / 2;
            }
        }
    }

    // AudioFilterRead: interleaved float32 at outputRate, added to whatever the sources put in this buffer.
    void Render(float[] p_data, int p_channels)
    {
        // Math.Max guards a channel count of zero.
        int frames = p_data.Length / Math.Max(p_channels, 1);

        if (mono.Length < frames)
        {
            mono = new float[frames];
        }

        int outRate = outputRate;
        // Microphone frames consumed per output frame, e.g. 44100 / 48000 = 0.91875; it falls back
        // to 1.0 before a device has started.
        double step = (micRate > 0 && outRate > 0) ? micRate / (double)outRate : 1.0;

        lock (ring)
        {
            // Drop a backlog that built up back to the target depth, so latency doesn't keep growing.
            int backlog = ringWrite - ringRead;

            // The backlog is converted to output frames; at step 1 with 1024-frame blocks, more
            // than 5120 queued frames triggers a jump to TargetBacklog behind the writer.
            if (backlog / step > 4096 + frames)
            {
                ringRead = ringWrite - (int)(TargetBacklog * step);
                ringFraction = 0.0;
                resyncs++;
            }

            for (int frame = 0; frame < frames; frame++)
            {
                // Interpolation needs two frames; a starved frame becomes silence, and an underrun
                // is counted only when the block's first frame starves.
                if (ringWrite - ringRead < 2)
                {
                    mono[frame] = 0f;
                    if (frame == 0) underruns++;
                    continue;
                }

                float a = ring[ringRead & (RingSize - 1)];
                float b = ring[(ringRead + 1) & (RingSize - 1)];
                // Linear interpolation between the two neighbouring ring frames, weighted by the
                // fractional position.
                mono[frame] = a + ((b - a) * (float)ringFraction);
                ringFraction += step;

                // The integer part of the position moves into ringRead and only the fraction
                // stays, keeping ringFraction in [0, 1).
                int advance = (int)ringFraction;
                ringRead += advance;
                ringFraction -= advance;
            }
        }

        float peak = 0f, squares = 0f;

        for (int frame = 0; frame < frames; frame++)
        {
            float value = mono[frame];
            if (Math.Abs(value) > peak) peak = Math.Abs(value);
            squares += value * value;
        }

        meterInput = Mathf.Sqrt(squares / Math.Max(frames, 1));
        // The detector sees the dry input on every block, whatever the mode.
        detector.Update(peak, meterInput, frames, outRate, settings);

        int result = TakeBlock(frames, outRate);

        if (result <= 0)
        {
            // Nothing to play: idle, recording or in the codec pass. The live microphone is never passed
            // through, so it stays silent.
            meterOutput = 0f;
            return;
        }

        float outPeak = 0f;

        for (int frame = 0; frame < frames; frame++)
        {
            float value = mono[frame];
            if (Math.Abs(value) > outPeak) outPeak = Math.Abs(value);

            // Only the first two channels are written, and values are added so that other sources
            // in the buffer survive.
            for (int channel = 0; channel < p_channels && channel < 2; channel++)
            {
                p_data[(frame * p_channels) + channel] += value;
            }
        }

        meterOutput = outPeak;
    }

    // The record/playback state machine: record while the key is held, hand the take to the codec pass, then
    // open on the first buffer of the playback and close when it has played out and the tail has too.
    // Returns -1 while recording or coding, 0 when idle and 1 while playing.
    int TakeBlock(int p_frames, int p_rate)
    {
        // Snapshot once, so the whole block acts on a single key state.
        bool hold = keyDown;

        // Holding the key during playback starts a new recording and cancels the radio's current
        // output.
        if (hold && mode != Recording && mode != Coding)
        {
            mode = Recording;
            takeLength = 0;
            radio.Cancel();
        }

        if (mode == Recording)
        {
            // Clamped to the space left, so a full take stops taking frames.
            int recorded = Math.Min(p_frames, take.Length - takeLength);
            Array.Copy(mono, 0, take, takeLength, recorded);
            takeLength += recorded;

            if (hold && takeLength < take.Length)
            {
                return -1;   // mono still holds the dry block: stay silent and keep recording
            }

            // Full, or released: hand what's there to the codec pass in Update, which then starts the playback.
            takePlayed = 0;
            // Update sees Coding on its next frame and runs the round trip.
            mode = Coding;
            return -1;
        }

        if (mode == Coding)
        {
            return -1;   // Update holds the round trip; go quiet and let it finish
        }

        if (mode != Playing)
        {
            return 0;
        }

        // The radio opens on the first Playing block, on the audio thread, at the output rate.
        if (openPending)
        {
            openPending = false;

            if (!bypass)
            {
                radio.Open(p_rate);
            }
        }

        int frames = Math.Min(p_frames, takeLength - takePlayed);
        // The whole block is cleared, so after the take ends the radio is fed silence.
        Array.Clear(mono, 0, p_frames);

        if (frames > 0)
        {
            Array.Copy(take, takePlayed, mono, 0, frames);
        }

        takePlayed += Math.Max(frames, 0);
        bool done = takePlayed >= takeLength;

        if (!bypass)
        {
            // Close is called once, on the block in which the last take frames play.
            if (done && frames > 0)
            {
                radio.Close(p_rate);
            }

            // Once the recording has played out, keep feeding silence until the radio stops sounding.
            radio.Process(mono, p_frames, p_rate, !done || frames > 0);
        }

        // Back to Live only after the radio's tail has died away, or at once when bypassed.
        if (done && frames <= 0)
        {
            if (bypass || !radio.Sounding)
            {
                mode = Live;
            }
        }

        // Returns 1 even on the block that goes back to Live, so that block's processed audio is
        // still mixed.
        return 1;
    }

    // Runs the take through the codec before playing it back: 16 kHz mono, 32 kbps constant bit rate.
    void RoundTrip()
    {
        // The same floor as Awake, so the rates agree with how take was sized.
        int outRate = Math.Max(outputRate, 8000);
        const int CodecRate = 16000;
        // 16000 * 20 / 1000 = 320 samples per 20 ms frame.
        const int FrameSize = CodecRate * 20 / 1000;   // 20 ms

        // outRate down to the codec's rate...
        int outLength = (int)((long)takeLength * CodecRate / outRate) + FrameSize;
        float[] onCodecRate = new float[outLength - (outLength % FrameSize) + FrameSize];
        IResampler resamplerIn = ResamplerFactory.CreateResampler(1, outRate, CodecRate, 2);
        // Passed by ref: each goes in as the available length and comes back as the count consumed
        // or produced.
        int inUsed = takeLength, outWritten = onCodecRate.Length;
        resamplerIn.ProcessInterleaved(take.AsSpan(0, takeLength), ref inUsed, onCodecRate, ref outWritten);
        resamplerIn.Dispose();

        // ...through the codec...
        IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(CodecRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Complexity = 5;
        encoder.UseVBR = false;
        encoder.Bitrate = 32000;
        IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(CodecRate, 1);
        byte[] packet = new byte[1500];
        float[] decoded = new float[onCodecRate.Length];
        // Only whole frames are encoded, so a trailing partial frame is dropped.
        int frames = outWritten / FrameSize, totalBytes = 0;

        for (int frame = 0; frame < frames; frame++)
        {
            int bytes = encoder.Encode(onCodecRate.AsSpan(frame * FrameSize, FrameSize), FrameSize, packet, packet.Length);

            // Only a positive byte count is decoded; otherwise that frame's slot in decoded stays
            // at zero.
            if (bytes > 0)
            {
                totalBytes += bytes;
                // Each frame decodes into the same slot it was encoded from, so the timing of the
                // take is kept.
                decoder.Decode(packet.AsSpan(0, bytes), decoded.AsSpan(frame * FrameSize, FrameSize), FrameSize, false);
            }
        }

        encoder.Dispose();
        decoder.Dispose();

        // ...and back up to the device rate, into the take buffer the playback path reads.
        IResampler resamplerOut = ResamplerFactory.CreateResampler(1, CodecRate, outRate, 2);
        inUsed = frames * FrameSize;
        outWritten = take.Length;
        // The result overwrites the recorded take in place, capped at take.Length.
        resamplerOut.ProcessInterleaved(decoded.AsSpan(0, inUsed), ref inUsed, take, ref outWritten);
        resamplerOut.Dispose();
        takeLength = Math.Min(outWritten, take.Length);

        // At 32 kbps a 20 ms frame is 32000 * 0.02 / 8 = 80 bytes.
        opusStatus = $"{frames} frames, {(frames > 0 ? totalBytes / frames : 0)} bytes each";
    }

    void OnGUI()
    {
        GUILayout.BeginArea(new Rect(10, 10, Screen.width - 20, Screen.height - 20), GUI.skin.box);
        scroll = GUILayout.BeginScrollView(scroll);

        GUILayout.Label("<b>Radio voice demo</b>  " + status, new GUIStyle(GUI.skin.label) { richText = true });

        if (device != null)
        {
            GUILayout.Label($"Device: recording {Microphone.IsRecording(device)}, position {Microphone.GetPosition(device)}, "
                          + $"clip {(micClip != null ? $"{micClip.channels}ch {micClip.frequency} Hz" : "null")}, caps {capsMin}-{capsMax}, "
                          + $"raw peak {rawPeak:0.00000}, ring {ringWrite}");
        }

        GUILayout.Label("Recording device:");

        foreach (string name in Microphone.devices)
        {
            // A toggle drawn as a button returns true for the current device every pass, so name
            // != device stops it restarting the device each frame.
            if (GUILayout.Toggle(name == device, name, GUI.skin.button) && name != device)
            {
                StartDevice(name);
            }
        }

        if (Microphone.devices.Length == 0)
        {
            GUILayout.Label("No recording devices.");
        }

        if (device != null && LooksLikeLoopback(device))
        {
            GUILayout.Label("WARNING: this device may capture the output device; expect feedback.");
        }

        GUILayout.Label("Output: system default device. Don't pick a device that records it (feedback).");
        // Read on the audio thread; when set, TakeBlock skips Open, Close and Process, so playback
        // is dry.
        bypass = GUILayout.Toggle(bypass, " Bypass (dry A/B)");
        opusRoundTrip = GUILayout.Toggle(opusRoundTrip, $" Opus round trip (MekNet: {16000} Hz, {32} kbps)  {opusStatus}");

        GUILayout.BeginHorizontal();

        if (GUILayout.Button("Current game preset"))
        {
            // Resets every field to the initialisers of a fresh Settings.
            Replace(new RadioProcessor.Settings());
        }

        if (GUILayout.Button("Save JSON"))
        {
            File.WriteAllText(SavePath, JsonUtility.ToJson(settings, true));
            status = "Saved " + SavePath;
        }

        // Loading into a fresh instance lets keys missing from the file keep their defaults before
        // Replace copies them over.
        if (GUILayout.Button("Load JSON") && File.Exists(SavePath))
        {
            RadioProcessor.Settings loaded = new RadioProcessor.Settings();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(SavePath), loaded);
            Replace(loaded);
            status = "Loaded " + SavePath;
        }

        if (GUILayout.Button("Copy as C# defaults"))
        {
            GUIUtility.systemCopyBuffer = AsCSharp();
        }

        GUILayout.EndHorizontal();

        Meter("Input RMS", meterInput);
        Meter("Detector level", detector.Level);

        if (settings.Adaptive)
        {
            Meter("Noise floor", Mathf.Max(detector.Floor, 0f));
        }

        Meter("Open threshold", detector.OpenThreshold);
        Meter("Close threshold", detector.CloseThreshold);
        Meter("Output peak", meterOutput);

        string state = mode == Recording ? $"RECORDING {takeLength / (float)Math.Max(outputRate, 1):0.0} s"
                     : mode == Playing ? "PLAYING"
                     : "idle (hold T to record)";
        GUILayout.Label($"Take: {state}   resyncs {resyncs}   underruns {underruns}");

        // The two squelch samples: the click that opens the squelch and the one that closes it.
        GUIStyle richLabel = new GUIStyle(GUI.skin.label) { richText = true };
        GUILayout.Label("<b>Open sample</b> (OpenSample)  " + openStatus, richLabel);

        GUILayout.BeginHorizontal();
        openPath = GUILayout.TextField(openPath);

        if (GUILayout.Button("Load", GUILayout.Width(80f)))
        {
            LoadSamples();
        }

        GUILayout.EndHorizontal();

        GUILayout.Label("<b>Close sample</b> (Close = Sample)  " + closeStatus, richLabel);

        GUILayout.BeginHorizontal();
        closePath = GUILayout.TextField(closePath);

        if (GUILayout.Button("Load", GUILayout.Width(80f)))
        {
            LoadSamples();
        }

        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label($"Trim level {trimLevel:0.####}", GUILayout.Width(200f));
        float newTrim = GUILayout.HorizontalSlider(trimLevel, 0f, 0.1f);
        GUILayout.EndHorizontal();

        // Moving the slider reloads both samples with the new trim level on each change.
        if (newTrim != trimLevel)
        {
            trimLevel = newTrim;
            LoadSamples();
        }

        foreach (FieldInfo field in typeof(RadioProcessor.Settings).GetFields())
        {
            Field(field);
        }

        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Copies each public field by reflection into the existing settings object.
    /// </summary>
    void Replace(RadioProcessor.Settings p_from)
    {
        foreach (FieldInfo field in typeof(RadioProcessor.Settings).GetFields())
        {
            field.SetValue(settings, field.GetValue(p_from));
        }
    }

    static void Meter(string p_label, float p_value)
    {
        // Clamped at 1e-5, i.e. -100 dB; the bar maps -80 to 0 dB onto 0 to 1, so anything quieter
        // reads as empty.
        float db = 20f * Mathf.Log10(Mathf.Max(p_value, 1e-5f));
        GUILayout.BeginHorizontal();
        GUILayout.Label($"{p_label}: {p_value:0.0000} ({db:0.0} dB)", GUILayout.Width(260f));
        GUILayout.HorizontalSlider(Mathf.InverseLerp(-80f, 0f, db), 0f, 1f);
        GUILayout.EndHorizontal();
    }

    void Field(FieldInfo p_field)
    {
        HeaderAttribute header = p_field.GetCustomAttribute<HeaderAttribute>();

        if (header != null)
        {
            GUILayout.Label($"<b>{header.header}</b>", new GUIStyle(GUI.skin.label) { richText = true });
        }

        RangeAttribute range = p_field.GetCustomAttribute<RangeAttribute>();
        object value = p_field.GetValue(settings);
        GUILayout.BeginHorizontal();

        // Each control's value is written back on every GUI pass; field types other than bool,
        // enum, float and int get no control.
        if (value is bool flag)
        {
            p_field.SetValue(settings, GUILayout.Toggle(flag, " " + p_field.Name));
        }
        else if (value is Enum choice)
        {
            GUILayout.Label(p_field.Name, GUILayout.Width(150f));
            string[] names = Enum.GetNames(choice.GetType());
            // The toolbar works on the enum's names, so the selected index is turned back into a
            // value with Enum.Parse.
            int index = GUILayout.Toolbar(Array.IndexOf(names, choice.ToString()), names);
            p_field.SetValue(settings, Enum.Parse(choice.GetType(), names[index]));
        }
        else if (value is float number)
        {
            GUILayout.Label($"{p_field.Name} {number:0.####}", GUILayout.Width(200f));
            // Without a Range attribute a float slider spans 0 to 1, and an int slider 0 to 16.
            float min = range != null ? range.min : 0f;
            float max = range != null ? range.max : 1f;
            p_field.SetValue(settings, GUILayout.HorizontalSlider(number, min, max));
        }
        else if (value is int count)
        {
            GUILayout.Label($"{p_field.Name} {count}", GUILayout.Width(200f));
            p_field.SetValue(settings, Mathf.RoundToInt(GUILayout.HorizontalSlider(count, range != null ? range.min : 0f, range != null ? range.max : 16f)));
        }

        GUILayout.EndHorizontal();
    }

    // Writable as a C# defaults block: paste over Settings' initialisers to promote the result.
    string AsCSharp()
    {
        StringBuilder builder = new StringBuilder();

        foreach (FieldInfo field in typeof(RadioProcessor.Settings).GetFields())
        {
            object value = field.GetValue(settings);

            // Floats use the round-trip "R" format with invariant culture, and every enum value is
            // written with the CloseStyle prefix.
            string literal = value switch
            {
                bool flag   => flag ? "true" : "false",
                float number => number.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "f",
                Enum choice => "CloseStyle." + choice,
                _           => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
            };

            string type = value is bool ? "bool" : value is float ? "float" : value is int ? "int" : field.FieldType.Name;
            builder.AppendLine($"public {type} {field.Name} = {literal};");
        }

        return builder.ToString();
    }

    // Loopback endpoints say so in their names, and they're the way a radio ends up hearing itself.
    static bool LooksLikeLoopback(string p_name)
    {
        // Case-insensitive substring matching; it only decides whether the feedback warning is
        // shown.
        string lower = p_name.ToLowerInvariant();
        return lower.Contains("stereo mix") || lower.Contains("what u hear")
            || lower.Contains("loopback") || lower.Contains("wave out");
    }

    // Sits on the listener and hands its audio thread buffers to Render.
    protected internal sealed class ListenerTap : MonoBehaviour
    {
        public RadioVoiceDemo demo;

        void OnAudioFilterRead(float[] p_data, int p_channels)
        {
            // Demo is assigned right after AddComponent, so it may still be null on a first audio
            // callback.
            if (demo != null)
            {
                demo.Render(p_data, p_channels);
            }
        }
    }
}
