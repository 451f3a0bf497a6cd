using System.Diagnostics;
using Tests.Fixtures;
using Xunit;

namespace Tests.Net
{
    /// <summary>Voice in a network match: a second Player process, its microphone the WAV file MW2RT_MIC names, holds
    /// its talk key in the match this test's lobby hosts; the host's voice hears it through Opus in its VoiceBus.</summary>
    public class VoiceMatchTests
    {
        private static float Peak(int samples)
        {
            var mixed = new float[samples * 2];
            VoiceBus.Mix(mixed, 2, 48000);
            return mixed.Max(Math.Abs);
        }

        [Fact]
        public void TheTalkersMicrophoneIsMixedIntoTheOtherPlayersCockpit()
        {
            int port = LobbyThread.FreePort();
            using var joinerFolder = new GameFolder(MissionWriter.Archive());
            joinerFolder.Write("DATABASE.MW2", ShellData.MainMenu());
            joinerFolder.Write("NETTSCN1.BWD", NetMatchTests.NetScenario());
            string mic = Path.Combine(joinerFolder.Root, "mic.wav");
            File.WriteAllBytes(mic, VoiceWriter.Wav());
            Directory.CreateDirectory(Path.Combine(joinerFolder.Data, "Persistent", "Classic"));
            File.WriteAllText(Path.Combine(joinerFolder.Data, "Persistent", "Classic", "controls.json"),
                "{\"actions\":[{\"id\":\"voice_talk\",\"slots\":[{\"path\":\"<Keyboard>/v\",\"mods\":0}]}]}");
            using var hostFolder = new GameFolder(MissionWriter.Archive());
            Player.Player host = Tests.Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            using var server = new LobbyServer.Server(port) { Log = _ => { } };
            Assert.True(server.Start());
            var alpha = TwoPlayersTests.Host(port);
            Process joiner = null;
            try
            {
                // The joiner holds its talk key from the room on.
                joiner = TwoPlayersTests.Join(joinerFolder, port, "180 key V down", mic);

                // The host's lobby and voice, as the lobby screen's driver runs them, at the wall clock's pace.
                var clock = Stopwatch.StartNew();
                void Pace()
                {
                    host.Frame();
                    alpha.Poll();
                    MekNetVoice.Start(alpha, VoiceConfig.Live);
                    MekNetVoice.Tick(VoiceConfig.Live);
                    Thread.Sleep(16);
                }
                bool ready() => alpha.Room.Exists(p => p.Callsign == "BRAVO" && p.Ready) && alpha.LaunchBlocked() == null;
                while (clock.Elapsed.TotalSeconds < 30 && !ready()) Pace();
                Assert.True(ready());
                Assert.Equal(0f, Peak(48000));

                Assert.True(alpha.StartMatch());
                float heard = 0f;
                while (clock.Elapsed.TotalSeconds < 45 && heard < 0.2f)
                {
                    Pace();
                    heard = Math.Max(heard, Peak(800));
                }
                Assert.Equal(1, MekNetVoice.Talkers);
                Assert.InRange(heard, 0.2f, 0.8f);
            }
            finally
            {
                MekNetVoice.Stop();
                alpha.Shutdown();
                if (joiner != null && !joiner.HasExited) joiner.Kill();
                joiner?.WaitForExit();
            }
        }
    }
}
