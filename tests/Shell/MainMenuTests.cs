using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The main menu's buttons, clicked through the Player on the fixture's main menu.</summary>
    public class MainMenuTests
    {
        [Fact]
        public void ButtonsGoWhereTheShellHandlesThemAndExitAsksFirst()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            // No screen for the Trials and the clan halls yet: the menu says so and stays.
            List<string> logged = Logged(() =>
            {
                foreach (string click in new[] { "click 320 130", "click 530 180", "click 100 180" })
                {
                    player.Apply(click);
                    Run(player, 2);
                }
            });
            Assert.Equal(new[]
            {
                "Log: MainMenuScreen: TRIALS OF GRIEVANCE -> Trials (campaign 2) isn't ported yet",
                "Log: MainMenuScreen: WOLF CLAN HALL -> LandingVideo (campaign 0) isn't ported yet",
                "Log: MainMenuScreen: JADE FALCON CLAN HALL -> LandingVideo (campaign 1) isn't ported yet",
            }, logged.Where(l => l.Contains("MainMenuScreen")));
            Assert.Equal(1, ShellMain.Instance.SelectedCampaign);

            // Exit: "Embrace cowardice?" No stays, Yes quits.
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
    }
}
