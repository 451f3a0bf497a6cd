// Stand-in for the game's lobby server, which is not part of the game: it speaks NetProtocol.Msg to the
// clients (NetLobby) over the MekNet stand-in, on 127.0.0.1:3057 unless told another port. It keeps the callsigns
// of the clients, the hosted games and who is in each, and relays the peer signals; the games themselves run
// between the players. Welcome hands out no STUN or TURN servers and no web URL, so map packs go peer to peer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace LobbyServer
{
    public sealed class Server : IDisposable
    {
        public const int DefaultPort = NetProtocol.DefaultPort;

        /// <summary>How long a refused client keeps its connection, so that the refusal reaches it first.</summary>
        private const double LingerSeconds = 1.0;

        private sealed class Client
        {
            public ulong Id;
            public string Callsign;
            public int Region;
            public Game Game;
        }

        private sealed class Game
        {
            public uint Id;
            public string Name;
            public string Password;
            public int MaxPlayers;
            public int Region;
            public Client Host;
            public readonly List<Client> Players = new List<Client>();
        }

        private readonly int port;
        private readonly Dictionary<ulong, Client> clients = new Dictionary<ulong, Client>();
        private readonly List<Game> games = new List<Game>();
        private readonly List<(ulong id, double at)> closing = new List<(ulong, double)>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly ManualResetEventSlim started = new ManualResetEventSlim();
        private Thread thread;
        private volatile bool stopping;
        private uint nextGame = 1;
        private byte[] buffer = new byte[64 * 1024];

        public Server(int p_port = DefaultPort) { port = p_port; }

        /// <summary>Why the server could not start; null while it runs.</summary>
        public string Error { get; private set; }

        public Action<string> Log = Console.WriteLine;

        /// <summary>Runs the server on a thread of its own (the transport's endpoint is per thread). False, with
        /// <see cref="Error"/>, when the port can't be had.</summary>
        public bool Start()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "LobbyServer" };
            thread.Start();
            started.Wait();
            return Error == null;
        }

        /// <summary>Tells the clients the server is going away, then stops.</summary>
        public void Dispose()
        {
            stopping = true;
            thread?.Join();
            thread = null;
        }

        private void Run()
        {
            if (!MekNetNative.Init(out string error) || Native.MekNet_Bind(port) == 0 || MekNetNative.MekNet_P2PListen() == 0)
            {
                Error = "can't listen on 127.0.0.1:" + port;
                Log("LobbyServer: " + Error);
                started.Set();
                return;
            }
            Log("LobbyServer: listening on 127.0.0.1:" + port);
            started.Set();
            while (!stopping)
            {
                Pump();
                Thread.Sleep(5);
            }
            foreach (Client client in clients.Values)
                Send(client.Id, new NetProtocol.Writer(NetProtocol.Msg.ServerShutdown).Str("The lobby server is shutting down"));
            for (int i = 0; i < 20; i++) { MekNetNative.MekNet_Poll(); Thread.Sleep(5); }
            MekNetNative.MekNet_Shutdown();
            Log("LobbyServer: stopped");
        }

        private double Now => clock.Elapsed.TotalSeconds;

        private void Pump()
        {
            MekNetNative.MekNet_Poll();
            while (MekNetNative.PollEvent(out int kind, out ulong peer, out string _))
                if (kind == MekNetNative.EventPeerClosed) Gone(peer);
            int size;
            ulong from;
            while ((size = MekNetNative.MekNet_P2PReceive(out from, buffer, buffer.Length)) != 0)
            {
                if (size < 0) { buffer = new byte[-size]; continue; }
                if (size > 0) Handle(from, new NetProtocol.Reader(buffer, 1, size), (NetProtocol.Msg)buffer[0]);
            }
            double now = Now;
            for (int i = closing.Count - 1; i >= 0; i--)
            {
                if (closing[i].at > now) continue;
                MekNetNative.MekNet_P2PClose(closing[i].id);
                closing.RemoveAt(i);
            }
        }

        private void Handle(ulong from, NetProtocol.Reader reader, NetProtocol.Msg kind)
        {
            clients.TryGetValue(from, out Client client);
            if (client == null && kind != NetProtocol.Msg.Hello) return;
            switch (kind)
            {
                case NetProtocol.Msg.Hello:
                {
                    int version = reader.U16();
                    string callsign = reader.Str().Trim();
                    reader.U64();
                    int region = reader.U8();
                    string build = reader.Str();
                    string refusal = version != NetProtocol.ProtocolVersion ? "The lobby speaks protocol " + NetProtocol.ProtocolVersion + "; update the game"
                        : callsign.Length == 0 ? "Enter a callsign"
                        : callsign.Length > NetProtocol.MaxCallsign ? "Callsigns are at most " + NetProtocol.MaxCallsign + " characters"
                        : Find(callsign) != null ? "The callsign " + callsign + " is already in the lobby"
                        : null;
                    if (!reader.Ok) refusal = "Malformed hello";
                    if (refusal != null)
                    {
                        Log("LobbyServer: refused " + from.ToString("x16") + " (" + callsign + "): " + refusal);
                        Send(from, new NetProtocol.Writer(NetProtocol.Msg.Rejected).Str(refusal));
                        closing.Add((from, Now + LingerSeconds));
                        return;
                    }
                    clients[from] = new Client { Id = from, Callsign = callsign, Region = region };
                    Log("LobbyServer: " + callsign + " (" + from.ToString("x16") + ", " + build + ") joined the lobby");
                    Send(from, new NetProtocol.Writer(NetProtocol.Msg.Welcome).U64(from).Str("").Str("").Str("").Str("").Str("").Str(""));
                    return;
                }
                case NetProtocol.Msg.ListGames:
                    Send(from, GameList());
                    return;
                case NetProtocol.Msg.Heartbeat:
                    return;
                case NetProtocol.Msg.HostGame:
                {
                    string name = reader.Str().Trim();
                    int max = reader.U8();
                    string password = reader.Str();
                    int region = reader.U8();
                    if (!reader.Ok) return;
                    Leave(client);
                    if (name.Length > NetProtocol.MaxGameName) name = name.Substring(0, NetProtocol.MaxGameName);
                    Game game = new Game
                    {
                        Id = nextGame++, Name = name.Length > 0 ? name : client.Callsign + "'s game", Password = password,
                        MaxPlayers = Math.Clamp(max, 2, NetProtocol.MaxPlayersLimit), Region = region, Host = client,
                    };
                    game.Players.Add(client);
                    games.Add(game);
                    client.Game = game;
                    Log("LobbyServer: " + client.Callsign + " hosts " + game.Name + " (" + game.Id + ")");
                    Send(from, new NetProtocol.Writer(NetProtocol.Msg.Hosted).U32(game.Id));
                    RoomUpdate(game);
                    GamesChanged();
                    return;
                }
                case NetProtocol.Msg.JoinGame:
                {
                    uint id = reader.U32();
                    string password = reader.Str();
                    if (!reader.Ok) return;
                    Game game = games.Find(g => g.Id == id);
                    string failure = game == null ? "That game is gone"
                        : game.Password.Length > 0 && game.Password != password ? "Wrong password"
                        : game.Players.Count >= game.MaxPlayers ? "The game is full"
                        : client.Game == game ? "You are already in that game"
                        : null;
                    if (failure != null)
                    {
                        Send(from, new NetProtocol.Writer(NetProtocol.Msg.JoinFailed).Str(failure));
                        return;
                    }
                    Leave(client);
                    game.Players.Add(client);
                    client.Game = game;
                    Log("LobbyServer: " + client.Callsign + " joins " + game.Name);
                    Send(game.Host.Id, new NetProtocol.Writer(NetProtocol.Msg.PeerJoining).U64(client.Id).Str(client.Callsign));
                    Send(from, new NetProtocol.Writer(NetProtocol.Msg.JoinAccepted).U32(game.Id).U64(game.Host.Id).Str(game.Host.Callsign));
                    RoomUpdate(game);
                    GamesChanged();
                    return;
                }
                case NetProtocol.Msg.CloseGame:
                case NetProtocol.Msg.LeaveGame:
                    Leave(client);
                    return;
                case NetProtocol.Msg.SignalTo:
                {
                    ulong to = reader.U64();
                    byte[] signal = reader.Blob();
                    if (reader.Ok && clients.ContainsKey(to))
                        Send(to, new NetProtocol.Writer(NetProtocol.Msg.SignalFrom).U64(from).Blob(signal, signal.Length));
                    return;
                }
                case NetProtocol.Msg.LeaveLobby:
                    Gone(from);
                    return;
                default:
                    Send(from, new NetProtocol.Writer(NetProtocol.Msg.Error).Str("The lobby does not know message " + (int)kind));
                    return;
            }
        }

        private Client Find(string callsign)
        {
            foreach (Client client in clients.Values)
                if (string.Equals(client.Callsign, callsign, StringComparison.OrdinalIgnoreCase)) return client;
            return null;
        }

        /// <summary>Takes a client out of its game; a host's leaving closes the game.</summary>
        private void Leave(Client client)
        {
            Game game = client.Game;
            if (game == null) return;
            client.Game = null;
            game.Players.Remove(client);
            if (game.Host == client)
            {
                games.Remove(game);
                foreach (Client player in game.Players)
                {
                    player.Game = null;
                    Send(player.Id, new NetProtocol.Writer(NetProtocol.Msg.GameClosed).U32(game.Id));
                }
                Log("LobbyServer: " + game.Name + " closed");
            }
            else RoomUpdate(game);
            GamesChanged();
        }

        private void Gone(ulong id)
        {
            if (!clients.TryGetValue(id, out Client client)) return;
            Leave(client);
            clients.Remove(id);
            Log("LobbyServer: " + client.Callsign + " left the lobby");
        }

        private void RoomUpdate(Game game)
        {
            NetProtocol.Writer writer = new NetProtocol.Writer(NetProtocol.Msg.RoomUpdate).U32(game.Id).U8(game.Players.Count);
            foreach (Client player in game.Players)
                writer.Str(player.Callsign).U8(player.Region);
            foreach (Client player in game.Players)
                Send(player.Id, writer);
        }

        private NetProtocol.Writer GameList()
        {
            NetProtocol.Writer writer = new NetProtocol.Writer(NetProtocol.Msg.GameList).U16(games.Count);
            foreach (Game game in games)
                writer.U32(game.Id).Str(game.Name).Str(game.Host.Callsign).U8(game.Players.Count).U8(game.MaxPlayers)
                    .U8(game.Password.Length > 0 ? NetProtocol.GameLocked : 0).U8(game.Region);
            return writer;
        }

        /// <summary>The clients in the lobby, not in a game, see the list as it is now.</summary>
        private void GamesChanged()
        {
            NetProtocol.Writer list = GameList();
            foreach (Client client in clients.Values)
                if (client.Game == null) Send(client.Id, list);
        }

        private static void Send(ulong to, NetProtocol.Writer writer)
        {
            byte[] message = writer.ToArray();
            MekNetNative.MekNet_P2PSend(to, message, message.Length, 1);
        }

        /// <summary>The MekNet stand-in's own call (stubs/MekNet/MekNet.c): the endpoint moved to the server's port.</summary>
        private static class Native
        {
            [DllImport("MekNet")] public static extern int MekNet_Bind(int port);
        }
    }
}
