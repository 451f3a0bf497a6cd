using System.Collections.Generic;

/// The players' radio voices, mixed into the cockpit bus's output. The
/// talkers that feed it are the network voice's (MekNetVoice).
public static class VoiceBus
{
    /// The centre channel of a surround output, where the radio sits.
    private const int Center = 2;

    /// Half a second of the talker's own rate: what is queued beyond that is
    /// late, and the oldest goes.
    private const float MaxQueuedSeconds = 0.5f;

    /// One player's voice: what arrived and not yet played, at its own rate.
    public sealed class Talker
    {
        private readonly Queue<float> queued = new Queue<float>();
        private int frequency;
        private double position;
        private float current, next;
        private bool keyed;

        /// Queues `p_count` samples of `p_channels` interleaved channels at
        /// `p_frequency` Hz, taken down to one channel.
        public void Write(float[] p_samples, int p_count, int p_channels, int p_frequency)
        {
            if (p_channels < 1 || p_frequency <= 0)
                return;
            lock (queued)
            {
                frequency = p_frequency;
                for (int i = 0; i + p_channels <= p_count; i += p_channels)
                {
                    float sum = 0f;
                    for (int c = 0; c < p_channels; c++)
                        sum += p_samples[i + c];
                    queued.Enqueue(sum / p_channels);
                }
                while (queued.Count > frequency * MaxQueuedSeconds)
                    queued.Dequeue();
            }
        }

        /// The talker's transmit key: a new transmission starts from what it
        /// sends, not from what was left of the last one.
        public void Key(bool p_on)
        {
            lock (queued)
            {
                if (p_on && !keyed)
                {
                    queued.Clear();
                    position = 0;
                    current = next = 0f;
                }
                keyed = p_on;
            }
        }

        /// Adds this talker's samples into `p_data` at `p_rate` Hz.
        internal void MixInto(float[] p_data, int p_channels, int p_rate)
        {
            lock (queued)
            {
                if (frequency <= 0 || (queued.Count == 0 && position >= 1))
                    return;
                double step = (double)frequency / p_rate;
                for (int o = 0; o + p_channels <= p_data.Length; o += p_channels)
                {
                    while (position >= 1)
                    {
                        if (queued.Count == 0)
                            return;
                        position -= 1;
                        current = next;
                        next = queued.Dequeue();
                    }
                    float sample = current + (next - current) * (float)position;
                    position += step;
                    if (p_channels > Center)
                        p_data[o + Center] += sample;
                    else
                        for (int c = 0; c < p_channels; c++)
                            p_data[o + c] += sample;
                }
            }
        }
    }

    private static readonly List<Talker> s_talkers = new List<Talker>();

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        lock (s_talkers)
            s_talkers.Clear();
    }

    /// Whether the local player is keyed: the network voice is sending.
    public static bool Transmitting => MekNetVoice.TransmittingNow;

    /// A new talker, mixed from now on.
    public static Talker AddTalker()
    {
        var talker = new Talker();
        lock (s_talkers)
            s_talkers.Add(talker);
        return talker;
    }

    /// Stops mixing `p_talker`; null is none.
    public static void RemoveTalker(Talker p_talker)
    {
        lock (s_talkers)
            s_talkers.Remove(p_talker);
    }

    /// Adds the talkers' voices into `data`: interleaved frames of `channels`
    /// channels at `rate` Hz. With no talkers there is nothing to add.
    public static void Mix(float[] data, int channels, int rate)
    {
        if (channels < 1 || rate <= 0)
            return;
        lock (s_talkers)
            foreach (Talker talker in s_talkers)
                talker.MixInto(data, channels, rate);
    }
}
