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

        /// <summary>The fixture mission, whose start finds Record movies on, recorded as a movie while <paramref name="p_play"/>
        /// plays it, and left; the steps it ran.</summary>
        private static int Record(Action<Player.Player> p_play)
        {
            try
            {
                AiJobTests.Mission();
                Assert.True(GameplayOptions.RecordMovies);
                p_play(AiJobTests.Player);
                int steps = Lockstep.NextStep;
                NetMatchTests.EndWorld();   // leaving the World scene ends the session, which keeps its movie
                return steps;
            }
            finally
            {
                GameplayOptions.RecordMovies = false;
            }
        }

        /// <summary>The movie played back from the Movie Playback dialog's first row until it has run <paramref name="p_steps"/>
        /// steps.</summary>
        private static Player.Player PlayBack(int p_steps)
        {
            Assert.Single(Directory.GetFiles(Lockstep.MovieFolder, "*" + Lockstep.MovieExtension));
            Player.Player player = Boot(2);
            Choose(player, "O", "M");
            Tests.Shell.ClassicScreenTests.Click(player, 250, 105);        // the first row: the recorded mission
            RunUntil(player, () => Lockstep.Movie && !SimLoop.Loading && Combat.Mechs.Count > 0 && Lockstep.NextStep >= p_steps);
            Assert.True(Lockstep.Movie);
            Assert.Equal(p_steps, Lockstep.NextStep);
            return player;
        }

        [Fact]
        public void AMovieRecordedInAMissionWithTheGameplayDialogsSwitchPlaysBackFromTheMoviePlaybackDialogToTheSameEnd()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("DATABASE.MW2", ShellData.MainMenu());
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
            Vector3[] recorded = null;
            int steps = Record(player =>
            {
                player.Apply("key W down");   // the pilot's throttle, kept in the recording
                for (int frame = 0; frame < 900; frame++) player.Frame();
                recorded = Mechs();
            });

            try
            {
                Player.Player player = PlayBack(steps);
                Assert.Equal(recorded, Mechs());

                player.Apply("key Escape");
                RunUntil(player, () => ShellMain.Instance != null);
                Assert.Equal(Lockstep.Mode.Off, Lockstep.Current);
            }
            finally
            {
                GameplayOptions.RecordMovies = false;   // the shell's start read it back from gameplay.json
            }
        }

        [Fact]
        public void AnAbortFromTheMissionsMenuEjectsThePilotInThePlaybackToo()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            folder.Write("DATABASE.MW2", ShellData.MainMenu());
            GameplayOptions.RecordMovies = true;
            int steps = Record(player =>
            {
                RunUntil(player, () => Combat.LocalMech.PowerState == 2);
                // Esc: the main menu; Abort Mission, then its Accept.
                Tests.Cockpit.CockpitJobTests.Press(player, "Escape");
                Run(player, 12);
                Tests.Cockpit.CockpitJobTests.Press(player, "Enter", "DownArrow", "Enter");
                RunUntil(player, () => Combat.LocalMech.PowerState == 5);
                Assert.Equal(5, Combat.LocalMech.PowerState);
            });

            // The movie's pilot ejects at the step the recording's did.
            PlayBack(steps);
            Assert.Equal(5, Combat.LocalMech.PowerState);
        }
    }
}
