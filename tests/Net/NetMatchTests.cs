using Tests.Data;
using Tests.Fixtures;
using Xunit;
using static Tests.Fixtures.MissionWriter;

namespace Tests.Net
{
    /// <summary>A network match launched from the lobby: the lobby's map read with a mech for each slot, built from
    /// the star files NetHandoff writes for the match; the joiner is a second lobby on a thread of its own.</summary>
    public partial class NetMatchTests
    {
        private readonly int Port = LobbyThread.FreePort();

        /// <summary>A net map beside the fixture mission, loose in the game folder: its stars come from the match's
        /// star files, en00star.bwd and en01star.bwd, instead of mechs of its own; <paramref name="more"/> records after
        /// them.</summary>
        internal static byte[] NetScenario(params (string tag, byte[] body)[] more) =>
            NetScenario(Navp(1000, 0, 2000, 90, 0, "ALPHA"), Navp(50000, 0, 60000, 270, 1, "BRAVO"), more);

        /// <summary>The net map with the nav points of its stars 0 and 1 given.</summary>
        internal static byte[] NetScenario((string tag, byte[] body) navA, (string tag, byte[] body) navB,
            params (string tag, byte[] body)[] more) => GameData.Bwd(new[] {
            Star((0, 1, "wedge"), (1, 1, "wedge")),
            navA,
            navB,
            Blkx(0, 0, 0, 0),
            Blk(-100000, -1000, -100000, 200000, 20000, 200000),
            Obj(1, -1, 5, 3),
            Endb(),
            Incl(-2, "en00star.bwd"),
            Incl(-2, "en01star.bwd") }.Concat(more).ToArray());

        private NetLobby alpha;
        private LobbyThread bravo;

        private void Poll()
        {
            alpha.Poll();
            bravo.Do(bravo.Lobby.Poll);
            Thread.Sleep(2);
        }

        private void Until(Func<bool> done)
        {
            for (int i = 0; i < 2000 && !done(); i++) Poll();
            Assert.True(done());
        }

        /// <summary>ALPHA (this thread's lobby) hosts NETT in team mode, BRAVO joins; both in Timber Wolves, ready;
        /// ALPHA launches and its match starts: NetMatch.Launch, as the lobby screen does it.</summary>
        private void Launch()
        {
            Assert.True(alpha.Connect("127.0.0.1:" + Port, "ALPHA", 0));
            Assert.True(bravo.Do(() => bravo.Lobby.Connect("127.0.0.1:" + Port, "BRAVO", 0)));
            Until(() => alpha.State == NetLobby.Phase.Lobby && bravo.Lobby.State == NetLobby.Phase.Lobby);
            alpha.HostGame("Arena", 2, "", 0);
            Until(() => bravo.Lobby.Games.Count == 1);
            bravo.Do(() => bravo.Lobby.JoinGame(bravo.Lobby.Games[0], ""));
            Until(() => alpha.Room.Count == 2 && alpha.Room.TrueForAll(p => p.State == NetProtocol.PeerState.Connected));
            alpha.SetSettings("Net arena", "NETT", 100, "NETT", true);
            alpha.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std");
            bravo.Do(() => bravo.Lobby.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std"));
            Until(() => bravo.Lobby.MapCode == "NETT" && alpha.Room.Exists(p => p.Callsign == "BRAVO" && p.Mech.Length > 0));
            bravo.Do(() => bravo.Lobby.SetReady(true));
            Until(() => alpha.LaunchBlocked() == null);

            alpha.MatchStarted += () => NetMatch.Launch(alpha);
            Assert.True(alpha.StartMatch());
            Assert.True(NetMatch.Active);
            Assert.Equal("NETTSCN1", NetMatch.CmdLine);
            Until(() => bravo.Lobby.State == NetLobby.Phase.InMatch);
        }

        /// <summary>The Player booted on <paramref name="scene"/> over the fixture mission's folder with <paramref name="map"/>
        /// as the net map NETT (played on <paramref name="field"/> if given); the match launched, then <paramref name="play"/>;
        /// the lobbies and the World ended after.</summary>
        private void Match(byte[] map, string scene, Action<Player.Player> play, SoccerField field = null)
        {
            using var folder = new GameFolder(MissionWriter.Archive());
            folder.Write("NETTSCN1.BWD", map);
            Player.Player player = ToolSceneTests.Boot("--scene", scene);
            field?.Save("NETT");
            using var server = LobbyThread.Server(Port);
            using (bravo = new LobbyThread())
            {
                alpha = new NetLobby();
                try
                {
                    Launch();
                    play(player);
                }
                finally
                {
                    alpha.Shutdown();
                    EndWorld();
                }
            }
        }

        /// <summary>The World scene unloaded, as leaving it does: its objects destroyed, the match's clock and
        /// lockstep ended with them, before the next test's mission.</summary>
        internal static void EndWorld()
        {
            foreach (WorldScene scene in UnityEngine.Object.FindObjectsOfType<WorldScene>())
                UnityEngine.Object.DestroyImmediate(scene.gameObject);
        }

        [Fact]
        public void TheMatchsMapHasEachSlotsMechFromTheStarFiles()
        {
            Match(NetScenario(), "WorldViewer", _ =>
            {
                // The map read as the World scene reads it: its stars from the match's star files.
                SceneModel world = null;
                LoadSteps.Drain(WorldBuilder.BuildSteps(NetMatch.CmdLine, -1, MechViewer.CreateLegacyHolders(), null,
                    built => world = built, _ => { }, null, null));
                Assert.Empty(world.Problems);
                // Lobby team A is the second star (en01star.bwd), B the first; the host is local, the joiner remote.
                Assert.Equal(new[] { ("ALPHA", 1, 0, true), ("BRAVO", 0, 1, true) },
                    world.Players.Select(p => (p.Name.Trim(), p.Team, p.Ai, p.Leader)).OrderBy(p => p.Item1).ToArray());
                Assert.All(world.Players, p => Assert.Equal(("TIMBRWLF.BWD", "TBR00STD"), (p.Chassis.ToUpperInvariant(), p.Config.ToUpperInvariant())));
                Assert.Equal("ALPHA", world.Players[NetMatch.LocalPlayerIndex(world)].Name.Trim());
                // Its star is the local one, sided as WorldScene does it, before Combat has the world.
                Combat.LocalPlayerId = NetMatch.LocalPlayerIndex(world);
                world.SideTeamsByLocalStar();
                Assert.Equal((1, 0, 1), (world.LocalStar, world.TeamSides[1], world.TeamSides[0]));
            });
        }

        [Fact]
        public void OnASoccerMapTheHostsWorldPlaysASoccerMatchWithBothMechs()
        {
            Match(NetScenario(), "MWOVisualizer", player =>
            {
                Tests.Shell.ShellStartTests.RunUntil(player, () => Combat.Mechs.Count(m => m != null) >= 2, Poll);
                Assert.Equal(2, Combat.Mechs.Count(m => m != null));
                Assert.Equal("ALPHA", Combat.PlayerOf(Combat.LocalPlayerId).Name.Trim());
                Assert.NotNull(UnityEngine.Object.FindObjectOfType<SoccerMatch>());
                Assert.Equal((0, 0), (SoccerMatch.Goals(0), SoccerMatch.Goals(1)));
                Assert.Equal(SoccerField.DefaultMinutes * 60 * 181, SoccerMatch.TicksLeft);
            }, new SoccerField { radius = 300f });
        }
    }
}
