using Tests.Data;
using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Net
{
    /// <summary>A soccer match in play on the host: the announcer's countdown holds the mechs, the host's mech walks the
    /// ball over a goal line, the goal is counted for the team that does not defend it, the field resets, and the
    /// match ends on its clock with the scoring team the winner.</summary>
    public partial class NetMatchTests
    {
        /// <summary>The ball where the host's world shows it, in the field's centimetres.</summary>
        private static Vector3 Ball() => GameObject.Find("SoccerBall").transform.localPosition * 100f;

        [Fact]
        public void AMechWalksTheBallOverTheGoalLineTheGoalCountsTheFieldResetsAndTheClockEndsTheMatch()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("NETTSCN1.BWD", NetScenario());
            Player.Player player = ToolSceneTests.Boot("--scene", "MWOVisualizer");
            // The ball on ALPHA's way (it spawns at x 50000 facing -x), a goal line across it that team B defends.
            new SoccerField
            {
                radius = 300f, spawnX = 47000f, spawnZ = 60000f,
                goals = new[] { new SoccerField.Goal { line = 45500f, OnX = true, center = 60000f, defendingTeam = 1 } },
            }.Save("NETT");
            using var server = new LobbyServer.Server(Port) { Log = _ => { } };
            using (bravo = new LobbyThread())
            {
                alpha = new NetLobby();
                try
                {
                    Launch(server);
                    alpha.SetMatchRules(alpha.Regenerate, alpha.SpawnProtection, 1);
                    bravo.Do(() => bravo.Lobby.SendMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.InWorld).ToArray()));
                    RunUntil(player, () => NetMatchDriver.Started, Poll);
                    MechPilot mech = Combat.MechOf(Combat.LocalPlayerId);
                    // The countdown holds the mechs powered down, then lets them go.
                    Assert.True(SoccerMatch.PowerLocked);
                    RunUntil(player, () => !SoccerMatch.PowerLocked, Poll);
                    Assert.InRange(SoccerMatch.TicksLeft, 60 * 181 - 200, 60 * 181);

                    player.Apply("key W down");
                    RunUntil(player, () => SoccerMatch.Goals(0) > 0, Poll);
                    Assert.Equal((1, 0), (SoccerMatch.Goals(0), SoccerMatch.Goals(1)));
                    player.Apply("key W up");
                    RunUntil(player, () => Ball().x < 45500f, Poll);   // as drawn, a tenth of a second behind
                    Assert.True(Ball().x < 45500f);

                    // The reset: the ball back on its spawn, the mech on its own.
                    RunUntil(player, () => Ball().x > 46000f, Poll);
                    RunUntil(player, () => !SoccerMatch.PowerLocked && ((Vector3)mech.Position).x > 49000f, Poll);
                    Assert.Equal(47000f, Ball().x, 1f);
                    Assert.Equal(1, SoccerMatch.Goals(0));

                    RunUntil(player, () => MissionEnd.Resolved, Poll);
                    Assert.Equal(0, SoccerMatch.TicksLeft);
                    Assert.Equal(Combat.LocalPlayerId, Combat.Career.Winner);
                }
                finally
                {
                    alpha.Shutdown();
                    EndWorld();
                }
            }
        }
    }
}
