using System.Diagnostics;
using Adrenak.UniVoice;
using Adrenak.UniVoice.Filters;
using Adrenak.UniVoice.Utils;
using Tests.Fixtures;
using Xunit;

namespace Tests.Net
{
    /// <summary>Voice in a network match: a second Player process, its microphone the WAV file MW2RT_MIC names, holds
    /// its talk key in the match this test's lobby hosts; the host's voice hears it through Opus in its VoiceBus. Then
    /// who the host's voice server lets hear a talker: team talk only the talker's team, a destroyed player no one.</summary>
    public class VoiceMatchTests
    {
        private static float Peak(int samples)
        {
            var mixed = new float[samples * 2];
            VoiceBus.Mix(mixed, 2, 48000);
            return mixed.Max(Math.Abs);
        }

        /// <summary>The lobby's voice as the lobby screen's driver runs it: started in a room (a host's once the server
        /// has said Hosted), ticked every frame.</summary>
        private static void Voice(NetLobby lobby)
        {
            if (lobby.State != NetLobby.Phase.Room && lobby.State != NetLobby.Phase.InMatch) return;
            MekNetVoice.Start(lobby, VoiceConfig.Live);
            MekNetVoice.Tick(VoiceConfig.Live);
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
            hostFolder.Write("NETTSCN1.BWD", NetMatchTests.NetScenario());   // the host launches a map it has
            Player.Player host = Tests.Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            using var server = LobbyThread.Server(port);
            var alpha = TwoPlayersTests.Host(port);
            Process joiner = null;
            try
            {
                // The joiner holds its talk key from the room on.
                joiner = TwoPlayersTests.Join(joinerFolder, port, "180 key V down", mic);

                // The host's lobby and voice at the wall clock's pace.
                var clock = Stopwatch.StartNew();
                void Pace()
                {
                    host.Frame();
                    alpha.Poll();
                    Voice(alpha);
                    Thread.Sleep(16);
                }
                while (clock.Elapsed.TotalSeconds < 60 && !TwoPlayersTests.Ready(alpha)) Pace();
                Assert.True(TwoPlayersTests.Ready(alpha));
                Assert.Equal(0f, Peak(48000));

                Assert.True(alpha.StartMatch());
                float heard = 0f;
                while (clock.Elapsed.TotalSeconds < 120 && heard < 0.2f)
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
                TwoPlayersTests.Stop(joiner);
            }
        }

        [Fact]
        public void TeamTalkReachesOnlyTheTeamAndADestroyedPlayerIsMuted()
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("NETTSCN1.BWD", NetMatchTests.NetScenario());
            Player.Player player = Tests.Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            int port = LobbyThread.FreePort();
            using var server = LobbyThread.Server(port);
            using var bravo = new LobbyThread();
            NetLobby alpha = TwoPlayersTests.Host(port);
            void Poll()
            {
                alpha.Poll();
                bravo.Do(bravo.Lobby.Poll);
                Voice(alpha);
            }
            try
            {
                // BRAVO joins the team match and readies; ALPHA's world starts (BRAVO's lobby loads none: the host stops
                // waiting for it).
                alpha.SetSettings("Net arena", "NETT", 100, "NETT", true);
                bravo.Do(() =>
                {
                    bravo.Lobby.Connect("127.0.0.1:" + port, "BRAVO", 0);
                    bravo.Lobby.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std");
                });
                Tests.Shell.ShellStartTests.RunUntil(player, () => bravo.Lobby.Games.Count == 1, Poll);
                bravo.Do(() => bravo.Lobby.JoinGame(bravo.Lobby.Games[0], ""));
                Tests.Shell.ShellStartTests.RunUntil(player, () => bravo.Lobby.MapCode == "NETT" && alpha.Room.Count == 2, Poll);
                bravo.Do(() => bravo.Lobby.SetReady(true));
                Tests.Shell.ShellStartTests.RunUntil(player, () => alpha.LaunchBlocked() == null, Poll);
                alpha.MatchStarted += () => NetMatch.Launch(alpha);
                Assert.True(alpha.StartMatch());
                Tests.Shell.ShellStartTests.RunUntil(player, () => NetMatchDriver.Started, Poll);
                Assert.NotEqual(alpha.Match[0].Team, alpha.Match[1].Team);

                // BRAVO talks as its voice client does: Opus frames to the host, then the end.
                MekNetVoiceClient talker = bravo.Do(() => new MekNetVoiceClient(bravo.Lobby, null));
                var encode = new ConcentusEncodeFilter((ConcentusFrequencies)MekNetVoice.EncodeRate, MekNetVoice.ResamplerQuality, MekNetVoice.Complexity, MekNetVoice.Bitrate, 46080);
                // Heard within the time given (a busy machine is slow to show what is heard, never to hide it).
                float Talk(bool team, double seconds)
                {
                    Peak(48000);
                    bravo.Do(() =>
                    {
                        talker.Begin(team);
                        for (int i = 0; i < 20; i++)
                            talker.SendAudioFrame(encode.Run(new AudioFrame { frequency = 16000, channelCount = 1, samples = Bytes.FloatsToBytes(VoiceWriter.Tone(16000, 320)) }));
                        talker.End();
                    });
                    float heard = 0f;
                    var clock = Stopwatch.StartNew();
                    while (clock.Elapsed.TotalSeconds < seconds && heard < 0.2f)
                    {
                        Poll();
                        heard = Math.Max(heard, Peak(800));
                    }
                    return heard;
                }

                // Team talk does not reach the other team; talk to all does.
                Assert.Equal(0f, Talk(true, 1));
                Assert.True(Talk(false, 20) >= 0.2f);

                // BRAVO's mech destroyed: its voice is muted.
                int remote = Combat.World.Players.FindIndex(p => p.Name.Trim() == "BRAVO");
                Combat.MechOf(remote).ForceSelfDestruct();
                Tests.Shell.ShellStartTests.RunUntil(player, () => NetMatchDriver.SlotDestroyed(1), Poll);
                Assert.True(NetMatchDriver.SlotDestroyed(1));
                Assert.Equal(0f, Talk(false, 1));
            }
            finally
            {
                MekNetVoice.Stop();
                alpha.Shutdown();
                NetMatchTests.EndWorld();
            }
        }
    }
}
