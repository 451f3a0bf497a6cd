using Tests.Data;
using Tests.Fixtures;
using Xunit;

namespace Tests.Net
{
    /// <summary>The map a host ships to a joiner that lacks it: MapPack cuts the host's archive down to what the
    /// mission's BWD trees reach, with a mission loose in its folder, and reads it back as an archive of its own.</summary>
    public class MapPackTests
    {
        [Fact]
        public void APackHoldsTheMissionsTreeAndReadsBackAsAnArchive()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("LOOSSCN1.BWD", NetMatchTests.NetScenario());
            ToolSceneTests.Boot("--scene", "WorldViewer");
            AssetSource local = AssetSource.Local;
            Assert.NotNull(local);

            byte[] pack = MapPack.Build(local, "TEST");
            Assert.NotNull(pack);
            Assert.Equal(new byte[] { 0x1F, 0x8B }, pack[..2]);   // gzip
            Assert.Null(MapPack.Build(local, "NONE"));

            AssetSource read = MapPack.Read(pack);
            Assert.NotNull(read);
            Assert.True(NetMaps.HasScenario(read.Prj, "TEST"));
            // The mission's shapes ride along; a shape no record names does not.
            Assert.True(PrjCache.FindResourceIdByName(read.Prj, 1, "GROUND") > 0);
            Assert.True(PrjCache.FindResourceIdByName(read.Prj, 1, "DEPOT") > 0);
            Assert.Null(read.Prj.ReadPrjResource("POLY", PrjCache.FindResourceIdByName(local.Prj, 1, "TRI")));

            Assert.Null(MapPack.Read(new byte[] { 1, 2, 3 }));

            // A map loose in the host's folder goes as its loose file, and the joiner's world reads it from there.
            AssetSource loose = MapPack.Read(MapPack.Build(local, "LOOS"));
            Assert.Equal(NetMatchTests.NetScenario(), SceneModel.ReadLooseBwd("LOOSSCN1", loose));
            Assert.NotNull(loose.Prj.ReadPrjResource("POLY", PrjCache.FindResourceIdByName(loose.Prj, 1, "GROUND")));
        }
    }
}
