using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The main menu's Exit, clicked through the Player on the fixture's main menu (its other buttons open
    /// the classic screens: ClassicScreenTests).</summary>
    public class MainMenuTests
    {
        [Fact]
        public void ExitAsksFirst()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            // "Embrace cowardice?" No stays, Yes quits.
            player.Apply("click 320 15");
            Run(player, 2);
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("click 360 210");
            Run(player, 3);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.False(player.Quit);
            player.Apply("click 320 15");
            Run(player, 2);
            player.Apply("click 260 210");
            Run(player, 3);
            Assert.True(player.Quit);
        }

        [Fact]
        public void MercenariesStartsOnItsOwnShellsMainMenu()
        {
            using var folder = Folder().Mercs();
            Boot(3);
            Assert.Equal(14, ShellMain.Instance.View.SaveRegion(0, 0, 1, 1).Pixels[0]);
            Assert.NotNull(UnityEngine.GameObject.Find("MERCENARY CAMPAIGN"));
        }
    }
}
