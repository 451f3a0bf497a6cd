using System.Reflection;
using MWImporter;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Data
{
    /// <summary>The data layer's tool scenes, started as the Player starts them, on a game folder a fixture writes.</summary>
    public class ToolSceneTests
    {
        internal static Player.Player Boot(params string[] args)
        {
            Player.Player player = Player.Player.Parse(args);
            player.Boot();
            player.Frame();
            return player;
        }

        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

        [Fact]
        public void TextureViewerShowsTheArchivesCelsAndArrowKeysPage()
        {
            using var folder = new GameFolder(GameFolder.Archive().Add("CEL", "DOT.XEL", GameData.Xel(1, 1, 9)));
            Player.Player player = Boot("--scene", "TextureViewer");
            TextMesh text = Find<TextMesh>();
            Assert.Equal("GRID.XEL\n0", text.text);
            Assert.Equal("GRID.XEL", Find<MeshRenderer>().material.mainTexture.name);
            // The 8-bit cel through the archive's palette: entry 4 is (4, 2, 1) of 63.
            Assert.Contains(new Color32(16, 8, 4, 255), ((Texture2D)Find<MeshRenderer>().material.mainTexture).GetPixels32());

            player.Apply("key RightArrow");
            player.Frame();
            Assert.Equal("LOGO.XEL\n1", text.text);
            player.Apply("key LeftArrow");
            player.Frame();
            Assert.Equal("GRID.XEL\n0", text.text);

            // Space reads the 8-bit cel's bytes as 555 texels: 2 x 3 from its header, black past its six bytes.
            player.Apply("key Space");
            player.Frame();
            Assert.Equal("GRID.XEL (555)\n0", text.text);
            Color32[] texels = ((Texture2D)Find<MeshRenderer>().material.mainTexture).GetPixels32();
            Assert.Equal(new Color32(0, 65, 0, 255), texels[4]);
            Assert.Equal(new Color32(0, 0, 0, 255), texels[0]);

            // Down and up page by ten, round the three cels as the arrows go round them.
            player.Apply("key DownArrow");
            player.Frame();
            Assert.Equal("LOGO.XEL (555)\n1", text.text);
            player.Apply("key UpArrow");
            player.Frame();
            Assert.Equal("GRID.XEL (555)\n0", text.text);
        }

        [Fact]
        public void TextureViewerShowsAModsReplacementInPlaceOfTheArchivesCel()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            string mod = Path.Combine(folder.Root, "Mods", "grid");
            Directory.CreateDirectory(Path.Combine(mod, "MW2.PRJ", "CEL"));
            File.WriteAllText(Path.Combine(mod, "mod.txt"), "Coloured grid");
            File.WriteAllLines(Path.Combine(folder.Root, "Mods", "loadorder.txt"), new[] { "grid" });
            File.WriteAllBytes(Path.Combine(mod, "MW2.PRJ", "CEL", "GRID.tga"), GameData.Tga(2, 2, 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0x00FFFFFF));
            Player.Player player = Boot("--scene", "TextureViewer");

            TextMesh text = Find<TextMesh>();
            Assert.Equal("GRID.tga\n0", text.text);
            Texture2D shown = (Texture2D)Find<MeshRenderer>().material.mainTexture;
            Assert.Equal(new Color32[] { new(255, 0, 0, 255), new(0, 255, 0, 255), new(0, 0, 255, 255), new(255, 255, 255, 255) }, shown.GetPixels32());
            player.Apply("key RightArrow");
            player.Frame();
            Assert.Equal("LOGO.XEL\n1", text.text);
        }

        [Fact]
        public void MeshPreviewStepsThroughThePolyMeshes()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            Player.Player player = Boot("--scene", "MeshPreview");
            TextMesh text = Find<TextMesh>();
            Assert.Equal("Mesh File: TRI.WTB\n Index: 0", text.text);

            player.Apply("key RightArrow");
            player.Frame();
            player.Frame();
            Assert.Equal("Mesh File: QUAD.WTB\n Index: 1", text.text);
            // The shape shown is built from its POLY, its face coloured from the world's palette.
            UseMesh shown = Find<UseMesh>();
            Assert.StartsWith("QUAD ", shown.name);
            Assert.Equal(4, shown.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.NotNull(shown.GetComponent<MeshRenderer>().sharedMaterials.Single().GetTexture("_BaseColorMap"));
            player.Apply("key PageUp");
            player.Frame();
            Assert.Equal("Mesh File: TRI.WTB\n Index: 0", text.text);
        }

        [Fact]
        public void SoundAuditionDecodesTheSoundsAndPlaysOne()
        {
            using var folder = new GameFolder(GameFolder.Archive().Add("SNDS", "TICK.SFL", GameData.Sfl(GameFolder.Raw(8, 50))));
            Player.Player player = Boot("--scene", "SoundAudition");
            SoundAudition audition = Find<SoundAudition>();
            Assert.Equal(new[] { 16, 8, 8 }, audition.audioClips.Select(c => c.samples));

            player.Apply("key RightArrow");
            player.Frame();
            Assert.Equal("Sound File: HUM.SFL\n Index: 1", Find<TextMesh>().text);
            player.Apply("key Space");
            player.Frame();
            AudioSource source = audition.GetComponent<AudioSource>();
            Assert.True(source.isPlaying);
            Assert.Equal("HUM.SFL", source.clip.name);

            // PageDown and PageUp step ten, round the three sounds as the arrows go round them.
            player.Apply("key PageDown");
            player.Frame();
            Assert.Equal("Sound File: TICK.SFL\n Index: 2", Find<TextMesh>().text);
            player.Apply("key PageUp");
            player.Frame();
            Assert.Equal("Sound File: HUM.SFL\n Index: 1", Find<TextMesh>().text);
        }

        [Fact]
        public void MWOVisualizerOpensTheChosenFoldersArchive()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Boot("--scene", "MWOVisualizer");
            Assert.Equal(Path.Combine(folder.Game, "MW2.PRJ"), MWArchive.Instance.Prj.Path);
            Assert.Equal(MWArchive.ArchiveVersion.MW_DOS, MWArchive.Instance.Version);
        }

        [Fact]
        public void TestMEKLoadsTheTimberWolf()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            var problems = new List<string>();
            Application.LogCallback log = (text, stack, type) => { if (stack.Contains("TestMEK")) problems.Add(text); };
            Application.logMessageReceived += log;
            try { Boot("--scene", "TestMEK"); }
            finally { Application.logMessageReceived -= log; }
            Assert.Empty(problems);
            Assert.Equal(75, MWArchive.Instance.Load<MWMEKFile>("MEK/TBR00STD.MEK").Weight);
        }

        [Fact]
        public void DumpTexturesWritesEveryCelAsAPng()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Boot("--scene", "MWOVisualizer", "-dumptextures");
            FieldInfo args = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
            object before = args.GetValue(null);
            args.SetValue(null, new[] { "Player" }.Concat(player.GameArguments).ToArray());
            try { TextureDump.RunOnce(); }
            finally { args.SetValue(null, before); }

            string dump = Path.Combine(folder.Root, "TextureDump", "MW2.PRJ", "CEL");
            Assert.Equal(new[] { "GRID.XEL.png", "LOGO.XEL.png" }, Directory.GetFiles(dump).Select(Path.GetFileName).Order());
            byte[] png = File.ReadAllBytes(Path.Combine(dump, "GRID.XEL.png"));
            Assert.Equal((2, 3), (png[19] | png[18] << 8, png[23] | png[22] << 8));
        }

        [Fact]
        public void AGameFolderInsideADiscImageIsReadThroughTheImage()
        {
            var files = new Dictionary<string, byte[]> { ["KEATING/"] = null, ["MEK/"] = null, ["SMK/"] = null };
            byte[] prj = GameFolder.Archive().Build();
            files["MW2.PRJ"] = prj.Concat(new byte[(1 << 20) - prj.Length]).ToArray();
            foreach (string name in new[] { "DATABASE.MW2", "ARCHWO.MW2", "ARCHJF.MW2" }) files[name] = GameData.Ints(0);
            using var folder = new GameFolder(new PrjWriter(), Path.Combine(Path.GetTempPath(), "unused"));
            string image = Path.Combine(folder.Root, "MW2.iso");
            IsoWriter.Write(image, files);
            File.WriteAllText(Path.Combine(folder.Data, "gamefolder.txt"), image + "\n");

            Boot("--scene", "TestMEK");
            Assert.Equal(Path.Combine(image, "MW2.PRJ"), MWArchive.Instance.Prj.Path);
            Assert.Equal(new[] { "GRID.XEL", "LOGO.XEL" }, MWArchive.Instance.ListDirectory("CEL"));
            Assert.Equal(75, MWArchive.Instance.Load<MWMEKFile>("MEK/TBR00STD.MEK").Weight);
        }
    }
}
