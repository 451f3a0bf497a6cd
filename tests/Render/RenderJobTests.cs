using MWImporter;
using MWImporter.BWD;
using Tests.Data;
using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Render
{
    /// <summary>The world's meshes and textures built from fixture data as the viewers and the world build them:
    /// the mission's palettes and animations into the texture slots, a WTB object's mesh and materials, a shape
    /// through the WtbShape path.</summary>
    public class RenderJobTests
    {
        /// <summary>The TEST mission's palette and animations, loaded into a scene manager's texture slots.</summary>
        private static SceneLoad LoadMission(out Player.Player player, out GameFolder folder)
        {
            folder = RenderRulesTests.OpenWorld(out player);
            PrjFile prj = MWArchive.Instance.Prj;
            var manager = new GameObject("SceneManager") { tag = "SceneManager" };
            SceneLoad scene = manager.AddComponent<SceneLoad>();
            scene.enabled = false;
            var tree = prj.GetResourceIds("BWD").ToList();
            LoadSteps.Drain(ScenarioTextures.Load(prj, tree, "TEST", scene));
            return scene;
        }

        [Fact]
        public void ScenarioTexturesFillTheSlotsTheMapAnimatesWithTheMissionPalette()
        {
            SceneLoad scene = LoadMission(out _, out GameFolder folder);
            using (folder)
            {
                Assert.Equal("TEST", scene.bwdFile);
                BWDTextureContainer slots = Assert.Single(scene.textures);
                Assert.Equal(new[] { 5, 6, 8 }, slots.Textures.Keys.OrderBy(k => k));
                Assert.True(slots.Textures[5].IsAnimated);
                Assert.Equal(new[] { "GRID", "LOGO", "DOT" }, slots.Textures[5].Frames.Select(f => f.TextureName));
                Assert.False(slots.Textures[6].IsAnimated);
                // The day palette of the PALG group, at 8 bits.
                Assert.Equal(new Color32(73, 36, 16, 255), (Color32)MissionData.pal[18]);
            }
        }

        /// <summary>A BWD with records added after its own, its length patched.</summary>
        private static byte[] Append(byte[] bwd, params (string tag, byte[] body)[] records)
        {
            byte[] more = GameData.Bwd(records).Skip(12).ToArray();
            byte[] result = GameData.Cat(bwd, more);
            BitConverter.GetBytes(result.Length).CopyTo(result, 4);
            return result;
        }

        [Fact]
        public void MechViewerSpawnsTheAnimatedMechWithItsPartsMeshesAndTexturedFaces()
        {
            // The TEST world's textures; the Timber Wolf animated, its torso with a face showing slot 5, one showing
            // it see-through (material 0x70), and a beam of animation 5 from vertex 0 (U 0, V 0) to vertex 3 (U 0, V 64).
            byte[] torso = GameData.Wtb("TB1TORSO",
                new[] { new[] { -300, 0, -200 }, new[] { 300, 0, -200 }, new[] { 300, 300, -200 }, new[] { -300, 300, -200 }, new[] { 0, 150, -250 } },
                new[] { ((ushort)0x1001, new ushort[] { 0, 1, 2, 3 }), ((ushort)0x5005, new ushort[] { 0, 1, 4 }), ((ushort)0x7005, new ushort[] { 2, 3, 4 }),
                        ((ushort)0x3050, new ushort[] { 0, 3, 1 }) });
            BitConverter.GetBytes((short)64).CopyTo(torso, 32 + 16 * 3 + 14);
            BitConverter.GetBytes((short)64).CopyTo(torso, 32 + 16 * 1 + 12);
            // The eye with a pane of the windshield material (78).
            byte[] eye = GameData.Wtb("TB1EYE", new[] { new[] { -50, 0, 50 }, new[] { 50, 0, 50 }, new[] { 50, 50, 50 }, new[] { -50, 50, 50 } },
                new[] { ((ushort)0x1001, new ushort[] { 0, 1, 2 }), ((ushort)0x4E01, new ushort[] { 0, 2, 3 }) });
            PrjWriter archive = RenderRulesTests.WithTestWorld(new PrjWriter()
                .Add("BWD", "TESTSCN1.BWD", GameData.Bwd(MissionWriter.Incl(2, "TESTPAL1"), MissionWriter.Incl(3, "TESTMAP1"))))
                .Add("BWD", MissionWriter.Chassis, Append(MissionWriter.ChassisBwd(), MissionWriter.Anim(1, "TBRANIM"), MissionWriter.ReelTask(1, 1, 1, 0)))
                .Add("POLY", "TRI.WTB", GameData.Wtb("TRI", new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 0, 100, 0 } }, new[] { ((ushort)0x0110, new ushort[] { 0, 1, 2 }) }))
                .Add("POLY", "QUAD.WTB", MissionWriter.Ground("QUAD", 100))
                .Add("POLY", "GROUND.WTB", MissionWriter.Ground("GROUND", 100000))
                .Add("POLY", "DEPOT.WTB", MissionWriter.Box("DEPOT", 1000, 2000, 1000))
                .Add("POLY", "TB1BODY.WTB", MissionWriter.Box("TB1BODY", 200, 300, 200))
                .Add("POLY", "TB1TORSO.WTB", torso)
                .Add("POLY", "TB1EYE.WTB", eye)
                .Add("MEK", "TBR00STD.MEK", GameData.Mek(75, new[] { 9, 30, 40, 30, 20, 20, 30, 30 }, new[] { (2300, 1) }, "Timber Wolf"))
                .Add("MGEO", "TBRGEO.MGO", MissionWriter.Mgeo(900, 800, 60 << 16, 500))
                .Add("ANIM", "TBRANIM.ANM", MissionWriter.AnimFile((0, new[] { (0, 0u, new sbyte[0]) })))
                .Table(1, ("TRI", 1), ("QUAD", 2), ("GROUND", 3), ("DEPOT", 4), ("TB1BODY", 5), ("TB1TORSO", 6), ("TB1EYE", 7))
                .Table(5, ("TBRGEO", 1))
                .Table(6, ("TBR00STD", 1))
                .Table(14, ("TESTSCN1", 1), ("TESTPAL1", 2), ("TESTMAP1", 3), ("TIMBRWLF", 4));
            using var folder = new GameFolder(archive);
            // A texture override for the GRID sheet: a tint, a glow and an EXR normal map.
            string overrides = TextureOverrides.FilePath(MechWarriorGame.ThirtyFirstCentury);
            Directory.CreateDirectory(Path.GetDirectoryName(overrides));
            File.WriteAllLines(overrides, new[] { "[GRID]", "Tint=#FF000080", "NormalMap=maps/bump.exr", "Emissive=yes", "EmissiveColor=1,0.5,0.25" });
            Directory.CreateDirectory(Path.Combine(GameFiles.ModsFolder, "maps"));
            File.WriteAllBytes(Path.Combine(GameFiles.ModsFolder, "maps", "bump.exr"),
                ExrWriter.Scanline(2, 2, "RGB", ExrWriter.Half, ExrWriter.Zip, (c, x, y) => c == 'R' ? x : c == 'G' ? y : 1));
            Player.Player player = ToolSceneTests.Boot("--scene", "MechViewer");
            player.Frame();
            player.Frame();

            GameObject mech = GameObject.Find("player TIMBRWLF.BWD");
            Assert.NotNull(mech);
            UseMesh[] parts = mech.GetComponentsInChildren<UseMesh>();
            Assert.Equal(new[] { "TB1BODY", "TB1EYE", "TB1TORSO" }, parts.Select(p => p.name.Split(' ')[0]).OrderBy(n => n));
            GameObject part = parts.Single(p => p.name.StartsWith("TB1TORSO")).gameObject;
            Mesh mesh = part.GetComponent<MeshCollider>().sharedMesh;
            Assert.Equal(4, mesh.subMeshCount);
            Assert.Equal(13, mesh.vertexCount);
            Material[] materials = part.GetComponent<MeshRenderer>().sharedMaterials;
            Assert.Equal("HDRP/Lit", materials[1].shader.name);
            Texture frame = materials[1].GetTexture("_BaseColorMap");
            Assert.Equal("GRID.XEL", frame.name);
            // Textures are scaled to the 64x64 reference size.
            Assert.Equal(new Vector2(64f / frame.width, 64f / frame.height), materials[1].GetTextureScale("_BaseColorMap"));

            // The override tints the face, makes it glow with its frame and gives it the EXR's normals.
            Assert.Equal(new Color(1, 0, 0, 128 / 255f), materials[1].GetColor("_BaseColor"));
            Assert.Equal(new Color(1, 0.5f, 0.25f, 1), materials[1].GetColor("_EmissiveColor"));
            Assert.Same(frame, materials[1].GetTexture("_EmissiveColorMap"));
            var normal = (Texture2D)materials[1].GetTexture("_NormalMap");
            Assert.Equal("bump.exr", normal.name);
            Assert.Equal(new Color32[] { new(0, 255, 255, 255), new(255, 255, 255, 255), new(0, 0, 255, 255), new(255, 0, 255, 255) },
                TextureOverrides.Pixels(normal));

            // The see-through face's frame has its index-255 texel clear, coloured from its neighbour.
            var clear = (Texture2D)materials[2].GetTexture("_BaseColorMap");
            Assert.Equal("GRID.XEL clear", clear.name);
            Color32[] texels = clear.GetPixels32();
            Assert.Equal(new byte[] { 255, 255, 255, 255, 255, 0 }, texels.Select(t => t.a));
            Assert.Equal((texels[3].r, texels[3].g, texels[3].b), (texels[5].r, texels[5].g, texels[5].b));
            Assert.Equal(1f, materials[2].GetFloat("_AlphaCutoffEnable"));

            // The beam is cut out of the drawn mesh and drawn as a band of its animation, facing the eye.
            Mesh drawn = part.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal((3, 0), (drawn.GetTriangles(2).Length, drawn.GetTriangles(3).Length));
            Transform band = GameObject.Find("Bands").transform.Find("Band 5 x1");
            Assert.Equal(4, band.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.Equal("DOT.XEL edge cleared", band.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseColorMap").name);

            // The windshield's faces go while the view is from inside and come back from outside.
            GameObject head = parts.Single(p => p.name.StartsWith("TB1EYE")).gameObject;
            Mesh pane = head.GetComponent<MeshFilter>().sharedMesh;
            head.GetComponent<WindshieldFaces>().Show(false);
            Assert.Equal((3, 0), (pane.GetTriangles(0).Length, pane.GetTriangles(1).Length));
            head.GetComponent<WindshieldFaces>().Show(true);
            Assert.Equal(3, pane.GetTriangles(1).Length);

            // The textured face steps through its animation's frames with the frame clock.
            AnimatedTextures.SetAnimFrame(0x105, 1);
            AnimatedFaceTexture.ShowFrames();
            Assert.Equal("LOGO.XEL", materials[1].GetTexture("_BaseColorMap").name);
        }

        [Fact]
        public void WorldViewerBuildsAWorldObjectsShapeWithItsColourStripAnimationFrameBandAndOverride()
        {
            // A world of one rock: a palette-coloured face, a face of animation 0x105 and a beam of animation 5 from
            // vertex 1 (U 0, V 0) to vertex 2 (U 0, V 64), its textures from the palette and map files the scenario includes.
            byte[] rock = GameData.Wtb("ROCK", new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 0, 100, 0 }, new[] { 100, 100, 0 } },
                new[] { ((ushort)0x0120, new ushort[] { 0, 1, 2 }), ((ushort)0x5005, new ushort[] { 1, 3, 2 }), ((ushort)0x3050, new ushort[] { 0, 1, 2 }) });
            BitConverter.GetBytes((short)64).CopyTo(rock, 32 + 16 * 2 + 14);
            PrjWriter archive = RenderRulesTests.WithTestWorld(new PrjWriter()
                .Add("BWD", "ROCKSCN1.BWD", GameData.Bwd(MissionWriter.Incl(2, "TESTPAL1"), MissionWriter.Incl(3, "TESTMAP1"),
                    MissionWriter.Blkx(0, 0, 0, 0), MissionWriter.Blk(-100000, -1000, -100000, 200000, 20000, 200000),
                    MissionWriter.Obj(1, -1, 4, 1, 0, 1000, 0, 2000), MissionWriter.Endb())))
                .Add("POLY", "ROCK.WTB", rock)
                .Table(1, ("ROCK", 1))
                .Table(14, ("ROCKSCN1", 1), ("TESTPAL1", 2), ("TESTMAP1", 3));
            using var folder = new GameFolder(archive);
            // A texture override tinting the GRID sheet.
            string overrides = TextureOverrides.FilePath(MechWarriorGame.ThirtyFirstCentury);
            Directory.CreateDirectory(Path.GetDirectoryName(overrides));
            File.WriteAllLines(overrides, new[] { "[GRID]", "Tint=#FF000080" });
            Tests.Sim.MissionJobTests.Boot("--scene", "WorldViewer", "-world=ROCKSCN1");

            SceneModel world = UnityEngine.Object.FindObjectOfType<SceneModel>();
            Transform shape = world.Statics.Single().Mesh;
            Assert.Equal(new Vector3(10, 0, 20), shape.position);
            Mesh mesh = shape.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal((6, 2), (mesh.vertexCount, mesh.subMeshCount));
            Material[] materials = shape.GetComponent<MeshRenderer>().sharedMaterials;
            Assert.Equal(new[] { "Colors", "Anim 105" }, materials.Select(m => m.name));
            Assert.Equal((1, 1), (materials[0].GetTexture("_BaseColorMap").width, materials[0].GetTexture("_BaseColorMap").height));
            Assert.Equal("GRID.XEL", materials[1].GetTexture("_BaseColorMap").name);
            Assert.Equal(new Color(1, 0, 0, 128 / 255f), materials[1].GetColor("_BaseColor"));
            // U and V are measured in the frame's texels.
            Assert.Equal(new Vector2(0, 1), mesh.uv[3]);
            // The beam is drawn as a band, not in the mesh.
            Assert.Equal(5, shape.GetComponent<ShapeBands>().Bands.Single().Animation);
        }

        [Fact]
        public void ThePowerVrSkyOfTheWorldSceneTakesItsFogFromTheMissionsSkyParameterLine()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            File.WriteAllText(Path.Combine(folder.Data, "gamefolder.txt"), "last=PowerVR\r\n[PowerVR]\r\npath=" + folder.Game + "\r\n");
            // Another mission's line, then the TEST mission's.
            File.WriteAllText(Path.Combine(folder.Game, "SKYGND.PAR"), "mission=AMY_ tile_sky=8 fog=0.0001\r\nmission=TEST tile_sky=6 fog=0.0025\r\n");
            Tests.Sim.AiJobTests.Mission();

            Assert.Equal(GameEdition.PowerVR, GameFiles.Edition);
            Assert.True(WorldEnvironment.Current.FogHasSkyDensity);
            Assert.Equal(0.0025f, WorldEnvironment.Current.BaseSkyFogDensity);
        }

        [Fact]
        public void APowerVrSkyKeepsItsDefaultFogWhereNoSkyParameterLineNamesTheMission()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            File.WriteAllText(Path.Combine(folder.Data, "gamefolder.txt"), "last=PowerVR\r\n[PowerVR]\r\npath=" + folder.Game + "\r\n");
            File.WriteAllText(Path.Combine(folder.Game, "SKYGND.PAR"), "mission=AMY_ tile_sky=8 fog=0.0001\r\n");
            Tests.Sim.AiJobTests.Mission();

            Assert.Equal(0f, WorldEnvironment.Current.BaseSkyFogDensity);
        }

        [Fact]
        public void ShapeMeshBuildsASubmeshPerAnimationAndAPaletteStripForColours()
        {
            using var folder = RenderRulesTests.OpenWorld();
            PrjFile prj = MWArchive.Instance.Prj;
            WtbShape shape = WtbShape.Read(GameData.Wtb("SHED",
                new[] { new[] { 0, 0, 0 }, new[] { 100, 0, 0 }, new[] { 0, 100, 0 }, new[] { 100, 100, 0 } },
                new[] { ((ushort)0x0120, new ushort[] { 0, 1, 2 }), ((ushort)0x0130, new ushort[] { 1, 3, 2 }), ((ushort)0x0120, new ushort[] { 0, 2, 3 }),
                        ((ushort)0x5005, new ushort[] { 0, 1, 3, 2 }), ((ushort)0x2000, new ushort[] { 0, 1, 2 }) }), false);
            var materials = new ShapeMaterials(prj, new Material(Shader.Find("HDRP/Lit")));

            Mesh mesh = ShapeMesh.Build(prj, shape, 0, materials, out Material[] used);
            // Three colour faces and the textured quad; the transparency slot's face is left out.
            Assert.Equal(13, mesh.vertexCount);
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(new Vector3(1, 0, 0), mesh.vertices[1]);
            Assert.Equal(("Colors", "Anim 105"), (used[0].name, used[1].name));
            Assert.Equal((9, 6), (mesh.GetTriangles(0).Length, mesh.GetTriangles(1).Length));
            var strip = (Texture2D)used[0].GetTexture("_BaseColorMap");
            Assert.Equal((2, 1), (strip.width, strip.height));
            Assert.Equal(new Vector2(0.25f, 0.5f), mesh.uv[0]);
            Assert.Equal(new Vector2(0.75f, 0.5f), mesh.uv[3]);
            Assert.Equal(new Vector2(0.25f, 0.5f), mesh.uv[6]);
            Assert.NotNull(used[1].GetTexture("_BaseColorMap"));
            Assert.Equal(Color.white, used[1].GetColor("_BaseColor"));

            // Without a frame the animated faces turn fully transparent.
            AnimatedTextures.SetAnimMode(0x105, 2);
            AnimatedTextures.SetAnimFrame(0x105, 3);
            materials.Update();
            Assert.Equal(0f, used[1].GetColor("_BaseColor").a);
        }
    }
}
