using Tests.Fixtures;
using Xunit;

namespace Tests.Audio
{
    public class FlacDecoderTests
    {
        [Fact]
        public void DecodesPredictedVerbatimAndLeftSideFramesAndSeeks()
        {
            int[] left = { 100, 120, 90, -40, -300, 5, 7, 8 }, right = { -2, 0, 40, 400, -1000, 5, 6, -8 };
            int[] side = new int[8];
            for (int i = 0; i < 8; i++) side[i] = left[i] - right[i];
            byte[] flac = new FlacWriter(22050, 2, 16)
                .Frame(1, (true, left), (false, right))
                .Frame(8, (false, left), (true, side))
                .ToArray();

            Assert.True(FlacDecoder.Decode(flac, out float[] samples, out int channels, out int rate));
            Assert.Equal(2, channels);
            Assert.Equal(22050, rate);
            Assert.Equal(32, samples.Length);
            for (int frame = 0; frame < 2; frame++)
                for (int i = 0; i < 8; i++)
                {
                    Assert.Equal(left[i] / 32768f, samples[frame * 16 + i * 2]);
                    Assert.Equal(right[i] / 32768f, samples[frame * 16 + i * 2 + 1]);
                }

            FlacDecoder.Stream stream = FlacDecoder.Stream.Open(flac);
            stream.Seek(11);
            float[] rest = new float[64];
            Assert.Equal(10, stream.Read(rest, 0, rest.Length));
            Assert.Equal(left[3] / 32768f, rest[0]);

            Assert.Null(FlacDecoder.Stream.Open(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0 }));
        }
    }
}
