using Tests.Data;
using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Net
{
    /// <summary>A soccer match in play on the host: the announcer's countdown holds the mechs, the host's laser and then
    /// its mech push the ball over a goal line, the goal is counted for the team that does not defend it, the field
    /// resets, and the match ends on its clock with the scoring team the winner. Then the ball's rules: its fall,
    /// bounces, walls and rest, and which crossings of a goal line score, the ball kicked by shots.</summary>
    public partial class NetMatchTests
    {
        /// <summary>The ball where the host's world shows it, in the field's centimetres.</summary>
        private static Vector3 Ball() => GameObject.Find("SoccerBall").transform.localPosition * 100f;

        /// <summary>The match launched on <paramref name="field"/> (BRAVO's world reported in), run past the countdown,
        /// then <paramref name="play"/>.</summary>
        private void Soccer(SoccerField field, Action<Player.Player> play) =>
            Match(NetScenario(MissionWriter.Booyows(new[] { 2 }, new[] { 2, 13 })), "MWOVisualizer", player =>   // lasers' shots
            {
                alpha.SetMatchRules(alpha.Regenerate, alpha.SpawnProtection, 1);
                bravo.Do(() => bravo.Lobby.SendMatchEvent(new NetProtocol.Writer(NetProtocol.PeerMsg.InWorld).ToArray()));
                RunUntil(player, () => NetMatchDriver.Started, Poll);
                // The countdown holds the mechs powered down, then lets them go.
                Assert.True(SoccerMatch.PowerLocked);
                RunUntil(player, () => !SoccerMatch.PowerLocked, Poll);
                play(player);
            }, field);

        /// <summary>Frames until the ball has stood still for half a second; where it was drawn on the way.</summary>
        private List<Vector3> Settle(Player.Player player)
        {
            var trail = new List<Vector3> { Ball() };
            int still = 0;
            RunUntil(player, () =>
            {
                still = Ball() == trail[^1] ? still + 1 : 0;
                trail.Add(Ball());
                return still >= 30;
            }, Poll);
            return trail;
        }

        /// <summary>A shot into the resting ball along <paramref name="direction"/>, hard enough for
        /// <paramref name="speed"/> (the default push per damage, a ball of mass 1).</summary>
        private static void Kick(Vector3 direction, float speed)
        {
            Vector3 at = Ball();
            Assert.True(SoccerMatch.ShotHitsBall(new Shot { Damage = (int)(speed * 65536f / 100f) },
                FixVec.FromFloat(at - direction.normalized * 1000f), FixVec.FromFloat(at), out _, out _));
        }

        [Fact]
        public void ShotsAndAMechPushTheBallOverTheGoalLineTheGoalCountsTheFieldResetsAndTheClockEndsTheMatch()
        {
            // A big ball on ALPHA's way (it spawns at x 50000 facing -x), a goal line beyond it that team B defends, its
            // crossbar over the ball as the mech's push bobs it.
            Soccer(new SoccerField
            {
                radius = 1000f, spawnX = 46000f, spawnZ = 60000f,
                goals = new[] { new SoccerField.Goal { line = 44000f, OnX = true, center = 60000f, defendingTeam = 1, Crossbar = 2000f } },
            }, player =>
            {
                MechPilot mech = Combat.MechOf(Combat.LocalPlayerId);
                Assert.InRange(SoccerMatch.TicksLeft, 60 * 181 - 200, 60 * 181);

                // The laser fired straight ahead: its shot kicks the ball off its spot.
                int frame = 0;
                RunUntil(player, () => Ball().x < 45800f,
                    () => { Poll(); if (++frame % 12 == 0) player.Apply(frame % 24 == 0 ? "key Enter down" : "key Enter up"); });
                player.Apply("key Enter up");
                Assert.True(Ball().x < 45800f);
                Assert.True(Combat.Career.TeamShotsFired > 0);
                Assert.Equal(50000f, ((Vector3)mech.Position).x);

                // The mech walks it the rest of the way.
                player.Apply("key W down");
                RunUntil(player, () => SoccerMatch.Goals(0) > 0, Poll);
                Assert.Equal((1, 0), (SoccerMatch.Goals(0), SoccerMatch.Goals(1)));
                player.Apply("key W up");
                RunUntil(player, () => Ball().x < 44000f, Poll);   // as drawn, a tenth of a second behind
                Assert.True(Ball().x < 44000f);

                // The reset: the ball back on its spawn, the mech on its own.
                RunUntil(player, () => Ball().x > 45000f, Poll);
                RunUntil(player, () => !SoccerMatch.PowerLocked && ((Vector3)mech.Position).x > 49000f, Poll);
                Assert.Equal(46000f, Ball().x, 1f);
                Assert.Equal(1, SoccerMatch.Goals(0));

                RunUntil(player, () => MissionEnd.Resolved, Poll);
                Assert.Equal(0, SoccerMatch.TicksLeft);
                Assert.Equal(Combat.LocalPlayerId, Combat.Career.Winner);
            });
        }

        [Fact]
        public void TheBallFallsBouncesLowerEachTimeComesToRestAndAWallSendsItBack()
        {
            // Dropped from 1500 above the ground, a wall 3000 off on +x.
            Soccer(new SoccerField { radius = 300f, spawnX = 20000f, spawnZ = 30000f, spawnHeight = 1500f, wallMaxX = 23000f }, player =>
            {
                List<float> heights = Settle(player).Select(at => at.y).ToList();
                Assert.InRange(heights[0], 1500f, 1800f);   // falling from 1500 above the ground since the start
                Assert.Equal(300f, heights[^1], 1f);   // at rest on the ground
                var peaks = new List<float>();
                for (int i = 1; i + 1 < heights.Count; i++)
                    if (heights[i] > heights[i - 1] && heights[i] >= heights[i + 1]) peaks.Add(heights[i]);
                Assert.True(peaks.Count >= 2);
                Assert.True(peaks[0] < 1800f && peaks[0] > 600f);
                for (int i = 1; i < peaks.Count; i++) Assert.True(peaks[i] < peaks[i - 1]);

                Kick(Vector3.right, 5000f);
                List<float> xs = Settle(player).Select(at => at.x).ToList();
                Assert.Equal(23000f - 300f, xs.Max(), 1f);   // stopped at the wall, less the ball's radius
                Assert.True(xs[^1] < 22000f);                // and sent back
            });
        }

        [Fact]
        public void OnlyABallThroughAGoalsMouthUnderItsCrossbarScoresAndForTheTeamThatDoesNotDefendIt()
        {
            // Goal 1 across x 1500 on +x of the spot, team A's; goal 2 across z 1500 on -z of it, team B's: each 1200
            // wide, 1000 high.
            Soccer(new SoccerField
            {
                radius = 300f, spawnX = 20000f, spawnZ = 30000f,
                goals = new[]
                {
                    new SoccerField.Goal { line = 21500f, OnX = true, center = 30000f, width = 1200f, Crossbar = 1000f, defendingTeam = 0 },
                    new SoccerField.Goal { line = 28500f, OnX = false, center = 20000f, width = 1200f, Crossbar = 1000f, defendingTeam = 1 },
                },
            }, player =>
            {
                // A lob over goal 1's crossbar.
                Kick(new Vector3(1f, 1f, 0f), 3000f);
                Vector3 landed = Settle(player)[^1];
                Assert.True(landed.x > 25000f);
                Assert.Equal((0, 0), (SoccerMatch.Goals(0), SoccerMatch.Goals(1)));

                // Along the ground to the middle of goal 2's mouth: on the way it crosses goal 1's line over 1000 wide of
                // its centre.
                Kick(new Vector3(20000f, 300f, 28500f) - landed, 16000f);
                RunUntil(player, () => SoccerMatch.Goals(0) + SoccerMatch.Goals(1) > 0, Poll);
                Assert.Equal((1, 0), (SoccerMatch.Goals(0), SoccerMatch.Goals(1)));
            });
        }
    }
}
