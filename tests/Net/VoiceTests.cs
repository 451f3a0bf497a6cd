using Adrenak.UniVoice;
using Adrenak.UniVoice.Filters;
using Adrenak.UniVoice.Utils;
using Xunit;

namespace Tests.Net
{
    /// <summary>The radio voices: VoiceBus's talkers as the cockpit bus mixes them, and a voice through the Opus
    /// filters MekNetVoice sets up.</summary>
    public class VoiceTests
    {
        private static float[] Tone(int rate, int count, float amplitude)
        {
            var samples = new float[count];
            for (int i = 0; i < count; i++) samples[i] = amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / rate);
            return samples;
        }

        private static float Peak(float[] data, int from = 0) => data.Skip(from).Max(Math.Abs);

        [Fact]
        public void TalkersAreMixedIntoTheCentreAtTheOutputRateAndStopWhenRemoved()
        {
            VoiceBus.Talker one = VoiceBus.AddTalker(), two = VoiceBus.AddTalker();
            try
            {
                // A 16 kHz mono voice fills three times its length of 48 kHz frames.
                one.Write(Enumerable.Repeat(0.25f, 160).ToArray(), 160, 1, 16000);
                two.Write(Enumerable.Repeat(0.5f, 320).ToArray(), 320, 2, 16000);   // stereo, taken to one channel
                var surround = new float[480 * 6];
                VoiceBus.Mix(surround, 6, 48000);
                Assert.Equal(0.75f, surround[6 * 240 + 2], 3);
                Assert.Equal(0f, surround[6 * 240]);                               // the centre channel only

                // Stereo and mono outputs carry it in every channel.
                one.Write(Enumerable.Repeat(0.25f, 160).ToArray(), 160, 1, 16000);
                var stereo = new float[480 * 2];
                VoiceBus.Mix(stereo, 2, 48000);
                Assert.Equal(stereo[2 * 200], stereo[2 * 200 + 1]);
                Assert.Equal(0.25f, stereo[2 * 200], 3);

                VoiceBus.RemoveTalker(one);
                VoiceBus.RemoveTalker(two);
                one.Write(Enumerable.Repeat(0.25f, 160).ToArray(), 160, 1, 16000);
                var after = new float[480 * 2];
                VoiceBus.Mix(after, 2, 48000);
                Assert.Equal(0f, Peak(after));
            }
            finally
            {
                VoiceBus.RemoveTalker(one);
                VoiceBus.RemoveTalker(two);
            }
        }

        [Fact]
        public void ANewTransmissionDropsWhatWasLeftOfTheLastAndALateQueueIsCut()
        {
            VoiceBus.Talker talker = VoiceBus.AddTalker();
            try
            {
                talker.Write(Enumerable.Repeat(0.5f, 1600).ToArray(), 1600, 1, 16000);
                talker.Key(false);
                talker.Key(true);
                var data = new float[4800];
                VoiceBus.Mix(data, 1, 48000);
                Assert.Equal(0f, Peak(data));

                // More than half a second queued: the oldest goes.
                talker.Write(Enumerable.Repeat(0.5f, 16000).ToArray(), 16000, 1, 16000);
                var second = new float[48000];
                VoiceBus.Mix(second, 1, 48000);
                Assert.Equal(0f, Peak(second, 24100));
            }
            finally { VoiceBus.RemoveTalker(talker); }
        }

        [Fact]
        public void AVoiceComesThroughOpusIntoTheMix()
        {
            // MekNetVoice's filters: 16 kHz, resampler quality 2, complexity 5, 32 kbps.
            var encode = new ConcentusEncodeFilter((ConcentusFrequencies)MekNetVoice.EncodeRate, MekNetVoice.ResamplerQuality,
                MekNetVoice.Complexity, MekNetVoice.Bitrate, 46080);
            var decode = new ConcentusDecodeFilter(11520);
            VoiceBus.Talker talker = VoiceBus.AddTalker();
            try
            {
                float[] sent = Tone(48000, 48000 / 2, 0.5f);
                for (int at = 0; at < sent.Length; at += 960)
                {
                    AudioFrame frame = encode.Run(new AudioFrame { frequency = 48000, channelCount = 1, samples = Bytes.FloatsToBytes(sent.Skip(at).Take(960).ToArray()) });
                    AudioFrame heard = decode.Run(frame);
                    float[] samples = Bytes.BytesToFloats(heard.samples);
                    talker.Write(samples, samples.Length, heard.channelCount, heard.frequency);
                }
                var mixed = new float[48000 / 2];
                VoiceBus.Mix(mixed, 1, 48000);
                float peak = Peak(mixed, 4800);
                Assert.InRange(peak, 0.3f, 0.7f);
            }
            finally { VoiceBus.RemoveTalker(talker); }
        }
    }
}
