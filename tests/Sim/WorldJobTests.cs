using Tests.Fixtures;
using Tests.Shell;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Sim
{
    /// <summary>
    /// The World scene's jobs from the Player's start: a mission launched from a shell, loaded by the World scene,
    /// played through the Player's input lines until it ends, and the shell back at the screen that launched it.
    /// </summary>
    public class WorldJobTests
    {
        /// <summary>The classic shell's folder with the duel in its archive.</summary>
        private static GameFolder Classic()
        {
            GameFolder folder = ClassicScreenTests.Folder();
            WorldWriter.Archive().Write(Path.Combine(folder.Game, "MW2.PRJ"));
            // Light mechs, each with a laser: a few hits destroy one.
            folder.Write("MEK/TBR00STD.MEK", WeaponsWriter.Mek(2, 2, new WeaponsWriter.Weapon(23)));
            return folder;
        }

        /// <summary>Frames until the World scene has loaded the mission and attached its mechs.</summary>
        private static void Loaded(Player.Player p_player)
        {
            Assert.Equal("World", SceneManager.GetActiveScene().name);
            RunUntil(p_player, () => !SimLoop.Loading && Combat.Mechs.Count > 0);
            Assert.Equal(2, Combat.Mechs.Count);
        }

        /// <summary>Frames until the mission is over and the scene <paramref name="p_scene"/> is up.</summary>
        private static void Ended(Player.Player p_player, string p_scene)
        {
            for (int i = 0; i < 2000 && SceneManager.GetActiveScene().name == "World" && !p_player.Quit; i++) p_player.Frame();
            Assert.Equal(p_scene, SceneManager.GetActiveScene().name);
        }

        /// <summary>Frames until the local mech has powered up.</summary>
        private static MechPilot PoweredUp(Player.Player p_player)
        {
            for (int i = 0; i < 600 && Combat.LocalMech.PowerState != 2; i++) p_player.Frame();
            Assert.Equal(2, Combat.LocalMech.PowerState);
            return Combat.LocalMech;
        }

        [Fact]
        public void TrialsMissionIsWalkedTargetedFoughtWonAndTheTrialsComeBack()
        {
            using var folder = Classic();
            Player.Player player = AiJobTests.Boot(new string[0], () => Boot(2));
            ClassicScreenTests.Shell.QuickTips = false;
            ClassicScreenTests.Click(player, 320, 350);
            ClassicScreenTests.Click(player, 300, 80);      // Cheddar
            ClassicScreenTests.Click(player, 300, 400, 20); // LAUNCH
            Loaded(player);
            MechPilot pilot = PoweredUp(player), enemy = Combat.MechOf(1);

            // Turned right and back to face the enemy, then throttled up and down: the mech walks off its nav point
            // towards the enemy.
            int heading = pilot.HeadingFixed;
            player.Apply("key D down");
            Run(player, 30);
            player.Apply("key D up");
            Run(player, 10);
            Assert.NotEqual(heading, pilot.HeadingFixed);
            player.Apply("key A down");
            Run(player, 30);
            player.Apply("key A up");
            Run(player, 10);
            player.Apply("key W down");
            Run(player, 30);
            player.Apply("key W up");
            Run(player, 10);
            Assert.True(pilot.SpeedValue > 0);
            player.Apply("key S down");
            Run(player, 30);
            player.Apply("key S up");
            Run(player, 30);
            Assert.True(Vector3.Distance(pilot.ObjectPosition, new Vector3(1000, 900, 2000)) > 100);

            // The nearest enemy targeted, the laser fired: it recycles.
            player.Apply("key E");
            Run(player, 6);
            Assert.Equal(0x201, pilot.Target.Id);
            player.Apply("key Enter down");
            Run(player, 6);
            player.Apply("key Enter up");
            Run(player, 6);
            Assert.Equal(1, Combat.Career.TeamShotsFired);
            Assert.Equal(0, pilot.Config.Weapons[0].State);

            // Fired again at each recycle, the laser's shots destroy the enemy: its objective done, the mission is won
            // and the Trials' screen comes back.
            int frame = 0;
            RunUntil(player, () => (enemy.PlayerFlags & 2) != 0, () => { if (++frame % 12 == 0) player.Apply(frame % 24 == 0 ? "key Enter down" : "key Enter up"); });
            Assert.True(Combat.Career.TeamHits > 0);
            Assert.Equal(1, Combat.Career.Kills[0, 1]);
            Ended(player, "MainMenu");
            Assert.Equal(1, Combat.World == null ? 1 : Combat.World.MissionOf(0).Objectives[0].Status);
            Assert.Equal(2, BitConverter.ToInt32(SimHandoff.MissionResults, 16));
            Run(player, 3);
            Assert.Equal(9, ClassicScreenTests.Screen);
        }

        /// <summary>The Trials' Cheddar launched from the shell and loaded.</summary>
        private static Player.Player TrialsLaunched()
        {
            Player.Player player = AiJobTests.Boot(new string[0], () => Boot(2));
            ClassicScreenTests.Shell.QuickTips = false;
            ClassicScreenTests.Click(player, 320, 350);
            ClassicScreenTests.Click(player, 300, 80);
            ClassicScreenTests.Click(player, 300, 400, 20);
            Loaded(player);
            return player;
        }

        /// <summary>The Trials' mission launched, its pilot powered up, Esc's main menu open and <paramref name="p_keys"/>
        /// pressed in it.</summary>
        private static Player.Player InMenu(params string[] p_keys)
        {
            Player.Player player = TrialsLaunched();
            PoweredUp(player);
            Tests.Cockpit.CockpitJobTests.Press(player, "Escape");
            Run(player, 12);
            Tests.Cockpit.CockpitJobTests.Press(player, p_keys);
            return player;
        }

        [Fact]
        public void ACadetScenarioIsWonAndCtrlQLeavesItForTraining()
        {
            using var folder = Classic();
            Player.Player player = AiJobTests.Boot(new string[0], () => ClassicScreenTests.ToClanHall("KERENSKY"));
            ClassicScreenTests.Click(player, 210, 340);
            ClassicScreenTests.Click(player, 540, 25, 15);
            Assert.StartsWith("tnw1SCN1 ", ClassicScreenTests.Launched());
            Loaded(player);

            // The enemy destroyed, the mission is over: Ctrl-Q leaves at once, the results written.
            Combat.MechOf(1).KillMech(0);
            for (int i = 0; i < 300 && !MissionEnd.Ended; i++) player.Frame();
            Assert.True(MissionEnd.Ended);
            player.Apply("key LeftCtrl down");
            player.Apply("key Q");
            Run(player, 2);
            player.Apply("key LeftCtrl up");
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Equal(2, BitConverter.ToInt32(SimHandoff.MissionResults, 16));
            Run(player, 3);
            Assert.Equal(13, ClassicScreenTests.Screen);
        }

        [Fact]
        public void LosingTheMechEndsTheMissionAsLost()
        {
            using var folder = Classic();
            Player.Player player = TrialsLaunched();
            Combat.LocalMech.KillMech(1);
            Ended(player, "MainMenu");
            Assert.True(Debris.LocalMechLost);
            Assert.False(MissionEnd.Resolved);
            Assert.NotEqual(2, BitConverter.ToInt32(SimHandoff.MissionResults, 16));
            Run(player, 3);
            Assert.Equal(9, ClassicScreenTests.Screen);
        }

        [Fact]
        public void ACommandLineRunPlaysTheMissionItNamesAndQuitsAtItsEnd()
        {
            using var folder = new GameFolder(WorldWriter.Archive());
            // Powered up, the pilot self-destructs (Ctrl-D): the mech lost, the mission is over and the run ends. The
            // frames keep to the wall clock, so the load (a thread-pool task, 8 ms a frame) is done long before frame 1500.
            string script = Path.Combine(folder.Root, "input.txt");
            File.WriteAllLines(script, new[] { "1500 key LeftCtrl down", "1500 key D down", "1510 key D up", "1510 key LeftCtrl up" });
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder.Root;
            try
            {
                var (code, errors) = RunPlayer(folder, "--scene", "World", "--realtime", "--input", script, "--frames", "6000", MissionWriter.Mission);
                Assert.Equal(0, code);
                Assert.DoesNotContain("Exception", errors);
            }
            finally { Environment.CurrentDirectory = before; }
            // A command-line run leaves its career record in the working folder when the mission's end quits it.
            Assert.True(File.Exists(Path.Combine(folder.Root, "MW2CAR.CFG")));
        }

        [Fact]
        public void AMissionWhoseFilesAreMissingShowsItsErrorAndLeavesWithoutACrash()
        {
            using var folder = Classic();
            MissionWriter.Archive().Write(Path.Combine(folder.Game, "MW2.PRJ"));
            List<string> logged = Logged(() =>
            {
                Player.Player player = AiJobTests.Boot(new string[0], () => Boot(2));
                ClassicScreenTests.Shell.QuickTips = false;
                ClassicScreenTests.Click(player, 320, 350);
                ClassicScreenTests.Click(player, 300, 80);
                ClassicScreenTests.Click(player, 300, 400, 20);
                Assert.Equal("World", SceneManager.GetActiveScene().name);
                RunUntil(player, () => SceneManager.GetActiveScene().name != "World");
                Run(player, 3);
            });
            Assert.DoesNotContain(logged, l => l.StartsWith("Exception"));
            Assert.Contains("Error: WorldScene: The mission chedscn1 isn't in the archive or the game folder.", logged);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.Equal(9, ClassicScreenTests.Screen);
        }

        [Fact]
        public void AGhostBearMissionFromTheMissionComputerIsWonAndTheDebriefMovesThePilotOn()
        {
            using var folder = new GameFolder(WorldWriter.Archive(("CLAIBRF1", ShellData.Brf1("Patrol.")),
                ("CLAIDBFS", ShellData.Brf1("Valley cleared.")), ("NEWCBRF1", ShellData.Brf1("Next trial.")))).Gbl();
            Player.Player player = AiJobTests.Boot(new string[0], () => GblShellTests.Roster(ShellData.GblPilot("ACE", 2)));
            GblShellTests.Choose(player, 0);
            GblShellTests.Click(player, 300, 300, 3);   // the mission computer
            GblShellTests.Click(player, 600, 100, 3);   // LAUNCH
            Assert.StartsWith("claiscn1 ", ClassicScreenTests.Launched());
            Loaded(player);

            Combat.MechOf(1).KillMech(0);
            Ended(player, "MainMenu");
            Run(player, 70);
            Assert.True(GblShellTests.Shown("Valley cleared."));
            GblShellTests.Click(player, 40, 180, 10);
            Assert.True(GblShellTests.Shown("Next trial."));
            Assert.Equal(3, BitConverter.ToInt32(File.ReadAllBytes(GameFiles.PilotRoster), 16));
        }

        [Fact]
        public void AnAcceptedMercenaryContractIsLaunchedWonAndItsResultsComeBack()
        {
            using var folder = new GameFolder(WorldWriter.Archive(
                ("CAMP", MercsWriter.Campaign("", 100000, new[] { "CON1" }, new[] { "tbr00std" }, "")),
                ("CON1", MercsWriter.Campaign("con1scn1", 200000, new string[0], new string[0], "GUARD THE DEPOT")),
                ("CON1DBFS", MercsWriter.Briefing("THE DEPOT STANDS")), ("CON1SCN1", WorldWriter.UserStarDuel()))).Mercs();
            Player.Player player = AiJobTests.Boot(new string[0], () => Boot(3));
            Tests.Mercs.MercsCampaignTests.Register(player);
            MercsGame game = MercsGame.Current;
            ClassicScreenTests.Click(player, 120, 180);     // OFFICE, COMPUTER, CONTRACTS, ACCEPT
            ClassicScreenTests.Click(player, 320, 200);
            ClassicScreenTests.Click(player, 320, 147);
            ClassicScreenTests.Click(player, 450, 450);
            ClassicScreenTests.Click(player, 550, 450);     // the computer's EXIT, the office's, TAKE OFF
            ClassicScreenTests.Click(player, 560, 450);
            ClassicScreenTests.Click(player, 320, 375);
            Assert.Equal("con1scn1", game.Scenario);
            int funds = game.Funds;
            // The player in the unit's mech, launched from the dock.
            game.Pilots[0].Mech = game.Mechs[0].Id;
            ShellMain.Instance.PostMessage(MercsShell.Message(MercsShell.LaunchSim), MercsShell.Message(MercsShell.Dock));
            Run(player, 2);
            Assert.Equal("con1scn1 -b=launch.scr", MercsHandoff.CmdLine);
            Loaded(player);
            int armor = game.Mechs[0].Variant.Armor[1].Front;

            // A shot on the right torso's front armor, then the enemy down.
            PoweredUp(player).ApplyDamage(1, 8 << 16, 2);
            Combat.MechOf(1).KillMech(0);
            Ended(player, "MainMenu");
            Run(player, 3);
            // MercsHandoff.Read: the results taken, the debrief of a success up with the funds and the salvage to take.
            Assert.Equal(MercsShell.Debrief, game.CurrentScreen);
            Assert.Equal(2, game.Record.Results[16]);
            Run(player, 60);
            Assert.NotNull(ClassicScreenTests.Shown("THE DEPOT STANDS"));
            Assert.NotNull(ClassicScreenTests.Shown("Funds: "));
            Assert.NotNull(ClassicScreenTests.Shown("Plain button SALVAGE"));
            // The enemy's wreck waits to be salvaged; the unit's mech is taken back from the MEK the mission end
            // rewrote, its armor lower for the repairs.
            Assert.Equal("TBR00", Assert.Single(game.DynamicSalvage).Mek);
            Assert.Single(MercsSalvage.Load(game));
            Assert.False(game.Mechs[0].Written);
            Assert.Equal(armor - 2, game.Mechs[0].Variant.Armor[1].Front);
            Assert.False(File.Exists(Path.Combine(GameFiles.MekFolder, game.Mechs[0].File)));
        }

        [Fact]
        public void TheInMissionMenusAbortEjectsThePilotAndEndsTheMission()
        {
            using var folder = Classic();
            // Abort Mission, then its Accept.
            Player.Player player = InMenu("Enter", "DownArrow", "Enter");
            Ended(player, "MainMenu");
            Assert.True(Debris.LocalMechLost);
            Run(player, 3);
            Assert.Equal(9, ClassicScreenTests.Screen);
        }

        [Fact]
        public void FleeToWindowsDestroysTheMechWithoutAnEjectAndEndsTheProgram()
        {
            using var folder = Classic();
            // Flee to Windows, the fifth item, then its Accept.
            Player.Player player = InMenu("Digit5", "DownArrow", "Enter");
            Ended(player, "World");
            Assert.True(player.Quit && Debris.LocalMechLost);
            // The career record kept: the mission's outcome, not 2 (ejected).
            Assert.Equal(1, File.ReadAllBytes(GameFiles.SimFile("MW2CAR.CFG"))[29]);
        }
    }
}
