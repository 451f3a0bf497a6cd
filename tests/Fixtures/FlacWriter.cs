namespace Tests.Fixtures
{
    /// <summary>Writes a FLAC stream the way FlacDecoder reads it: STREAMINFO, then 16-bit frames whose
    /// channels are verbatim or fixed order-1 subframes with a rice-coded residual.</summary>
    public sealed class FlacWriter
    {
        private readonly List<byte> bytes = new List<byte>();
        private int acc, bits;

        public FlacWriter(int sampleRate, int channels, long totalSamples)
        {
            foreach (char c in "fLaC") bytes.Add((byte)c);
            Put(1, 1); Put(0, 7); Put(34, 24);                  // the last metadata block: STREAMINFO
            Put(16, 16); Put(4096, 16); Put(0, 24); Put(0, 24);
            Put(sampleRate, 20); Put(channels - 1, 3); Put(15, 5);
            Put((int)(totalSamples >> 32), 4); Put((int)totalSamples, 32);
            for (int i = 0; i < 16; i++) Put(0, 8);
        }

        /// <summary>A frame; channel assignment 0..7 independent, 8 left/side (the side channel one bit deeper).</summary>
        public FlacWriter Frame(int assignment, params (bool predicted, int[] samples)[] channels)
        {
            int block = channels[0].samples.Length;
            Put(0x3FFE, 14); Put(0, 2);
            Put(6, 4); Put(0, 4); Put(assignment, 4); Put(4, 3); Put(0, 1);
            Put(0, 8); Put(block - 1, 8); Put(0, 8);
            for (int c = 0; c < channels.Length; c++)
            {
                int depth = assignment == 8 && c == 1 ? 17 : 16;
                int[] s = channels[c].samples;
                Put(0, 1); Put(channels[c].predicted ? 9 : 1, 6); Put(0, 1);
                if (!channels[c].predicted) { foreach (int v in s) Put(v, depth); continue; }
                Put(s[0], depth);
                const int param = 2;
                Put(0, 2); Put(0, 4); Put(param, 4);
                for (int i = 1; i < s.Length; i++)
                {
                    int r = s[i] - s[i - 1];
                    int u = r >= 0 ? 2 * r : -2 * r - 1;
                    for (int q = u >> param; q > 0; q--) Put(0, 1);
                    Put(1, 1); Put(u & ((1 << param) - 1), param);
                }
            }
            if (bits > 0) Put(0, 8 - bits);
            Put(0, 16);
            return this;
        }

        public byte[] ToArray() => bytes.ToArray();

        private void Put(int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                acc = acc << 1 | (value >> i) & 1;
                if (++bits == 8) { bytes.Add((byte)acc); acc = bits = 0; }
            }
        }
    }
}
