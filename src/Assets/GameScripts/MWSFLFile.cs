/*
 * Turns a sound resource into a mono 11025 Hz AudioClip. WAV resources go straight to WavUtility.
 * Others need an SFLX header, after which Decode and DecodeSoundFrames rebuild 8-bit unsigned PCM
 * frame by frame, and Load or ClipFromSampleData map it to floats. Each frame starts with a
 * one-byte header holding an upsampling ratio and a coding: silence, repeat, 1-, 2- or 4-bit
 * deltas through a table read from the data, or raw bytes. Frames are built in static scratch
 * buffers shared by every decode, then copied out. Decoding keeps the frames done so far when the
 * data runs out or a coding is unknown.
 */
using System;
using System.IO;
using UnityEngine;

namespace MWImporter
{
    public class MWSFLFile : MWFileBase
    {
        // .SFL resource wrapper

        // fixed header, first 14 bytes of the clip
        const int HEADER_TAG_OFFSET = 0;     // tag "SFLX"
        const int HEADER_SIZE_OFFSET = 4;
        const int HEADER_LENGTH_OFFSET = 8;  // sample frame count
        const int HEADER_FRAME_SIZE_OFFSET = 12; // bytes per sample frame = complete chunk of samples to decode
        /// <summary>
        /// 4-byte tag, a 4-byte field at offset 4 that Decode does not read, a 4-byte frame count
        /// and a 2-byte frame size.
        /// </summary>
        const int HEADER_SIZE = 14;

        const string SAMPLE_TAG = "SFLX";

        public const int SampleRate = 11025;

        // scratch for decoder
        const int FRAME_SIZE = 1024; // largest accepted frame size
        static readonly byte[] s_upsampleBuffer = new byte[FRAME_SIZE];
        static readonly byte[] s_frame = new byte[FRAME_SIZE + 1];
        /// <summary>
        /// Delta table with 2, 4 or 16 entries for 1-, 2- and 4-bit coding.
        /// </summary>
        static readonly int[] s_deltas = new int[16];

        // upsampling ratio, top 2 bits of the chunk header
        const int UPSAMPLE_NONE = 0;
        /// <summary>
        /// Ratio 1 codes only half the frame and ratio 2 a quarter, so a 512-byte frame codes 256
        /// or 128 samples and interpolation fills the rest.
        /// </summary>
        const int UPSAMPLE_2 = 1;
        const int UPSAMPLE_4 = 2;

        // coding mode = low 4 bits
        const int CODING_SILENCE = 0;
        const int CODING_REPEAT = 1;
        const int CODING_1BIT = 2;
        const int CODING_2BIT = 3;
        const int CODING_4BIT = 4;
        const int CODING_RAW = 5;

        public float[] samples;  // 11025 Hz mono
        public AudioClip audioClip;

        public override void Load(BinaryReader br) {
            base.Load(br);
            if (Extension == "WAV") {
                audioClip = WavUtility.ToAudioClip(Data, 0, FullName);
                audioClip.name = FullName;
                return;
            }
            byte[] pcm = Decode(Data, FullName);
            // A sound that fails to decode still yields a clip, one silent sample long.
            if (pcm == null) {
                samples = new float[1];
                CreateClip();
                return;
            }
            samples = new float[pcm.Length];
            for (int i = 0; i < pcm.Length; i++)
                samples[i] = (pcm[i] - 128) / 128f;
            CreateClip();
        }

        // null when the data is missing or not a valid sound
        public static AudioClip ClipFromSampleData(byte[] data, string name) {
            byte[] pcm = data != null ? Decode(data, name) : null;
            if (pcm == null) return null;
            float[] s = new float[pcm.Length];
            for (int i = 0; i < pcm.Length; i++)
                s[i] = (pcm[i] - 128) / 128f;
            var clip = AudioClip.Create(name, Math.Max(s.Length, 1), 1, SampleRate, false);
            clip.SetData(s, 0);
            return clip;
        }

        void CreateClip() {
            // AudioClip.Create rejects a zero length
            audioClip = AudioClip.Create(FullName, Math.Max(samples.Length, 1), 1, SampleRate, false);
            audioClip.SetData(samples, 0);
        }

        static byte[] Decode(byte[] data, string name) {
            if (data == null || data.Length < HEADER_SIZE || System.Text.Encoding.ASCII.GetString(data, HEADER_TAG_OFFSET, 4) != SAMPLE_TAG) {
                Debug.LogWarning("Not an SFLX sound: " + name);
                return null;
            }
            // Frame count. Each frame decodes to frameSize output bytes.
            uint length = BitConverter.ToUInt32(data, HEADER_LENGTH_OFFSET);
            int frameSize = BitConverter.ToUInt16(data, HEADER_FRAME_SIZE_OFFSET);
            if (frameSize == 0 || frameSize > FRAME_SIZE) {
                Debug.LogWarning("Bad frame size " + frameSize + " in " + name);
                return null;
            }
            // Each frame takes at least its header byte, so the count is capped at the bytes after
            // the header. A claimed 1000 frames with 300 bytes left allocates 300 frames.
            long avail = data.Length - HEADER_SIZE;
            byte[] dst = new byte[Math.Min(length, avail) * frameSize];
            int n = DecodeSoundFrames(data, HEADER_SIZE, dst, (int)Math.Min(length, avail), frameSize, name);
            // Trims the output to the frames actually decoded.
            if (n < length)
                Array.Resize(ref dst, n * frameSize);
            return dst;
        }

        // decode returns frames decoded, stops when the data ends or a chunk type is unknown
        static int DecodeSoundFrames(byte[] src, int offset, byte[] dst, int count, int frameSize, string name) {
            // value is the running sample, centered at 0, that delta codings continue from. It
            // carries across frames and is committed only when a frame completes.
            int value = 0;
            int p = offset;

            for (int i = 0; i < count; i++) {
                if (p >= src.Length) {
                    Debug.LogWarning("Sound data ends at frame " + i + " of " + count + " in " + name);
                    return i;
                }

                // sample chunk header, 1 byte, ratio = hi 2 bits, coding = lo 4 bits
                int ratio = src[p] >> 6;
                int coding = src[p] & 0x0F;

                int size = frameSize;
                int nextValue = value;

                if (ratio == UPSAMPLE_2) size >>= 1;
                else if (ratio == UPSAMPLE_4) size >>= 2;

                p++;

                switch (coding) {
                case CODING_SILENCE:
                    // Writes the midpoint 128 and restarts the delta chain at 0.
                    for (int j = 0; j < size; j++) s_frame[j] = 128;
                    nextValue = 0;
                    break;
                case CODING_REPEAT:
                    // Consumes nothing more and reuses whatever s_frame still holds.
                    break;
                case CODING_1BIT:
                    // The table of 2, 4 or 16 deltas comes first, then the packed indices. A -1
                    // from either helper means the data ran out.
                    p = DecodeDeltas(src, ReadDeltas(src, p, 2), size, 1, ref nextValue);
                    break;
                case CODING_2BIT:
                    p = DecodeDeltas(src, ReadDeltas(src, p, 4), size, 2, ref nextValue);
                    break;
                case CODING_4BIT:
                    p = DecodeDeltas(src, ReadDeltas(src, p, 16), size, 4, ref nextValue);
                    break;
                case CODING_RAW:
                    if (size == 0 || p + size > src.Length) p = -1;
                    else {
                        Buffer.BlockCopy(src, p, s_frame, 0, size);
                        p += size;
                        // Later delta frames continue from the last raw byte, e.g. byte 200 gives
                        // value 72.
                        nextValue = s_frame[size - 1] - 128;
                    }
                    break;
                default:
                    Debug.LogWarning("Unknown sound coding " + coding + " at frame " + i + " of " + count + " in " + name);
                    return i;
                }

                if (p < 0) {
                    Debug.LogWarning("Sound data ends inside frame " + i + " of " + count + " in " + name);
                    return i;
                }

                // fill rest of sound frame by interpolating
                if (ratio == UPSAMPLE_2) UpsampleSoundFrame2(frameSize);
                else if (ratio == UPSAMPLE_4) UpsampleSoundFrame4(frameSize);

                value = nextValue;
                // Copies the full frameSize bytes, including the upsampled part.
                Buffer.BlockCopy(s_frame, 0, dst, i * frameSize, frameSize);
            }

            return count;
        }

        /// <summary>
        /// Each byte b becomes the delta 2b - 128, ranging from -128 (b = 0) to 382 (b = 255); b =
        /// 70 gives 12. Returns the position after the table, or -1.
        /// </summary>
        static int ReadDeltas(byte[] src, int p, int count) {
            if (p < 0 || p + count > src.Length) return -1;
            for (int i = 0; i < count; i++) s_deltas[i] = (src[p++] << 1) - 128;
            return p;
        }

        // given number of bits per sample delta
        static int DecodeDeltas(byte[] src, int p, int count, int bits, ref int value) {
            if (p < 0) return -1;
            int mask = (1 << bits) - 1;
            // Each byte packs 8 / bits indices, lowest bits first. With 2 bits, 0xE4 yields
            // indices 0, 1, 2, 3.
            int shift = 8 / bits;
            int i = 0;
            do {
                if (p >= src.Length) return -1;
                int k = src[p++];
                for (int j = 0; j < shift; j++) {
                    value += s_deltas[k & mask];
                    if (value > 127) value = 127; // clamp
                    else if (value < -127) value = -127;
                    // Stored as value + 128, so output bytes stay within 1–255.
                    s_frame[i++] = (byte)(value + 128);
                    k >>= bits;
                }
            } while (i < count);
            return p;
        }

        /// <summary>
        /// Expands size/2 coded samples: each is kept and followed by its average with the next, so
        /// 100, 140 gives 100, 120, 140. Writing goes to a separate buffer because writing in place
        /// would overwrite coded samples not yet read.
        /// </summary>
        static void UpsampleSoundFrame2(int size) {
            int i = 0;
            do {
                int start = s_frame[i >> 1];
                int end = s_frame[(i >> 1) + 1];
                s_upsampleBuffer[i] = (byte)start;
                s_upsampleBuffer[i + 1] = (byte)((start + end) >> 1);
                i += 2;
            } while (i < size - 1);
            Buffer.BlockCopy(s_upsampleBuffer, 0, s_frame, 0, size);
        }

        /// <summary>
        /// Same idea for a quarter: between each pair it inserts the quarter point, the midpoint
        /// and the three-quarter point, so 100 and 140 give 100, 110, 120, 130.
        /// </summary>
        static void UpsampleSoundFrame4(int size) {
            int i = 0;
            do {
                int start = s_frame[i >> 2];
                int end = s_frame[(i >> 2) + 1];
                int middle = (start + end) >> 1;
                s_upsampleBuffer[i] = (byte)start;
                s_upsampleBuffer[i + 1] = (byte)((middle + start) >> 1);
                s_upsampleBuffer[i + 2] = (byte)middle;
                s_upsampleBuffer[i + 3] = (byte)((middle + end) >> 1);
                i += 4;
            } while (i < size - 1);
            Buffer.BlockCopy(s_upsampleBuffer, 0, s_frame, 0, size);
        }
    }
}
