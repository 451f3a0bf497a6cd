using Xunit;

namespace Tests.Net
{
    /// <summary>The sim state lockstep checksums: the same state hashes the same, and a change shows in its own group
    /// only; a snapshot takes the random cursors and refuses another version or one cut short.</summary>
    public class SimStateTests
    {
        private static ulong[] Groups(int step)
        {
            var groups = new ulong[9];
            SimState.Hash(step, groups);
            return groups;
        }

        private static int[] Differing(ulong[] a, ulong[] b) => Enumerable.Range(0, 9).Where(g => a[g] != b[g]).ToArray();

        [Fact]
        public void TheSameStateHashesTheSameAndAChangeShowsInItsGroup()
        {
            Tests.Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            SimRandom.InitRandom(0);
            ulong[] first = Groups(5);
            Assert.Equal(first, Groups(5));
            Assert.Equal(SimState.Hash(5, new ulong[9]), SimState.Hash(5, new ulong[9]));
            Assert.Equal(new[] { 0 }, Differing(first, Groups(6)));
            Assert.Equal("step", SimState.GroupNames[0]);

            ulong combined = SimState.Hash(5, new ulong[9]);
            SimRandom.RandomIntBelow(10);
            Assert.Equal(new[] { 1 }, Differing(first, Groups(5)));
            Assert.NotEqual(combined, SimState.Hash(5, new ulong[9]));
            Assert.Empty(SimState.RootHashes(3));
        }

        [Fact]
        public void ASnapshotTakesTheRandomCursors()
        {
            Tests.Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            SimRandom.InitRandom(0);
            ulong[] start = Groups(0);
            var snapshot = new MemoryStream();
            using (var w = new BinaryWriter(snapshot))
            {
                w.Write(0x53534B4D);
                w.Write(Lockstep.SimVersion);
                foreach (int index in SimRandom.Indexes) w.Write(index);
            }
            SimRandom.RandomIntBelow(10);
            Assert.True(SimState.Read(snapshot.ToArray(), out string problem), problem);
            Assert.Equal(start, Groups(0));

            byte[] bytes = snapshot.ToArray();
            Assert.False(SimState.Read(bytes[..10], out problem));
            Assert.Equal("cut short", problem);
            bytes[4] = 99;
            Assert.False(SimState.Read(bytes, out problem));
            Assert.Equal("sim version 99, this is " + Lockstep.SimVersion, problem);
        }
    }
}
