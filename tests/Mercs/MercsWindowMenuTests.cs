using Xunit;
using static Tests.Shell.ShellStartTests;
using static Tests.Shell.WindowMenuTests;

namespace Tests.Mercs
{
    /// <summary>Mercenaries' window menu (a right click, then the items' mnemonic keys) and the commands it runs.</summary>
    public class MercsWindowMenuTests
    {
        [Fact]
        public void MercenariesShowsItsOwnWindowMenu()
        {
            using var folder = Folder().Mercs();
            Player.Player player = Boot(3);
            List<string> logged = Logged(() => Choose(player, "M", "M"));
            Assert.Contains("Log: ShellMain: window menu command 40089 isn't ported yet", logged);
        }
    }
}
