using Tests.Fixtures;
using Xunit;
using static Tests.Fixtures.MissionWriter;

namespace Tests.Sim
{
    /// <summary>The rules the World scene's jobs rest on: the shots' and explosions' shapes the world's records name, the objects
    /// of a scene BWD.</summary>
    public class WorldRulesTests
    {
        /// <summary>BTHG and XPLO records give the slots, in record order, the shapes of the objects they name (two slots
        /// may share one); those objects, even one typed as a box, are neither statics nor solids of the world.</summary>
        [Fact]
        public void ShotAndExplosionRecordsShapeTheSlotsInOrderAndLeaveNoSolids()
        {
            byte[] scenario = GameData.Bwd(Blkx(0, 0, 0, 0), Blk(-100000, -1000, -100000, 200000, 20000, 200000),
                Obj(1, -1, 5, 3), Obj(100, -1, 0, 4), Obj(200, -1, 4, 1), Endb(),
                Bthg(100, 2), Bthg(100, 2), Bthg(200, 5), Xplo(200, -1, 13));
            using var folder = new GameFolder(Archive(scenario));
            MissionJobTests.Boot("--scene", "WorldViewer");
            Shots.FirstShots();
            Effects.FirstEffects();
            SceneModel world = WorldBuilder.Build(Mission, -1, null, null);
            Shots.BuildPendingShapes();
            Effects.BuildPendingShapes();

            Assert.Equal(new[] { 1 }, world.Statics.Select(e => e.Node.GetComponent<ObjectParams>().objID));
            Assert.Single(ShapeCollision.Colliders);
            Assert.Equal(new[] { 2, 2, 5 }, Shots.g_shots.Take(3).Select(s => s.Type));
            Assert.All(Shots.g_shots.Take(3), s => Assert.NotNull(s.Object));
            Assert.Equal(0, Shots.FindFree(2));
            Assert.Equal(13, Effects.g_effects[0].Type);
            Assert.NotNull(Effects.g_effects[0].Object);
        }

        /// <summary>A scene BWD, as the mech viewer shows one, builds its OBJ records as objects and no other record.</summary>
        [Fact]
        public void ASceneBuildsItsObjRecordsAsObjectsAndNothingElse()
        {
            using var folder = new GameFolder(Archive());
            MissionJobTests.Boot("--scene", "WorldViewer");
            var root = new UnityEngine.GameObject("scene");
            // The chassis: three OBJ records among THNG, EYEO, POFO, OBJL, GP, MGDF, ANIM and TSK ones.
            SceneModel.Create(MWImporter.MWArchive.Instance.Prj, 2, root);

            SceneModel scene = root.GetComponent<SceneModel>();
            Assert.Equal(new[] { 1, 2, 3 }, scene.Statics.Select(e => e.Node.GetComponent<ObjectParams>().objID));
            Assert.Empty(scene.Problems);
        }
    }
}
