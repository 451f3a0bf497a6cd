using Tests.Data;
using Tests.Fixtures;
using Xunit;

namespace Tests.Net
{
    /// <summary>The network lobby's jobs between two NetLobby instances in this process (each on its own thread,
    /// so each its own MekNet endpoint) over the lobby server stand-in, with the Player started on a fixture game
    /// folder's archive (the lobby beeps with its sounds).</summary>
    public class NetLobbyTests : IDisposable
    {
        /// <summary>The test's lobby server, on a port of its own (a server started by hand on 3057, or another test
        /// run, is left alone).</summary>
        private readonly int Port = LobbyThread.FreePort();
        private string Address => "127.0.0.1:" + Port;

        private GameFolder folder;
        private LobbyServer.Server server;
        private LobbyThread alpha, bravo;

        /// <summary>The Player booted on a game folder holding <paramref name="archive"/>, the test's lobby server
        /// started, and two lobbies, ALPHA's and another's, not yet connected.</summary>
        private void Start(PrjWriter archive)
        {
            folder = new GameFolder(archive);
            ToolSceneTests.Boot("--scene", "MWOVisualizer");
            server = LobbyThread.Server(Port);
            alpha = new LobbyThread();
            bravo = new LobbyThread();
        }

        public void Dispose()
        {
            bravo?.Dispose();
            alpha?.Dispose();
            server?.Dispose();
            folder?.Dispose();
        }

        private void Connect(LobbyThread player, string callsign)
        {
            Assert.True(player.Do(() => player.Lobby.Connect(Address, callsign, 0)));
            LobbyThread.Until(() => player.Lobby.State != NetLobby.Phase.Connecting, player);
        }

        /// <summary>Both in the host's room, the joiner connected to the host.</summary>
        private static void Meet(LobbyThread host, LobbyThread joiner, string password, string given)
        {
            host.Do(() => host.Lobby.HostGame("Arena", 4, password, 0));
            LobbyThread.Until(() => host.Lobby.State == NetLobby.Phase.Room && joiner.Lobby.Games.Count == 1, host, joiner);
            joiner.Do(() => joiner.Lobby.JoinGame(joiner.Lobby.Games[0], given));
            LobbyThread.Until(() => host.Lobby.Room.Count == 2 && host.Lobby.Room.TrueForAll(p => p.State == NetProtocol.PeerState.Connected)
                && joiner.Lobby.Room.Exists(p => p.IsHost && p.State == NetProtocol.PeerState.Connected), host, joiner);
        }

        [Fact]
        public void ConnectsListsGamesAndGoesOfflineWhenTheServerGoes()
        {
            Start(GameFolder.Archive());
            Connect(alpha, "ALPHA");
            Connect(bravo, "BRAVO");
            Assert.Equal(NetLobby.Phase.Lobby, alpha.Lobby.State);
            Assert.Empty(bravo.Lobby.Games);

            alpha.Do(() => alpha.Lobby.HostGame("Arena", 4, "", 0));
            LobbyThread.Until(() => bravo.Lobby.Games.Count == 1, alpha, bravo);
            NetLobby.GameInfo game = bravo.Lobby.Games[0];
            Assert.Equal(("Arena", "ALPHA", 1, 4, false), (game.Name, game.Host, game.Players, game.MaxPlayers, game.Locked));

            server.Dispose();
            LobbyThread.Until(() => alpha.Lobby.State == NetLobby.Phase.Offline && bravo.Lobby.State == NetLobby.Phase.Offline, alpha, bravo);
            Assert.Contains("!The lobby server is shutting down", bravo.Said);
        }

        [Theory]
        [InlineData("", "!Enter a callsign")]
        [InlineData("SIXTEEN_LETTERS_", "!Callsigns are at most 15 characters")]
        [InlineData("alpha", "!The callsign alpha is already in the lobby")]
        public void AWrongCallsignIsRefused(string callsign, string refusal)
        {
            Start(GameFolder.Archive());
            Connect(alpha, "ALPHA");
            Connect(bravo, callsign);
            LobbyThread.Until(() => bravo.Lobby.State == NetLobby.Phase.Offline, bravo);
            Assert.Equal(refusal, bravo.Said[bravo.Said.Count - 1]);
        }

        [Fact]
        public void HostsJoinsWithThePasswordChatsAndLeaves()
        {
            Start(GameFolder.Archive());
            Connect(alpha, "ALPHA");
            Connect(bravo, "BRAVO");

            // A wrong password is refused and leaves the joiner in the lobby.
            alpha.Do(() => alpha.Lobby.HostGame("Arena", 4, "secret", 0));
            LobbyThread.Until(() => bravo.Lobby.Games.Count == 1 && bravo.Lobby.Games[0].Locked, alpha, bravo);
            bravo.Do(() => bravo.Lobby.JoinGame(bravo.Lobby.Games[0], "guess"));
            LobbyThread.Until(() => bravo.Said.Contains("!Wrong password"), alpha, bravo);
            Assert.Equal(NetLobby.Phase.Lobby, bravo.Lobby.State);

            bravo.Do(() => bravo.Lobby.JoinGame(bravo.Lobby.Games[0], "secret"));
            LobbyThread.Until(() => alpha.Lobby.Room.Count == 2 && bravo.Lobby.Room.Exists(p => p.IsHost && p.State == NetProtocol.PeerState.Connected)
                && alpha.Lobby.Room.TrueForAll(p => p.State == NetProtocol.PeerState.Connected), alpha, bravo);
            Assert.Equal(new[] { "ALPHA", "BRAVO" }, alpha.Lobby.Room.ConvertAll(p => p.Callsign));
            Assert.Equal(new[] { "ALPHA", "BRAVO" }, bravo.Lobby.Room.ConvertAll(p => p.Callsign));

            bravo.Do(() => bravo.Lobby.SendChat("hello"));
            alpha.Do(() => alpha.Lobby.SendChat("welcome"));
            LobbyThread.Until(() => alpha.Chats.Contains("BRAVO: hello") && bravo.Chats.Contains("ALPHA: welcome"), alpha, bravo);

            bravo.Do(bravo.Lobby.LeaveRoom);
            LobbyThread.Until(() => alpha.Lobby.Room.Count == 1 && bravo.Lobby.State == NetLobby.Phase.Lobby, alpha, bravo);
        }

        [Fact]
        public void ChoicesAndTheHostsSettingsReachTheOtherSide()
        {
            Start(GameFolder.Archive());
            alpha.Do(() => alpha.Lobby.SetCatalog(new HashSet<string> { "TIMBER WOLF", "MAD DOG" }, new HashSet<string> { "EN00" }));
            bravo.Do(() => bravo.Lobby.SetCatalog(new HashSet<string> { "TIMBER WOLF", "SUMMONER" }, new HashSet<string> { "EN00" }));
            Connect(alpha, "ALPHA");
            Connect(bravo, "BRAVO");
            Meet(alpha, bravo, "", "");

            // Only the chassis both have are shared; a mech the other lacks is marked.
            LobbyThread.Until(() => bravo.Lobby.SharedChassis.SetEquals(new[] { "TIMBER WOLF" }), alpha, bravo);
            Assert.Equal(new[] { "TIMBER WOLF" }, alpha.Lobby.SharedChassis);
            bravo.Do(() => bravo.Lobby.SetMech("Summoner", "SUM00STD", 45, NetProtocol.NoFaction, "SUMMONER", "sum00std"));
            LobbyThread.Until(() => Player(alpha, "BRAVO").Unshared, alpha, bravo);
            bravo.Do(() => bravo.Lobby.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std"));
            LobbyThread.Until(() => Player(alpha, "BRAVO").Mech == "Timber Wolf - TBR00STD" && !Player(alpha, "BRAVO").Unshared, alpha, bravo);
            Assert.Equal(75, Player(alpha, "BRAVO").Tons);

            // A faction, and its logo from the emblem the user put in the cache.
            int falcon = Array.FindIndex(Factions.All, f => f.Name == "Clan Jade Falcon");
            var emblem = new UnityEngine.Texture2D(2, 1);
            emblem.SetPixels32(new[] { new UnityEngine.Color32(0, 160, 0, 255), new UnityEngine.Color32(255, 255, 255, 255) });
            string cache = Directory.CreateDirectory(Path.Combine(UnityEngine.Application.persistentDataPath, "Factions")).FullName;
            File.WriteAllBytes(Path.Combine(cache, "jadefalcon.png"), UnityEngine.ImageConversion.EncodeToPNG(emblem));
            bravo.Do(() => { bravo.Lobby.SetFaction(falcon); bravo.Lobby.SetLogo(NetFactions.Logo(falcon)); });
            LobbyThread.Until(() => Player(alpha, "BRAVO").Faction == falcon && alpha.Lobby.LogoOf("BRAVO") != null, alpha, bravo);
            Assert.Equal("Jade Falcon", NetProtocol.FactionShortName(Player(alpha, "BRAVO").Faction));
            Assert.Equal((2, 1), (alpha.Lobby.LogoOf("BRAVO").Width, alpha.Lobby.LogoOf("BRAVO").Height));

            // The host's map and rules.
            alpha.Do(() =>
            {
                alpha.Lobby.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std");
                alpha.Lobby.SetSettings("Arena (31st)", "EN00", 60, "EN00", true);
                alpha.Lobby.SetMatchRules(false, true, 5);
            });
            LobbyThread.Until(() => bravo.Lobby.MapCode == "EN00" && !bravo.Lobby.Regenerate, alpha, bravo);
            Assert.Equal(("Arena (31st)", 60, true, true, 5), (bravo.Lobby.MapName, bravo.Lobby.TonnageLimit, bravo.Lobby.TeamMode, bravo.Lobby.SpawnProtection, bravo.Lobby.SoccerMinutes));

            // Team (one of two players can't leave a team of one), spectator and ready.
            Assert.NotEqual(Player(alpha, "ALPHA").Team, Player(alpha, "BRAVO").Team);
            bravo.Do(() => bravo.Lobby.RequestTeam(Player(alpha, "ALPHA").Team));
            LobbyThread.Until(() => bravo.Said.Contains("!You can't leave your team: it would have no players"), alpha, bravo);
            bravo.Do(() => bravo.Lobby.SetSpectator(true));
            LobbyThread.Until(() => Player(alpha, "BRAVO").Spectator, alpha, bravo);
            bravo.Do(() => bravo.Lobby.SetSpectator(false));
            LobbyThread.Until(() => !Player(alpha, "BRAVO").Spectator, alpha, bravo);
            Assert.Equal("Waiting for every player to be ready", alpha.Do(alpha.Lobby.LaunchBlocked));
            bravo.Do(() => bravo.Lobby.SetReady(true));
            LobbyThread.Until(() => Player(alpha, "BRAVO").Ready, alpha, bravo);
            Assert.Null(alpha.Do(alpha.Lobby.LaunchBlocked));
        }

        [Fact]
        public void LaunchGivesBothTheSameSlotsAndEachTeamItsOwnKey()
        {
            Start(MissionWriter.Archive());
            Connect(alpha, "ALPHA");
            Connect(bravo, "BRAVO");
            Meet(alpha, bravo, "", "");
            int started = 0;
            alpha.Do(() => alpha.Lobby.MatchStarted += () => started++);
            bravo.Do(() => bravo.Lobby.MatchStarted += () => started++);

            // Without a map, a mech or everyone ready the host can't launch.
            Assert.False(alpha.Do(alpha.Lobby.StartMatch));
            Assert.Contains("!Pick a map first", alpha.Said);
            alpha.Do(() =>
            {
                alpha.Lobby.SetSettings("Arena", "TEST", 100, "TEST", true);
                alpha.Lobby.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std");
            });
            bravo.Do(() => bravo.Lobby.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std"));
            LobbyThread.Until(() => Player(alpha, "BRAVO").Mech.Length > 0 && bravo.Lobby.MapCode == "TEST", alpha, bravo);
            Assert.False(alpha.Do(alpha.Lobby.StartMatch));
            bravo.Do(() => bravo.Lobby.SetReady(true));
            LobbyThread.Until(() => Player(alpha, "BRAVO").Ready, alpha, bravo);

            // A map this machine has nowhere (not in its archive, not loose in its folder) can't be launched.
            alpha.Do(() => alpha.Lobby.SetSettings("Arena", "NONE", 100, "NONE", true));
            bravo.Do(() => bravo.Lobby.SetReady(true));
            LobbyThread.Until(() => bravo.Lobby.MapCode == "NONE" && Player(alpha, "BRAVO").Ready, alpha, bravo);
            Assert.False(alpha.Do(alpha.Lobby.StartMatch));
            Assert.Contains(alpha.Said, line => line.EndsWith("install of the map didn't open"));
            alpha.Do(() => alpha.Lobby.SetSettings("Arena", "TEST", 100, "TEST", true));
            bravo.Do(() => bravo.Lobby.SetReady(true));
            LobbyThread.Until(() => bravo.Lobby.MapCode == "TEST" && Player(alpha, "BRAVO").Ready, alpha, bravo);

            Assert.True(alpha.Do(alpha.Lobby.StartMatch));
            LobbyThread.Until(() => started == 2 && bravo.Lobby.TeamSecret != null, alpha, bravo);
            Assert.Equal(NetLobby.Phase.InMatch, bravo.Lobby.State);
            Assert.Equal((0, 1), (alpha.Lobby.LocalSlot, bravo.Lobby.LocalSlot));
            Assert.Equal(new[] { "ALPHA", "BRAVO" }, bravo.Lobby.Match.ConvertAll(s => s.Name));
            Assert.Equal(alpha.Lobby.Match.ConvertAll(s => (s.NetId, s.ChassisKey, s.Variant, s.Team)),
                bravo.Lobby.Match.ConvertAll(s => (s.NetId, s.ChassisKey, s.Variant, s.Team)));
            Assert.Equal(("TEST", true), (bravo.Lobby.MatchCode, bravo.Lobby.MatchTeamMode));
            Assert.NotEqual(alpha.Lobby.Match[0].Team, alpha.Lobby.Match[1].Team);
            Assert.NotEqual(alpha.Lobby.TeamSecret, bravo.Lobby.TeamSecret);

            // Leaving the match: the host marks the slot gone; both are back in the room.
            var left = new List<int>();
            alpha.Do(() => alpha.Lobby.SlotLeft += left.Add);
            bravo.Do(bravo.Lobby.LeaveMatch);
            LobbyThread.Until(() => left.Contains(1), alpha, bravo);
            Assert.Equal(NetLobby.Phase.Room, bravo.Lobby.State);
        }

        private static NetLobby.RoomPlayer Player(LobbyThread viewer, string callsign) => viewer.Lobby.Room.Find(p => p.Callsign == callsign);
    }
}
