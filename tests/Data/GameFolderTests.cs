using MWImporter;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Data
{
    /// <summary>Where the game's files are: the chosen folder, its check, disc images and mods.</summary>
    public class GameFolderTests
    {
        [Fact]
        public void CheckNamesWhatAFolderLacks()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            Assert.Empty(GameFiles.Check(folder.Game));

            File.Delete(Path.Combine(folder.Game, "ARCHJF.MW2"));
            Directory.Delete(Path.Combine(folder.Game, "SMK"));
            using (var prj = new FileStream(Path.Combine(folder.Game, "MW2.PRJ"), FileMode.Open)) prj.SetLength(1000);
            Assert.Equal(new[] { "SMK\\", "MW2.PRJ", "ARCHJF.MW2" }, GameFiles.Check(folder.Game));
        }

        [Fact]
        public void GameFolderTxtKeepsAFolderPerEditionAndTheLastChosen()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            File.WriteAllText(Path.Combine(folder.Data, "gamefolder.txt"),
                "last=ThreeDfx\nredbook=/music\n\n[Original]\npath=/dos\n\n[ThreeDfx]\npath=" + folder.Game + "\n\n[GBL:Original]\npath=/gbl\n");
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            Assert.Equal((GameEdition.ThreeDfx, folder.Game), (GameFiles.Edition, GameFiles.Root));
            Assert.Equal("/dos", GameFiles.SavedPath(GameEdition.Original));
            Assert.Equal("/gbl", GameFiles.SavedPath(MechWarriorGame.GhostBearsLegacy, GameEdition.Original));
            Assert.Equal("/music", GameFiles.RedbookFolder);

            File.WriteAllText(Path.Combine(folder.Data, "gamefolder.txt"), "  " + folder.Game + "  \n");
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            Assert.Equal((GameEdition.Original, folder.Game), (GameFiles.Edition, GameFiles.Root));
        }

        [Fact]
        public void DiscImageEntriesAreFoundIgnoringCaseAndRead()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            string image = Path.Combine(folder.Root, "DISC.ISO");
            IsoWriter.Write(image, new Dictionary<string, byte[]>
            {
                ["README.TXT"] = GameData.Text("hello", 5),
                ["DATA/SUB/BIG.BIN"] = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray(),
                ["EMPTY/"] = null,
            });
            ToolSceneTests.Boot("--scene", "MWOVisualizer");

            DiscImage disc = GameFs.Mount(image);
            Assert.Equal(new[] { "DATA", "EMPTY", "README.TXT" }, disc.Find("").children.Select(c => c.name));
            DiscImage.Entry big = disc.Find("data\\sub\\big.bin");
            Assert.Equal((false, 5000L), (big.directory, big.size));
            Assert.True(disc.Find("Empty").directory);
            Assert.Null(disc.Find("DATA\\NONE"));
            Assert.Equal(Enumerable.Range(0, 5000).Select(i => (byte)i), GameFs.ReadAllBytes(image + "/DATA/SUB/BIG.BIN"));
            Assert.Equal("hello", GameFs.ReadAllText(Path.Combine(image, "readme.txt")));
            Assert.Equal(new[] { Path.Combine(image, "README.TXT") }, GameFs.GetFiles(image, "*.txt"));
            Assert.Null(disc.AudioTrack(2));
        }

        [Fact]
        public void AModReplacementIsFoundInLoadOrderOrThroughAPointerAndAnXelOneIsPaletted()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            string mods = Path.Combine(folder.Root, "Mods");
            Directory.CreateDirectory(Path.Combine(mods, "early", "MW2.PRJ", "CEL"));
            Directory.CreateDirectory(Path.Combine(mods, "late", "MW2.PRJ", "CEL"));
            Directory.CreateDirectory(Path.Combine(mods, "off", "MW2.PRJ", "CEL"));
            File.WriteAllText(Path.Combine(mods, "early", "MW2.PRJ", "CEL", "GRID.png"), "");
            File.WriteAllText(Path.Combine(mods, "late", "MW2.PRJ", "CEL", "GRID.XEL"), "../../art/grid.tga");
            Directory.CreateDirectory(Path.Combine(mods, "late", "art"));
            File.WriteAllText(Path.Combine(mods, "late", "art", "grid.tga"), "");
            File.WriteAllText(Path.Combine(mods, "off", "MW2.PRJ", "CEL", "LOGO.png"), "");
            File.WriteAllBytes(Path.Combine(mods, "late", "MW2.PRJ", "CEL", "LOGO.XEL.tga"), GameData.Tga(1, 1, 0xFF040000));
            File.WriteAllText(Path.Combine(mods, "late", "mod.txt"), "Late textures\nReplaces the grid.");
            File.WriteAllLines(Path.Combine(mods, "loadorder.txt"), new[] { "early", "LATE", "missing" });
            ToolSceneTests.Boot("--scene", "MWOVisualizer");

            string[] images = { ".png", ".tga" };
            Assert.Equal(new[] { "early", "late" }, Mods.LoadOrder);
            Assert.Equal("Late textures", Mods.Installed[1].Title);
            Assert.Equal(Path.Combine(mods, "late", "art", "grid.tga"), Mods.Replacement("MW2.PRJ", "CEL/GRID.XEL", images));
            Assert.Equal(Path.Combine(mods, "early", "MW2.PRJ", "CEL", "GRID.png"), Mods.Replacement("MW2.PRJ", "CEL/GRID", images));
            Assert.Null(Mods.Replacement("MW2.PRJ", "CEL/LOGO", images));

            // Under the .XEL name the replacement's red channel is an index into the level's palette.
            MWColFile pal = MWArchive.Instance.Load<MWColFile>("PAL/DAY.PAL");
            Texture2D logo = TextureHelper.ProcessXEL(TextureHelper.GetTexture("CEL/LOGO.XEL", true), pal).texture;
            Assert.Equal(((Color32)pal.colors[4], "LOGO.XEL.tga"), (logo.GetPixels32()[0], logo.name));
        }
    }
}
