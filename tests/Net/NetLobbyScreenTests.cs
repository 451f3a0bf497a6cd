using System.Globalization;
using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Net
{
    /// <summary>The lobby screen as the Player runs it from the main menu's NETWORK button, against the lobby server
    /// stand-in and a second player's lobby on a thread of its own.</summary>
    public class NetLobbyScreenTests
    {
        private readonly int Port = LobbyThread.FreePort();

        /// <summary>Clicks the shell pixel, a few pixels into the control whose top-left it is.</summary>
        private static void Click(Player.Player player, int x, int y)
        {
            Vector2 at = ShellMain.Instance.View.ToScreen(x + 4, y + 4);
            player.Apply(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", at.x, at.y));
            Run(player, 2);
        }

        /// <summary>Runs the Player's frames, the other lobby polled between them, until <paramref name="done"/>.</summary>
        private static void Until(Player.Player player, LobbyThread other, Func<bool> done)
        {
            RunUntil(player, done, () => other.Do(other.Lobby.Poll));
            Assert.True(done());
        }

        [Fact]
        public void TheCornerButtonOpensTheLobbyWhichConnectsWithTheTypedCallsignAndJoinsAGame()
        {
            using var folder = Folder();
            using var server = LobbyThread.Server(Port);
            using var bravo = new LobbyThread();
            Player.Player player = Boot(2);
            PlayerPrefs.SetString("NetMek.Address", "127.0.0.1:" + Port);
            int line = ShellMain.Instance.BodyFont.Height + 8;   // the panel's line: a font line and its gaps

            Click(player, ShellView.Width - 30, 4);
            Assert.True(NetLobbyScreen.Open);
            Assert.NotNull(GameObject.Find("Net lobby"));
            Run(player, 2);

            // The callsign field, typed in; CONNECT.
            Click(player, 12 + 110, 8 + line);
            player.Apply("type ALPHA");
            Run(player, 1);
            player.Apply("key Enter");
            Run(player, 1);
            Assert.Equal("ALPHA", PlayerPrefs.GetString("NetMek.Callsign"));
            Click(player, 12, 8 + line * 4);
            Until(player, bravo, () => NetLobby.Current != null && NetLobby.Current.State == NetLobby.Phase.Lobby);
            NetLobby alpha = NetLobby.Current;
            Assert.Equal("ALPHA", alpha.Callsign);

            // BRAVO hosts; the list shows the game; its row, then JOIN.
            Assert.True(bravo.Do(() => bravo.Lobby.Connect("127.0.0.1:" + Port, "BRAVO", 0)));
            Until(player, bravo, () => bravo.Lobby.State == NetLobby.Phase.Lobby);
            bravo.Do(() => bravo.Lobby.HostGame("Arena", 4, "", 0));
            Until(player, bravo, () => alpha.Games.Count == 1);
            Run(player, 40);
            int list = 8 + line + ShellMain.Instance.BodyFont.Height + 4;
            Click(player, 20, list);
            int buttons = 8 + line * 2 + 8 * (ShellMain.Instance.BodyFont.Height + 2) + 4;
            int join = 12 + ShellChrome.Width(ShellMain.Instance.BodyFont, "REFRESH") + 18;
            Click(player, join, buttons);
            Until(player, bravo, () => bravo.Lobby.Room.Count == 2 && alpha.State == NetLobby.Phase.Room);
            Assert.Equal(new[] { "BRAVO", "ALPHA" }, alpha.Room.ConvertAll(p => p.Callsign));
        }

        [Fact]
        public void ATickedFactionLogoFollowsTheFactionAsItStepsTakingEachEmblemAsItIsDownloaded()
        {
            using var folder = Folder();
            using var server = LobbyThread.Server(Port);
            Player.Player player = Boot(2);
            NetFactionsTests.EmblemServer(folder, ("fedcom", 2), ("draconis", 3));
            PlayerPrefs.SetString("NetMek.Address", "127.0.0.1:" + Port);
            PlayerPrefs.SetString("NetMek.Callsign", "ALPHA");
            int line = ShellMain.Instance.BodyFont.Height + 8;
            Click(player, ShellView.Width - 30, 4);
            Click(player, 12, 8 + line * 4);
            RunUntil(player, () => NetLobby.Current != null && NetLobby.Current.State == NetLobby.Phase.Lobby);
            NetLobby alpha = NetLobby.Current;
            alpha.HostGame("Arena", 2, "", 0);
            RunUntil(player, () => alpha.State == NetLobby.Phase.Room);
            Run(player, 2);

            // The room's Faction row: > takes the first faction; the logo ticked, its emblem arrives.
            VfxFont font = ShellMain.Instance.BodyFont;
            int faction = 8 + line + font.Height + 4 + NetProtocol.MaxSlots * (font.Height + 2) + 4 + line, next = 12 + 110 + ShellChrome.Width(font, "<") + 18;
            Click(player, next, faction);
            Assert.Equal("Federated Commonwealth", NetProtocol.FactionName(alpha.Faction));
            Click(player, 12 + 360, faction + 3);
            RunUntil(player, () => alpha.Logo != null);
            Assert.Equal(2, alpha.Logo.Width);

            // The next faction: the logo becomes its emblem.
            Click(player, next, faction);
            Assert.Equal("Draconis Combine", NetProtocol.FactionName(alpha.Faction));
            RunUntil(player, () => alpha.Logo != null && alpha.Logo.Width == 3);
            Assert.Equal(3, alpha.Logo.Width);
        }
    }
}
