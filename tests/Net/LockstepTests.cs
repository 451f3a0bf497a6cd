using Tests.Fixtures;
using Tests.Sim;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Net
{
    /// <summary>Lockstep's recording of a single-player mission, its self-test replaying it twice and reporting, the
    /// replay coming to the recording's checksums, and the movie kept of it.</summary>
    public class LockstepTests
    {
        [Fact]
        public void AMissionsEndReplaysItsRecordingToItsChecksumsReportsKeepsItAsAMovieAndGoesBackToTheShell()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            GameplayOptions.VerifyDeterminism = GameplayOptions.RecordMovies = true;
            try
            {
                List<string> logged = Logged(() =>
                {
                    AiJobTests.Mission();
                    Assert.True(Lockstep.IsRecording);
                    for (int frame = 0; frame < 60; frame++) AiJobTests.Player.Frame();
                    MissionEnd.Quit();      // the mission's end: its results, then the self-test
                    Assert.Equal(Lockstep.Mode.Replay, Lockstep.Current);
                    RunUntil(AiJobTests.Player, () => Lockstep.Current == Lockstep.Mode.Off);
                    Run(AiJobTests.Player, 1);
                });

                Assert.Equal(Lockstep.Mode.Off, Lockstep.Current);
                Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "lockstep", "last.lsr")));
                // Both passes ran and the self-test reported; each replay, with the render side on and off, comes to
                // the recording's checksums at every step.
                Assert.Contains(logged, line => line.Contains("Lockstep self-test: pass 1 (render side on)"));
                Assert.Contains(logged, line => line.Contains("Lockstep self-test pass 1:") && line.Contains("no divergence"));
                Assert.Contains(logged, line => line.Contains("Lockstep self-test pass 2:") && line.Contains("no divergence"));
                Assert.Contains(logged, line => line.Contains("Lockstep self-test done: pass 1: clean; pass 2: clean"));
                Assert.Single(Directory.GetFiles(Lockstep.MovieFolder, "*" + Lockstep.MovieExtension));
                Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            }
            finally
            {
                GameplayOptions.VerifyDeterminism = GameplayOptions.RecordMovies = false;
            }
        }

        [Fact]
        public void ASelfTestStartedByTheMissionsEndReplaysFromTheRecordingsFirstStep()
        {
            using var folder = new GameFolder(MissionWriter.WithHud());
            GameplayOptions.VerifyDeterminism = true;
            try
            {
                List<string> logged = Logged(() =>
                {
                    AiJobTests.Mission();
                    Player.Player player = AiJobTests.Player;
                    RunUntil(player, () => Combat.LocalMech.PowerState == 2);
                    // Esc: the main menu; Abort Mission and its Accept eject the pilot, and the mission's end, inside a
                    // step, starts the self-test.
                    Tests.Cockpit.CockpitJobTests.Press(player, "Escape");
                    Run(player, 12);
                    Tests.Cockpit.CockpitJobTests.Press(player, "Enter", "DownArrow", "Enter");
                    RunUntil(player, () => Lockstep.Current == Lockstep.Mode.Replay);
                    RunUntil(player, () => Lockstep.Current == Lockstep.Mode.Off);
                });
                Assert.Contains(logged, line => line.Contains("Lockstep self-test done: pass 1: clean; pass 2: clean"));
            }
            finally
            {
                GameplayOptions.VerifyDeterminism = false;
            }
        }
    }
}
