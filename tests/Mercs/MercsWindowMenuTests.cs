using UnityEngine;
using Xunit;
using static Tests.Shell.ClassicScreenTests;
using static Tests.Shell.ShellStartTests;
using static Tests.Shell.WindowMenuTests;

namespace Tests.Mercs
{
    /// <summary>Mercenaries' window menu (a right click, then the items' mnemonic keys) and what MercsMenu.Command makes
    /// of its items.</summary>
    public class MercsWindowMenuTests
    {
        /// <summary>A movie shown in one of ShellVideo's slots.</summary>
        private static UnityEngine.UI.RawImage Movie(string name) =>
            UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.RawImage>().FirstOrDefault(m => m.name.StartsWith("Movie ") && m.name.EndsWith("(" + name + ")"));

        [Fact]
        public void MercLordsShowsTheHighScoresDefaultsWithoutMw2highCfgUntilAClick()
        {
            using var folder = Tests.Shell.ShellStartTests.Folder().Mercs();
            Player.Player player = Boot(3);
            Choose(player, "M", "M");
            Assert.NotNull(Shown("Grayson Death Carlyle"));
            Assert.NotNull(Shown("Wilson's Hussars"));
            Click(player, 300, 300);
            Assert.Null(Shown("Grayson Death Carlyle"));

            MercsHighScores.Record(MercsHighScoreTests.Unit("ACE", "HAMMERS", 6000000));
            Choose(player, "M", "M");
            Assert.NotNull(Shown("HAMMERS"));
            Assert.Null(Shown("Wilson's Hussars"));
        }

        [Fact]
        public void NewMercenaryAsksToSaveFirstAndFleeToWindowsAsksToSellOut()
        {
            using var folder = MercsCampaignTests.Folder();
            Player.Player player = Boot(3);
            MercsCampaignTests.Register(player);
            Choose(player, "M", "N");
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("key N");
            Run(player, 3);
            Assert.Equal(MercsShell.MainMenu, MercsGame.Current.CurrentScreen);

            Choose(player, "M", "F");
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("key N");
            Run(player, 3);
            Assert.False(player.Quit);
            Choose(player, "M", "F");
            player.Apply("key Y");
            Run(player, 3);
            Assert.True(player.Quit);
        }

        [Fact]
        public void GraphicsOpensItsDialogAndTheFirstCircuitScrollsItsCredits()
        {
            using var folder = Tests.Shell.ShellStartTests.Folder().Mercs();
            Player.Player player = Boot(3);
            Choose(player, "O", "G", "Enter");  // G lights Graphics first, then Gameplay
            Run(player, 10);
            Assert.Equal(1, ShellDialog.OpenCount);
            Assert.Null(Shown("PRILETIA presents"));
            player.Apply("key C");
            Run(player, 2);

            Choose(player, "H", "F");
            Run(player, 10);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.NotNull(Shown("PRILETIA presents"));
        }

        [Fact]
        public void AGraphicsSettingOkdIsInForceAtTheNextStart()
        {
            using var folder = Tests.Shell.ShellStartTests.Folder().Mercs();
            Player.Player player = Boot(3);
            Choose(player, "O", "G", "Enter");  // G lights Graphics first, then Gameplay
            player.Apply("key F");              // Fog
            Run(player, 1);
            player.Apply("key Enter");
            Run(player, 2);

            Boot(3);
            Assert.False(GraphicsConfig.Current.fog);
        }

        [Fact]
        public void TheGameItemsAreBackOnceTheLandingMovieAfterRegistrationEnds()
        {
            using var folder = MercsCampaignTests.Folder();
            folder.Write("SMK/mland.smk", Tests.Fixtures.ShellData.Smk(8, 8, 3, 50));
            Player.Player player = Boot(3);
            MercsCampaignTests.Register(player);
            Assert.True(ShellFullscreenVideo.DrawFmv);
            Run(player, 20);
            Assert.False(ShellFullscreenVideo.DrawFmv);
            Choose(player, "M", "M");
            Assert.NotNull(Shown("Grayson Death Carlyle"));
        }

        [Fact]
        public void CockpitControlsRebindAKeyThatIsKeptForTheNextStart()
        {
            using var folder = Tests.Shell.ShellStartTests.Folder().Mercs();
            Player.Player player = Boot(3);
            Choose(player, "O", "P");
            Assert.Equal(1, ShellDialog.OpenCount);
            Click(player, 452, 105, 2);     // the first action's ">", then the key
            player.Apply("key G");
            Run(player, 2);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.False(ShellMain.Instance.MenuDialogOpen);

            Boot(3);
            Assert.Equal("<Keyboard>/g", ControlBindings.Current[ControlBindings.Actions[0].Id].slots[0].path);
        }

        [Fact]
        public void CockpitControlsCancelKeepsTheBindingsInForceAndTheLeftArrowUnbinds()
        {
            using var folder = Tests.Shell.ShellStartTests.Folder().Mercs();
            Player.Player player = Boot(3);
            Func<string> first = () => ControlBindings.Get(ControlBindings.Current, ControlBindings.Actions[0]).slots[0].path;
            Choose(player, "O", "P");
            Click(player, 452, 105, 2);
            player.Apply("key G");
            Run(player, 2);
            player.Apply("key C");          // Cancel
            Run(player, 2);
            Assert.Equal("", first());

            Choose(player, "O", "P");
            Click(player, 452, 105, 2);
            player.Apply("key G");
            Run(player, 2);
            Click(player, 422, 105, 2);     // "<": unbound again
            player.Apply("key Enter");
            Run(player, 2);
            Assert.Equal("", first());
            Assert.Contains("\"id\": \"" + ControlBindings.Actions[0].Id + "\"", File.ReadAllText(GameFiles.SimFile("controls.json")));
        }

        [Fact]
        public void MoviePlaybackPlaysTheMoviePickedUntilItEnds()
        {
            using var folder = Tests.Shell.ShellStartTests.Folder().Mercs();
            Player.Player player = Boot(3);
            Choose(player, "O", "M");
            Click(player, 250, 105, 2);     // the first movie: amwlogo1, a second long
            Assert.Equal(0, ShellDialog.OpenCount);
            Assert.NotNull(Movie("amwlogo1"));
            Run(player, 80);
            Assert.Null(Movie("amwlogo1"));
        }
    }
}
