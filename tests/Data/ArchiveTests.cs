using MWImporter;
using MWImporter.BWD;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Data
{
    /// <summary>The PRJ archive and the readers of what it holds.</summary>
    public class ArchiveTests
    {
        private static GameFolder Open(PrjWriter prj)
        {
            var folder = new GameFolder(prj);
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            return folder;
        }

        [Fact]
        public void PrjTablesAndResourcesResolveByNameAndById()
        {
            using var folder = Open(GameFolder.Archive());
            PrjFile prj = MWArchive.Instance.Prj;
            Assert.Equal(new[] { "CEL", "POLY", "SNDS", "MEK", "PAL", "TABL" }, prj.Types.Select(t => t.Tag));
            Assert.Equal(GameData.Xel(1, 1, 7), prj.ReadPrjResource("CEL", 2));
            Assert.Same(PrjCache.Resource(prj, "CEL", 2), PrjCache.Resource(prj, "CEL", 2));
            Assert.Equal(2, PrjCache.FindResourceIdByName(prj, 11, "hum"));
            Assert.Equal(new[] { "BEEP", "HUM" }, prj.ReadTable(11).Select(r => r.Key));

            Assert.Equal(new[] { "TRI.WTB", "QUAD.WTB" }, MWArchive.Instance.ListDirectory("POLY"));
            Assert.Contains("MEK/TBR00STD.MEK", MWArchive.Instance.GetFileList());
            MWSFLFile byName = MWArchive.Instance.Load<MWSFLFile>("SNDS/hum.sfl");
            Assert.Same(byName, MWArchive.Instance.Load<MWSFLFile>("SNDS", 2));
            Assert.Equal(("HUM.SFL", "HUM", "SFL"), (byName.FullName, byName.Name, byName.Extension));
            Assert.Throws<MWArchiveLoadException>(() => MWArchive.Instance.Load<MWSFLFile>("SNDS/NONE.SFL"));
        }

        [Fact]
        public void BwdRecordsLoadIntoTheTagTreeAndMissionTables()
        {
            byte[] bwd = GameData.Bwd(
                ("BLK", GameData.Ints(0, 0, 0, 0, 0, 0)),
                ("OBJ", GameData.Cat(GameData.Shorts(5, -1, 0), GameData.Ints(1, 1, 1, 0, 0, 0, 100, 200, 300), GameData.Shorts(0), GameData.Ints(0, 2))),
                ("NAVP", GameData.Cat(GameData.Ints(1000, 0, -500), GameData.Shorts(0, 0, 0, 0, 0, -1, 50, 0), GameData.Text("Alpha", 20), GameData.Shorts(0))),
                ("TSK", GameData.Cat(GameData.Shorts(4), GameData.Ints(60), GameData.Text("5;30,BEEP,1", 16))),
                ("ENDB", new byte[0]));
            using var folder = Open(GameFolder.Archive().Add("BWD", "TESTSCN1.BWD", bwd));
            MissionData.Reset();

            MWBWDFile file = MWArchive.Instance.Load<MWBWDFile>("BWD/TESTSCN1.BWD");
            Assert.Equal(new[] { "BLK", "OBJ", "NAVP", "TSK", "ENDB" }, BwdStream.Read(bwd).Select(r => r.Tag));
            Assert.Equal("Alpha", BwdStream.Read(bwd)[2].Text(36));
            Assert.True(PrjCache.BwdHas(MWArchive.Instance.Prj, 1, "NAVP"));

            BWDObj obj = Assert.Single(file.GetTagsInChildren<BWDObj>());
            Assert.Equal((5, "QUAD.WTB", new Vector3(1, 2, 3)), (obj.ObjectId, obj.Mesh, obj.Position));
            Assert.Same(obj, MissionData.blocks[0].objects[0]);
            Assert.Equal(new Vector3(10, 0, -5), MissionData.navPs[0].coords);
            Assert.Equal("Alpha", MissionData.navPs[0].targetText);
            BWDTsk task = MissionData.tasks[0];
            Assert.Equal((BWDTsk.TaskType.AMBIENTSOUND, 60, 5), (task.taskType, task.cycles, task.objectIndex));
            Assert.Equal(("BEEP", 30f), ((string)task.taskParameters["file"], (float)task.taskParameters["radius"]));
            Assert.Same(file, MissionData.bwdContainer["TESTSCN1.BWD"].bwd);
        }

        [Fact]
        public void MekSectionsAndEquipmentAreRead()
        {
            using var folder = Open(GameFolder.Archive());
            MWMEKFile mek = MWArchive.Instance.Load<MWMEKFile>("MEK/TBR00STD.MEK");
            Assert.Equal(75, mek.Weight);
            Assert.Equal((9, 4, 3), (mek.Sections[0].frontArmor, mek.Sections[0].rearArmor, mek.Sections[0].internalStructure));
            Assert.Equal(2300, mek.Sections[4].criticals[0]);
            MWMEKFile.WeaponData weapon = Assert.Single(mek.Weapons);
            Assert.Equal((MWMEKFile.CriticalID31cc.ERMediumLaser, 1), (weapon.weaponID31cc, weapon.weaponGroup));
            Assert.Equal(MWMEKFile.BodyParts.RightArm, (MWMEKFile.BodyParts)Assert.Single(mek.WeaponsByCrit).bodyPart);
            Assert.StartsWith("Timber Wolf", mek.Description);
        }

        [Fact]
        public void SflFramesDecodeSilenceRawDeltasAndUpsampling()
        {
            // Silence; raw; 1-bit deltas (+2, -2) over 8 samples; raw 4 samples upsampled to 8.
            byte[] sound = GameData.Sfl(
                new byte[] { 0 },
                GameFolder.Raw(8, 160),
                new byte[] { 2, 65, 63, 0b11110000 },
                new byte[] { 0x45, 128, 136, 144, 152 });
            AudioClip clip = MWSFLFile.ClipFromSampleData(sound, "TEST");
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            int[] pcm = samples.Select(s => (int)Math.Round(s * 128 + 128)).ToArray();
            Assert.Equal(Enumerable.Repeat(128, 8), pcm.Take(8));
            Assert.Equal(Enumerable.Repeat(160, 8), pcm.Skip(8).Take(8));
            Assert.Equal(new[] { 162, 164, 166, 168, 166, 164, 162, 160 }, pcm.Skip(16).Take(8));
            Assert.Equal(new[] { 128, 132, 136, 140, 144, 148, 152 }, pcm.Skip(24).Take(7));
        }

        [Fact]
        public void XelCelsTakeTheirColoursFromAPalette()
        {
            using var folder = Open(GameFolder.Archive());
            MWColFile pal = MWArchive.Instance.Load<MWColFile>("PAL/DAY.PAL");
            Assert.Equal(new Color(4 / 63f, 2 / 63f, 1 / 63f), pal.colors[4]);

            TextureHelper.TextureInfo xel = TextureHelper.GetTexture("CEL/GRID.XEL", true);
            Assert.Null(xel.texture);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 255 }, xel.xelPixels);
            Assert.Equal((3, 2), (xel.width, xel.height));
            Texture2D texture = TextureHelper.ProcessXEL(xel, pal).texture;
            Assert.Equal((2, 3), (texture.width, texture.height));
            Assert.Equal((Color32)pal.colors[4], texture.GetPixels32()[4]);
        }

        [Fact]
        public void WtbShapesBecomeMeshes()
        {
            using var folder = Open(GameFolder.Archive());
            MWMeshFile quad = MWArchive.Instance.Load<MWMeshFile>("POLY/QUAD.WTB");
            Assert.False(quad.CardLayout);
            MWMeshFile.MWMeshObject part = Assert.Single(quad.Meshes);
            // Its face word 0x0110: material 0x01 (the high byte), texture 0x10.
            Assert.Equal((0x10, 0x01), (part.textureID, part.materialID));
            Assert.Equal(4, part.mesh.vertexCount);
            Assert.Equal(6, part.mesh.GetTriangles(0).Length);
            Assert.Equal(new Vector3(1, 1, 0), part.mesh.vertices.Aggregate((a, b) => Vector3.Max(a, b)));
        }
    }
}
