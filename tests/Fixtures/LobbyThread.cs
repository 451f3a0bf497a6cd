using System.Collections.Concurrent;
using Xunit;

namespace Tests.Fixtures
{
    /// <summary>
    /// A NetLobby run on a thread of its own, as a second player's process would run it: the MekNet stand-in keeps
    /// one endpoint (socket and net id) per thread, so two of these in one test are two players on this machine.
    /// Every call into the lobby goes through <see cref="Do{T}"/>, on that thread.
    /// </summary>
    public sealed class LobbyThread : IDisposable
    {
        private readonly Thread thread;
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        public readonly NetLobby Lobby = new NetLobby();

        /// <summary>What the lobby said (Status) and the chat lines it got, as "sender: text".</summary>
        public readonly List<string> Said = new List<string>(), Chats = new List<string>();

        public LobbyThread()
        {
            thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.Start();
            Lobby.Status += line => Said.Add(line);
            Lobby.Chat += (sender, text) => Chats.Add(sender + ": " + text);
        }

        public T Do<T>(Func<T> call)
        {
            var done = new TaskCompletionSource<T>();
            work.Add(() =>
            {
                try { done.SetResult(call()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Do(Action call) => Do(() => { call(); return 0; });

        /// <summary>A UDP port on 127.0.0.1 that nothing holds now, for a test's own lobby server (other test runs on
        /// this machine may hold a fixed one).</summary>
        public static int FreePort()
        {
            using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>A lobby server on <paramref name="port"/>, started, its log kept quiet.</summary>
        public static LobbyServer.Server Server(int port)
        {
            var server = new LobbyServer.Server(port) { Log = _ => { } };
            Assert.True(server.Start(), server.Error);
            return server;
        }

        /// <summary>Polls the lobbies until <paramref name="done"/> holds; fails after ten seconds.</summary>
        public static void Until(Func<bool> done, params LobbyThread[] lobbies)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                foreach (LobbyThread lobby in lobbies) lobby.Do(lobby.Lobby.Poll);
                if (done()) return;
                if (clock.Elapsed.TotalSeconds > 10) throw new TimeoutException("the lobbies did not get there");
                Thread.Sleep(5);
            }
        }

        public void Dispose()
        {
            Do(() =>
            {
                Lobby.Shutdown();
                MekNetNative.MekNet_Shutdown();
            });
            work.CompleteAdding();
            thread.Join();
        }
    }
}
