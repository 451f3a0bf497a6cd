using Tests.Fixtures;
using Tests.Sim;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;
using static Tests.Shell.WindowMenuTests;

namespace Tests.Net
{
    /// <summary>A mission kept as a movie (the Gameplay dialog's Record movies), played back from the shell's Movie
    /// Playback dialog in the World scene to the same end, and left with Escape for the main menu.</summary>
    public class LockstepMovieTests
    {
        private static Vector3[] Mechs() => Combat.Mechs.Select(m => (Vector3)m.Position).ToArray();

        [Fact]
        public void AMovieRecordedInAMissionWithTheGameplayDialogsSwitchPlaysBackFromTheMoviePlaybackDialogToTheSameEnd()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("DATABASE.MW2", ShellData.MainMenu());
            try
            {
                // Record movies, checked in the Gameplay dialog: saved, and read back at the next start.
                Player.Player shell = Boot(2);
                Choose(shell, "O", "G", "G", "Enter");  // G lights Graphics first, then Gameplay
                shell.Apply("key R");
                Run(shell, 1);
                shell.Apply("key Enter");
                Run(shell, 2);
                Assert.Equal(0, ShellDialog.OpenCount);
                Assert.Contains("\"recordMovies\": true", File.ReadAllText(GameplayOptions.FilePath));
                GameplayOptions.RecordMovies = false;
                AiJobTests.Mission();
                Assert.True(GameplayOptions.RecordMovies);
                AiJobTests.Player.Apply("key W down");   // the pilot's throttle, kept in the recording
                for (int frame = 0; frame < 900; frame++) AiJobTests.Player.Frame();
                (int steps, Vector3[] recorded) = (Lockstep.NextStep, Mechs());
                NetMatchTests.EndWorld();   // leaving the World scene ends the session, which keeps its movie
                Assert.Single(Directory.GetFiles(Lockstep.MovieFolder, "*" + Lockstep.MovieExtension));

                Player.Player player = Boot(2);
                Choose(player, "O", "M");
                Tests.Shell.ClassicScreenTests.Click(player, 250, 105);        // the first row: the recorded mission
                RunUntil(player, () => Lockstep.Movie && !SimLoop.Loading && Combat.Mechs.Count > 0 && Lockstep.NextStep >= steps);
                Assert.True(Lockstep.Movie);
                Assert.Equal(steps, Lockstep.NextStep);
                Assert.Equal(recorded, Mechs());

                player.Apply("key Escape");
                RunUntil(player, () => ShellMain.Instance != null);
                Assert.Equal(Lockstep.Mode.Off, Lockstep.Current);
            }
            finally
            {
                GameplayOptions.RecordMovies = false;
            }
        }
    }
}
