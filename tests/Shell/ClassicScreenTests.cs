using Tests.Fixtures;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.Fixtures.ShellData.Chapter;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The classic campaign's screens, clicked through from the main menu on a fixture folder.</summary>
    public class ClassicScreenTests
    {
        /// <summary>A game folder with the classic screens' items, the missions' briefings, a Wolf archive and the movies
        /// the screens wait on (the landing movie ten seconds long, the others a few frames).</summary>
        internal static GameFolder Folder()
        {
            (string name, byte[] data)[] bwds =
            {
                ("chedbrf2", ShellData.Brf2("Cheddar", (100, new[] { "tbr00std", "mdg00std", "frm00std" }), (6, 100, new[] { "drw00std", "ktf00std" }))),
                ("yellbrf2", ShellData.Brf2("Pyre Light", (100, new[] { "tbr00std" }), (4, 100, new[] { "jnr00std" }))),
                ("sablbrf2", ShellData.Brf2("Sable Flame", (100, new[] { "mdg00std" }), (4, 100, new[] { "jnr00std" }))),
                ("oranbrf2", ShellData.Brf2("Flame Tongue", (100, new[] { "tbr00std" }), (4, 100, new[] { "jnr00std" }))),
                ("YELLBRF1", ShellData.Brf1("PYRE LIGHT\\nBurn the depot.\\n\\sSITUATION REPORT")),
                ("ORANBRF1", ShellData.Brf1("FLAME TONGUE")),
                ("SABLBRF1", ShellData.Brf1("SABLE FLAME")),
            };
            PrjWriter prj = GameFolder.Archive();
            foreach (var (name, data) in bwds) prj.Add("BWD", name.ToUpperInvariant() + ".BWD", data);
            prj.Table(14, bwds.Select((b, i) => (b.name, i + 1)).ToArray());
            var folder = new GameFolder(prj);
            folder.Write("DATABASE.MW2", ShellData.Classic());
            folder.Write("ARCHWO.MW2", ShellData.Database(
                GameData.Cat(Title("WOLF"), Picture(3), Text("see \\a00Wolves more\\sSECOND PAGE"), Topic(2, "Wolves"), End),
                GameData.Cat(Title("WOLVES"), Text("ABOUT WOLVES"), End),
                ShellData.Shape(20, 10, 15)));
            folder.Write("SMK/awoland.smk", ShellData.Smk(8, 8, 100, 100));
            foreach (string movie in new[] { "awoholop", "awotrndr", "awobrief" }) folder.Write("SMK/" + movie + ".smk", ShellData.Smk(8, 8, 3, 50));
            return folder;
        }

        internal static ShellMain Shell => ShellMain.Instance;

        /// <summary>The background up: its item, as the fixture's pictures carry it in colour 2.</summary>
        internal static int Screen => Shell.View.Palette[2].r / 4;

        /// <summary>A click at a shell pixel (from the top-left), then some frames.</summary>
        internal static void Click(Player.Player player, int x, int y, int frames = 3)
        {
            player.Apply("click " + x + " " + (480 - y));
            Run(player, frames);
        }

        /// <summary>A text or typed line shown, by its start.</summary>
        internal static ShellImage Shown(string start) =>
            UnityEngine.Object.FindObjectsOfType<ShellImage>().FirstOrDefault(i => i.name.StartsWith(start, StringComparison.Ordinal));

        /// <summary>The shell booted with one pilot on the roster, taken through the Wolf roster to its clan hall,
        /// without quick tips.</summary>
        internal static Player.Player ToClanHall(string callsign)
        {
            Player.Player player = Boot(2);
            Shell.QuickTips = Shell.ShowDialogs = false;
            File.WriteAllBytes(GameFiles.PilotRoster, ShellData.Roster((0, callsign, 0)));
            Click(player, 530, 300);
            Click(player, 10, 10);
            Click(player, 343, 462);
            Assert.Equal(11, Screen);
            return player;
        }

        /// <summary>The World scene asked for, and the command line of the hand-off written for it.</summary>
        internal static string Launched()
        {
            Assert.Equal("World", SceneManager.GetActiveScene().name);
            Assert.True(SimHandoff.Parse(File.ReadAllBytes(GameFiles.SimFile("mw2prm.cfg"))));
            return SimHandoff.CmdLine;
        }

        [Fact]
        public void TrialsLaunchWithTheMissionClansMechsAndFormationsPicked()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Shell.QuickTips = false;
            Click(player, 320, 350);
            Assert.Equal(9, Screen);
            Assert.Equal("jackscn1", Shell.Scenario);
            Click(player, 300, 80);     // the mission: the next one, with its stars
            Assert.Equal("Cheddar", StarState.MissionName);
            Assert.NotNull(Shown("Timber Wolf"));
            Click(player, 80, 280);     // the player's clan: the next but the rival's
            Click(player, 550, 400);    // the rival's: the next but the player's
            Click(player, 50, 130);     // the first mech: the next chassis
            Assert.NotNull(Shown("Gargoyle"));
            Click(player, 50, 187);     // the player's formation: the next
            Click(player, 476, 312);    // the enemy's: the one before
            Click(player, 300, 400, 20); // LAUNCH, once its sound has played

            Assert.Equal("chedscn1 -b=launch.scr -of=echelonr -oe=wedge", Launched());
            Assert.Equal(("grg00std", 10), (SimHandoff.PlayerStar.Mechs[0].Variant, SimHandoff.PlayerStar.Mechs[0].Chassis));
            Assert.Equal(2, SimHandoff.EnemyStar.Count);
            string map = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(GameFiles.SimFile("instmap1.bwd")));
            Assert.Contains("l1gostbr", map);
            Assert.Contains("l1smojag", map);
            Assert.Contains("grg00std", File.ReadAllText(GameFiles.SimFile("userstar.bwd")));
            Assert.Contains("ktf00std", File.ReadAllText(GameFiles.SimFile("en05star.bwd")));
        }

        [Fact]
        public void WolfLandsOnItsRosterWhereANewCallsignIsKeptAndAnEmptyOneRefused()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Click(player, 530, 300);
            Assert.True(ShellVideo.IsPlaying(0));
            Assert.Equal(8, Screen);
            Click(player, 10, 10);      // a click skips the landing
            Assert.True(ShellFullscreenVideo.LastSkipped);
            Assert.Equal(17, Screen);
            player.Apply("key Enter");  // the quick tips box
            Run(player, 2);
            Assert.Equal(0, ShellDialog.OpenCount);

            Click(player, 100, 100);    // an empty slot asks for a callsign
            player.Apply("type ace");
            Run(player, 1);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.NotNull(Shown("ACE"));
            Click(player, 100, 130);    // another, left empty: no pilot
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Null(PilotRoster.CurrentPilot);
            Assert.Equal(0, PilotRoster.Pilots[1].InUse);
            Click(player, 100, 100);
            Click(player, 343, 462);    // ACCEPT
            Assert.Equal(11, Screen);
            Assert.Equal("ACE", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(GameFiles.PilotRoster), 40, 3));

            player = Boot(2);
            Click(player, 530, 300);
            Click(player, 10, 10);
            Assert.NotNull(Shown("ACE"));
            Assert.Equal("ACE", PilotRoster.CurrentPilot.Callsign);
        }

        [Fact]
        public void JadeFalconRosterShowsPilotInfoAndDeletesOnlyWhenConfirmed()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            Shell.ShowDialogs = false;
            File.WriteAllBytes(GameFiles.PilotRoster, ShellData.Roster((10, "VETERAN", 2)));
            Click(player, 100, 300);    // no landing movie: straight to the roster
            Assert.Equal(24, Screen);
            Assert.NotNull(Shown("Mirror Cage"));
            Click(player, 468, 415);    // LAUNCH OLD MISSION: the missions won
            Assert.NotNull(Shown("Arkham Bridge"));
            Assert.Null(Shown("Mirror Cage"));
            Click(player, 468, 415);    // PILOT INFO: the record again
            Assert.NotNull(Shown("RANK"));
            Assert.Null(Shown("Arkham Bridge"));

            Click(player, 121, 462);    // DELETE MECHWARRIOR asks first: No keeps the pilot
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("click 360 210");
            Run(player, 3);
            Assert.NotNull(Shown("VETERAN"));
            Click(player, 121, 462);
            player.Apply("click 260 210");
            Run(player, 3);
            Assert.Null(Shown("VETERAN"));
            Assert.Null(PilotRoster.CurrentPilot);
        }

        [Fact]
        public void ClanHallButtonsLeadWhereTheirCodeSays()
        {
            using var folder = Folder();
            Player.Player player = ToClanHall("KERENSKY");
            (int x, int y, int frames, int screen)[] steps =
            {
                (210, 340, 3, 13), (30, 300, 3, 11),    // CADET TRAINING, and its way back
                (400, 350, 15, 12), (320, 460, 3, 11),  // ARCHIVE after its movie, and its EXIT
                (50, 330, 3, 14), (60, 240, 3, 11),     // READY ROOM, and its way back
                (140, 430, 3, 17), (343, 462, 3, 11),   // REGISTER: the roster, and ACCEPT
                (320, 20, 3, 8),                        // EXIT: the main menu
            };
            foreach (var (x, y, frames, screen) in steps)
            {
                Click(player, x, y, frames);
                Assert.Equal(screen, Screen);
            }
        }

        [Fact]
        public void EachCadetScenarioLaunchesAndTheShellComesBackToTraining()
        {
            using var folder = Folder();
            Player.Player player = ToClanHall("KERENSKY");
            Click(player, 210, 340);
            for (int i = 0; i < 6; i++)
            {
                Click(player, 540, 25 + 25 * i, 15);    // the scenario, after the trainer's door
                Assert.StartsWith(CadetTrainingScreen.TrainingScenarios[0][i] + " -b=launch.scr -of=", Launched());
                ShellMain.ReturnFromSim();
                Run(player, 3);
                Assert.Equal(13, Screen);
            }
        }

        [Fact]
        public void ArchivePagesThroughItsChapterPictureAndTopicLinks()
        {
            using var folder = Folder();
            Player.Player player = ToClanHall("KERENSKY");
            Click(player, 400, 350, 40);
            Assert.Equal(12, Screen);
            Assert.NotNull(Shown("WOLF"));
            Assert.NotNull(Shown("see \\aWolves"));
            // The page's picture, in the middle of the screen.
            string shot = Path.Combine(folder.Root, "archive.png");
            player.Apply("shot " + shot);
            var png = new Texture2D(2, 2);
            png.LoadImage(File.ReadAllBytes(shot));
            Assert.Equal(Shell.View.Palette[15], (Color32)png.GetPixel(325, 479 - 243));

            Click(player, 518, 388, 20);    // NEXT PAGE
            Assert.NotNull(Shown("SECOND PAGE"));
            Assert.Null(Shown("see"));
            Click(player, 440, 388, 30);    // PREV PAGE
            Assert.NotNull(Shown("see"));
            Click(player, 120, 72, 20);     // the link: its topic's chapter
            Assert.NotNull(Shown("WOLVES"));
            Assert.NotNull(Shown("ABOUT WOLVES"));
            Click(player, 92, 384, 20);     // BACK: the chapter again
            Assert.NotNull(Shown("WOLF"));
            Assert.Null(Shown("WOLVES"));
            Click(player, 518, 388);
            Click(player, 92, 384);         // BACK: to the chapter's first page, then out
            Assert.Equal(12, Screen);
            Click(player, 92, 384);
            Assert.Equal(11, Screen);
            Click(player, 400, 350, 15);
            Click(player, 320, 460);        // EXIT
            Assert.Equal(11, Screen);
        }

        [Fact]
        public void ReadyRoomPicksAMissionAndLeadsToBriefingMechLabAndStarConfig()
        {
            using var folder = Folder();
            Player.Player player = ToClanHall("FREEBIRTHTOAD");
            Click(player, 50, 330);
            Assert.Equal(14, Screen);
            Assert.Equal("Pyre Light", StarState.MissionName);
            Assert.NotNull(Shown("IRENE"));     // every mission, for this callsign
            Click(player, 430, 370);            // MECH LAB: no movie for the mech, straight on
            Assert.Equal(15, Screen);
            Assert.NotNull(Shown("CALLSIGN: FREEBIRTHTOAD"));
            Click(player, 100, 457);            // its EXIT
            Assert.Equal(14, Screen);
            Click(player, 535, 445);            // STAR CONFIG
            Assert.Equal(15, Screen);
            Assert.NotNull(Shown("Echelon Left"));
            Click(player, 100, 457);            // EXIT CONFIG
            Assert.Equal(14, Screen);
            Click(player, 460, 187, 15);        // SABLE: picked, then briefed
            Assert.Equal(5, PilotRoster.CurrentPilot.Mission);
            Assert.Equal(("sablSCN1", "Sable Flame"), (Shell.Scenario, StarState.MissionName));
            Assert.Equal(16, Screen);
            Assert.Null(Shown("IRENE"));
        }

        [Fact]
        public void BriefingTypesItsPageWithItsSoundAndItsButtonsLeadOn()
        {
            using var folder = Folder();
            Player.Player player = ToClanHall("FERRARI");
            Click(player, 50, 330);
            Click(player, 270, 200, 15);        // MISSION BRIEFING, after its movie
            Assert.Equal(16, Screen);
            Func<bool> typing = () => Shell.GetComponents<AudioSource>().Any(a => a.clip.name == "Typing" && a.isPlaying);
            Assert.True(typing());
            Run(player, 60);
            Assert.NotNull(Shown("PYRE LIGHT"));
            Assert.NotNull(Shown("Burn the depot."));
            Assert.False(typing());

            Click(player, 160, 462, 20);        // SITUATION: the next page
            Assert.NotNull(Shown("SITUATION REPORT"));
            Assert.Null(Shown("PYRE LIGHT"));
            Click(player, 160, 462, 30);        // its EXIT: the briefing again
            Assert.NotNull(Shown("PYRE LIGHT"));
            Click(player, 480, 462);            // ABORT
            Assert.Equal(14, Screen);
            Click(player, 270, 200, 15);
            Click(player, 590, 462);            // SKIP, FERRARI's: the debrief passes the mission, the ready room has the next
            Assert.Equal(14, Screen);
            Assert.Equal(("oranSCN1", "Flame Tongue"), (Shell.Scenario, StarState.MissionName));
            Click(player, 270, 200, 15);
            Click(player, 320, 462);            // LAUNCH
            Assert.Equal("oranSCN1 -b=launch.scr -of=echelonl", Launched());
        }

        /// <summary>The ready room's MISSION BRIEFING, then its LAUNCH: the mission flown with the outcome (2 a success)
        /// and the shell back; the hand-off's command line.</summary>
        private static string Flown(Player.Player player, int outcome)
        {
            Click(player, 50, 330);
            Click(player, 270, 200, 15);
            return GblShellTests.Fly(player, 320, 462, outcome, 1);
        }

        [Fact]
        public void AWonMissionTakesThePilotToTheNextWhoseBriefingTheReadyRoomGivesAndTheRosterKeeps()
        {
            using var folder = Folder();
            Player.Player player = ToClanHall("EMBERFANG");
            Assert.StartsWith("yellSCN1 ", Flown(player, 2));
            Assert.Equal(14, Screen);
            Assert.Equal(("oranSCN1", "Flame Tongue"), (Shell.Scenario, StarState.MissionName));
            Click(player, 270, 200, 15);
            Assert.NotNull(Shown("FLAME TONGUE"));

            player = Boot(2);
            Click(player, 530, 300);
            Click(player, 10, 10);
            Assert.Equal(1, PilotRoster.CurrentPilot.Mission);
            Assert.NotNull(Shown("Flame Tongue"));
        }

        [Fact]
        public void ALostMissionLeavesThePilotOnIt()
        {
            using var folder = Folder();
            Player.Player player = ToClanHall("EMBERFANG");
            byte[] roster = File.ReadAllBytes(GameFiles.PilotRoster);
            Flown(player, 1);
            Assert.Equal(14, Screen);
            Assert.Equal(("yellSCN1", 0), (Shell.Scenario, PilotRoster.CurrentPilot.Mission));
            Assert.Equal(roster, File.ReadAllBytes(GameFiles.PilotRoster));
        }

        [Fact]
        public void TheLastMissionWonEndsOnTheEndingMovieThenTheMainMenuAsTheClanHallsReadyRoomDoesAfter()
        {
            using var folder = Folder();
            folder.Write("SMK/mend.smk", ShellData.Smk(8, 8, 100, 100));
            Player.Player player = ToClanHall("EMBERFANG");
            PilotRoster.CurrentPilot.Mission = 15;
            Assert.StartsWith("irenSCN1 ", Flown(player, 2));
            Assert.Equal(16, PilotRoster.CurrentPilot.Mission);
            Assert.True(ShellVideo.IsPlaying(0));
            Click(player, 10, 10);
            Assert.Equal(8, Screen);

            // The retired pilot's READY ROOM: the dialog, then the ending again and the main menu.
            Shell.QuickTips = Shell.ShowDialogs = false;
            Click(player, 530, 300);
            Click(player, 10, 10);
            Click(player, 343, 462);
            Assert.Equal(11, Screen);
            Click(player, 50, 330);
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("key Enter");
            Run(player, 3);
            Assert.True(ShellVideo.IsPlaying(0));
            Click(player, 10, 10);
            Assert.Equal(8, Screen);
        }
    }
}
