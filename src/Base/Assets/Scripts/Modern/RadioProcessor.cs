/*
 * Turns a mono voice buffer into a radio-style signal sample by sample and mixes in squelch cues.
 * Process delays the voice, ramps a gate, adds hiss while open, band-limits with two biquads,
 * soft-clips, holds and quantises it. It then adds the cue sounds scaled by squelch volume, and
 * output gain applies to the sum. Open and Close only arm cue state (click, noise burst, beep or
 * recorded clip), so cues advance only while Process runs, and a delayed close counts down inside
 * it. Detector separately turns level readings into open and close transitions with hysteresis and
 * a hold time.
 */
using System;
using UnityEngine;

/// <summary>Voice-triggered push-to-talk ambience on the microphone chain.</summary>
public sealed class RadioProcessor
{
    /// <summary>
    /// Read afresh on each Process and cue start, so edits apply live; filter coefficients are
    /// rebuilt only when their values change.
    /// </summary>
    public Settings settings;

    Biquad highPass;
    Biquad lowPass;
    Biquad burstHigh;
    Biquad burstLow;
    /// <summary>
    /// Rate the filters were built for; 0 until the first Process, which forces them to be created.
    /// </summary>
    int rate;
    /// <summary>
    /// Settings last used for the coefficients, compared on every buffer to detect changes.
    /// </summary>
    float lowCut;
    float highCut;
    float q;
    float burstLowCut;
    float burstHighCut;

    int clickLeft;
    int clickLength;
    float clickPhase;
    float clickStep;

    int burstLeft;
    int burstLength;

    int beepLeft;
    int beepLength;
    float beepPhase;
    float beepStep;

    float held;
    int holdCount;

    /// <summary>
    /// Power-of-two ring of raw input; delayWrite only grows and is masked into range.
    /// </summary>
    float[] delayLine;
    int delayWrite;

    // Player microphone volume, applied to the ambience alone.
    public volatile float PlayerSquelch = 1f;

    uint noise = 22222u;

    // Separate state so the hiss and burst noise can never advance
    // NextClick()'s.
    uint noise2 = 777u;

    readonly Recording openSample = new Recording();
    readonly Recording closeSample = new Recording();

    /// <summary>
    /// Gate level from 0 to 1, starting fully open.
    /// </summary>
    float gate = 1f;

    /// <summary>
    /// Samples left before the delayed close cue starts, or -1 when none is pending.
    /// </summary>
    int closeDue = -1;
    int closeRate;

    public RadioProcessor(Settings p_settings)
    {
        settings = p_settings != null ? p_settings : new Settings();
    }

    /// <summary>True while a cue is still playing or pending.</summary>
    public bool Sounding
    {
        get
        {
            return clickLeft > 0 || burstLeft > 0 || beepLeft > 0 ||
                   openSample.Playing || closeSample.Playing || closeDue >= 0;
        }
    }

    /// <summary>Silences all cues and clears the delay line.</summary>
    public void Cancel()
    {
        // Filter history, gate level and hold value are kept.
        clickLeft = burstLeft = beepLeft = 0;
        closeDue = -1;
        openSample.Stop();
        closeSample.Stop();

        if (delayLine != null)
        {
            Array.Clear(delayLine, 0, delayLine.Length);
        }
    }

    public void SetOpenSample(float[] p_mono, int p_rate)
    {
        openSample.Set(p_mono, p_rate);
    }

    public void SetCloseSample(float[] p_mono, int p_rate)
    {
        closeSample.Set(p_mono, p_rate);
    }

    /// <summary>The squelch-open cue, from the settings in force this instant.</summary>
    public void Open(int p_rate)
    {
        // An enabled, loaded clip takes precedence; the click is only the fallback.
        if (settings.OpenSample && openSample.Loaded)
        {
            openSample.Start(settings.OpenSampleMaxSeconds);
            return;
        }

        if (settings.OpenClick)
        {
            StartClick(p_rate, settings.OpenClickSeconds, settings.OpenClickHz);
        }
    }

    /// <summary>The squelch-close cue, delayed to land after transmitted speech.</summary>
    public void Close(int p_rate)
    {
        // For example, 0.1 s at 48,000 Hz waits 4,800 samples; a zero delay starts the cue at
        // once.
        int l_due = (int)(settings.VoiceDelaySeconds * p_rate);

        if (l_due > 0)
        {
            closeDue = l_due;
            closeRate = p_rate;
        }
        else
        {
            StartClose(p_rate);
        }
    }

    /// <summary>The close cue itself.</summary>
    void StartClose(int p_rate)
    {
        // CloseStyle.None matches no case and plays nothing.
        Settings l_settings = settings;

        switch (l_settings.Close)
        {
            case CloseStyle.Click:
                StartClick(p_rate, l_settings.CloseClickSeconds, l_settings.CloseClickHz);
                break;

            case CloseStyle.ClickPlusBurst:
                StartClick(p_rate, l_settings.CloseClickSeconds, l_settings.CloseClickHz);
                StartBurst(p_rate);
                break;

            case CloseStyle.NoiseBurst:
                StartBurst(p_rate);
                break;

            case CloseStyle.Beep:
                beepLength = beepLeft = (int)(p_rate * l_settings.BeepSeconds);
                beepPhase = 0f;
                // Default beep: 2π × 1000 / 48,000 ≈ 0.131 rad per sample.
                beepStep = 2f * Mathf.PI * l_settings.BeepHz / p_rate;
                break;

            case CloseStyle.Sample:
                closeSample.Start(l_settings.SampleMaxSeconds);
                break;
        }
    }

    /// <summary>Processes the buffer in place; p_open is true while the squelch is open.</summary>
    public void Process(float[] p_buffer, int p_count, int p_rate, bool p_open)
    {
        // One settings reference serves the whole buffer even if the field is replaced meanwhile.
        Settings l_settings = settings;

        // Grows to the next power of two at or above the rate, e.g. 48,000 gives 65,536, so
        // masking replaces modulo; it never shrinks, and a regrow drops old contents.
        if (delayLine == null || delayLine.Length < p_rate)
        {
            int l_size = 1;
            while (l_size < p_rate) l_size <<= 1;
            delayLine = new float[l_size];
            delayWrite = 0;
        }

        // Capped below the ring length so the read never lands on the sample just written.
        int l_delay = Math.Min((int)(l_settings.VoiceDelaySeconds * p_rate), delayLine.Length - 1);
        int l_mask = delayLine.Length - 1;

        // A rate change builds fresh filters with cleared history. Otherwise only coefficients are
        // replaced, so the filter history carries over.
        if (rate != p_rate)
        {
            rate = p_rate;
            highPass = Biquad.Make(l_settings.LowCut, p_rate, true, l_settings.Q);
            lowPass = Biquad.Make(l_settings.HighCut, p_rate, false, l_settings.Q);
            burstHigh = Biquad.Make(l_settings.BurstLowCut, p_rate, true, 0.7071f);
            burstLow = Biquad.Make(l_settings.BurstHighCut, p_rate, false, 0.7071f);
            lowCut = l_settings.LowCut;
            highCut = l_settings.HighCut;
            q = l_settings.Q;
            burstLowCut = l_settings.BurstLowCut;
            burstHighCut = l_settings.BurstHighCut;
        }
        else
        {
            if (lowCut != l_settings.LowCut || highCut != l_settings.HighCut || q != l_settings.Q)
            {
                lowCut = l_settings.LowCut;
                highCut = l_settings.HighCut;
                q = l_settings.Q;
                highPass.SetFrom(Biquad.Make(lowCut, p_rate, true, q));
                lowPass.SetFrom(Biquad.Make(highCut, p_rate, false, q));
            }

            if (burstLowCut != l_settings.BurstLowCut || burstHighCut != l_settings.BurstHighCut)
            {
                burstLowCut = l_settings.BurstLowCut;
                burstHighCut = l_settings.BurstHighCut;
                burstHigh.SetFrom(Biquad.Make(burstLowCut, p_rate, true, 0.7071f));
                burstLow.SetFrom(Biquad.Make(burstHighCut, p_rate, false, 0.7071f));
            }
        }

        float l_drive = l_settings.Drive;
        // Dividing by tanh(drive) keeps full scale at full scale: with drive 2.419, an input of
        // 0.5 gives tanh(1.21) / tanh(2.42) ≈ 0.837 / 0.984 ≈ 0.85.
        float l_normal = l_drive > 0f ? (float)Math.Tanh(l_drive) : 1f;
        float l_hiss = p_open ? l_settings.HissLevel : 0f;
        float l_gain = l_settings.OutputGain;
        float l_squelch = l_settings.SquelchVolume * PlayerSquelch;
        // Default 0.0057 s at 48,000 Hz takes about 274 samples from closed to open.
        float l_rampStep = l_settings.GateMute ? 1f / Math.Max(1f, l_settings.GateRampSeconds * p_rate) : 0f;
        // Steps per unit of 2^(CrushBits − 1): about 12.25 for the default 4.615, so samples round
        // to multiples of about 0.082.
        float l_levels = l_settings.CrushBits > 0f ? (float)Math.Pow(2.0, (l_settings.CrushBits - 1f)) : 0f;
        int l_hold = Math.Max(1, l_settings.Downsample);

        for (int i = 0; i < p_count; i++)
        {
            float l_raw = p_buffer[i];
            float l_monitor = l_raw;

            if (l_delay > 0)
            {
                delayLine[delayWrite & l_mask] = l_raw;
                // With l_delay at zero nothing is stored and the raw sample passes straight on.
                l_monitor = delayLine[(delayWrite - l_delay) & l_mask];
            }

            delayWrite++;

            // Close waits even for the delayed monitor path.
            if (closeDue >= 0 && --closeDue < 0)
            {
                // Fires when closeDue passes from 0 to -1, so a due of N starts the cue on the
                // (N+1)th processed sample.
                StartClose(closeRate);
            }

            if (l_settings.GateMute)
            {
                // Moves linearly toward 1 while open and toward 0 while closed, clamped at both
                // ends.
                gate = p_open ? Math.Min(1f, gate + l_rampStep) : Math.Max(0f, gate - l_rampStep);
                l_monitor *= gate;
            }

            if (l_hiss > 0f)
            {
                // Added before the band filter, so the hiss is shaped like the voice.
                l_monitor += l_hiss * NextNoise2();
            }

            l_monitor = lowPass.Run(highPass.Run(l_monitor));

            if (l_drive > 0f)
            {
                l_monitor = (float)Math.Tanh(l_monitor * l_drive) / l_normal;
            }

            if (l_hold > 1)
            {
                // holdCount starts at 0, so the first sample is captured; with Downsample 3,
                // samples 0, 3, 6… are captured and each is repeated twice.
                if (holdCount-- <= 0)
                {
                    held = l_monitor;
                    holdCount = l_hold - 1;
                }

                l_monitor = held;
            }

            if (l_levels > 0f)
            {
                l_monitor = (float)Math.Round(l_monitor * l_levels) / l_levels;
            }

            // Its own white noise, not NextNoise2()'s.
            float l_cue = NextClick();

            if (burstLeft > 0)
            {
                l_cue += NextBurst();
            }

            if (beepLeft > 0)
            {
                l_cue += NextBeep();
            }

            if (openSample.Playing)
            {
                l_cue += openSample.Next(p_rate, l_settings.SampleFadeSeconds) * l_settings.OpenSampleLevel;
            }

            if (closeSample.Playing)
            {
                l_cue += closeSample.Next(p_rate, l_settings.SampleFadeSeconds) * l_settings.SampleLevel;
            }

            // Cues bypass filter, drive, hold and crush; only squelch volume and output gain scale
            // them.
            l_monitor += l_cue * l_squelch;

            p_buffer[i] = l_monitor * l_gain;
        }
    }

    /// <summary>
    /// Seconds become samples, e.g. 0.03 s at 48,000 Hz is 1,440; a restart overwrites any click in
    /// progress.
    /// </summary>
    void StartClick(int p_rate, float p_seconds, float p_hz)
    {
        clickLength = clickLeft = (int)(p_rate * p_seconds);
        clickPhase = 0f;
        clickStep = 2f * Mathf.PI * p_hz / p_rate;
    }

    float NextClick()
    {
        if (clickLeft <= 0) return 0f;

        // Squared linear decay: halfway the envelope is 0.5, so the gain is 0.25.
        float l_envelope = (float)clickLeft / (float)clickLength;
        clickLeft--;
        clickPhase += clickStep;
        noise = noise * 1664525u + 1013904223u;
        // The top 23 bits of the state are scaled into [-1, 1).
        float l_noise = (float)(noise >> 9) / (float)(1 << 23) * 2f - 1f;

        return l_envelope * l_envelope * (settings.ClickToneLevel * Mathf.Sin(clickPhase) + settings.ClickNoiseLevel * l_noise);
    }

    void StartBurst(int p_rate)
    {
        // At least one sample, so NextBurst never divides by zero.
        burstLength = burstLeft = Math.Max(1, (int)(p_rate * settings.BurstSeconds));
    }

    float NextBurst()
    {
        // (left / length)^BurstDecay; decay 2 at the halfway point gives 0.25. The noise is
        // band-limited by its own filter pair.
        float l_envelope = (float)Math.Pow((float)burstLeft / burstLength, settings.BurstDecay);
        burstLeft--;

        return l_envelope * settings.BurstLevel * burstLow.Run(burstHigh.Run(NextNoise2()));
    }

    float NextBeep()
    {
        // 3 ms fade at each end, so the sine neither clicks on nor cuts off.
        int l_fade = Math.Max(1, rate / 333);
        int l_played = beepLength - beepLeft;
        // Ramps over the first and last l_fade samples, 144 at 48,000 Hz, and holds 1 between
        // them; it uses the rate from Process, not the one given to StartClose.
        float l_envelope = Math.Min(1f, (float)Math.Min(l_played, beepLeft) / l_fade);
        beepLeft--;
        beepPhase += beepStep;

        return l_envelope * settings.BeepLevel * Mathf.Sin(beepPhase);
    }

    float NextNoise2()
    {
        noise2 = noise2 * 1664525u + 1013904223u;
        return (float)(noise2 >> 9) / (float)(1 << 23) * 2f - 1f;
    }

    /// <summary>
    /// Range attributes bound only the inspector sliders. Fields without an initialiser start at
    /// false or 0, so by default there is no open click and no voice delay, and the non-adaptive
    /// peak gate is used.
    /// </summary>
    [Serializable]
    public sealed class Settings
    {
        public bool Adaptive;
        public bool FreezeFloorWhileOpen;
        public bool GateMute;

        [Header("Open")]
        public bool OpenClick;
        [UnityEngine.Range(0f, 0.5f)]
        public float VoiceDelaySeconds;
        [UnityEngine.Range(0f, 5f)]
        public float OpenSampleMaxSeconds;
        [UnityEngine.Range(0f, 5f)]
        public float SampleMaxSeconds;

        [Header("Detection")]
        [UnityEngine.Range(0f, 0.05f)]
        public float SpeechFloor = 0.021257086f;
        [UnityEngine.Range(0f, 2f)]
        public float HoldSeconds = 0.25f;
        [UnityEngine.Range(0.01f, 2f)]
        public float FloorFallSeconds = 0.1f;
        [UnityEngine.Range(0.1f, 30f)]
        public float FloorRiseSeconds = 4f;
        [UnityEngine.Range(0f, 40f)]
        public float OpenMarginDb = 12f;
        [UnityEngine.Range(0f, 40f)]
        public float CloseMarginDb = 6f;
        [UnityEngine.Range(0f, 0.05f)]
        public float MinimumFloor = 0.002f;
        [UnityEngine.Range(0.001f, 0.1f)]
        public float GateRampSeconds = 0.005701417f;

        [Header("Band and drive")]
        [UnityEngine.Range(20f, 2000f)]
        public float LowCut = 207.81377f;
        [UnityEngine.Range(500f, 12000f)]
        public float HighCut = 1952.4292f;
        [UnityEngine.Range(0.3f, 4f)]
        public float Q = 0.9617558f;
        [UnityEngine.Range(0f, 20f)]
        public float Drive = 2.4190283f;
        [UnityEngine.Range(0f, 16f)]
        public float CrushBits = 4.6153846f;
        [UnityEngine.Range(1f, 16f)]
        public int Downsample = 1;
        [UnityEngine.Range(0f, 0.2f)]
        public float HissLevel = 0.022064777f;
        [UnityEngine.Range(0f, 4f)]
        public float OutputGain = 1f;

        [Header("Squelch")]
        [UnityEngine.Range(0f, 2f)]
        public float SquelchVolume = 1f;
        public bool OpenSample = true;
        [UnityEngine.Range(0f, 2f)]
        public float OpenSampleLevel = 1f;
        [UnityEngine.Range(0.005f, 0.2f)]
        public float OpenClickSeconds = 0.03f;
        [UnityEngine.Range(100f, 5000f)]
        public float OpenClickHz = 1400f;

        [Header("Close")]
        public CloseStyle Close = CloseStyle.Sample;
        [UnityEngine.Range(0.005f, 0.2f)]
        public float CloseClickSeconds = 0.016644737f;
        [UnityEngine.Range(100f, 5000f)]
        public float CloseClickHz = 900f;
        [UnityEngine.Range(0f, 0.5f)]
        public float ClickToneLevel = 0.12f;
        [UnityEngine.Range(0f, 0.5f)]
        public float ClickNoiseLevel = 0.08f;
        [UnityEngine.Range(0.02f, 1f)]
        public float BurstSeconds = 0.18f;
        [UnityEngine.Range(0f, 1f)]
        public float BurstLevel = 0.25f;
        [UnityEngine.Range(0.25f, 6f)]
        public float BurstDecay = 2f;
        [UnityEngine.Range(20f, 4000f)]
        public float BurstLowCut = 800f;
        [UnityEngine.Range(500f, 12000f)]
        public float BurstHighCut = 5000f;
        [UnityEngine.Range(200f, 4000f)]
        public float BeepHz = 1000f;
        [UnityEngine.Range(0.02f, 0.5f)]
        public float BeepSeconds = 0.12f;
        [UnityEngine.Range(0f, 0.5f)]
        public float BeepLevel = 0.15f;
        [UnityEngine.Range(0f, 2f)]
        public float SampleLevel = 1f;
        [UnityEngine.Range(0f, 1f)]
        public float SampleFadeSeconds = 0.05f;
    }

    /// <summary>The squelch gate, one instance per voice.</summary>
    public sealed class Detector
    {
        public bool Speaking;
        public int QuietSamples;

        /// <summary>Level and thresholds as last computed, for the inspector.</summary>
        public float Level;
        public float OpenThreshold;
        public float CloseThreshold;

        /// <summary>
        /// -1 means no floor yet; the first adaptive update seeds it with the current RMS.
        /// </summary>
        public float Floor = -1f;

        /// <returns>-1 on squelch close, +1 on open, 0 unchanged.</returns>
        public int Update(float p_peak, float p_rms, int p_frames, int p_rate, Settings p_settings)
        {
            // For example, 0.25 s at 48,000 Hz allows 12,000 quiet frames before closing.
            int l_hold = (int)(p_settings.HoldSeconds * p_rate);
            bool l_quiet, l_loud;

            if (!p_settings.Adaptive)
            {
                Level = p_peak;
                OpenThreshold = CloseThreshold = p_settings.SpeechFloor;
                // One fixed peak threshold serves both opening and staying open, so there is no
                // hysteresis here.
                l_loud = l_quiet = p_peak > p_settings.SpeechFloor;
            }
            else
            {
                Level = p_rms;

                if (Floor < 0f)
                {
                    Floor = p_rms;
                }
                else if (!Speaking || !p_settings.FreezeFloorWhileOpen)
                {
                    float l_fall = p_rms < Floor ? p_settings.FloorFallSeconds : p_settings.FloorRiseSeconds;
                    // Exponential smoothing: 480 frames at 48,000 Hz keep exp(-0.0025) ≈ 99.75% of
                    // the gap with the 4 s rise, and exp(-0.1) ≈ 90.5% with the 0.1 s fall.
                    float l_carry = (float)Math.Exp(-p_frames / (Math.Max(l_fall, 0.001f) * p_rate));
                    Floor = p_rms + (Floor - p_rms) * l_carry;
                }

                // Margins become amplitude ratios, 12 dB ≈ ×3.98 and 6 dB ≈ ×2.0, never below
                // MinimumFloor.
                OpenThreshold = Math.Max(p_settings.MinimumFloor, Floor * Db(p_settings.OpenMarginDb));
                CloseThreshold = Math.Max(p_settings.MinimumFloor, Floor * Db(p_settings.CloseMarginDb));

                l_loud = p_rms > OpenThreshold;
                // l_quiet is true while the level counts as active: above the close threshold once
                // speaking, above the open threshold before.
                l_quiet = Speaking ? p_rms > CloseThreshold : l_loud;
            }

            if (l_quiet)
            {
                QuietSamples = 0;

                if (!Speaking && l_loud)
                {
                    Speaking = true;
                    return 1;
                }
            }
            else if (Speaking)
            {
                QuietSamples += p_frames;

                // Closing happens on the first update after more than l_hold quiet frames have
                // accumulated.
                if (QuietSamples > l_hold)
                {
                    Speaking = false;
                    return -1;
                }
            }

            return 0;
        }

        static float Db(float p_db)
        {
            return (float)Math.Pow(10.0, p_db / 20f);
        }
    }

    /// <summary>A clip held as mono floats, played once from its start with
    /// linear interpolation between frames.</summary>
    sealed class Recording
    {
        float[] data;
        int rate;
        /// <summary>
        /// pos and end are in source frames; end 0 means stopped.
        /// </summary>
        double pos;
        double end;
        bool cut;

        public bool Loaded { get { return data != null && data.Length > 0; } }
        public bool Playing { get { return pos < end; } }

        public void Stop()
        {
            pos = end = 0d;
        }

        public void Set(float[] p_mono, int p_rate)
        {
            Stop();
            rate = p_rate;
            data = p_mono;
        }

        public void Start(float p_maxSeconds)
        {
            if (!Loaded) return;

            pos = 0d;
            // A positive limit shorter than the clip cuts it there and enables the fade; 0 plays
            // the whole clip.
            cut = p_maxSeconds > 0f && p_maxSeconds * rate < data.Length;
            end = cut ? p_maxSeconds * rate : data.Length;
        }

        public float Next(int p_rate, float p_fade)
        {
            float[] l_data = data;

            if (l_data == null)
            {
                Stop();
                return 0f;
            }

            int l_index = (int)pos;
            // Indices clamp to the last frame, so the final fractional step interpolates toward
            // itself.
            float l_here = l_data[Math.Min(l_index, l_data.Length - 1)];
            float l_there = l_data[Math.Min(l_index + 1, l_data.Length - 1)];
            float l_value = l_here + (l_there - l_here) * (float)(pos - l_index);

            // A clip cut short fades out over its last p_fade seconds.
            double l_held = cut ? p_fade * rate : 0;

            // With a 0.05 s fade at 22,050 Hz, the last 1,102.5 frames ramp linearly to 0.
            if (l_held > 0 && end - pos < l_held)
            {
                l_value *= (float)((end - pos) / l_held);
            }

            // Steps by the clip-to-output rate ratio, e.g. 22,050 / 44,100 = 0.5 frames per output
            // sample.
            pos += (double)rate / p_rate;

            return l_value;
        }
    }

    /// <summary>A biquad. Stateful, and not thread-safe.</summary>
    struct Biquad
    {
        float b0;
        float b1;
        float b2;
        float a1;
        float a2;
        float x1;
        float x2;
        float y1;
        float y2;

        /// <summary>
        /// Second-order low- or high-pass coefficients normalised by a0 = 1 + alpha, with alpha =
        /// sin(w) / (2Q). The cutoff is held to 0.45 of the rate to stay below Nyquist, and Q is
        /// rounded to four decimals. History starts at zero.
        /// </summary>
        public static Biquad Make(float p_cut, int p_rate, bool p_high, float p_q)
        {
            double l_w = 2.0 * Math.PI * Math.Min(p_cut, p_rate * 0.45) / p_rate;
            double l_alpha = Math.Sin(l_w) / (2.0 * Math.Round(p_q, 4));
            double l_cos = Math.Cos(l_w);
            double l_denom = 1.0 + l_alpha;
            double l_n0 = p_high ? -(1.0 + l_cos) : (1.0 - l_cos);
            double l_n2 = p_high ? (1.0 + l_cos) / 2.0 : (1.0 - l_cos) / 2.0;

            return new Biquad
            {
                b0 = (float)(l_n2 / l_denom),
                b1 = (float)(l_n0 / l_denom),
                b2 = (float)(l_n2 / l_denom),
                a1 = (float)(-2.0 * l_cos / l_denom),
                a2 = (float)((1.0 - l_alpha) / l_denom)
            };
        }

        /// <summary>
        /// Copies coefficients only; the x and y history is kept.
        /// </summary>
        public void SetFrom(Biquad p_other)
        {
            b0 = p_other.b0; b1 = p_other.b1; b2 = p_other.b2;
            a1 = p_other.a1; a2 = p_other.a2;
        }

        public float Run(float x)
        {
            // Direct form I, using the current and two previous inputs and outputs.
            float l_y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = l_y;
            return l_y;
        }
    }

    public enum CloseStyle
    {
        None = 0,
        Click = 1,
        NoiseBurst = 2,
        Beep = 3,
        ClickPlusBurst = 4,
        Sample = 5
    }
}
