using Tests.Fixtures;
using Xunit;
using static Tests.Sim.AiJobTests;

namespace Tests.Sim
{
    /// <summary>The mission's end: what the simulation hands back, and the shell each game comes back to.</summary>
    public class MissionEndTests
    {
        [Fact]
        public void AWonMercenariesMissionsResultsKillsAndSalvageReachItsDebrief()
        {
            using var folder = new GameFolder(MissionWriter.Archive()).Mercs();
            Player.Player player = Boot(new string[0], () => Tests.Shell.ShellStartTests.Boot(3));
            MercsGame game = MercsGame.Current = new MercsGame { Mode = MercsGame.Novice, Scenario = MissionWriter.Mission };
            ShellMain.Instance.PostMessage(MercsShell.Message(MercsShell.LaunchSim), MercsShell.Message(MercsShell.MissionCommand));
            SceneModel world = Loaded(player);
            world.MissionOf(0).Objectives.RemoveAt(0);
            Steps(1);
            Combat.MechOf(Enemy).KillMech(Pilot);
            for (int i = 0; i < 400 && SimHandoff.MissionResults == null; i++) Steps(1);
            Tests.Shell.ShellStartTests.Run(player, 3);

            Assert.True(game.FromSim);
            Assert.Equal(MercsShell.Debrief, game.CurrentScreen);
            Assert.Equal((2, 2, 1, 1), (game.Record.Outcome, game.Record.ObjectiveCount, game.Record.Kills, game.Record.PlayerStatus));
            (int status, int priority, int time, string name) = game.Record.Objective(0);
            Assert.Equal((1, 1, "Destroy the enemy"), (status, priority, name));
            Assert.InRange(time, 0, 2);
            Assert.Equal((0, -1, "Destroy the depot"), (game.Record.Objective(1).Status, game.Record.Objective(1).Limit, game.Record.Objective(1).Name));
            // The enemy the pilot destroyed is the salvage, its levels rolled.
            MercsSalvageRecord wreck = Assert.Single(game.DynamicSalvage);
            Assert.Equal("TBR00", wreck.Mek);
            Assert.Contains(wreck.Rolls, roll => roll != 0);
        }
    }
}
