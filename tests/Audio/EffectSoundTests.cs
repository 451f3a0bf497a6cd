using Tests.Data;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Audio
{
    /// <summary>World sounds: how many copies of a sound play at once, and the sound wavefront.</summary>
    public class EffectSoundTests
    {
        private static int Copies() => UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(s => s.name == "Effect sound 1");

        private static void Run(Player.Player player, int frames)
        {
            for (int i = 0; i < frames; i++) player.Frame();
        }

        [Fact]
        public void FiveCopiesOfASoundPlayAtOnceAndTheWavefrontDelaysOneByItsDistance()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = ToolSceneTests.Boot("--scene", "MWOVisualizer");
            for (int i = 0; i < 6; i++) EffectSound.PlayMenuSound(1);
            Assert.Equal(5, Copies());
            Run(player, 12);
            Assert.Equal(0, Copies());

            // 343 m off (the offset is in centimetres): the sound starts a second later.
            SoundSettings.SpeedOfSoundDelay = true;
            EffectSound.PlaySoundAt(new Vector3(34300, 0, 0), 1, false);
            AudioSource source = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Effect sound 1");
            Assert.Equal(1f, source.spatialBlend);
            Run(player, 59);
            Assert.Equal(1, Copies());
            Run(player, 8);
            Assert.Equal(0, Copies());
        }
    }
}
