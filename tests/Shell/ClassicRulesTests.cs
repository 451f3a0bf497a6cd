using System.Text;
using Tests.Fixtures;
using Xunit;
using static Tests.Fixtures.ShellData.Chapter;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The files the classic screens read and write: the roster, the hand-off, archive chapters, star templates.</summary>
    public class ClassicRulesTests
    {
        private static string Ascii(byte[] data, int at, int length) => Encoding.ASCII.GetString(data, at, length).TrimEnd('\0');

        [Fact]
        public void RosterRecordsRoundTripAndAMissingFileSeedsEmptySlots()
        {
            using var folder = ShellStartTests.Folder();
            Boot(1);
            PilotRoster.Load();
            Assert.All(PilotRoster.Pilots, p => Assert.Equal((0, ""), (p.InUse, p.Callsign)));
            Assert.Equal((0, 1), (PilotRoster.Pilots[9].Clan, PilotRoster.Pilots[10].Clan));

            PilotRecord pilot = PilotRoster.Pilots[12];
            (pilot.InUse, pilot.Active, pilot.Mission, pilot.Rank, pilot.Honor, pilot.Kills, pilot.Callsign) = (1, 1, 7, 3, 1234, 5, "SIXTEENCHARSLONG");
            PilotRoster.Save();
            byte[] file = File.ReadAllBytes(GameFiles.PilotRoster);
            Assert.Equal(20 * 60, file.Length);
            Assert.Equal(7, BitConverter.ToInt32(file, 12 * 60 + 12));
            (pilot.Mission, pilot.Callsign) = (0, "");
            PilotRoster.Load();
            // The callsign keeps 15 of its 16 bytes.
            Assert.Equal((1, 7, 3, 1234, 5, "SIXTEENCHARSLON"), (pilot.Active, pilot.Mission, pilot.Rank, pilot.Honor, pilot.Kills, pilot.Callsign));
        }

        [Fact]
        public void HandoffBytesSitWhereTheSimulationReadsThem()
        {
            using var folder = ShellStartTests.Folder();
            Boot(1);
            SimHandoff.PlayerStar = new CustomStar { Formation = 4, Selected = 1, Size = 3, Count = 2, Tonnage = 100,
                Mechs = new[] { new StarMech(9, "tbr00std", "ACE"), new StarMech(5, "mdg00std", "A PILOT OF MANY LETTERS"), new StarMech(-1, "", "") } };
            SimHandoff.EnemyStar = new CustomStar { Formation = 5, Size = 3, Count = 1, Tonnage = 85,
                Mechs = new[] { new StarMech(14, "drw00std", "Enemy 1"), new StarMech(0, "", ""), new StarMech(0, "", "") } };
            SimHandoff.PlayerStarSelected = false;
            SimHandoff.CmdLine = "tnw1SCN1 -b=launch.scr " + new string('x', 300);
            SimHandoff.Write(ShellMessage.CadetTraining);

            byte[] data = File.ReadAllBytes(GameFiles.SimFile("mw2prm.cfg"));
            Assert.Equal(836, data.Length);
            Assert.Equal((0xc043, 0), (BitConverter.ToInt32(data, 0), BitConverter.ToInt32(data, 12)));
            Assert.Equal(new[] { 4, 1, 3, 2, 100, 9 }, Enumerable.Range(0, 6).Select(i => BitConverter.ToInt32(data, 16 + 4 * i)));
            Assert.Equal(("tbr00std", "ACE"), (Ascii(data, 40, 15), Ascii(data, 56, 21)));
            Assert.Equal("A PILOT OF MANY LETTE", Ascii(data, 120, 24));
            Assert.Equal(-1, BitConverter.ToInt32(data, 16 + 20 + 3 * 64));     // no fourth mech
            Assert.Equal((5, 14, "drw00std"), (BitConverter.ToInt32(data, 292), BitConverter.ToInt32(data, 312), Ascii(data, 316, 15)));
            Assert.Equal(259, Ascii(data, 576, 260).Length);

            SimHandoff.PlayerStar = SimHandoff.EnemyStar = null;
            Assert.True(SimHandoff.Parse(data));
            Assert.False(SimHandoff.PlayerStarSelected);
            Assert.Equal(("mdg00std", "A PILOT OF MANY LETTE", 85), (SimHandoff.PlayerStar.Mechs[1].Variant, SimHandoff.PlayerStar.Mechs[1].Pilot, SimHandoff.EnemyStar.Tonnage));
            Assert.StartsWith("tnw1SCN1 -b=launch.scr xxx", SimHandoff.CmdLine);
            Assert.False(SimHandoff.Parse(data.Take(835).ToArray()));
        }

        [Fact]
        public void ArchiveChaptersNeedTheirTitleAndStopAtAnUnknownCommand()
        {
            using var folder = ShellStartTests.Folder();
            folder.Write("ARCHWO.MW2", ShellData.Database(
                GameData.Cat(Text("NO TITLE"), End),
                GameData.Cat(Title("ODD"), Text("KEPT"), GameData.Shorts(999), Text("LOST"), End),
                GameData.Cat(Title("SHORT"), Text("UNENDED"))));
            Player.Player player = Boot(2);
            var buttons = Enumerable.Repeat(new MenuButton(0, 0, 9, 9, 0, 0, ""), 4).ToArray();
            var shown = new List<string>();
            List<string> logged = Logged(() =>
            {
                for (int entry = 1; entry <= 4; entry++)
                {
                    var reader = new ArchiveReader("ARCHWO.MW2", ShellMain.Instance.BodyFont, entry, true, null, null, buttons, 1);
                    for (int i = 0; i < 10; i++) reader.Run();
                    shown.AddRange(UnityEngine.Object.FindObjectsOfType<ShellImage>().Select(s => s.name.Trim()));
                    reader.Dispose();
                    Run(player, 1);
                }
            });
            Assert.Equal(new[]
            {
                "Error: ArchiveReader: Cmd Title not found; found: 512",
                "Error: ArchiveReader: Unknown Archive Command Code 999",
                "Error: ArchiveReader: Could not access Archive DB entry 4",
            }, logged.Where(l => l.Contains("ArchiveReader")));
            Assert.Contains("KEPT", shown);
            Assert.Contains("UNENDED", shown);
            Assert.DoesNotContain("LOST", shown);
            Assert.DoesNotContain("NO TITLE", shown);
        }

        [Fact]
        public void StarTemplatesCarryEachMechAndTheEnemysDifficultyPerLevel()
        {
            using var folder = ShellStartTests.Folder();
            Boot(1);
            StarState.PlayerStar.Count = 2;
            StarState.EnemyStar.Count = 1;
            StarState.EnemyStarDifficulty = 5;
            File.WriteAllBytes(GameFiles.DifficultyConfig, new byte[] { 0, 0, 0, 0, 0, 2 });   // one easier
            SimHandoff.CmdLine = "yellSCN1";
            StarState.WriteStarFiles();
            Assert.Equal("yellSCN1 -of=echelonl -oe=echelonl", SimHandoff.CmdLine);

            // BWD, REV 1.22 and DTBL, then a GPS template a mech, 92 bytes apart.
            byte[] user = File.ReadAllBytes(GameFiles.SimFile("userstar.bwd"));
            const int gps = 12 + 12 + 28;
            Assert.Equal((user.Length, "1.22", "GPS"), (BitConverter.ToInt32(user, 4), Ascii(user, 20, 4), Ascii(user, gps, 4)));
            Assert.Equal(gps + 2 * 92, user.Length);
            Assert.Equal(("timbrwlf", "tbr00std", "MechWarrior"), (Ascii(user, gps + 0x24, 9), Ascii(user, gps + 0x2D, 9), Ascii(user, gps + 0x36, 16)));
            Assert.Equal(new byte[] { 0, 1, 0 }, user.Skip(gps + 12).Take(3));             // level 0, the leader, the player's
            Assert.Equal(("drw00std", 2), (Ascii(user, gps + 92 + 0x2D, 9), (int)user[gps + 92 + 14]));

            // Enemy levels 1-5 start at the difficulty less two (less one more here) and ease a step a level, to 1 at least.
            int[] rows = { 2, 1, 1, 1, 1 };
            short[][] settings = { null, new short[] { 1, 850, 1, 850, 1 }, new short[] { 2, 700, 1, 700, 2 } };
            for (int level = 1; level <= 5; level++)
            {
                byte[] enemy = File.ReadAllBytes(GameFiles.SimFile($"en{level:00}star.bwd"));
                Assert.Equal(("tbr00std", level), (Ascii(enemy, gps + 0x2D, 9), (int)enemy[gps + 12]));
                Assert.Equal(settings[rows[level - 1]], Enumerable.Range(0, 5).Select(i => BitConverter.ToInt16(enemy, gps + 0x10 + 2 * i)));
            }
        }
    }
}
