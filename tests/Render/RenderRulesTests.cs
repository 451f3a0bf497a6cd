using MWImporter;
using Tests.Data;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Render
{
    /// <summary>The rules the world's meshes, textures and bands rest on: face colours and transparency, the
    /// frame clock, band batching, palette conversion, texture override files and the EXR maps they name.</summary>
    public class RenderRulesTests
    {
        /// <summary>The map's animations: slot 0x105 cycles GRID, LOGO, DOT every 18 ticks; slot 0x106 holds LOGO, slot 5 DOT,
        /// and slot 0x108, named with no BMPJ before it, the same.</summary>
        internal static byte[] MapBwd() => GameData.Bwd(
            ("BMPJ", GameData.Cat(GameData.Shorts(1), GameData.Text("GRID", 10))),
            ("BMPJ", GameData.Cat(GameData.Shorts(2), GameData.Text("LOGO", 10))),
            ("BMPJ", GameData.Cat(GameData.Shorts(3), GameData.Text("DOT", 10))),
            ("BMID", GameData.Shorts(0x105, -1)),
            ("BSEC", GameData.Shorts(0x105, 18)),
            ("BMPJ", GameData.Cat(GameData.Shorts(2), GameData.Text("LOGO", 10))),
            ("BMID", GameData.Shorts(0x106, -1)),
            ("BMPJ", GameData.Cat(GameData.Shorts(3), GameData.Text("DOT", 10))),
            ("BMID", GameData.Shorts(0x005, -1)),
            ("BMID", GameData.Shorts(0x108, -1)));

        /// <summary>The TEST world's palette and map files after the BWDs already added, its three CELs and the day palette.</summary>
        internal static PrjWriter WithTestWorld(PrjWriter p_archive) => p_archive
            .Add("BWD", "TESTPAL1.BWD", GameData.Bwd(("PALG", GameData.Shorts(1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0))))
            .Add("BWD", "TESTMAP1.BWD", MapBwd())
            .Add("CEL", "GRID.XEL", GameData.Xel(2, 3, 0, 1, 2, 3, 4, 255))
            .Add("CEL", "LOGO.XEL", GameData.Xel(1, 1, 7))
            .Add("CEL", "DOT.XEL", GameData.Xel(1, 1, 9))
            .Add("PAL", "DAY.PAL", GameData.Pal());

        /// <summary>An archive of the TEST world, opened, its palette and animations loaded.</summary>
        internal static GameFolder OpenWorld() => OpenWorld(out _);

        internal static GameFolder OpenWorld(out Player.Player player, params (string tag, string name, byte[] data)[] p_more)
        {
            PrjWriter archive = WithTestWorld(new PrjWriter());
            foreach (var (tag, name, data) in p_more) archive.Add(tag, name, data);
            var folder = new GameFolder(archive);
            player = ToolSceneTests.Boot("--scene", "MWOVisualizer");
            WorldTextures.Load(MWArchive.Instance.Prj, "TEST");
            return folder;
        }

        private static WtbShape.Face Face(int id) => new WtbShape.Face { Id = (ushort)id, Bytes = new byte[] { 10, 20, 30 }, Indices = new ushort[] { 0, 1, 2 } };

        [Fact]
        public void WorldPalettesTurnSixBitVgaIntoEightBitAndFallBackToGrey()
        {
            using var folder = OpenWorld();
            Assert.Equal(1, WorldTextures.PaletteResourceIds[0]);
            Assert.Equal(new Color32(0, 0, 0, 255), WorldTextures.Palette[0]);
            Assert.Equal(new Color32(72, 36, 16, 255), WorldTextures.Palette[18]);
            Assert.Equal(new Color32(255, 125, 60, 255), WorldTextures.Palette[63]);

            // A world that names no palette is grey, not the last world's.
            WorldTextures.Load(MWArchive.Instance.Prj, "NONE");
            Assert.Equal(new Color32(18, 18, 18, 255), WorldTextures.Palette[18]);
        }

        [Fact]
        public void FaceIdsResolveToPaletteColoursAnimationsOrNothing()
        {
            using var folder = OpenWorld();
            PrjFile prj = MWArchive.Instance.Prj;
            Color32[] palette = WorldTextures.Palette;

            // 0x0: the palette entry from the second and third nibbles; 0x1: the row's last entry; 0x3: the byte.
            Assert.Equal((FaceColors.Kind.Color, palette[0x12]), Flat(FaceColors.Resolve(prj, Face(0x0120), 0)));
            Assert.Equal((FaceColors.Kind.Color, palette[0x1F]), Flat(FaceColors.Resolve(prj, Face(0x1120), 0)));
            Assert.Equal((FaceColors.Kind.Color, palette[0x4C]), Flat(FaceColors.Resolve(prj, Face(0x34C0), 0)));
            Assert.Equal((FaceColors.Kind.Color, new Color32(10, 20, 30, 255)), Flat(FaceColors.Resolve(prj, Face(0x4000), 0)));

            // Textures: the animation is 256 + the low byte, transparent from 0x8000; the affiliation moves
            // only the faces whose low byte is 0 or 0x14.
            FaceColors.Resolved opaque = FaceColors.Resolve(prj, Face(0x5000), 3);
            Assert.Equal((FaceColors.Kind.Texture, 259, false), (opaque.Kind, opaque.Animation, opaque.Transparent));
            Assert.Equal(256 + 0x14 + 3, FaceColors.Resolve(prj, Face(0x5014), 3).Animation);
            Assert.Equal(256 + 0x15, FaceColors.Resolve(prj, Face(0x5015), 3).Animation);
            FaceColors.Resolved clear = FaceColors.Resolve(prj, Face(0xB005), 0);
            Assert.Equal((FaceColors.Kind.Texture, 0x105, true), (clear.Kind, clear.Animation, clear.Transparent));
            Assert.False(FaceColors.Resolve(prj, Face(0x7005), 0).Transparent);

            // The transparency slot and the ids past 0xB000 (but 0xF000) draw nothing.
            Assert.Equal(FaceColors.Kind.None, FaceColors.Resolve(prj, Face(0x2120), 0).Kind);
            Assert.Equal(FaceColors.Kind.None, FaceColors.Resolve(prj, Face(0xC005), 0).Kind);
            Assert.Equal(FaceColors.Kind.Color, FaceColors.Resolve(prj, Face(0xF005), 0).Kind);
        }

        private static (FaceColors.Kind, Color32) Flat(FaceColors.Resolved p_resolved) => (p_resolved.Kind, p_resolved.Color);

        [Fact]
        public void AMechPartReadsAFaceWordAsTheWorldDoes()
        {
            // 0x0120 is palette entry 0x12 to the world; 0x5005 the texture of animation 0x105.
            using var folder = OpenWorld(out _, ("POLY", "PANEL.WTB", GameData.Wtb("PANEL", new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 0, 100, 0 }, new[] { 100, 100, 0 } },
                new[] { ((ushort)0x0120, new ushort[] { 0, 1, 2 }), ((ushort)0x5005, new ushort[] { 1, 3, 2 }) })));
            MWMeshFile.MWMeshObject[] groups = MWArchive.Instance.Load<MWMeshFile>("POLY/PANEL.WTB").Meshes;

            Assert.True(ColorFaceRules.Software.TryResolve(groups[0].materialID, groups[0].textureID, false, default, out ColorFace colour));
            Assert.Equal(0x12, colour.Entry);
            // Texture 5 in material 0x50, a textured one.
            Assert.Equal((5, 0x50), (groups[1].textureID, groups[1].materialID));
        }

        [Fact]
        public void AnimationsStepEveryDelayLoopHoldOrPlayOnce()
        {
            using var folder = OpenWorld();
            PrjFile prj = MWArchive.Instance.Prj;
            AnimatedTextures.Table table = AnimatedTextures.For(prj);
            Assert.Equal(new List<int> { 1, 2, 3 }, table.SetFrames(0x105));
            Assert.True(table.Animates(0x105));
            Assert.False(table.Animates(0x106));
            Assert.Equal(new List<int> { 3 }, table.SetFrames(0x108));
            Assert.Equal(new Vector2Int(2, 3), AnimatedTextures.FrameSize(prj, 0x105));
            Assert.Equal(new Vector2Int(64, 64), AnimatedTextures.FrameSize(prj, 0x107));

            SimClock.SetCurrent(0);
            AnimatedTextures.AdvanceAnimations();
            Assert.Equal("GRID.XEL", AnimatedTextures.CurrentCelName(prj, 0x105));
            SimClock.SetCurrent(17);
            AnimatedTextures.AdvanceAnimations();
            Assert.Equal("GRID.XEL", AnimatedTextures.CurrentCelName(prj, 0x105));
            SimClock.SetCurrent(18);
            AnimatedTextures.AdvanceAnimations();
            Assert.Equal("LOGO.XEL", AnimatedTextures.CurrentCelName(prj, 0x105));
            // A long frame steps as many frames as its ticks hold, and the loop wraps.
            SimClock.SetCurrent(18 + 36 + 5);
            AnimatedTextures.AdvanceAnimations();
            Assert.Equal("GRID.XEL", AnimatedTextures.CurrentCelName(prj, 0x105));
            // The ticks short of a frame carry over.
            SimClock.SetCurrent(72);
            AnimatedTextures.AdvanceAnimations();
            Assert.Equal("LOGO.XEL", AnimatedTextures.CurrentCelName(prj, 0x105));
            // Without a BSEC a slot holds its frame.
            Assert.Equal("LOGO.XEL", AnimatedTextures.CurrentCelName(prj, 0x106));

            // Played once, the slot draws nothing past its last frame until its frame is set again.
            AnimatedTextures.SetAnimFrame(0x105, 0);
            AnimatedTextures.SetAnimMode(0x105, 2);
            SimClock.SetCurrent(72 + 54);
            AnimatedTextures.AdvanceAnimations();
            Assert.False(AnimatedTextures.IsDrawn(0x105));
            Assert.Null(AnimatedTextures.CurrentTexture(prj, 0x105, false));
            Assert.Null(AnimatedTextures.CurrentCelName(prj, 0x105));
            AnimatedTextures.SetAnimMode(0x105, 0);
            AnimatedTextures.SetAnimFrame(0x105, 0);
            Assert.True(AnimatedTextures.IsDrawn(0x105));
            Assert.Equal(1, AnimatedTextures.FirstResource(0x105));
            Assert.Equal(-1, AnimatedTextures.FirstResource(0x107));
            Assert.False(AnimatedTextures.IsDrawn(0x107));

            // A restarted clock does not run the animations backwards.
            AnimatedTextures.SetAnimMode(0x105, 1);
            SimClock.SetCurrent(0);
            AnimatedTextures.AdvanceAnimations();
            Assert.Equal("GRID.XEL", AnimatedTextures.CurrentCelName(prj, 0x105));

            // A new world drops the old one's animations.
            WorldTextures.LoadAnimations(prj, new int[0]);
            Assert.Empty(AnimatedTextures.For(prj).SetFrames(0x105));
        }

        /// <summary>A source of bands for the renderer, as the world's objects are.</summary>
        private sealed class Source : IBandSource
        {
            public bool Visible { get; set; } = true;
            public Matrix4x4 Matrix { get; set; } = Matrix4x4.identity;
            public IReadOnlyList<Band> Bands { get; set; }
            public Material Template => null;
            public float Boost { get; set; } = 1;
            public bool Unlit { get; set; }
            public PrjFile Prj { get; set; }
        }

        private static Band Up(float x, int animation, bool flip = false) =>
            new Band { Start = new Vector3(x, 0, 0), End = new Vector3(x, 1, 0), Animation = animation, Flip = flip };

        [Fact]
        public void BandsBatchByAnimationBoostAndLightTurnTowardTheEyeAndSkipWhatIsNotDrawn()
        {
            using var folder = OpenWorld(out Player.Player player);
            PrjFile prj = MWArchive.Instance.Prj;
            GraphicsConfig.Current.alphaEffects = false;
            string overrides = TextureOverrides.FilePath(MechWarriorGames.Current);
            Directory.CreateDirectory(Path.GetDirectoryName(overrides));
            File.WriteAllLines(overrides, new[] { "[LOGO]", "Emissive=yes" });
            var eye = new GameObject("Eye", typeof(Camera)) { tag = "MainCamera" };
            eye.transform.position = new Vector3(0, 0.5f, -10);

            var sources = new[]
            {
                new Source { Prj = prj, Bands = new[] { Up(0, 0x105), Up(2, 0x105, flip: true) } },
                new Source { Prj = prj, Bands = new[] { Up(4, 0x105) }, Matrix = Matrix4x4.Translate(new Vector3(0, 0, 5)) },
                new Source { Prj = prj, Bands = new[] { Up(0, 0x105) }, Boost = 2 },
                new Source { Prj = prj, Bands = new[] { Up(0, 0x106) }, Unlit = true },
                new Source { Prj = prj, Bands = new[] { Up(0, 0x107) } },
                new Source { Prj = prj, Bands = new[] { Up(0, 0x106) }, Visible = false, Boost = 3 },
            };
            foreach (Source source in sources) BandRenderer.Add(source);
            player.Frame();

            Transform bands = GameObject.Find("Bands").transform;
            Assert.Equal(new[] { "Band 261 x1", "Band 261 x2", "Band 262 x1" }, Enumerable.Range(0, bands.childCount).Select(i => bands.GetChild(i).name));
            Mesh shared = bands.GetChild(0).GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(12, shared.vertexCount);
            Assert.Equal(36, shared.triangles.Length);
            // Each band is a quad as wide as it is long, facing the eye, drawn from both sides.
            Vector3[] v = shared.vertices;
            Assert.Equal(-0.5f, v[0].x, 3);
            Assert.Equal(0.5f, v[1].x, 3);
            Assert.Equal(1f, (v[10] - v[11]).magnitude, 3);
            Assert.Equal(new Vector3(4, 1, 5), (v[10] + v[11]) / 2);
            Assert.Equal(new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0) }, shared.uv.Take(4));
            Assert.Equal(new[] { new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0), new Vector2(1, 0) }, shared.uv.Skip(4).Take(4));

            // The batch shows the frame with its border cleared, and follows the animation.
            MeshRenderer renderer = bands.GetChild(0).GetComponent<MeshRenderer>();
            Texture2D frame = (Texture2D)renderer.sharedMaterial.GetTexture("_BaseColorMap");
            Assert.Equal("GRID.XEL edge cleared", frame.name);
            Assert.Equal("Band", renderer.sharedMaterial.name);
            Assert.Equal("Band unlit dithered", bands.GetChild(2).GetComponent<MeshRenderer>().sharedMaterial.name);
            AnimatedTextures.SetAnimFrame(0x105, 1);
            player.Frame();
            Assert.Equal("LOGO.XEL edge cleared", renderer.sharedMaterial.GetTexture("_BaseColorMap").name);

            // With alpha effects on, a frame whose override glows adds, lit by its override, or blends when
            // additive effects are off; a frame without one blends unlit. A hidden animation hides its batch.
            GraphicsConfig.Current.alphaEffects = true;
            AnimatedTextures.SetAnimMode(0x106, 2);
            AnimatedTextures.SetAnimFrame(0x106, 1);
            player.Frame();
            Assert.Equal("Band lit additive", renderer.sharedMaterial.name);
            Assert.Equal("LOGO.XEL edge cleared", renderer.sharedMaterial.GetTexture("_EmissiveColorMap").name);
            Assert.False(bands.GetChild(2).GetComponent<MeshRenderer>().enabled);
            GraphicsConfig.Current.additiveEffects = false;
            player.Frame();
            Assert.Equal("Band lit alpha", renderer.sharedMaterial.name);
            AnimatedTextures.SetAnimFrame(0x105, 2);
            player.Frame();
            Assert.Equal("Band alpha", renderer.sharedMaterial.name);
            Assert.Equal("DOT.XEL edge cleared", renderer.sharedMaterial.GetTexture("_UnlitColorMap").name);

            BandRenderer.Hidden = true;
            player.Frame();
            BandRenderer.Hidden = false;
            Assert.False(renderer.enabled);
            foreach (Source source in sources) BandRenderer.Remove(source);
        }

        [Fact]
        public void OverrideFilesMatchSheetsLaterSectionsFirstAndSectionsThatSetNothingMatchNothing()
        {
            using var folder = OpenWorld();
            string file = TextureOverrides.FilePath(MechWarriorGames.Current);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, new[]
            {
                "; the grid sheets",
                "[GR*]",
                "Metallicity = 0.7",
                "[CEL/GRID.XEL]",
                "Smoothness=0.5",
                "[LOGO]",
                "Smoothness=shiny",
                "Frostdensity=0",
                "[A9*]",
                "Tint=white",
            });
            TextureOverrides.Entry grid = TextureOverrides.For("GRID.XEL");
            Assert.Equal(("CEL/GRID.XEL", 0.5f, true, 0f), (grid.Name, grid.Smoothness, grid.SmoothnessSet, grid.Metallic));
            Assert.Equal("GR*", TextureOverrides.For("grass").Name);
            // Values that do not parse leave a section that sets nothing; as does white.
            Assert.Null(TextureOverrides.For("LOGO"));
            Assert.Null(TextureOverrides.For("A9FIRE"));
            Assert.Null(TextureOverrides.For("DOT"));
        }

        [Fact]
        public void CausticsAreForGhostBearsLegacysUnderwaterStrikeAloneAndFollowTheSetting()
        {
            using var folder = OpenWorld();
            MechWarriorGames.Current = MechWarriorGame.GhostBearsLegacy;
            Assert.True(UnderwaterCaustics.IsUnderwaterStrike("PETE"));
            Assert.False(UnderwaterCaustics.IsUnderwaterStrike("azte"));
            GraphicsConfig.Current.caustics = false;
            Assert.False(UnderwaterCaustics.For("pete"));
            GraphicsConfig.Current.caustics = true;
            Assert.True(UnderwaterCaustics.For("pete"));
            MechWarriorGames.Current = MechWarriorGame.ThirtyFirstCentury;
            Assert.False(UnderwaterCaustics.For("pete"));
        }

        private static float Value(char c, int x, int y) => c switch { 'R' => x * 0.5f, 'G' => y * 0.25f, 'B' => -1.5f, 'A' => 4.5f, _ => 0.75f };

        [Fact]
        public void ExrImagesDecodeFromEveryStoredFormBottomRowFirst()
        {
            foreach (var (channels, type, compression) in new[]
            {
                ("RGBA", ExrWriter.Half, ExrWriter.Zip), ("RGBA", ExrWriter.Float, ExrWriter.Zips),
                ("RGBA", ExrWriter.Half, ExrWriter.Rle), ("RGBA", ExrWriter.Float, ExrWriter.None),
            })
            {
                byte[] exr = ExrWriter.Scanline(3, 20, channels, type, compression, Value);
                Color[] pixels = ExrReader.Decode(exr, out int width, out int height, out string why);
                Assert.Null(why);
                Assert.Equal((3, 20), (width, height));
                // Line y of the file is row 19 - y of the texture; values past one and below zero survive.
                Assert.Equal(new Color(1, 0.25f * 17, -1.5f, 4.5f), pixels[(19 - 17) * 3 + 2]);
                Assert.Equal(new Color(0, 0, -1.5f, 4.5f), pixels[19 * 3]);
            }

            // Without alpha a pixel is opaque; a luminance image is grey.
            Color[] rgb = ExrReader.Decode(ExrWriter.Scanline(1, 1, "RGB", ExrWriter.Float, ExrWriter.None, Value), out _, out _, out _);
            Assert.Equal(new Color(0, 0, -1.5f, 1), rgb[0]);
            Color[] grey = ExrReader.Decode(ExrWriter.Scanline(1, 1, "Y", ExrWriter.Half, ExrWriter.Rle, Value), out _, out _, out _);
            Assert.Equal(new Color(0.75f, 0.75f, 0.75f, 1), grey[0]);
        }

        [Fact]
        public void ExrFilesItCannotReadComeBackNullWithWhy()
        {
            byte[] good = ExrWriter.Scanline(2, 2, "RGB", ExrWriter.Half, ExrWriter.Zip, Value);
            (string name, byte[] data, string why)[] cases =
            {
                ("piz", ExrWriter.Scanline(2, 2, "RGB", ExrWriter.Half, ExrWriter.Piz, Value), "PIZ compression"),
                ("tiled", ExrWriter.Scanline(2, 2, "RGB", ExrWriter.Half, ExrWriter.None, Value, tiled: true), "tiled"),
                ("png", new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0, 0, 0, 0 }, "not an OpenEXR file"),
                ("cut", good.Take(good.Length - 6).ToArray(), "not a whole OpenEXR file"),
            };
            foreach (var (name, data, why) in cases)
            {
                Assert.Null(ExrReader.Decode(data, out int width, out _, out string said));
                Assert.True(said.StartsWith(why) || said.Contains(why), name + ": " + said);
                Assert.Equal(0, width);
            }
        }
    }
}
