using System.Diagnostics;
using System.Globalization;
using Tests.Fixtures;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Net
{
    /// <summary>Two players on this machine: a second Player process, with its own data folder and callsign, opens the
    /// lobby from its main menu, connects and joins the game this test's lobby hosts.</summary>
    public class TwoPlayersTests
    {
        /// <summary>The screen point of a shell pixel a few pixels into a control (the screen is 640x480).</summary>
        private static string At(int x, int y) => string.Format(CultureInfo.InvariantCulture, "{0} {1}", x + 4.5, 480 - (y + 4) - 0.5);

        [Fact]
        public void ASecondPlayerJoinsThroughItsLobbyScreen()
        {
            int port = LobbyThread.FreePort();
            using var joinerFolder = Folder();
            using var hostFolder = Folder();
            Tests.Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            using var server = new LobbyServer.Server(port) { Log = _ => { } };
            Assert.True(server.Start());
            using var alpha = new LobbyThread();
            Assert.True(alpha.Do(() => alpha.Lobby.Connect("127.0.0.1:" + port, "ALPHA", 0)));
            LobbyThread.Until(() => alpha.Lobby.State == NetLobby.Phase.Lobby, alpha);
            alpha.Do(() => alpha.Lobby.HostGame("Arena", 4, "", 0));
            LobbyThread.Until(() => alpha.Lobby.State == NetLobby.Phase.Room, alpha);

            // The joiner's settings: this server's address and its callsign; its script clicks NETWORK, CONNECT, the
            // game's row and JOIN (the fixture's body font is 8 pixels high: the panel's lines are 16).
            File.WriteAllLines(Path.Combine(joinerFolder.Data, "PlayerPrefs.txt"),
                new[] { "NetMek.Address=" + Uri.EscapeDataString("s:127.0.0.1:" + port), "NetMek.Callsign=" + Uri.EscapeDataString("s:BRAVO") });
            string script = Path.Combine(joinerFolder.Root, "join.txt");
            File.WriteAllLines(script, new[]
            {
                "3 click " + At(610, 4),
                "8 click " + At(12, 8 + 16 * 4),
                "1500 click " + At(20, 8 + 16 + 8 + 4),
                "1503 click " + At(12 + 42 + 18, 8 + 16 * 2 + 8 * 10 + 4),
            });
            string playerDll = typeof(Player.Player).Assembly.Location;
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { playerDll, "--frames", "20000", "--input", script }) start.ArgumentList.Add(arg);
            start.Environment["MW2RT_DATA"] = joinerFolder.Data;
            using Process joiner = Process.Start(start);
            joiner.OutputDataReceived += (_, _) => { };
            joiner.ErrorDataReceived += (_, _) => { };
            joiner.BeginOutputReadLine();
            joiner.BeginErrorReadLine();
            try
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < 60 && !alpha.Lobby.Room.Exists(p => p.Callsign == "BRAVO" && p.State == NetProtocol.PeerState.Connected))
                {
                    alpha.Do(alpha.Lobby.Poll);
                    Thread.Sleep(5);
                }
                Assert.Contains(alpha.Lobby.Room, p => p.Callsign == "BRAVO" && p.State == NetProtocol.PeerState.Connected);
            }
            finally
            {
                if (!joiner.HasExited) joiner.Kill();
                joiner.WaitForExit();
            }
        }
    }
}
