using Tests.Fixtures;
using Xunit;

namespace Tests.Data
{
    public class DatabaseTests
    {
        [Fact]
        public void ItemsAreOneBasedAndLzItemsReplayTheWindow()
        {
            // Item 2: nine bytes out; literals A B C, then a match of six from window position 0,
            // which overlaps the bytes it is writing.
            byte[] lz = GameData.Cat(GameData.Ints(9), new byte[] { 0x07, (byte)'A', (byte)'B', (byte)'C', 0x00, 0x30 });
            string path = Path.Combine(Path.GetTempPath(), "mw2rt-db-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, ShellData.Database(new byte[] { 1, 2, 3 }, lz));
            try
            {
                using var db = new MW2Database(path);
                Assert.Equal(2, db.Count);
                Assert.Equal(new byte[] { 1, 2, 3 }, db.GetItem(1));
                Assert.Null(db.GetItem(0));
                Assert.Null(db.GetItem(3));
                Assert.Equal("ABCABCABC", System.Text.Encoding.ASCII.GetString(db.GetItemLZ(2)));
                Assert.Null(db.GetItemLZ(1));
            }
            finally { File.Delete(path); }
        }
    }
}
