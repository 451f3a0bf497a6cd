using System.Globalization;
using System.Reflection;
using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Net
{
    /// <summary>The radio voice demo as the Player hosts it, its microphone the WAV file MW2RT_MIC names: the stand-in
    /// squelch samples load, the microphone picked records, a take held on T goes through the Opus round trip, and
    /// Save JSON writes the radio's settings.</summary>
    public class RadioVoiceDemoTests
    {
        /// <summary>A click on the demo's layout row <paramref name="row"/> (rows of 22 pixels from its area's top, 10
        /// pixels down the screen), at <paramref name="x"/> pixels from the left: down in a frame, up in the next.</summary>
        private static void Click(Player.Player player, float x, int row)
        {
            player.Apply(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", x, 480 - (10 + row * 22 + 10)));
            player.Frame();
            player.Frame();
        }

        [Fact]
        public void TheMicrophonesTakeGoesThroughOpusAndTheSettingsAreSaved()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            string mic = Path.Combine(folder.Root, "mic.wav");
            File.WriteAllBytes(mic, VoiceWriter.Wav());
            Environment.SetEnvironmentVariable("MW2RT_MIC", mic);
            try
            {
                Player.Player player = Tests.Data.ToolSceneTests.Boot("--scene", "RadioVoiceDemo");
                var demo = UnityEngine.Object.FindObjectOfType<RadioVoiceDemo>();
                string Field(string name) => (string)typeof(RadioVoiceDemo).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(demo);
                Assert.StartsWith("0.000 s at 22050 Hz", Field("openStatus"));
                Assert.StartsWith("0.000 s at 22050 Hz", Field("closeStatus"));

                // The microphone's button (row 2, under the title and "Recording device:").
                Click(player, 100, 2);
                Assert.True(Microphone.IsRecording("mic.wav"));

                player.Apply("key T down");
                for (int i = 0; i < 60; i++) player.Frame();
                player.Apply("key T up");
                RunUntil(player, () => Field("opusStatus").Length > 0);
                Assert.Matches("^[1-9][0-9]* frames, [1-9][0-9]* bytes each$", Field("opusStatus"));

                // Save JSON: the second of the four buttons on row 7 (the device's line above them now).
                string saved = Path.Combine(Application.persistentDataPath, "RadioVoiceSettings.json");
                Click(player, 240, 7);
                var settings = JsonUtility.FromJson<RadioProcessor.Settings>(File.ReadAllText(saved));
                Assert.Equal(JsonUtility.ToJson(new RadioProcessor.Settings(), true), JsonUtility.ToJson(settings, true));
            }
            finally { Environment.SetEnvironmentVariable("MW2RT_MIC", null); }
        }
    }
}
