using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Sim.AiJobTests;

namespace Tests.Sim
{
    /// <summary>The rules under the AI and targeting jobs: whom a unit turns on, when a nav point counts as reached,
    /// who leads a star whose leader falls, and how a mission is left.</summary>
    public class AiRulesTests
    {
        [Fact]
        public void AnEnemyAttackedBeyondItsLeashKeepsItsWayAndThePilotPicksNoFallenOrUnmarkedTarget()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            SceneModel world = Mission();
            MechPilot pilot = Combat.LocalMech, enemy = Combat.MechOf(Enemy);
            Steps(1);
            Assert.Equal(MechPilot.AiGoDirect, enemy.AiState);
            // Shot at by the pilot 760 m off, past its 600 m leash, it turns and at once gives the chase up.
            MechPilot.RecordAttack(Pilot, Enemy);
            Assert.Equal((MechPilot.AiAttack, 0x202), (pilot.AiState, pilot.AiGoal));
            Steps(2);
            Assert.Equal((MechPilot.AiGoDirect, 0x101), (enemy.AiState, enemy.AiGoal));

            // The depot, nearer, is no target the mission marks; without its mark, or destroyed, the enemy is none either.
            Targeting.TargetNearestEnemy(pilot);
            Assert.Equal(0x202, pilot.Target.Id);
            world.Players[Enemy].Flags &= ~(1 << 10);
            Targeting.CycleEnemyTarget(pilot, 1);
            Assert.Equal(0x1202, pilot.Target.Id);
            world.Players[Enemy].Flags |= 1 << 10;
            Targeting.CycleEnemyTarget(pilot, 1);
            Assert.Equal(0x202, pilot.Target.Id);
            enemy.KillMech(Pilot);
            Targeting.CycleEnemyTarget(pilot, 1);
            Assert.Equal(0x1202, pilot.Target.Id);
        }

        [Theory]
        [InlineData(4900, true)]
        [InlineData(5100, false)]
        public void ANavPointIsReachedInsideItsRadius(int away, bool reached)
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            SceneModel world = Mission();
            MechPilot pilot = Combat.LocalMech;
            SceneModel.NavPoint alpha = world.Navs[0];
            Assert.Equal(5000, alpha.Radius);
            alpha.Position = pilot.ObjectPosition + new Vector3Int(away, 0, 0);
            pilot.Target.Id = 0x100;
            Assert.True(Targeting.UpdateTarget(pilot));
            Assert.InRange(pilot.Target.Distance, away - 2, away + 2);
            Assert.Equal(reached, (alpha.TeamsReached & 1) != 0);
            Assert.Equal(reached, (alpha.Flags & (1 << 5)) != 0);
        }

        [Fact]
        public void WhenTheStarsLeaderFallsItsWingmanLeadsWithTheLeadersScript()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            SceneModel world = Mission();
            world.MissionOf(0).Objectives.RemoveAt(0);   // the star's home is then its own nav point, Alpha
            MechPilot wingman = Combat.MechOf(Wingman);
            Steps(1);
            StarOrders.RunStarCommand(MechPilot.AiFollow, 1);
            Assert.Equal(MechPilot.AiFollow, wingman.AiState);

            Combat.LocalMech.KillMech(Enemy);
            Assert.Equal(Wingman, world.TeamLeader(0));
            // No longer following, it takes up the leader's idle rules and heads for the star's home, nav Alpha.
            Steps(2);
            Assert.Equal((MechPilot.AiGoDirect, 0x100), (wingman.AiState, wingman.AiGoal));
        }

        [Fact]
        public void FleeingToWindowsQuitsAndAnEndedMissionIsLeftAtOnce()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Mission();
            Steps(1);
            MissionEnd.FledToWindows = true;
            Steps(1);
            Assert.True(MissionEnd.Ended);
            Assert.False(AiJobTests.Player.Quit);
            Steps(110);
            Assert.True(AiJobTests.Player.Quit);

            Mission();
            Steps(1);
            Combat.LocalMech.KillMech(Enemy);
            for (int i = 0; i < 200 && !MissionEnd.Ended; i++) Steps(1);
            Assert.True(MissionEnd.Ended);
            GameKeys.Run(GameKeys.MissionOver);
            Assert.NotNull(SimHandoff.MissionResults);
            AiJobTests.Player.Frame();
            Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }
    }
}
