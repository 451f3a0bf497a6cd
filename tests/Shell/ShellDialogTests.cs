using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The shell's message boxes, clicked through the Player over the main menu.</summary>
    public class ShellDialogTests
    {
        [Fact]
        public void MessageBoxesHandTheButtonClickedToTheirCallbacks()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            var results = new List<int>();

            // Yes and No at (230, 260) and (332, 260) in shell pixels; OK alone at (281, 257).
            foreach (string click in new[] { "click 260 210", "click 360 210" })
            {
                ShellDialog.ShowMessage("Launch?|Two lines#Yes|No", results.Add);
                player.Apply(click);
                Run(player, 3);
            }
            ShellDialog.ShowMessage("Done.#OK", results.Add);
            player.Apply("click 300 215");
            Run(player, 3);
            Assert.Equal(new[] { 0, 1, 0 }, results);

            // A box of tips: Enter takes its default button.
            bool closed = false;
            ShellDialog.ShowOk(ShellDialog.TrialsTips(), () => closed = true);
            Assert.Equal(1, ShellDialog.OpenCount);
            player.Apply("key Enter");
            Run(player, 2);
            Assert.True(closed);
            Assert.Equal(0, ShellDialog.OpenCount);
        }
    }
}
