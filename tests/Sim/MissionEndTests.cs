using Tests.Fixtures;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Sim
{
    /// <summary>The mission's end: the shell each game comes back to from the simulation.</summary>
    public class MissionEndTests
    {
        [Fact]
        public void MercenariesComesBackToItsDebriefWithTheMissionsResults()
        {
            using var folder = Folder().Mercs();
            Player.Player player = Boot(3);
            MercsGame game = MercsGame.Current = new MercsGame { Mode = MercsGame.Novice, Scenario = "ran0scn1" };
            ShellMain.Instance.PostMessage(MercsShell.Message(MercsShell.LaunchSim), MercsShell.Message(MercsShell.MissionCommand));
            Run(player, 2);
            Assert.Equal("World", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            SimHandoff.MissionResults = GameData.Cat(GameData.Ints(0, 1, 0, 0, 2), GameData.Ints(1, 2, 0, 3, 0), GameData.Text("DESTROY THE BASE", 32));
            SimHandoff.CareerRecord = GameData.Cat(new byte[30], GameData.Shorts(4), new byte[182]);
            ShellMain.ReturnFromSim();
            Run(player, 3);
            Assert.True(game.FromSim);
            Assert.Equal(MercsShell.Debrief, game.CurrentScreen);
            Assert.Equal((2, 1, 4), (game.Record.Outcome, game.Record.ObjectiveCount, game.Record.Kills));
            Assert.Equal((1, 2, 3, "DESTROY THE BASE"), game.Record.Objective(0));
        }
    }
}
