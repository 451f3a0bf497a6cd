using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.GblShellTests;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The rules Ghost Bear's Legacy's screens rest on: the roster file, the pilot's progress through the
    /// campaign, and the combat simulator's chassis list.</summary>
    public class GblRulesTests
    {
        /// <summary>The mission and the failed missions the roster file keeps for a pilot.</summary>
        private static (int mission, int failed) Kept(int pilot)
        {
            byte[] kept = File.ReadAllBytes(GameFiles.PilotRoster);
            return (BitConverter.ToInt32(kept, pilot * 160 + 16), BitConverter.ToInt32(kept, pilot * 160 + 20));
        }

        [Fact]
        public void PilotsAreReadFromTheGamesRosterFileAndWrittenBackAsTheyWere()
        {
            using var folder = GblFolder();
            byte[] roster = GameData.Cat(
                ShellData.GblPilot("ACE", 9, 2, 1, (14, "tbr00std", "ACE"), (8, "mdg01usr", "Starmate 2"), (-1, "", "Starmate 3")),
                ShellData.GblPilot("BOB", 0));
            Player.Player player = Roster(roster);
            Assert.Equal(Path.Combine(Application.persistentDataPath, "GBL", "MW2REG.CFG"), GameFiles.PilotRoster);
            Assert.True(Shown("ACE   Mission 10"));
            Assert.True(Shown("BOB   Mission 1"));

            Click(player, 100, 170);
            player.Apply("type CID");
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal(GameData.Cat(roster, ShellData.GblPilot("CID", 0)), File.ReadAllBytes(GameFiles.PilotRoster));
        }

        [Fact]
        public void AWonMissionTakesThePilotAndItsStageOnALostOneCountsAndATrialWantsKills()
        {
            using var folder = GblFolder(("JESSBRF1", "Defend."), ("JESSDBFS", "Held."), ("CLAIBRF1", "Patrol."), ("CLAIDBFF", "Lost."),
                ("BASSBRF1", "Trial."), ("BASSDBFF", "No kills."), ("BASSDBFS", "Position won."), ("ASAHBRF1", "Trial."),
                ("ASAHDBFS", "Won."), ("PETEBRF1", "Underwater."));
            Player.Player player = Roster(ShellData.GblPilot("ACE", 1), ShellData.GblPilot("BOB", 0), ShellData.GblPilot("CID", 12));

            // A won mission leads to the next, whose stage the pilot takes: another room.
            Choose(player, 0);
            Assert.Equal(13, Background());
            Click(player, 300, 200, 3);
            Fly(player, 600, 100, 2, 0);
            Assert.True(Shown("MISSION SUCCESSFUL"));
            Click(player, 40, 180, 5);
            Assert.True(Shown("Patrol."));
            Assert.Equal((2, 0), Kept(0));
            Click(player, 40, 180, 3);
            Assert.Equal(11, Background());

            // A lost one is counted, and the same mission is up again.
            Click(player, 300, 300, 3);
            Fly(player, 600, 100, 3, 1);
            Assert.True(Shown("MISSION FAILED"));
            Assert.True(Shown("Lost."));
            Click(player, 40, 180, 5);
            Assert.True(Shown("Patrol."));
            Assert.Equal((2, 1), Kept(0));

            // The trials of position are won only with kills, but for the second one on the DOS editions.
            Click(player, 40, 180, 3);
            Click(player, 180, 250, 3);
            Choose(player, 1);
            Click(player, 300, 200, 3);
            Fly(player, 600, 100, 2, 0);
            Assert.True(Shown("No kills."));
            Click(player, 40, 180, 5);
            Fly(player, 600, 100, 2, 1);
            Assert.True(Shown("Position won."));
            Assert.Equal((1, 1), Kept(1));

            player = Roster();
            Choose(player, 2);
            Assert.Equal(12, Background());
            Click(player, 300, 210, 3);
            Fly(player, 600, 100, 2, 0);
            Assert.True(Shown("Won."));
            Assert.Equal((13, 0), Kept(2));
        }

        [Fact]
        public void TheCheatPilotNamesWidenTheCombatSimulatorsChassisList()
        {
            foreach (var (name, last) in new[] { ("PNCHP", "Tarantula"), ("knsskb@r^", "Elemental"), ("ACE", "Atlas") })
            {
                using var folder = GblFolder();
                Player.Player player = Roster(ShellData.GblPilot(name, 2));
                Choose(player, 0);
                StarState.SetStarMech(0, "frm00std", null);
                Click(player, 460, 320, 3);
                // Back from the first chassis comes round to the list's last: 31, 30 or 29 long.
                Click(player, 166, 418);
                Assert.True(Shown(last));
            }
        }
    }
}
