using System.Globalization;
using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The mech lab and the star configuration, opened in the booted shell as the ready room opens them,
    /// and clicked through the Player.</summary>
    public class MechBayTests
    {
        // The classic screens' folder with the Timber Wolf's two standard variants loose in its MEK folder.
        private static GameFolder LabFolder()
        {
            GameFolder folder = Folder();
            folder.Write("DATABASE.MW2", ShellData.Classic());
            folder.Write("MEK/TBR00STD.MEK", MechLabTests.TimberWolf("Prime"));
            folder.Write("MEK/TBR01STD.MEK", MechLabTests.TimberWolf("Archive"));
            return folder;
        }

        // The booted main menu left for the screen with a pilot on the roster's first mission and the player's star
        // picked, as the pilot roster and the ready room leave them; its tips box put away.
        private static Player.Player Open(ShellMessage screen)
        {
            Player.Player player = Boot(2);
            PilotRoster.CurrentPilot = PilotRoster.Pilots[0];
            StarState.SelectStar(0, 0, 3, 1, 100);
            typeof(ShellMain).GetMethod("Leave", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(ShellMain.Instance, new object[] { screen });
            Run(player, 2);
            player.Apply("key Enter");
            Run(player, 2);
            return player;
        }

        // A click at a shell pixel.
        private static void Click(Player.Player player, int x, int y, int times = 1)
        {
            Vector2 at = ShellView.Current.ToScreen(x, y);
            for (int i = 0; i < times; i++)
            {
                player.Apply(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", at.x, at.y));
                Run(player, 2);
            }
        }

        // A click on the text shown under that name.
        private static void Click(Player.Player player, string text, int times = 1)
        {
            GameObject shown = GameObject.Find(text);
            Assert.True(shown != null, text + " is not shown");
            Vector2 at = ((RectTransform)shown.transform).anchoredPosition;
            Click(player, (int)at.x + 2, (int)-at.y + 2, times);
        }

        private static bool Shown(string text) => GameObject.Find(text) != null;

        [Fact]
        public void TheLabPicksCustomizesSavesReloadsRefusesDeletesAndExits()
        {
            using var folder = LabFolder();
            Player.Player player = Open(ShellMessage.MechBay);
            Assert.True(Shown("CALLSIGN: MechWarrior (100.00 T MAX)"));

            // The star's first mech is the Marauder; three chassis back is the Timber Wolf, and its next variant.
            Click(player, 218, 447, 3);
            Assert.True(Shown("Timber Wolf"));
            Assert.Equal("Prime", MechLab.Variant.VariantName);
            Click(player, 280, 447);
            Assert.True(Shown("Archive"));
            Click(player, 250, 447);
            Assert.True(Shown("Prime"));

            // Customize: half a ton more armor, five points of it on the right torso; an ER medium laser put in the head.
            Click(player, 100, 432);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.True(Shown("CUSTOMIZING"));
            Click(player, "Armor");
            Click(player, "ADD");
            Click(player, 270, 300);
            Click(player, 551, 170, 5);
            Click(player, "Weapons");
            Click(player, "ER MLaser (C)");
            Click(player, "ADD WEAPON");
            Click(player, "Assign Criticals");
            Click(player, 300, 230);
            Click(player, "ER MLaser (C) #3 (1)");
            Click(player, 100, 432);

            // Saved as the first user variant, and loaded back from the file with the same values.
            string saved = Path.Combine(GameFiles.MekFolder, "tbr00usr.mek");
            Assert.True(File.Exists(saved));
            MekVariant v = MechLab.Variant;
            Assert.Equal(("User Variant #1", 25, 1300, 6550), (v.VariantName, v.Armor[1].Front, v.ArmorMass, v.UsedMass));
            Assert.Equal((2303, 2303), (v.Weapons[4], v.Criticals[0, 3]));

            // Over the chassis' tonnage the save is refused with its message; Abort goes back to the saved variant.
            Click(player, 100, 432);
            Click(player, "Armor");
            Click(player, "ADD", 20);
            Assert.True(MechLab.Variant.UsedMass > 7500);
            Click(player, 100, 432);
            Assert.Equal(1, ShellDialog.OpenCount);
            Click(player, 285, 260);
            Assert.Equal(0, ShellDialog.OpenCount);
            Click(player, 100, 457);
            Assert.Equal(("User Variant #1", 6550), (MechLab.Variant.VariantName, MechLab.Variant.UsedMass));
            Assert.False(File.Exists(Path.Combine(GameFiles.MekFolder, "tbr01usr.mek")));

            // Delete, after Yes.
            Click(player, 540, 457);
            Click(player, 240, 265);
            Assert.False(File.Exists(saved));
            Assert.Equal("Prime", MechLab.Variant.VariantName);

            // Exit: back to the ready room it came from.
            Click(player, 100, 457);
            Assert.Equal(14, ClassicScreenTests.Screen);
        }

        [Fact]
        public void TheStarGetsAFormationStarmatesPilotNamesAndAMechKeptInTheStarFiles()
        {
            using var folder = LabFolder();
            Player.Player player = Open(ShellMessage.StarConfig);
            CustomStar star = StarState.PlayerStar;
            Assert.True(Shown("Echelon Left"));

            // Next formation; two starmates added, one taken off again.
            Click(player, 280, 447);
            Click(player, 315, 447, 2);
            Click(player, 218, 447);
            Assert.True(Shown("Echelon Right"));
            Assert.Equal((1, 2), (star.Formation, star.Count));

            // The second mech's pilot renamed where the name is shown.
            Click(player, 320, 136);
            for (int i = 0; i < 8; i++)
            {
                player.Apply("key Backspace");
                Run(player, 1);
            }
            player.Apply("type Hawk");
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal("Hawk", star.Mechs[1].Pilot);

            // Its Change Mech: the lab picks the Timber Wolf, nine chassis on, and Star Config takes it back.
            Click(player, 405, 180);
            player.Apply("key Enter");
            Run(player, 2);
            Click(player, 315, 447, 9);
            Assert.True(Shown("Timber Wolf"));
            Click(player, 440, 444);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.True(Shown("Echelon Right") && Shown("Hawk") && Shown("Timber Wolf"));
            Assert.Equal((9, "tbr00std"), (star.Mechs[1].Chassis, star.Mechs[1].Variant));

            // The launch's star files: the formation on the command line, the mechs and pilots in userstar.bwd.
            SimHandoff.CmdLine = "testscn1";
            StarState.WriteStarFiles();
            Assert.Equal("testscn1 -of=echelonr", SimHandoff.CmdLine);
            string written = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(GameFiles.SimFile("userstar.bwd")));
            Assert.Contains("tbr00std", written);
            Assert.Contains("Hawk", written);
        }
    }
}
