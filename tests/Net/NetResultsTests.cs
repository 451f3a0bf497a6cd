using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Net
{
    /// <summary>The end of a match launched from the lobby screen: the shell comes back to its main menu, the parked
    /// lobby opens again, with the mech its player had, its faction and map stepping on from the ones it had, and shows
    /// the match's results.</summary>
    public class NetResultsTests
    {
        [Fact]
        public void TheMatchsEndBringsTheLobbyBackWithItsResults()
        {
            int port = LobbyThread.FreePort();
            // Two chassis, the Mad Dog first; two maps, NETT first; the map's objective for ALPHA's star: hold out two seconds.
            using var folder = new GameFolder(MissionWriter.Archive().Add("MEK", "MDG00STD.MEK", GameData.Mek(60, new[] { 9, 20, 30, 20, 15, 15, 20, 20 }, new[] { (2300, 1) }, "Mad Dog"))
                .Table(6, ("TBR00STD", 1), ("MDG00STD", 2)).Add("NTXT", "MISSIONT", System.Text.Encoding.ASCII.GetBytes("NETT\nNETU")).Table(16, ("MISSIONT", 1)));
            folder.Write("DATABASE.MW2", Tests.Fixtures.ShellData.MainMenu());
            folder.Write("NETTSCN1.BWD", NetMatchTests.NetScenario(MissionWriter.Mtbl(0, -1, new MissionWriter.Objective(SceneModel.ActionDefend, 0, "", "Hold out", Time: 2))));
            using var server = LobbyThread.Server(port);
            using var bravo = new LobbyThread();
            Player.Player player = Boot(2);
            PlayerPrefs.SetString("NetMek.Address", "127.0.0.1:" + port);
            PlayerPrefs.SetString("NetMek.Callsign", "ALPHA");
            void Frames(int count, Func<bool> until = null)
            {
                for (int i = 0; i < count && (until == null || !until()); i++)
                {
                    player.Frame();
                    bravo.Do(bravo.Lobby.Poll);
                }
            }
            // A click on the > of the panel's Faction or Map row (the fixture's font: rows of 16 pixels).
            void Next(double y)
            {
                player.Apply(string.Format(System.Globalization.CultureInfo.InvariantCulture, "click {0} {1}", 150.5, y));
                Frames(2);
            }
            const double Faction = 339.5, Map = 307.5;
            NetLobby alpha = null;
            try
            {
                // The lobby from the NETWORK button, connected; hosting and the room's settings as its panel sets them.
                player.Apply(string.Format(System.Globalization.CultureInfo.InvariantCulture, "click {0} {1}", 614.5, 471.5));
                Frames(6);
                player.Apply(string.Format(System.Globalization.CultureInfo.InvariantCulture, "click {0} {1}", 16.5, 480 - 76.5));
                Frames(600, () => (alpha = NetLobby.Current) != null && alpha.State == NetLobby.Phase.Lobby);
                alpha.HostGame("Arena", 2, "", 0);
                Assert.True(bravo.Do(() => bravo.Lobby.Connect("127.0.0.1:" + port, "BRAVO", 0)));
                Frames(600, () => bravo.Lobby.Games.Count == 1);
                bravo.Do(() => bravo.Lobby.JoinGame(bravo.Lobby.Games[0], ""));
                Frames(600, () => alpha.Room.Count == 2 && alpha.Room.TrueForAll(p => p.State == NetProtocol.PeerState.Connected));
                alpha.SetSettings("Net arena", "NETT", 100, "NETT", false);
                Assert.Equal("MAD DOG", alpha.MechKey);
                alpha.SetMech("Timber Wolf", "STD0", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std");
                Next(Faction); Next(Faction); Next(Faction);
                Assert.Equal("Free Rasalhague Republic", NetProtocol.FactionName(alpha.Faction));
                bravo.Do(() => bravo.Lobby.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std"));
                Frames(600, () => bravo.Lobby.MapCode == "NETT" && alpha.Room.Exists(p => p.Callsign == "BRAVO" && p.Mech.Length > 0));
                bravo.Do(() => bravo.Lobby.SetReady(true));
                Frames(600, () => alpha.LaunchBlocked() == null && alpha.Room.Exists(p => p.Callsign == "BRAVO" && p.Ready));

                // Launched: the lobby parks and the world loads; without the joiner's world the host starts after its wait.
                bool told = false;
                bravo.Do(() => bravo.Lobby.MatchEvent += (_, message) => told |= message[0] == (byte)NetProtocol.PeerMsg.Success);
                Assert.True(alpha.StartMatch());
                Assert.True(NetLobbyScreen.Parked);
                Frames(4000, () => NetMatchDriver.Started);
                Assert.True(NetMatchDriver.Started);

                // ALPHA's star holds out: its success reaches the other side and makes the results' line.
                Frames(600, () => told);
                Assert.True(told);
                Assert.Equal("\"ALPHA\"", NetResults.Capture(alpha.Match, false).Winner);

                NetMatch.Return();
                Frames(10, () => GameObject.Find("Dialog: MISSION RESULTS") != null);
                Assert.True(NetLobbyScreen.Open);
                Assert.NotNull(GameObject.Find("Dialog: MISSION RESULTS"));
                Assert.Equal(NetLobby.Phase.Room, alpha.State);
                Frames(2);   // the panel drawn
                Assert.Equal(("TIMBER WOLF", "STD0"), (alpha.MechKey, alpha.MechVariant));
                player.Apply("key Enter");   // the results' OK
                Frames(2);
                Next(Faction); Next(Map);
                Assert.Equal(("Clan Wolf", "NETU"), (NetProtocol.FactionName(alpha.Faction), alpha.MapKey));
            }
            finally
            {
                alpha?.Shutdown();
                NetMatchTests.EndWorld();
            }
        }
    }
}
