using System.Text;

namespace Tests.Fixtures
{
    /// <summary>Sound for the voice runs: a spoken-level tone as the microphone's WAV file (16-bit mono PCM, as the
    /// Player's microphone reads it) and as raw samples.</summary>
    public static class VoiceWriter
    {
        /// <summary>A 440 Hz tone of <paramref name="count"/> samples at <paramref name="rate"/> Hz.</summary>
        public static float[] Tone(int rate, int count, float amplitude = 0.5f) =>
            Enumerable.Range(0, count).Select(i => amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / rate)).ToArray();

        /// <summary>A second of the tone as a RIFF/WAVE file at 16 kHz.</summary>
        public static byte[] Wav()
        {
            byte[] data = GameData.Shorts(Tone(16000, 16000).Select(s => (short)(s * 32767)).ToArray());
            return GameData.Cat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes(36 + data.Length), Encoding.ASCII.GetBytes("WAVEfmt "),
                GameData.Ints(16), GameData.Shorts(1, 1), GameData.Ints(16000, 32000), GameData.Shorts(2, 16),
                Encoding.ASCII.GetBytes("data"), BitConverter.GetBytes(data.Length), data);
        }
    }
}
