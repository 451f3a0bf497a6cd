// Stand-in for Adrenak.UniVoice, written from the game's calls (MekNetVoice, MekNetVoiceServer): the client and
// server interfaces, audio frames, inputs (EmptyAudioInput, UniMicInput), the Concentus Opus filters and
// ClientSession. Real: a session routes each input frame through the input filters to the client, and each frame the
// client receives from a peer through that peer's own output filters to that peer's output. The filters encode and
// decode with the real Concentus package. Frames carry samples as the bytes of 32-bit floats (Utils.Bytes); an
// encoded frame carries its Opus packets, each after a 16-bit length.
using System;
using System.Collections.Generic;
using Adrenak.UniMic;
using Adrenak.UniVoice.Utils;
using Concentus;
using Concentus.Enums;

namespace Adrenak.UniVoice
{
    [Serializable]
    public struct AudioFrame
    {
        public long timestamp;
        public int frequency;
        public int channelCount;
        public byte[] samples;
    }

    [Serializable]
    public class VoiceSettings
    {
    }

    public interface IAudioClient<T> : IDisposable
    {
        event Action<T, List<T>> OnJoined;
        event Action OnLeft;
        event Action<T> OnPeerJoined;
        event Action<T> OnPeerLeft;
        event Action<T, AudioFrame> OnReceivedPeerAudioFrame;

        void SendAudioFrame(AudioFrame frame);
    }

    public interface IAudioServer<T> : IDisposable
    {
    }

    public interface IAudioInput : IDisposable
    {
        event Action<AudioFrame> OnFrameReady;
    }

    public interface IAudioOutput : IDisposable
    {
        void Feed(AudioFrame frame);
    }

    public interface IAudioOutputFactory
    {
        IAudioOutput Create();
    }

    public interface IAudioFilter
    {
        AudioFrame Run(AudioFrame input);
    }

    /// <summary>Joins an input, a client and per-peer outputs.</summary>
    public class ClientSession<T> : IDisposable
    {
        private readonly List<Func<IAudioFilter>> m_OutputFilterMakers = new List<Func<IAudioFilter>>();
        private readonly Dictionary<T, List<IAudioFilter>> m_PeerOutputFilters = new Dictionary<T, List<IAudioFilter>>();
        private IAudioInput m_Input;
        private IAudioClient<T> m_Client;

        public ClientSession(IAudioClient<T> client, IAudioInput input, IAudioOutputFactory outputFactory)
        {
            OutputFactory = outputFactory;
            Client = client;
            Input = input;
        }

        public List<IAudioFilter> InputFilters { get; } = new List<IAudioFilter>();
        public Dictionary<T, IAudioOutput> PeerOutputs { get; } = new Dictionary<T, IAudioOutput>();
        public IAudioOutputFactory OutputFactory { get; set; }

        /// <summary>Whether input frames are sent at all.</summary>
        public bool InputEnabled { get; set; } = true;

        public IAudioInput Input
        {
            get => m_Input;
            set
            {
                if (m_Input != null) m_Input.OnFrameReady -= OnInputFrame;
                m_Input = value;
                if (m_Input != null) m_Input.OnFrameReady += OnInputFrame;
            }
        }

        public IAudioClient<T> Client
        {
            get => m_Client;
            set
            {
                if (m_Client != null)
                {
                    m_Client.OnJoined -= OnJoined;
                    m_Client.OnLeft -= OnLeft;
                    m_Client.OnPeerJoined -= AddPeer;
                    m_Client.OnPeerLeft -= RemovePeer;
                    m_Client.OnReceivedPeerAudioFrame -= OnPeerFrame;
                }
                m_Client = value;
                if (m_Client != null)
                {
                    m_Client.OnJoined += OnJoined;
                    m_Client.OnLeft += OnLeft;
                    m_Client.OnPeerJoined += AddPeer;
                    m_Client.OnPeerLeft += RemovePeer;
                    m_Client.OnReceivedPeerAudioFrame += OnPeerFrame;
                }
            }
        }

        /// <summary>A filter every peer's output gets its own instance of (decoders keep state per stream).</summary>
        public void AddOutputFilter<TFilter>(Func<TFilter> construct) where TFilter : IAudioFilter
        {
            Func<IAudioFilter> maker = () => construct();
            m_OutputFilterMakers.Add(maker);
            foreach (List<IAudioFilter> filters in m_PeerOutputFilters.Values) filters.Add(maker());
        }

        private void OnInputFrame(AudioFrame frame)
        {
            if (!InputEnabled || m_Client == null) return;
            foreach (IAudioFilter filter in InputFilters) frame = filter.Run(frame);
            m_Client.SendAudioFrame(frame);
        }

        private void OnJoined(T id, List<T> peerIds)
        {
            foreach (T peer in peerIds) AddPeer(peer);
        }

        private void OnLeft()
        {
            foreach (T peer in new List<T>(PeerOutputs.Keys)) RemovePeer(peer);
        }

        private void AddPeer(T peer)
        {
            if (PeerOutputs.ContainsKey(peer) || OutputFactory == null) return;
            PeerOutputs[peer] = OutputFactory.Create();
            var filters = new List<IAudioFilter>();
            foreach (Func<IAudioFilter> maker in m_OutputFilterMakers) filters.Add(maker());
            m_PeerOutputFilters[peer] = filters;
        }

        private void RemovePeer(T peer)
        {
            if (PeerOutputs.TryGetValue(peer, out IAudioOutput output))
            {
                output.Dispose();
                PeerOutputs.Remove(peer);
            }
            m_PeerOutputFilters.Remove(peer);
        }

        private void OnPeerFrame(T peer, AudioFrame frame)
        {
            if (!PeerOutputs.TryGetValue(peer, out IAudioOutput output)) return;
            foreach (IAudioFilter filter in m_PeerOutputFilters[peer]) frame = filter.Run(frame);
            output.Feed(frame);
        }

        /// <summary>Disposes the client, the input and every peer output.</summary>
        public void Dispose()
        {
            IAudioClient<T> client = m_Client;
            Client = null;
            client?.Dispose();
            IAudioInput input = m_Input;
            Input = null;
            input?.Dispose();
            OnLeft();
        }
    }
}

namespace Adrenak.UniVoice.Utils
{
    /// <summary>Samples as bytes and back: each float as its four little-endian bytes.</summary>
    public static class Bytes
    {
        public static byte[] FloatsToBytes(float[] floats)
        {
            var bytes = new byte[floats.Length * 4];
            Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static float[] BytesToFloats(byte[] bytes)
        {
            var floats = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, floats, 0, floats.Length * 4);
            return floats;
        }
    }
}

namespace Adrenak.UniVoice.Inputs
{
    /// <summary>An input that never has a frame.</summary>
    public class EmptyAudioInput : IAudioInput
    {
        public event Action<AudioFrame> OnFrameReady;
        public void Dispose() { }
    }

    /// <summary>A UniMic device's frames as audio frames.</summary>
    public class UniMicInput : IAudioInput
    {
        public UniMicInput(Mic.Device device)
        {
            Device = device;
            Device.OnFrameCollected += OnFrameCollected;
        }

        public Mic.Device Device { get; }
        public event Action<AudioFrame> OnFrameReady;

        private void OnFrameCollected(int frequency, int channels, float[] samples)
        {
            OnFrameReady?.Invoke(new AudioFrame
            {
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                frequency = frequency,
                channelCount = channels,
                samples = Bytes.FloatsToBytes(samples),
            });
        }

        public void Dispose() => Device.OnFrameCollected -= OnFrameCollected;
    }
}

namespace Adrenak.UniVoice.Filters
{
    /// <summary>The rates Opus encodes at.</summary>
    public enum ConcentusFrequencies
    {
        Frequency_8000 = 8000,
        Frequency_12000 = 12000,
        Frequency_16000 = 16000,
        Frequency_24000 = 24000,
        Frequency_48000 = 48000,
    }

    /// <summary>Resamples float frames to the encoding rate and encodes every whole 20 ms of them as an Opus packet;
    /// what is left waits for the next frame.</summary>
    public class ConcentusEncodeFilter : IAudioFilter
    {
        private const int MaxPacketBytes = 4000;

        private readonly int m_Frequency;
        private readonly int m_ResamplerQuality;
        private readonly int m_Complexity;
        private readonly int m_Bitrate;
        private readonly float[] m_Resampled;
        private readonly List<float> m_Pending = new List<float>();
        private readonly byte[] m_Packet = new byte[MaxPacketBytes];
        private IOpusEncoder m_Encoder;
        private int m_Channels;
        private IResampler m_Resampler;
        private int m_ResamplerInput;

        public ConcentusEncodeFilter(ConcentusFrequencies samplingFrequency = ConcentusFrequencies.Frequency_16000, int resamplerQuality = 2,
            int complexity = 5, int bitrate = 32000, int bufferLength = 4096)
        {
            m_Frequency = (int)samplingFrequency;
            m_ResamplerQuality = resamplerQuality;
            m_Complexity = complexity;
            m_Bitrate = bitrate;
            m_Resampled = new float[bufferLength];
        }

        public AudioFrame Run(AudioFrame input)
        {
            var output = new AudioFrame { timestamp = input.timestamp, frequency = m_Frequency, channelCount = input.channelCount, samples = new byte[0] };
            if (input.samples == null || input.samples.Length == 0 || input.channelCount <= 0 || input.frequency <= 0) return output;

            int channels = input.channelCount;
            if (m_Encoder == null || channels != m_Channels)
            {
                m_Encoder?.Dispose();
                m_Encoder = OpusCodecFactory.CreateEncoder(m_Frequency, channels, OpusApplication.OPUS_APPLICATION_VOIP);
                m_Encoder.Bitrate = m_Bitrate;
                m_Encoder.Complexity = m_Complexity;
                m_Encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
                m_Channels = channels;
                m_Pending.Clear();
                m_Resampler?.Dispose();
                m_Resampler = null;
            }

            float[] pcm = Bytes.BytesToFloats(input.samples);
            if (input.frequency == m_Frequency)
            {
                m_Pending.AddRange(pcm);
            }
            else
            {
                if (m_Resampler == null || m_ResamplerInput != input.frequency)
                {
                    m_Resampler?.Dispose();
                    m_Resampler = ResamplerFactory.CreateResampler(channels, input.frequency, m_Frequency, m_ResamplerQuality);
                    m_ResamplerInput = input.frequency;
                }
                int at = 0, total = pcm.Length / channels;
                while (at < total)
                {
                    int inLength = total - at, outLength = m_Resampled.Length / channels;
                    m_Resampler.ProcessInterleaved(new Span<float>(pcm, at * channels, inLength * channels), ref inLength, m_Resampled, ref outLength);
                    for (int i = 0; i < outLength * channels; i++) m_Pending.Add(m_Resampled[i]);
                    if (inLength == 0 && outLength == 0) break;
                    at += inLength;
                }
            }

            int frameSize = m_Frequency / 50;
            var packets = new List<byte>();
            var frame = new float[frameSize * channels];
            while (m_Pending.Count >= frame.Length)
            {
                m_Pending.CopyTo(0, frame, 0, frame.Length);
                m_Pending.RemoveRange(0, frame.Length);
                int length = m_Encoder.Encode(frame, frameSize, m_Packet, m_Packet.Length);
                packets.Add((byte)length);
                packets.Add((byte)(length >> 8));
                for (int i = 0; i < length; i++) packets.Add(m_Packet[i]);
            }
            output.samples = packets.ToArray();
            return output;
        }
    }

    /// <summary>Decodes a frame's Opus packets back to float samples at the rate they were encoded at.</summary>
    public class ConcentusDecodeFilter : IAudioFilter
    {
        private readonly short[] m_Decoded;
        private IOpusDecoder m_Decoder;
        private int m_Frequency, m_Channels;

        public ConcentusDecodeFilter(int bufferLength = 11520)
        {
            m_Decoded = new short[bufferLength];
        }

        public AudioFrame Run(AudioFrame input)
        {
            var output = new AudioFrame { timestamp = input.timestamp, frequency = input.frequency, channelCount = input.channelCount, samples = new byte[0] };
            if (input.samples == null || input.samples.Length == 0 || input.channelCount <= 0) return output;

            if (m_Decoder == null || m_Frequency != input.frequency || m_Channels != input.channelCount)
            {
                m_Decoder?.Dispose();
                m_Decoder = OpusCodecFactory.CreateDecoder(input.frequency, input.channelCount);
                m_Frequency = input.frequency;
                m_Channels = input.channelCount;
            }

            var floats = new List<float>();
            byte[] data = input.samples;
            int pos = 0;
            while (pos + 2 <= data.Length)
            {
                int length = data[pos] | (data[pos + 1] << 8);
                pos += 2;
                if (length <= 0 || pos + length > data.Length) break;
                int decoded = m_Decoder.Decode(new ReadOnlySpan<byte>(data, pos, length), m_Decoded, m_Decoded.Length / m_Channels, false);
                pos += length;
                for (int i = 0; i < decoded * m_Channels; i++) floats.Add(m_Decoded[i] / 32768f);
            }
            output.samples = Bytes.FloatsToBytes(floats.ToArray());
            return output;
        }
    }
}
