using Tests.Fixtures;
using Xunit;
using static Tests.Shell.ClassicScreenTests;
using static Tests.Shell.ShellStartTests;

namespace Tests.Mercs
{
    /// <summary>A mercenary career, and instant action, clicked through from Mercenaries' main menu on a fixture folder.</summary>
    public class MercsCampaignTests
    {
        /// <summary>A Mercenaries folder whose campaign (CAMP) gives the unit two Timber Wolves and offers one contract,
        /// CON1, on scenario con1scn1, with its briefing and its debriefing on a success.</summary>
        internal static GameFolder Folder()
        {
            (string name, byte[] data)[] bwds =
            {
                ("CAMP", MercsWriter.Campaign("", 100000, new[] { "CON1" }, new[] { "tbr01std", "tbr01std" }, "")),
                ("CON1", MercsWriter.Campaign("con1scn1", 200000, new string[0], new string[0], "GUARD THE DEPOT")),
                ("CON1BRF1", MercsWriter.Briefing("GUARD THE DEPOT")),
                ("CON1DBFS", MercsWriter.Briefing("THE DEPOT STANDS")),
                ("con1brf2", ShellData.Brf2("Depot", (75, new[] { "tbr00std" }), (4, 100, new[] { "jnr00std" }))),
            };
            PrjWriter prj = GameFolder.Archive().Add("MEK", "TBR01STD.MEK", Tests.Shell.MechLabTests.TimberWolf("Prime")).Table(6, ("TBR00STD", 1), ("TBR01STD", 2));
            foreach (var (name, data) in bwds) prj.Add("BWD", name.ToUpperInvariant() + ".BWD", data);
            prj.Table(14, bwds.Select((b, i) => (b.name, i + 1)).ToArray());
            return new GameFolder(prj).Mercs();
        }

        private static MercsGame Game => MercsGame.Current;

        /// <summary>Types a name into the field open and accepts it.</summary>
        private static void Enter(Player.Player player, string text)
        {
            player.Apply("type " + text);
            Run(player, 1);
            player.Apply("key Enter");
            Run(player, 3);
        }

        /// <summary>A new mercenary career from the main menu, its player ACE and its unit HAMMERS registered.</summary>
        internal static void Register(Player.Player player)
        {
            Click(player, 320, 212);            // MERCENARY CAMPAIGN
            Assert.Equal(MercsShell.ContractOffer, Game.CurrentScreen);
            Enter(player, "ACE");               // the pilot, then the unit
            Enter(player, "HAMMERS");
        }

        [Fact]
        public void ANewMercenaryRegistersTakesAMechOnTheDutyRosterAndLaunchesTheContractAccepted()
        {
            using var folder = Folder();
            Player.Player player = Boot(3);
            Register(player);
            Assert.Equal(MercsShell.Starport, Game.CurrentScreen);
            Assert.Equal("HAMMERS", Game.UnitName);
            MercsPilot pilot = Assert.Single(Game.Pilots);
            Assert.True(pilot.IsPlayer);
            Assert.Equal("ACE", pilot.Name);

            Click(player, 120, 180);            // OFFICE, COMPUTER, CONTRACTS
            Click(player, 320, 200);
            Click(player, 320, 147);
            Assert.Equal(MercsShell.Contracts, Game.CurrentScreen);
            Click(player, 450, 450);            // ACCEPT, back at the computer
            Assert.False(Game.NewCampaign);
            Click(player, 550, 450);            // the computer's EXIT, the office's
            Click(player, 560, 450);
            Click(player, 320, 375);            // TAKE OFF: the contract's mission
            Assert.Equal(MercsShell.MissionCommand, Game.CurrentScreen);
            Assert.Equal("con1scn1", Game.Scenario);
            Click(player, 280, 250);            // MISSION COMMAND: the dropship
            Click(player, 120, 420);            // LAUNCH wants the player in a mech
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("key Enter");
            Run(player, 2);

            Click(player, 120, 240);            // DUTY ROSTER: the player's line, the next mech
            Click(player, 200, 100);
            Click(player, 570, 315);
            Assert.Equal(Game.Mechs[0].Id, pilot.Mech);
            Click(player, 550, 450);            // its EXIT, the dropship's LAUNCH: the dock
            Click(player, 120, 420);
            Assert.Equal(MercsShell.Dock, Game.CurrentScreen);
            Click(player, 420, 447);            // launch

            Assert.Equal("con1scn1 -b=launch.scr", Launched());
            Assert.Equal("ACE", SimHandoff.PlayerStar.Mechs[0].Pilot);
        }

        [Fact]
        public void CustomizeWithNoMechsSaysSoAndGoesBack()
        {
            using var folder = Folder();
            Player.Player player = Boot(3);
            Register(player);
            Game.Mechs.Clear();
            ShellMain.Instance.PostMessage(MercsShell.Message(MercsShell.MechOps), MercsShell.Message(MercsShell.Starport));
            Run(player, 3);
            Click(player, 120, 240);            // CUSTOMIZE, with no mechs to customize: Ok, and back
            player.Apply("key Enter");
            Run(player, 3);
            Assert.Equal(MercsShell.MechOps, Game.CurrentScreen);
        }

        /// <summary>Folder() with the generator's objective pieces; it writes the enemy's star, then misses the rest of its
        /// templates.</summary>
        private static GameFolder InstantFolder()
        {
            GameFolder folder = Folder();
            foreach (string piece in new[] { "airport", "base1", "basea", "chemplnt", "drpshp1", "drpshp2", "drpshp3", "drpshp4", "drpshp5",
                "fieldhq", "firebase", "grdtower", "greek1", "hpg1", "indplnt2", "minerig", "nukeplnt", "office", "office1", "process1",
                "pumpstn3", "rdrarea1", "resextr", "smstk", "trainctr", "urbnspcl" })
                folder.Write("RMG/" + piece + ".BWD", GameData.Bwd());
            return folder;
        }

        /// <summary>INSTANT ACTION from the main menu, and Ok to the generator's error.</summary>
        private static void InstantAction(Player.Player player)
        {
            Click(player, 320, 257);
            player.Apply("key Enter");
            Run(player, 2);
        }

        private static List<BwdRecord> Mechs(string file) =>
            BwdStream.Read(File.ReadAllBytes(GameFiles.SimFile(file))).FindAll(r => r.Tag == "GPS");

        [Fact]
        public void InstantActionKeepsThePlayersNameAndTheCallsignsTheGeneratorGaveTheEnemy()
        {
            using var folder = InstantFolder();
            Player.Player player = Boot(3);
            InstantAction(player);
            Click(player, 475, 220);            // the player's mech: none, then the last chassis
            Click(player, 475, 220);

            Assert.Equal("MechWarrior", Assert.Single(Mechs("userstar.bwd")).Text(54));
            // The enemy commander, the generator's last mech, and the faction's callsigns.
            MercsRandomMissions.Config rmg = MercsRandomMissions.Current;
            BwdRecord last = Mechs("en01star.bwd").Last();
            Assert.Equal((rmg.Callsign, rmg.Pilot), (last.Text(54), last.Text(75)));
            Assert.All(Mechs("en01star.bwd"), m => Assert.StartsWith(rmg.Callsign.Split(' ')[0] + " ", m.Text(54)));
        }

        [Fact]
        public void InstantActionsMechLabGivesTheCustomMechAFileNoOtherHas()
        {
            using var folder = InstantFolder();
            Player.Player player = Boot(3);
            InstantAction(player);
            File.WriteAllBytes(Path.Combine(GameFiles.MekFolder, "tbr00usr.mek"), new byte[] { 1 });
            for (int i = 0; i < 3; i++) Click(player, 475, 220);   // the player's mech: none, the last chassis, the Timber Wolf
            Click(player, 70, 450);             // MECH LAB
            Assert.Equal("tbr01usr.mek", MercsCustomize.InstantMech.File);
        }

        [Fact]
        public void InstantActionOpenedAgainFromTheMainMenuKeepsTheMissionSettingsItsExitSaved()
        {
            using var folder = InstantFolder();
            Player.Player player = Boot(3);
            InstantAction(player);
            Click(player, 250, 450);            // MISSION: HARD, its EXIT, and Ok to the generator's error
            Click(player, 340, 73);
            Click(player, 550, 450);
            player.Apply("key Enter");
            Run(player, 2);
            Click(player, 550, 450);            // EXIT to the main menu, and INSTANT ACTION again
            InstantAction(player);
            Assert.Equal(3, MercsRandomMissions.Difficulty);
        }

        [Fact]
        public void InstantActionAgainWithMoreEnemiesGivesEachTheGeneratorsCallsignAndWithFewerLeavesNoneOfTheLast()
        {
            using var folder = InstantFolder();
            Player.Player player = Boot(3);
            // Points 4 and 5: the next chassis (no mech), or the one before (a random mech).
            Action<int> points = x => { foreach (int row in new[] { 320, 364 }) { Click(player, 100, row); Click(player, x, 220); } };
            InstantAction(player);
            points(570);
            // EXIT, and instant action again until the generator gives the enemy more than one mech, all sent.
            MercsRandomMissions.Config rmg = MercsRandomMissions.Current;
            Action again = () => { Click(player, 550, 450); InstantAction(player); };
            again();
            RunUntil(player, () => rmg.EnemyMek(1) != "", again);
            points(475);
            Assert.True(Mechs("en01star.bwd").Count > 1);
            Assert.All(Mechs("en01star.bwd"), m => Assert.StartsWith(rmg.Callsign.Split(' ')[0] + " ", m.Text(54)));

            // MISSION, whose EXIT keeps the settings saved, until the generator gives one mech: none of the last
            // generation's is left for the random points.
            Action mission = () => { Click(player, 250, 450); Click(player, 550, 450); player.Apply("key Enter"); Run(player, 2); };
            mission();
            RunUntil(player, () => rmg.EnemyMek(1) == "", mission);
            Assert.StartsWith(rmg.Callsign.Split(' ')[0] + " ", Assert.Single(Mechs("en01star.bwd")).Text(54));
        }
    }
}
