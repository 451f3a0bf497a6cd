using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The window menu (a right click, then the items' mnemonic keys) and the commands it runs.</summary>
    public class WindowMenuTests
    {
        /// <summary>Opens the menu with a right click and picks through it by key.</summary>
        internal static void Choose(Player.Player player, params string[] keys)
        {
            player.Apply("click 300 280 right");
            Run(player, 3);
            Assert.True(ShellMain.Instance.WindowMenu.IsOpen);
            foreach (string key in keys)
            {
                player.Apply("key " + key);
                Run(player, 1);
            }
            Run(player, 1);
        }

        [Fact]
        public void VoiceSettingsAreSavedToVoiceJsonAndReadBackOnTheNextStart()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Choose(player, "V", "E");
            Assert.False(VoiceConfig.Live.enabled);

            Choose(player, "V", "S");
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("click 457 244");  // the mic volume's ">"
            Run(player, 2);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.Contains("\"micVolume\": 0.55", File.ReadAllText(VoiceConfig.FilePath));

            Boot(2);
            Assert.Equal(0.55f, VoiceConfig.Live.micVolume, 3);
            Assert.False(VoiceConfig.Live.enabled);
        }

        [Fact]
        public void AudioSettingsAreSavedToAudioJsonAndReadBackOnTheNextStart()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Choose(player, "O", "A");
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("click 427 317");  // the Redbook music's "<"
            Run(player, 2);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.Equal(0.98f, JsonUtility.FromJson<AudioConfig.Settings>(File.ReadAllText(AudioConfig.FilePath)).redbook, 3);

            Boot(2);
            Assert.Equal(0.98f, AudioConfig.Live.redbook, 3);
        }

        [Fact]
        public void AudioDialogCancelDropsTheChangesAndOkAppliesTheSpeakerSetupAndWavefront()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Choose(player, "O", "A");
            player.Apply("click 427 317");  // the Redbook music's "<"
            Run(player, 2);
            Assert.Equal(0.98f, AudioConfig.Live.redbook, 3);
            player.Apply("key C");
            Run(player, 2);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.Equal(1f, AudioConfig.Live.redbook);
            Assert.False(File.Exists(AudioConfig.FilePath));

            // The stereo driver offers mono and stereo; the row starts on the driver's own mode.
            Choose(player, "O", "A");
            player.Apply("click 457 341");  // the speaker setup's ">"
            Run(player, 2);
            player.Apply("key W");
            Run(player, 1);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal(AudioSpeakerMode.Mono, AudioSettings.GetConfiguration().speakerMode);
            Assert.Equal((int)AudioSpeakerMode.Mono, AudioConfig.Saved.speakerMode);
            Assert.True(SoundSettings.SpeedOfSoundDelay);
        }

        [Fact]
        public void AnUnreadableAudioJsonStartsOnTheDefaults()
        {
            using var folder = Folder();
            Boot(2);
            File.WriteAllText(AudioConfig.FilePath, "{ \"redbook\": ");
            List<string> logged = Logged(() => Boot(2));
            Assert.Equal(1f, AudioConfig.Live.redbook);
            Assert.Contains(logged, line => line.StartsWith("Warning: AudioConfig: "));
        }

        [Fact]
        public void QuickTipsChangeGameAndFleeToWindows()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Choose(player, "C", "Q");
            Assert.False(ShellMain.Instance.QuickTips);

            // Change Game forgets the session's game and starts the shell again from gamefolder.txt.
            ShellMain before = ShellMain.Instance;
            Choose(player, "C", "G");
            Run(player, 2);
            Assert.True(before == null);
            Assert.NotNull(ShellMain.Instance);
            Assert.True(ShellMain.Instance.QuickTips);
            Assert.False(GameFiles.EditionChosen);
            Assert.True(ShellVideo.IsPlaying(0));

            Choose(player, "C", "F");
            Run(player, 2);
            Assert.True(player.Quit);
        }
    }
}
