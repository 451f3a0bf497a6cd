using System.Text;
using Tests.Fixtures;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Sim
{
    /// <summary>
    /// The mission's AI, its star's orders, targeting, objectives and its end, run through the simulation's steps
    /// (SimLoop.RunStep) on the mission the fixtures write: the player's Timber Wolf (0) leading a wingman (1) in
    /// star 0, an enemy (2) leading star 1, nav points Alpha and Bravo the stars' homes and Charlie to reach.
    /// </summary>
    public class AiJobTests
    {
        internal const int Pilot = 0, Wingman = 1, Enemy = 2;

        internal static Player.Player Player;

        /// <summary>The World scene with the mission, launched as the shell leaves it (mw2prm.cfg), or run from the
        /// command line when it names the mission; loaded, the local pilot in mech 0.</summary>
        internal static SceneModel Mission(params string[] commandLine) =>
            Loaded(Launched(MissionWriter.Mission + " -b=launch.scr", commandLine));

        /// <summary>The Player booted on the World scene with <paramref name="p_commandLine"/> as the simulation's, and the
        /// shell's mw2prm.cfg launching <paramref name="p_launch"/> (written once the Player has booted: where it goes
        /// follows the game and edition the boot starts on); a frame run.</summary>
        internal static Player.Player Launched(string p_launch, params string[] p_commandLine) => Boot(p_commandLine, () =>
        {
            Player.Player player = global::Player.Player.Parse(new[] { "--scene", "World" });
            player.Boot();
            File.WriteAllBytes(GameFiles.SimFile("mw2prm.cfg"), GameData.Cat(new byte[576],
                Encoding.ASCII.GetBytes(p_launch), new byte[SimHandoff.Size - 576 - p_launch.Length]));
            player.Frame();
            return player;
        });

        /// <summary>Boots the Player with the simulation's command line as the game reads it, the test host's own
        /// arguments left out.</summary>
        internal static Player.Player Boot(string[] p_commandLine, Func<Player.Player> p_boot) =>
            MissionJobTests.WithCommandLine(p_commandLine, () =>
            {
                Player.Player player = p_boot();
                Assert.Equal(p_commandLine.Length > 0, SimCommandLine.Active);
                return player;
            });

        /// <summary>Frames until the World scene has loaded the mission and attached its three mechs.</summary>
        internal static SceneModel Loaded(Player.Player p_player)
        {
            Player = p_player;
            Tests.Shell.ShellStartTests.RunUntil(Player, () => !SimLoop.Loading && Combat.Mechs.Count > 0);
            SceneModel world = Combat.World;
            Assert.Equal(3, Combat.Mechs.Count);
            return world;
        }

        internal static void Steps(int count)
        {
            for (int i = 0; i < count; i++) SimLoop.RunStep(null);
        }

        [Fact]
        public void AiMechsPatrolTheirHomeFindTheirEnemyCloseInAndFire()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            SceneModel world = Mission();
            MechPilot wingman = Combat.MechOf(Wingman), enemy = Combat.MechOf(Enemy);
            Steps(1);
            // The enemy heads for its star's home, nav Bravo; the wingman has the enemy inside its 800 m alert range.
            Assert.Equal((MechPilot.AiGoDirect, 0x101), (enemy.AiState, enemy.AiGoal));
            Assert.Equal((MechPilot.AiTargetState, 0x202), (wingman.AiState, wingman.AiGoal));
            int far = wingman.Target.Distance;

            Steps(300);
            // Standing on Bravo, the enemy patrols four nav points of its own round it.
            Assert.Equal((MechPilot.AiPatrol, 0x101), (enemy.AiState, enemy.AiGoal));
            Assert.Equal(4, world.Navs.Count(n => n.Owner == (Enemy | 0x200) && n.Used != 0));
            Assert.Equal(0x100, enemy.AiTarget & 0xF00);
            Assert.True(wingman.Target.Distance < far);

            Steps(1500);
            // In range both maneuver and fire; the wingman's shots count for the pilot's team.
            Assert.Equal((MechPilot.AiAttack, MechPilot.AiAttack, 0x200), (wingman.AiState, enemy.AiState, enemy.AiGoal & 0xF00));
            Assert.True(Combat.Career.TeamShotsFired > 0);
        }

        [Fact]
        public void TheCommandComputersOrdersReachThePointsWingman()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Mission();
            MechPilot pilot = Combat.LocalMech, wingman = Combat.MechOf(Wingman);
            Assert.Equal((2, Wingman, -1), (StarOrders.GetLocalStarSize(), StarOrders.FindStarSlotPlayer(1), StarOrders.FindStarSlotPlayer(2)));
            Steps(1);

            // Join formation, point 2: the wingman follows the pilot and leaves the enemy be.
            StarOrders.RunStarCommand(MechPilot.AiFollow, 1);
            Assert.Equal((MechPilot.AiFollow, Pilot | 0x200), (wingman.AiState, wingman.AiGoal));
            Steps(200);
            Assert.Equal(MechPilot.AiFollow, wingman.AiState);

            // Attack my target, the whole star: the pilot's target, the enemy.
            Targeting.TargetNearestEnemy(pilot);
            StarOrders.RunStarCommand(MechPilot.AiTargetState, 0);
            Assert.Equal((MechPilot.AiTargetState, 0x202, 17), (wingman.AiState, wingman.AiGoal, wingman.AiFlags & 17));

            // A point without a mate takes no order; engage at will turns the wingman's own choice on; shutdown powers it down.
            StarOrders.RunStarCommand(MechPilot.AiFollow, 2);
            Assert.Equal(MechPilot.AiTargetState, wingman.AiState);
            StarOrders.RunStarCommand(MechPilot.AiAttack, 1);
            Assert.Equal(1, wingman.EngageAtWill);
            StarOrders.RunStarCommand(MechPilot.AiShutdown, 1);
            Assert.Equal((MechPilot.AiShutdown, 16), (wingman.AiState, wingman.PlayerFlags & 16));
        }

        [Fact]
        public void ThePilotTargetsTheNearestEnemyTheOneAtTheReticleANavPointAndFliesThereOnAutopilot()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            SceneModel world = Mission();
            MechPilot pilot = Combat.LocalMech;
            Steps(1);
            // The enemy's depot stands nearer, but the mission marks it no target: the nearest enemy is the mech.
            Targeting.TargetNearestEnemy(pilot);
            Assert.Equal(0x202, pilot.Target.Id);
            Targeting.CycleFriendlyTarget(pilot, 1);
            Assert.Equal(0x201, pilot.Target.Id);
            // The depot, which no key cycles to, under the reticle: targeted at the first try.
            pilot.PilotAimedShape = world.ThingShape(0);
            Targeting.TargetAtReticle(pilot);
            Assert.Equal(0x400, pilot.Target.Id);
            // The enemy under the reticle.
            pilot.PilotAimedShape = Combat.MechOf(Enemy).RootShape;
            Targeting.TargetAtReticle(pilot);
            Assert.Equal((0x202, true), (pilot.Target.Id, pilot.ReticleTargeting));

            // The star's own nav point, Alpha, under the pilot's feet; on autopilot to it, then past it.
            Targeting.CycleNavTarget(pilot, 1, false);
            Assert.Equal(0x100, pilot.Target.Id);
            Steps(100);
            Player.Apply("key LeftCtrl down");
            Player.Apply("key A down");
            InputMap.PollFrame();
            Steps(2);
            Assert.Equal(1, pilot.Autopilot);
            Assert.NotEqual(0, world.Navs[0].TeamsReached & 1);
        }

        [Fact]
        public void DestroyingTheEnemyWinsTheMissionAndTheClassicShellComesBack()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            SceneModel world = Mission();
            world.MissionOf(0).Objectives.RemoveAt(0);
            Steps(1);
            Combat.MechOf(Enemy).KillMech(Pilot);
            for (int i = 0; i < 200 && !MissionEnd.Resolved; i++) Steps(1);
            Steps(1);
            Assert.Equal(1, world.MissionOf(0).Objectives[0].Status);
            Assert.True(MissionEnd.Resolved && MissionEnd.Ended);
            Assert.Equal("World", SceneManager.GetActiveScene().name);

            // The end's delay runs out: the career record, the results, then the shell's scene.
            for (int i = 0; i < 200 && SimHandoff.MissionResults == null; i++) Steps(1);
            Assert.True(File.Exists(GameFiles.SimFile("MW2CAR.CFG")));
            Assert.Equal(2, BitConverter.ToInt32(SimHandoff.MissionResults, 16));
            Assert.NotNull(SimHandoff.CareerRecord);
            Tests.Shell.ShellStartTests.Run(Player, 1);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void ACommandLineRunQuitsWhenTheLocalMechIsLost()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Mission(MissionWriter.Mission);
            Steps(1);
            Combat.LocalMech.KillMech(Enemy);
            Steps(150);
            Assert.True(MissionEnd.Ended);
            Assert.False(MissionEnd.Resolved);
            Assert.True(Player.Quit);
            Assert.NotNull(SimHandoff.MissionResults);
        }
    }
}
