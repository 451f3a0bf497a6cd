using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>Ghost Bear's Legacy's shell, booted through the Player on a GBL fixture folder (gamefolder.txt keeps GBL
    /// as the last game) and clicked through: the title room, the roster, the main-menu rooms, the mission computer, the
    /// combat simulator, the launch and the debrief.</summary>
    public class GblShellTests
    {
        /// <summary>A Ghost Bear's Legacy folder whose archive holds each text as a story BWD ("XXXXBRF1" / "XXXXDBFS"...)
        /// named in the BWD name table.</summary>
        internal static GameFolder GblFolder(params (string name, string text)[] texts)
        {
            PrjWriter prj = GameFolder.Archive();
            foreach (var (name, text) in texts) prj.Add("BWD", name + ".BWD", ShellData.Brf1(text));
            return new GameFolder(prj.Table(14, texts.Select((t, i) => (t.name, i + 1)).ToArray())).Gbl();
        }

        /// <summary>A click at a shell pixel (from the top-left), then frames.</summary>
        internal static void Click(Player.Player player, int x, int y, int frames = 2)
        {
            player.Apply("click " + x + " " + (480 - y));
            Run(player, frames);
        }

        /// <summary>The background up: the fixture fills each with its own item number.</summary>
        internal static int Background() => ShellMain.Instance.View.SaveRegion(0, 0, 1, 1).Pixels[0];

        internal static bool Shown(string text) => UnityEngine.Object.FindObjectsOfType<ShellImage>().Any(i => i.name.StartsWith(text));

        /// <summary>The sound of that name playing on the shell, or null.</summary>
        internal static AudioSource Playing(string clip) =>
            ShellMain.Instance.GetComponents<AudioSource>().FirstOrDefault(s => s.isPlaying && s.clip != null && s.clip.name == clip);

        /// <summary>Boots on the title room with the roster file holding the pilots, and goes through Registration to
        /// the roster.</summary>
        internal static Player.Player Roster(params byte[][] pilots)
        {
            Player.Player player = Boot(2);
            if (pilots.Length > 0) File.WriteAllBytes(GameFiles.PilotRoster, GameData.Cat(pilots));
            Click(player, 320, 200, 3);
            return player;
        }

        /// <summary>Picks a roster row and accepts: the pilot's main-menu room comes up.</summary>
        internal static void Choose(Player.Player player, int row)
        {
            Click(player, 100, 100 + 35 * row);
            Click(player, 344, 460, 3);
        }

        /// <summary>Launches from the screen up (its launch button at x, y), the sim ends with the outcome (2 a success)
        /// and the player's mech kills, and the shell comes back; the hand-off's command line.</summary>
        internal static string Fly(Player.Player player, int x, int y, int outcome, int kills)
        {
            Click(player, x, y, 3);
            string line = ClassicScreenTests.Launched();
            SimHandoff.MissionResults = GameData.Ints(0, 0, 0, 0, outcome);
            SimHandoff.CareerRecord = GameData.Cat(new byte[30], GameData.Shorts((short)kills), new byte[182]);
            ShellMain.ReturnFromSim();
            Run(player, 3);
            return line;
        }

        [Fact]
        public void TitleRoomLeadsToTheRosterWhosePilotsAreKeptForTheNextStart()
        {
            using var folder = GblFolder();
            folder.Write("SMK/aintro01.smk", ShellData.Smk(400, 70, 10, 100));
            folder.Write("SMK/agball02.smk", ShellData.Smk(640, 480, 10, 100));
            Player.Player player = Boot(2);
            Assert.Equal(1, Background());
            Assert.True(ShellVideo.IsPlaying(1));
            Assert.NotNull(Playing("GBL DATABASE 51"));

            // Registration: the roster's movie, then the roster.
            Click(player, 320, 200);
            Assert.True(ShellVideo.IsPlaying(0));
            Run(player, 70);
            Assert.Equal(18, Background());

            // An empty row takes a new name, which is listed and kept; Delete asks first.
            for (int row = 0; row < 2; row++)
            {
                Click(player, 100, 100 + 35 * row);
                player.Apply("type " + (row == 0 ? "ACE" : "BOB"));
                player.Apply("key Enter");
                Run(player, 2);
            }
            Assert.True(Shown("ACE   Mission 1"));
            Assert.True(Shown("> BOB   Mission 1"));
            Click(player, 100, 460);
            player.Apply("key Enter");
            Run(player, 3);
            Assert.False(Shown("> BOB"));
            Assert.Equal(ShellData.GblPilot("ACE", 0), File.ReadAllBytes(GameFiles.PilotRoster));

            // The pilot picked and accepted: the main-menu room of the first mission's stage.
            Choose(player, 0);
            Assert.Equal(13, Background());

            player = Boot(2);
            Click(player, 320, 200, 70);
            Assert.True(Shown("ACE   Mission 1"));

            // The game chosen on the command line, over the classic game gamefolder.txt keeps: the title room's movies.
            File.WriteAllText(Path.Combine(folder.Data, "gamefolder.txt"), folder.Game + "\n");
            var (code, errors) = RunPlayer(folder, "--frames", "3", "-game=GhostBearsLegacy", "-gamefolder=" + folder.Game);
            Assert.Equal(0, code);
            Assert.Contains("SMK/aintro03.smk could not be played", errors);
        }

        [Fact]
        public void TheMainMenuRoomIsThePilotsStagesAndEachExitGoesWhereItSays()
        {
            using var folder = GblFolder(("CLAIBRF1", "Patrol."));
            Player.Player player = Roster(ShellData.GblPilot("ACE", 2), ShellData.GblPilot("BOB", 3), ShellData.GblPilot("CID", 0));
            Choose(player, 0);
            Assert.Equal(11, Background());
            Assert.NotNull(GameObject.Find("v1.0"));

            // The mission computer and the combat simulator, each left by its exit; the easter egg isn't there yet.
            foreach (var (x, y, screen, exitX, exitY) in new[] { (300, 300, 14, 40, 180), (460, 320, 9, 450, 414) })
            {
                Click(player, x, y, 3);
                Assert.Equal(screen, Background());
                Click(player, exitX, exitY, 3);
                Assert.Equal(11, Background());
            }
            List<string> logged = Logged(() => Click(player, 105, 250, 3));
            Assert.Contains("Log: GblShell: the easter egg (0x4b1a0) isn't ported yet", logged);
            Assert.Equal(11, Background());

            // Register goes back to the roster; the other stages' rooms have no way back there. Exit asks first.
            Click(player, 180, 250, 3);
            Assert.Equal(18, Background());
            Choose(player, 1);
            Assert.Equal(12, Background());
            Click(player, 560, 200);
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("click 360 210");
            Run(player, 3);
            Assert.False(player.Quit);
            Click(player, 560, 200);
            player.Apply("key Enter");
            Run(player, 3);
            Assert.True(player.Quit);

            player = Roster();
            Choose(player, 2);
            Assert.Equal(13, Background());
        }

        [Fact]
        public void TheMissionComputerBriefsSpeaksSetsTheStarAndLaunches()
        {
            using var folder = GblFolder(("CLAIBRF1", "Patrol the valley."));
            folder.Write("DBSOUND.MW2", ShellData.Database(new Dictionary<int, byte[]> { [3] = ShellData.Wav(2205) }));
            Player.Player player = Roster(ShellData.GblPilot("ACE", 2));
            Choose(player, 0);
            Click(player, 300, 300, 30);
            Assert.Equal(14, Background());
            Assert.True(Shown("Patrol"));

            // The talking head speaks the mission's voice from DBSOUND.MW2.
            Click(player, 24, 360);
            Assert.NotNull(Playing("GBL mission computer 3"));

            // The star's rows: in the first stage the arrows step through the chassis, down from the list's start
            // to its end (the mission computer's 24).
            Assert.Equal(new[] { "Grizzly", "Firemoth", "Incubus" }, Rows());
            Click(player, 409, 330);
            Click(player, 348, 367);
            Assert.Equal(new[] { "Summoner", "Stone Rhino", "Incubus" }, Rows());

            // Launch: the pilot and the star are kept, and the hand-off is written for the World scene.
            Assert.StartsWith("claiscn1 -b=launch.scr -of=", Fly(player, 600, 100, 2, 0));
            byte[] kept = File.ReadAllBytes(GameFiles.PilotRoster);
            Assert.Equal((1, 1), (BitConverter.ToInt32(kept, 24), BitConverter.ToInt32(kept, 28)));
            Assert.Equal(("smn00std", "bhm00std"), (ShellBwd.ReadString(kept, 56, 16), ShellBwd.ReadString(kept, 92, 16)));
        }

        /// <summary>The star rows' texts, top to bottom.</summary>
        private static string[] Rows() => UnityEngine.Object.FindObjectsOfType<ShellImage>()
            .Where(i => i.transform.parent == ShellMain.Instance.View.Overlay && ((RectTransform)i.transform).anchoredPosition.x == 345)
            .OrderBy(i => -((RectTransform)i.transform).anchoredPosition.y).Select(i => i.name).ToArray();

        private static readonly string[] SimulatorScenarios =
            { "jackscn1", "chedscn1", "edamscn1", "provscn1", "goudscn1", "colbscn1", "goatscn1", "whizscn1", "swisscn1" };

        [Fact]
        public void TheCombatSimulatorPicksOneOfItsNineScenariosLinksToTheMechLabAndLaunches()
        {
            using var folder = GblFolder(SimulatorScenarios.Select(s => (s.Substring(0, 4).ToUpperInvariant() + "DBFS", "Simulation over.")).ToArray());
            Player.Player player = Roster(ShellData.GblPilot("ACE", 2));
            Choose(player, 0);
            Click(player, 460, 320, 3);
            Assert.Equal(9, Background());
            Assert.Contains(ShellMain.Instance.Scenario, SimulatorScenarios);
            Assert.NotNull(Playing("GBL combat simulator 7a"));

            // The mech lab in its simulator mode, and back.
            Click(player, 210, 418, 3);
            Assert.Equal(10, Background());
            Click(player, 68, 450, 3);
            Assert.Equal(9, Background());

            // Launch, and a debrief that leaves the campaign as it was, back to the simulator.
            string scenario = ShellMain.Instance.Scenario;
            Assert.StartsWith(scenario + " -b=launch.scr", Fly(player, 540, 40, 2, 3));
            Assert.Equal(14, Background());
            Assert.True(Shown("Simulation over."));
            Click(player, 40, 180, 3);
            Assert.Equal(9, Background());
            byte[] kept = File.ReadAllBytes(GameFiles.PilotRoster);
            Assert.Equal((2, 0), (BitConverter.ToInt32(kept, 16), BitConverter.ToInt32(kept, 20)));
        }

        [Fact]
        public void TheDebriefFollowsTheWinMoviesAndTheLastMissionsWinEndsOnTheFinale()
        {
            using var folder = GblFolder(("CLAIBRF1", "Patrol."), ("CLAIDBFS", "Valley cleared."), ("NEWCBRF1", "Next trial."),
                ("BRANBRF1", "The platform."), ("BRANDBFS", "Platform down."));
            folder.Write("DBSOUND.MW2", ShellData.Database(new Dictionary<int, byte[]> { [25] = ShellData.Wav(2205) }));
            folder.Write("SMK/mraid.smk", ShellData.Smk(640, 480, 10, 100));
            folder.Write("SMK/mend.smk", ShellData.Smk(640, 480, 10, 100));
            Player.Player player = Roster(ShellData.GblPilot("ACE", 2), ShellData.GblPilot("BOB", 16, 1));
            Choose(player, 0);
            Click(player, 300, 300, 3);

            // A won mission: its win movie, then the debrief with the mission's voice; then the next mission's briefing.
            Fly(player, 600, 100, 2, 0);
            Assert.True(ShellVideo.IsPlaying(0));
            Run(player, 70);
            Assert.Equal(14, Background());
            Assert.True(Shown("MISSION SUCCESSFUL"));
            Assert.True(Shown("Valley cleared."));
            Assert.NotNull(Playing("GBL debrief 19"));
            Click(player, 40, 180, 10);
            Assert.True(Shown("Next trial."));

            // The platform's fall is the story's end ("mend" first among its win movies); a pilot who failed a mission
            // on the way has won the game: the main-menu room, and the finale there.
            player = Roster();
            Choose(player, 1);
            Click(player, 300, 300, 3);
            Fly(player, 600, 100, 2, 0);
            Assert.True(ShellVideo.IsPlaying(0));
            Run(player, 70);
            Assert.True(Shown("Platform down."));
            Click(player, 40, 180, 5);
            Assert.Equal(11, Background());
            Click(player, 300, 300);
            player.Apply("key Enter");
            Run(player, 3);
            Assert.True(ShellVideo.IsPlaying(0));
            Run(player, 70);
            Assert.Equal(11, Background());
        }
    }
}
