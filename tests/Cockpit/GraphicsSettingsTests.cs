using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;
using static Tests.Shell.WindowMenuTests;

namespace Tests.Cockpit
{
    /// <summary>The graphics settings: the window menu's Graphics dialog, graphics.json, and the HDR calibration screen.</summary>
    public class GraphicsSettingsTests
    {
        [Fact]
        public void GraphicsFromTheWindowMenuIsSavedToGraphicsJsonAndReadBackOnTheNextStart()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Choose(player, "O", "G", "Enter");  // G lights Graphics first, then Gameplay
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("key F");  // Fog
            Run(player, 1);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.False(JsonUtility.FromJson<GraphicsConfig.Settings>(File.ReadAllText(GraphicsConfig.FilePath)).fog);

            Boot(2);
            Assert.False(GraphicsConfig.Current.fog);
            Assert.True(GraphicsConfig.Current.eyeAdaptation);
            Assert.True(EyeAdaptationTuning.Create().activeSelf);
        }

        [Fact]
        public void CancelKeepsTheFileAndAnUnreadableFileStartsOnTheDefaults()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Choose(player, "O", "G", "Enter");  // G lights Graphics first, then Gameplay
            player.Apply("key F");
            Run(player, 1);
            player.Apply("key C");
            Run(player, 2);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.False(File.Exists(GraphicsConfig.FilePath));
            Assert.True(GraphicsConfig.Current.fog);

            File.WriteAllText(GraphicsConfig.FilePath, "{ \"fog\": ");
            List<string> logged = Logged(() => Boot(2));
            Assert.True(GraphicsConfig.Current.fog);
            Assert.Contains(logged, line => line.StartsWith("Warning: GraphicsConfig: "));
        }

        [Fact]
        public void HdrCalibrationStepsThroughThePresetsAndGivesTheShellBackOnEnter()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            GraphicsConfig.Settings edit = GraphicsConfig.Current.Clone();
            int changed = 0, done = 0;
            HdrCalibration.Run(HdrCalibration.Step.Peak, edit, () => changed++, () => done++);
            Canvas shell = ShellView.Current.GetComponent<Canvas>();
            Assert.False(shell.enabled);
            Assert.NotNull(GameObject.Find("Calibration label"));

            // 1000 nits steps to 1200; the top preset holds.
            player.Apply("key RightArrow");
            Run(player, 1);
            Assert.Equal(1200f, edit.maxNits);
            Assert.Equal(1, changed);
            edit.maxNits = 4000f;
            player.Apply("key RightArrow");
            Run(player, 1);
            Assert.Equal(4000f, edit.maxNits);
            Assert.Equal(1, changed);

            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal(1, done);
            Assert.True(shell.enabled);
            Assert.Null(GameObject.Find("HDR calibration"));
        }
    }
}
