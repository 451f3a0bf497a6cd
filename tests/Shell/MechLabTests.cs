using MWImporter;
using Tests.Data;
using Tests.Fixtures;
using Xunit;

namespace Tests.Shell
{
    /// <summary>The mech lab's model: .mek files, critical slots, tonnage and engines.</summary>
    public class MechLabTests
    {
        // A 75-ton Timber Wolf: XL engine, walking 5 (81 kph), 2 jump jets, 17 double heat sinks (2 outside
        // the engine), endo steel, an LRM 20 with two tons of ammo, an ER large and two ER medium lasers,
        // no left hand, the field damper removed.
        internal static byte[] TimberWolf(string name) => GameData.Mek(new[] { 75, 81, 2, 17 }, new[]
            {
                (9, 0, 3, new[] { 5900, 5700, 5750, 0, 5700, 5900 }, 0x4000),
                (20, 6, 16, new[] { 5850, 5850, 6001, 6001, 6002, 6002, 8001, 8002, 0, 0, 0, 0 }, 0),
                (30, 10, 23, new[] { 5850, 5850, 5850, 5800, 5800, 5800, 5800, 5850, 5850, 5850, 0, 0 }, 0),
                (20, 6, 16, new[] { 5850, 5850, 1, 1, 1, 1, 10001, 10002, 8003, 8004, 0, 0 }, 0),
                (20, 0, 12, new[] { 5300, 5350, 5401, 5451, 2201, 2301, 8005, 0, 0, 0, 0, 0 }, 0),
                (20, 0, 12, new[] { 5300, 5350, 5402, 0, 2302, 8006, 8007, 0, 0, 0, 0, 0 }, 0),
                (28, 0, 16, new[] { 5500, 5550, 5600, 5650, 7001, 0 }, 0),
                (28, 0, 16, new[] { 5500, 5550, 5600, 5650, 7002, 0 }, 0),
            }, new[] { (1, -1), (2201, -1), (2301, -1), (2302, -1) }, new[] { (1, 1), (2, 1) }, name, 0, 2, 0, 0, 0);

        // The Timber Wolf loose in the game's MEK folder as tbr00std, and in the archive as tbr01std.
        internal static GameFolder Folder()
        {
            var folder = new GameFolder(GameFolder.Archive().Add("MEK", "TBR01STD.MEK", TimberWolf("Archive"))
                .Table(6, ("TBR00STD", 1), ("TBR01STD", 2)));
            File.WriteAllBytes(Path.Combine(folder.Game, "MEK", "TBR00STD.MEK"), TimberWolf("Prime"));
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            return folder;
        }

        [Fact]
        public void MekFileLoadsSavesTheSameBytesListsAndDeletes()
        {
            using var folder = Folder();
            MechLab.LoadMekFile("tbr00std");
            MekVariant v = MechLab.Variant;
            Assert.Equal(("Prime", 7500, 10073, 375, 1925), (v.VariantName, v.MaxMass, v.Engine, v.EngineRating, v.EngineMass));
            Assert.Equal((5, 8, 2, 200), (v.WalkingSpeed, v.RunningSpeed, v.JumpJets, v.JumpJetMass));
            Assert.Equal((17, 700, 2, 2), (v.HeatSinkCount, v.HeatSinkMass, v.ExternalHeatSinks, v.HeatSinkType));
            Assert.Equal((1, 0, 1, 0, 1), (v.EndoSteel, v.FerroFibrous, v.RightHand, v.LeftHand, v.DamperRemoved));
            Assert.Equal(new[] { 1, 2201, 2301, 2302, -1 }, v.Weapons.Take(5));
            // Ammo is numbered per weapon in the lab: LRM 20 #1's first and second ton.
            Assert.Equal(new[] { 10101, 10102, -1 }, v.Ammo.Take(3));
            Assert.Equal((10101, 10102, 2), (v.Criticals[3, 6], v.Criticals[3, 7], MechLab.CountAmmo(1)));
            Assert.Equal((-1, 0, -1), (v.Criticals[0, 6], v.Criticals[0, 3], v.Armor[4].Rear));
            Assert.Equal((9, 32, 1250, 200, 197), (v.Armor[0].MaxArmor, v.Armor[1].MaxArmor, v.ArmorMass, v.ArmorFactor, v.ArmorAllocated));
            // 19.25 XL engine + 4 gyro + 3 cockpit + 3.75 endo steel + 7 heat sinks + 2 jump jets + 11 weapons
            // + 2 ammo + 12.5 armor, less half a ton for the damper.
            Assert.Equal((6400, 1100), (v.UsedMass, v.FreeMass));

            Assert.True(MechLab.SaveMekFile("tbr00usr.mek"));
            Assert.Equal(TimberWolf("Prime"), File.ReadAllBytes(Path.Combine(GameFiles.MekFolder, "tbr00usr.mek")));
            MechLab.LoadMekFile("tbr01std");
            Assert.Equal(("Archive", 6400), (MechLab.Variant.VariantName, MechLab.Variant.UsedMass));
            MechLab.LoadMekFile("tbr00usr");
            Assert.Equal(("Prime", 6400), (MechLab.Variant.VariantName, MechLab.Variant.UsedMass));
            MekVariant loaded = MechLab.Variant;
            MechLab.LoadMekFile("tbr05usr");
            Assert.Same(loaded, MechLab.Variant);

            MechLab.LoadMechBuildList("tbr");
            Assert.Equal(new[] { "tbr00std", "tbr01std", "" }, MechLab.VariantFiles.Take(3));
            Assert.Equal(new[] { "tbr00usr", "" }, MechLab.VariantFiles.Skip(100).Take(2));
            Assert.True(MechLab.IsStandard("tbr01std") && !MechLab.IsStandard("tbr00usr") && !MechLab.IsStandard("tbr"));
            MechLab.DeleteMekFile("tbr00usr");
            MechLab.LoadMechBuildList("tbr");
            Assert.Equal("", MechLab.VariantFiles[100]);
        }

        [Fact]
        public void ItemsTakeFreeSlotsOfOneLocationOrGoBackUnassigned()
        {
            using var folder = Folder();
            MechLab.LoadMekFile("tbr00std");
            MekVariant v = MechLab.Variant;

            int laser = MechLab.AddWeapon(2300);
            Assert.Equal(2303, laser);
            MechLab.AddUnassigned(laser, 1);
            MechLab.AddUnassigned(0, 1);
            Assert.Equal((2303, 1, -1), (v.Unassigned[0].Id, v.Unassigned[0].Criticals, v.Unassigned[1].Id));
            Assert.True(MechLab.AssignItem(0, laser, 1));
            Assert.Equal((2303, -1), (v.Criticals[0, 3], v.Unassigned[0].Id));

            // A gauss rifle needs six slots in one location: not the right arm (5 free), but the left
            // arm's empty hand slot and its last five.
            int gauss = MechLab.AddWeapon(1100);
            MechLab.AddUnassigned(gauss, MechLab.Weapons[11].Criticals);
            Assert.False(MechLab.AssignItem(4, gauss, 6));
            Assert.True(MechLab.AssignItem(5, gauss, 6));
            Assert.Equal((gauss, gauss, 0), (v.Criticals[5, 3], v.Criticals[5, 11], v.UnassignedCount));
            MechLab.UnassignItem(gauss);
            Assert.Equal((0, gauss, 6), (v.Criticals[5, 3], v.Unassigned[0].Id, v.Unassigned[0].Criticals));
            MechLab.DeleteItem(gauss);
            Assert.Equal((-1, 0), (v.Unassigned[0].Id, v.UnassignedCount));

            Assert.Equal(10103, MechLab.AddAmmo(10100));
            MechLab.RemoveAmmo(10103);
            Assert.Equal(2, MechLab.CountAmmo(1));
            // A weapon goes with its ammo; the list closes up.
            MechLab.RemoveWeapon(1);
            MechLab.DeleteItem(1);
            Assert.Equal(new[] { 2201, 2301, 2302, 2303, 1101, -1 }, v.Weapons.Take(6));
            Assert.Equal((0, 0, 0), (MechLab.CountAmmo(1), v.Criticals[3, 6], v.Criticals[3, 7]));

            // An Arrow IV's twelve slots spill from the left torso (8 free) into the left arm.
            int arrow = MechLab.AddWeapon(3400);
            Assert.True(MechLab.AssignItem(3, arrow, 12));
            Assert.Equal((arrow, arrow, 0), (v.Criticals[3, 11], v.Criticals[5, 9], v.Criticals[5, 10]));
            // Ten weapons at most outside the Titanium and Ghost Bear's games.
            for (int i = 0; i < 4; i++) MechLab.AddWeapon(2400);
            Assert.Equal(0, MechLab.AddWeapon(2400));
        }

        [Fact]
        public void MassesFollowTheEngineHeatSinksJumpJetsAndArmor()
        {
            using var folder = Folder();
            Assert.Equal((10, 50, 375, 3850, 400, 5250), (MechLab.Engines[0].Rating, MechLab.Engines[0].Weight,
                MechLab.Engines[73].Rating, MechLab.Engines[73].Weight, MechLab.Engines[78].Rating, MechLab.Engines[78].Weight));
            Assert.Equal((0, 100, 100, 200, 100, 0), (MechLab.RoundUpTons(0), MechLab.RoundUpTons(1), MechLab.RoundUpTons(100),
                MechLab.RoundUpTons(101), MechLab.RoundDownTons(199), MechLab.RoundDownTons(99)));
            MechLab.LoadMekFile("tbr00std");
            MekVariant v = MechLab.Variant;

            // A standard 300 engine: walking 4, running 6; the engine holds 12 heat sinks, so three more
            // double heat sinks wait for slots.
            v.Engine = (300 - 10) / 5;
            MechLab.UpdateEngine();
            MechLab.UpdateHeatSinks();
            MechLab.UpdateJumpJets();
            MechLab.UpdateStats();
            Assert.Equal((1900, 5600, 300, 4, 6), (v.EngineMass, v.MassLessEngine, v.GyroMass, v.WalkingSpeed, v.RunningSpeed));
            Assert.Equal((5, 3, 6005, 2), (v.ExternalHeatSinks, v.UnassignedCount, v.Unassigned[2].Id, v.Unassigned[2].Criticals));
            Assert.Equal(1225, v.FreeMass);

            // Too slow for two jump jets: the second goes, slot and all.
            v.Engine = (75 - 10) / 5;
            MechLab.UpdateEngine();
            MechLab.UpdateJumpJets();
            Assert.Equal((1, 100, 0), (v.JumpJets, v.JumpJetMass, v.Criticals[7, 4]));

            // Taking armor mass off takes the points beyond the new armor factor off too.
            v.ArmorMass -= 100;
            MechLab.UpdateArmor();
            Assert.Equal((184, 184), (v.ArmorFactor, v.ArmorAllocated));
            v.FerroFibrous = 1;
            MechLab.UpdateArmor();
            Assert.Equal(221, v.ArmorFactor);

            v.ArmorMass = 5000;
            v.DamperRemoved = 0;
            MechLab.UpdateStats();
            Assert.True(v.UsedMass > v.MaxMass);
            Assert.Equal(v.MaxMass - v.UsedMass, v.FreeMass);
        }
    }
}
