using System.Diagnostics;
using System.Globalization;
using Tests.Fixtures;
using Xunit;

namespace Tests.Net
{
    /// <summary>Two players on this machine: a second Player process, with its own data folder and callsign, opens the
    /// lobby from its main menu, connects, joins the game this test's Player hosts and readies; the host launches, the
    /// joiner, whose archive lacks the map, gets it from the host in MapPack chunks peer to peer, both load the match's
    /// World with both mechs, the joiner's throttle moves its mech in the host's world, and its mech (its own variant, a
    /// Streak SRM) locks on and its fire damages the host's mech there.</summary>
    public class TwoPlayersTests
    {
        /// <summary>The screen point of a shell pixel a few pixels into a control (the screen is 640x480).</summary>
        private static string At(int x, int y) => string.Format(CultureInfo.InvariantCulture, "{0} {1}", x + 4.5, 480 - (y + 4) - 0.5);

        [Fact]
        public void TheSecondPlayerLoadsTheMatchsWorldAndItsInputsAndFireReachTheHost()
        {
            int port = LobbyThread.FreePort();
            using var joinerFolder = new GameFolder(MissionWriter.Archive().Add("MEK", "TBR00STD.MEK", WeaponsWriter.Mek(30, 20, new WeaponsWriter.Weapon(9, AmmoTons: 1)))
                .Table(6, ("TBR00STD", 2)));
            joinerFolder.Write("DATABASE.MW2", ShellData.MainMenu());
            // The map is in the host's archive only: the mechs 120 m apart, facing each other, with the lasers' and
            // Streaks' shot, impact and wreck blast shapes.
            byte[] map = NetMatchTests.NetScenario(MissionWriter.Navp(1000, 0, 2000, 0, 0, "ALPHA"), MissionWriter.Navp(1000, 0, 14000, 180, 1, "BRAVO"),
                MissionWriter.Booyows(new[] { 2, 4 }, new[] { 2, 4, 13 }));
            using var hostFolder = new GameFolder(MissionWriter.With("NETTSCN1", map));
            Player.Player host = Tests.Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            using var server = LobbyThread.Server(port);
            var alpha = Host(port);
            var said = new List<string>();
            alpha.Status += said.Add;
            Process joiner = null;
            try
            {
                // In the match, after the countdown: full throttle; then the nearest enemy targeted (the Streak locks on)
                // and fired at each recycle.
                joiner = Join(joinerFolder, port, string.Join("\n", new[] { "900 key W down", "960 key W up", "1000 key E" }
                    .Concat(Enumerable.Range(0, 20).Select(i => (1010 + i * 12) + " key Enter " + (i % 2 == 0 ? "down" : "up")))));
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < 30 && !Ready(alpha)) Pace(host, alpha);
                Assert.True(Ready(alpha));

                alpha.MatchStarted += () => NetMatch.Launch(alpha);
                Assert.True(alpha.StartMatch());
                while (clock.Elapsed.TotalSeconds < 60 && !(alpha.InWorld.Contains(1) && Combat.Mechs.Count(m => m != null) == 2))
                    Pace(host, alpha);
                Assert.True(alpha.InWorld.Contains(1), string.Join("|", said));
                Assert.Equal(2, Combat.Mechs.Count(m => m != null));
                Assert.Equal(new[] { 1 }, alpha.MapReceiving);
                Assert.Contains(said, line => line.StartsWith("Sending the map to BRAVO"));

                // The joiner's throttle reaches the host: its mech walks off from where it stood.
                MechPilot own = Combat.LocalMech;
                int armour = own.Config.Sections.Sum(s => s.Armor[0] + s.Armor[1] + s.Internal);
                int remote = Combat.World.Players.FindIndex(p => p.Name.Trim() == "BRAVO");
                UnityEngine.Vector3Int stood = Combat.MechOf(remote).Position;
                Assert.Equal(0, Combat.MechOf(remote).Flags & 64);
                while (clock.Elapsed.TotalSeconds < 60 && (Combat.MechOf(remote).Position - stood).sqrMagnitude < 100 * 100)
                    Pace(host, alpha);
                Assert.True((Combat.MechOf(remote).Position - stood).sqrMagnitude >= 100 * 100);

                // The joiner's lock and fire reach the host: its mech's lock shows there, its Streak's missiles fly in the
                // host's world and the host's mech takes their damage.
                bool locked = false;
                while (clock.Elapsed.TotalSeconds < 80 && Combat.Career.HitsTaken == 0) { Pace(host, alpha); locked |= (Combat.MechOf(remote).Flags & 64) != 0; }
                Assert.True(locked);
                Assert.True(Combat.Career.HitsTaken > 0);
                Assert.True(own.Config.Sections.Sum(s => s.Armor[0] + s.Armor[1] + s.Internal) < armour);
            }
            finally
            {
                alpha.Shutdown();
                NetMatchTests.EndWorld();
                Stop(joiner);
            }
        }

        /// <summary>A frame of this process's Player and a poll of its lobby, at the pace of the wall clock as the second
        /// Player keeps it (both lobbies time their keep-alives by their frames).</summary>
        private static void Pace(Player.Player p_host, NetLobby p_lobby)
        {
            p_host.Frame();
            p_lobby.Poll();
            Thread.Sleep(16);
        }

        /// <summary>ALPHA, this thread's lobby, connected to the test's server and hosting the free-for-all NETT in a Timber
        /// Wolf.</summary>
        internal static NetLobby Host(int p_port)
        {
            var alpha = new NetLobby();
            Assert.True(alpha.Connect("127.0.0.1:" + p_port, "ALPHA", 0));
            for (int i = 0; i < 2000 && alpha.State != NetLobby.Phase.Lobby; i++) { alpha.Poll(); Thread.Sleep(2); }
            alpha.HostGame("Arena", 4, "", 0);
            alpha.SetSettings("Net arena", "NETT", 100, "NETT", false);
            alpha.SetMech("Timber Wolf", "TBR00STD", 75, NetProtocol.NoFaction, "TIMBER WOLF", "tbr00std");
            return alpha;
        }

        /// <summary>BRAVO is in the host's room, ready, and nothing keeps the host from launching.</summary>
        internal static bool Ready(NetLobby p_host) => p_host.Room.Exists(p => p.Callsign == "BRAVO" && p.Ready) && p_host.LaunchBlocked() == null;

        /// <summary>The second Player ended, if it has not ended by itself.</summary>
        internal static void Stop(Process p_joiner)
        {
            if (p_joiner != null && !p_joiner.HasExited) p_joiner.Kill();
            p_joiner?.WaitForExit();
        }

        /// <summary>The second Player, BRAVO: its settings are this server's address and its callsign. Its script clicks
        /// NETWORK, CONNECT, the game's row, JOIN and, in the room (free for all), its Ready box (the fixture's body font
        /// is 8 pixels high: the panel's lines are 16), then <paramref name="p_then"/> (its lines); its microphone is the WAV file
        /// <paramref name="p_mic"/>, if given.</summary>
        internal static Process Join(GameFolder p_folder, int p_port, string p_then, string p_mic = null)
        {
            File.WriteAllLines(Path.Combine(p_folder.Data, "PlayerPrefs.txt"),
                new[] { "NetMek.Address=" + Uri.EscapeDataString("s:127.0.0.1:" + p_port), "NetMek.Callsign=" + Uri.EscapeDataString("s:BRAVO") });
            return Start(p_folder, new[]
            {
                "3 click " + At(610, 4),
                "8 click " + At(12, 8 + 16 * 4),
                "60 click " + At(20, 8 + 16 + 8 + 4),
                "63 click " + At(12 + 42 + 18, 8 + 16 * 2 + 8 * 10 + 4),
                "120 click " + At(132, 8 + 16 + 8 + 4 + 8 * 10 + 4 + 16 * 2 + 3),
                p_then,
            }, p_mic);
        }

        /// <summary>The second Player: its own data folder, an input script, its frames kept to the wall clock.</summary>
        private static Process Start(GameFolder p_folder, string[] p_script, string p_mic)
        {
            string script = Path.Combine(p_folder.Root, "join.txt");
            File.WriteAllLines(script, p_script);
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { typeof(Player.Player).Assembly.Location, "--realtime", "--frames", "7200", "--input", script }) start.ArgumentList.Add(arg);
            start.Environment["MW2RT_DATA"] = p_folder.Data;
            if (p_mic != null) start.Environment["MW2RT_MIC"] = p_mic;
            Process process = Process.Start(start);
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }
    }
}
