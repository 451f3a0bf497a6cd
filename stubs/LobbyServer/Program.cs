// Stand-in for the game's lobby server: `dotnet run --project stubs/LobbyServer [-- --port N]` serves the lobby on
// 127.0.0.1 (port 3057 unless given) until Ctrl+C.
using System;
using System.Threading;

namespace LobbyServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = Server.DefaultPort;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port" && !int.TryParse(args[i + 1], out port)) port = Server.DefaultPort;
            using ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            using Server server = new Server(port);
            if (!server.Start()) return 1;
            stop.Wait();
            return 0;
        }
    }
}
