/*
 * Runs one player's side of online play: a connection to a lobby server for the game list,
 * hosting, joining, signalling and heartbeats, plus peer-to-peer links inside a room, where
 * joiners talk only to the host and the host relays between them. Poll must be called every frame;
 * it drains native events, server messages, outgoing signals and peer messages, then drives
 * keep-alives, map transfer, web requests and the two-second status broadcast. The host keeps
 * per-joiner dictionaries keyed by net id and publishes them in a Status message, joiners store
 * that reading in callsign-keyed reported dictionaries, and RebuildRoom merges either side into
 * Room and raises Changed. StartMatch on the host builds the ordered match slots and sends Start;
 * a joiner without the map fetches the host's map pack from a web cache or in peer-to-peer chunks
 * while already in the match. ClearRoom and ClearMatch reset this shared state when a room or
 * match ends.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public sealed class NetLobby
{
    /// <summary>
    /// Set by Connect to the instance that connected last; nothing in this class clears it again.
    /// </summary>
    public static NetLobby Current { get; private set; }

    /// <summary>
    /// Connecting lasts until the server's Welcome; Joining lasts from JoinGame until JoinAccepted
    /// or JoinFailed; a host goes straight from Lobby to Room when Hosted arrives.
    /// </summary>
    public enum Phase { Offline, Connecting, Lobby, Joining, Room, InMatch }
    public Phase State { get; private set; } = Phase.Offline;

    public string Callsign { get; private set; }
    public int Region { get; private set; }

    public bool Hosting { get; private set; }
    public string RoomName { get; private set; }
    /// <summary>
    /// An empty chassis means no mech is chosen, and MechText then shows nothing.
    /// </summary>
    public string MechChassis { get; private set; } = "";
    public string MechVariant { get; private set; } = "";
    /// <summary>
    /// 255 is the no-faction value that RoomPlayer, MatchSlot and the status defaults also use;
    /// FfaSide gives such a player a side of its own.
    /// </summary>
    public int Faction { get; private set; } = 255;

    /// <summary>
    /// Empty means no mech picked: LaunchBlocked refuses, Banned never flags it, and a joiner with
    /// an empty key is left out of the match.
    /// </summary>
    public string MechKey { get; private set; } = "";

    public int MechTons { get; private set; }

    /// <summary>
    /// Replaced wholesale by SetCatalog; the host intersects it with every joiner's catalog in
    /// UpdateShared.
    /// </summary>
    private HashSet<string> ownChassis = new HashSet<string>();
    private HashSet<string> ownMissions = new HashSet<string>();
    /// <summary>
    /// Until the host has computed an intersection or a joiner has received one, the local catalog
    /// stands in; ClearRoom sets the shared sets back to null.
    /// </summary>
    public HashSet<string> SharedChassis
    {
        get { return sharedChassis ?? ownChassis; }
    }
    public HashSet<string> SharedMissions
    {
        get { return sharedMissions ?? ownMissions; }
    }

    /// <summary>
    /// ClearRoom restores this default; SetSettings and the Settings message pass values through
    /// CheckTonnage.
    /// </summary>
    public int TonnageLimit { get; private set; } = 100;

    public bool Regenerate { get; private set; } = true;
    public bool SpawnProtection { get; private set; }

    /// <summary>
    /// A joiner falls back to 10 when the host's Settings message ends before this field.
    /// </summary>
    public int SoccerMinutes { get; private set; } = 10;

    /// <summary>
    /// Sent as the Variant of this player's match slot and in the Mech message.
    /// </summary>
    public string MechFile { get; private set; } = "";

    /// <summary>
    /// Rebuilt from each GameList message; only fully read entries are kept.
    /// </summary>
    public readonly List<GameInfo> Games = new List<GameInfo>();
    /// <summary>
    /// Rebuilt from nothing by RebuildRoom each time anything in the room changes.
    /// </summary>
    public readonly List<RoomPlayer> Room = new List<RoomPlayer>();

    private bool InRoom { get { return State == Phase.Room || State == Phase.InMatch; } }

    /// <summary>
    /// Slot order is the match order every peer shares: the host is slot 0, then joiners in arrival
    /// order.
    /// </summary>
    public readonly List<MatchSlot> Match = new List<MatchSlot>();

    /// <summary>
    /// -1 outside a match; the host is always 0, a joiner finds its own index in the Start message.
    /// </summary>
    public int LocalSlot { get; private set; } = -1;

    // slots whose players reported being in the world, and slots the map pack was asked for
    public readonly HashSet<int> InWorld = new HashSet<int>();
    /// <summary>
    /// MapReceiving holds match slot indices the host has been asked to send the pack to; it is
    /// cleared with the match.
    /// </summary>
    public readonly List<int> MapReceiving = new List<int>();

    public string MatchCode { get; private set; }
    public string MatchKey { get; private set; }
    public bool MatchTeamMode { get; private set; }
    /// <summary>
    /// Null means the map is read from the running install; otherwise an opened install or a
    /// received map pack.
    /// </summary>
    public AssetSource MatchMap { get; private set; }
    /// <summary>
    /// True on a joiner from the Start message until the pack arrives by web or peer to peer;
    /// MapProgress runs from 0 to 1 meanwhile.
    /// </summary>
    public bool MapPending { get; private set; }
    public float MapProgress { get; private set; }

    public uint GameId { get { return gameId; } }

    /// <summary>
    /// The host answers with its own net id; a joiner returns the id from JoinAccepted, 0 before
    /// that.
    /// </summary>
    public ulong HostNetId
    {
        get { return Hosting ? MekNetNative.MekNet_LocalNetId() : hostNetId; }
    }

    /// <summary>
    /// The 16-byte key of this player's team in a team match; null outside one.
    /// </summary>
    public byte[] TeamSecret { get; private set; }

    /// <summary>
    /// A host reports 0; a joiner asks the native layer for its ping to the host.
    /// </summary>
    public int HostPing
    {
        get { return Hosting ? 0 : MekNetNative.MekNet_P2PPing(hostNetId); }
    }

    /// <summary>
    /// One row of the lobby's game list, as read from a GameList message.
    /// </summary>
    public sealed class GameInfo
    {
        public uint Id;
        public string Name;
        public string Host;
        public int Players;
        public int MaxPlayers;
        public bool Locked;
        public int Region;
    }


    /// <summary>
    /// One merged row of the room view: the host fills it from its joiner dictionaries, a joiner
    /// from the host's last Status message.
    /// </summary>
    public sealed class RoomPlayer
    {
        public string Callsign;
        public string Mech = "";
        public int Faction = 255;
        public int Tons;
        public bool IsHost;
        public bool IsSelf;
        public NetProtocol.PeerState State;
        public int Region;
        /// <summary>
        /// -1 until a ping is known; a joiner maps the host's 65535 marker to -1.
        /// </summary>
        public int PingMs = -1;

        /// <summary>
        /// Unshared marks a mech whose chassis key is not in the shared chassis set; Banned marks a
        /// mech that breaks the tech rules; spectators never carry either.
        /// </summary>
        public bool Unshared;
        public bool Banned;
        public NetFactions.Picture Logo;
        public int Team;
        public bool Spectator;
        public bool Ready;

        // -1 for a spectator, otherwise the team in team mode or the free for all side
        public int Side = -1;
    }


    /// <summary>
    /// All of these are raised synchronously, from Poll or from the public calls that change state.
    /// </summary>
    public event System.Action MatchStarted;
    public event System.Action<int> SlotLeft;
    /// <summary>
    /// The int is the sender's slot on the host and -1 on a joiner; the bytes are a copy of the
    /// whole message, kind byte included.
    /// </summary>
    public event System.Action<int, byte[]> MatchEvent;
    /// <summary>
    /// Lines starting with "!" are errors; Say passes every line on unchanged.
    /// </summary>
    public event System.Action<string> Status;
    public event System.Action Changed;
    public event System.Action<string, string> Chat;

    /// <summary>
    /// Progress of the host's map pack upload to the web cache: Busy while a HEAD or POST runs,
    /// Ready once the cache has it, Failed sends the pack peer to peer instead.
    /// </summary>
    private enum MapWeb { None, Busy, Ready, Failed }

    /// <summary>
    /// Mech config blocks longer than this are dropped everywhere they arrive, locally or from a
    /// peer.
    /// </summary>
    private const int MaxConfigBytes = 2048;
    /// <summary>
    /// Chunk size and chunks per Poll per peer bound the peer-to-peer map stream: at most 16 ×
    /// 12000 = 192000 bytes to each joiner per frame.
    /// </summary>
    private const int MapChunk = 12000;
    private const int MapChunksPerPoll = 16;
    private const int TeamSecretBytes = 16;
    /// <summary>
    /// A peer not heard from for longer than this is closed by KeepAlive.
    /// </summary>
    private const float PeerTimeoutSeconds = 5f;
    /// <summary>
    /// Upper bound, 64 MiB, on a map pack announced by MapReady or by a MapPart total.
    /// </summary>
    private const int MaxMapPack = 64 * 1024 * 1024;
    private const string TeamRefusal = "You can't leave your team: it would have no players";
    private const string BannedRefusal = "Your mech breaks the room's tech rules";

    /// <summary>
    /// Null when no config was given or it was too large; then an empty blob is sent in its place.
    /// </summary>
    private byte[] mechConfig;
    private int mechConfigGame;
    private int mechConfigEdition;

    /// <summary>
    /// StartMatch defaults the map source to the running game and edition when SetMapSource was
    /// never called.
    /// </summary>
    private bool mapSourceSet;
    /// <summary>
    /// Host side pack for the match map, built once on the first MapRequest and reused for every
    /// joiner until ClearMatch.
    /// </summary>
    private byte[] mapPack;
    /// <summary>
    /// Joiner side: the pack being assembled from MapPart messages, with mapReceived bytes filled
    /// in order.
    /// </summary>
    private byte[] mapIncoming;
    private int mapReceived;
    /// <summary>
    /// The last quarter announced in the "Map n%" status lines; -1 so that 0% is shown first.
    /// </summary>
    private int mapShownQuarter;
    private MapWeb mapWeb;
    private string mapHash;
    private UnityWebRequest mapUpload;
    private UnityWebRequest mapDownload;
    private bool mapUploadPosted;
    /// <summary>
    /// The size the host announced in MapReady; a download of any other length is rejected.
    /// </summary>
    private uint mapDownloadSize;
    /// <summary>
    /// Host side: each joiner's net id mapped to the next byte offset PumpMap will send.
    /// </summary>
    private readonly Dictionary<ulong, int> mapSends = new Dictionary<ulong, int>();
    /// <summary>
    /// Joiners that asked for the web route while the upload is still in flight; MapWebReady or
    /// MapWebFailed empties it.
    /// </summary>
    private readonly List<ulong> mapWaiting = new List<ulong>();
    /// <summary>
    /// Both come from the server's Welcome; an empty URL means no web route, so joiners ask for the
    /// map peer to peer.
    /// </summary>
    private string webUrl = "";
    private string webToken = "";

    private float lastHeartbeat;
    private float lastStatus;
    private float lastKeepAlive;
    private uint gameId;
    /// <summary>
    /// Zero while not joined; ClearRoom resets it.
    /// </summary>
    private ulong hostNetId;
    private string hostCallsign;
    private NetProtocol.PeerState hostState;
    private bool hostUnshared;
    private bool hostBanned;
    private int hostTeam;
    private bool hostSpectator;
    /// <summary>
    /// The host's mech text, tons and faction as last reported in a Status message; shown on the
    /// host's row on a joiner.
    /// </summary>
    private (string, int, int) hostMech = ("", 0, 255);
    /// <summary>
    /// The reason from Rejected or ServerShutdown, shown in place of the plain text when the server
    /// closes the connection.
    /// </summary>
    private string rejected;
    /// <summary>
    /// Results captured when a match ends, handed out once by TakeResults.
    /// </summary>
    private NetResults lastResults;

    public void SetMechConfig(byte[] config, MechWarriorGame game, GameEdition edition)
    {
        // An oversized config is not cut down but dropped, so the player goes into the match
        // without one.
        mechConfig = config != null && config.Length <= MaxConfigBytes ? config : null;
        mechConfigGame = (int)game;
        mechConfigEdition = (int)edition;
    }

    public void SetMapSource(MechWarriorGame game, GameEdition edition)
    {
        // Recorded for StartMatch, which resolves the map from this game and edition and sends
        // both in the Start message.
        MapGame = game;
        MapEdition = edition;
        mapSourceSet = true;
    }

    // null when the running install already has the map (or when it is the running game, no
    // other copy opens and the map is loose in its folder); missing is set when none has it
    private static AssetSource ResolveMap(MechWarriorGame game, GameEdition edition, string code, out bool missing)
    {
        // Three places are tried in order: the loaded archive of the running game, the saved
        // install's own project, then its net project; the running game finally accepts a loose
        // scenario file.
        missing = false;
        bool running = game == MechWarriorGames.Current && edition == GameFiles.Edition;
        // The running game already has the scenario loaded, so no separate source is opened.
        if (running && NetMaps.HasScenario(MWImporter.MWArchive.Instance?.Prj, code)) return null;
        string path = GameFiles.SavedPath(game, edition);
        AssetSource source = null;
        // No saved path means no other install to open; source stays null.
        if (path.Length > 0)
        {
            // The running game's own install is not opened a second time; only its net project is
            // tried below.
            if (!running) source = AssetSource.FromInstall(game, edition, path);
            if (source == null || !NetMaps.HasScenario(source.Prj, code))
            {
                // Used only when the first choice lacks the scenario and the net project has it;
                // otherwise the earlier source is kept.
                AssetSource net_source = AssetSource.FromInstall(game, edition, path, NetMaps.NetPrjIn(path, edition));
                if (net_source != null && NetMaps.HasScenario(net_source.Prj, code)) source = net_source;
            }
        }
        // For the running game, a loose scenario file in the local assets also counts as having
        // the map, so null is returned without missing.
        if (running && source == null && SceneModel.ReadLooseBwd(code + "SCN1", AssetSource.Local) != null) return null;
        // Example: a game that is not running, with no saved path, gives source null and missing
        // true, and StartMatch refuses to launch.
        missing = source == null;
        return source;
    }

    public void ConnectedJoiners(List<ulong> into)
    {
        // The list is emptied first, so callers can reuse one list across frames.
        into.Clear();
        foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
            if (entry.Value == NetProtocol.PeerState.Connected) into.Add(entry.Key);
    }

    /// <summary>
    /// The native receive calls return a negative size when the waiting message is larger than the
    /// buffer; the buffer grows to that size and the call is repeated once.
    /// </summary>
    private int Take(System.Func<int> receive)
    {
        int size = receive();
        if (size >= 0) return size;
        // Example: a return of -20000 logs a 20000-byte message and replaces the buffer with a
        // 20000-byte array before the second call.
        Diagnose(string.Format("NetLobby: {0}-byte message; receive buffer grown", -size), false);
        buffer = new byte[-size];
        // The lambdas read the buffer field on each call, so the repeated call sees the new array.
        return receive();
    }

    private static void Diagnose(string text, bool stack = true)
    {
        // Each line carries wall-clock time and unscaled game time; the stack trace is added when
        // asked for.
        string message = string.Format("[{0:yyyy-MM-dd HH:mm:ss} {1:F1} s] {2}", System.DateTime.Now, Time.unscaledTime, text)
            + (stack ? "\n" + System.Environment.StackTrace : "");
        Debug.Log(message);
        try
        {
            // Appended to NetDiagnostics.log in the folder that holds the data folder; a write
            // failure is only logged, never thrown.
            System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath),
                "NetDiagnostics.log"), message + "\n\n");
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("NetLobby: NetDiagnostics.log not written: " + e.Message);
        }
    }

    /// <summary>
    /// Returns false when the native layer cannot start or the server connection cannot open; on
    /// success the phase is Connecting until Welcome arrives in Poll.
    /// </summary>
    public bool Connect(string address, string callsign, int region)
    {
        string error;
        if (!MekNetNative.Init(out error))
        {
            Say("!" + error);
            return false;
        }
        // Any earlier session is closed before the new identity is set.
        Disconnect();
        Current = this;
        Callsign = callsign;
        WindowTitle.Set(callsign);
        // The region is normalised by CheckRegion before it is sent in Hello.
        Region = NetProtocol.CheckRegion(region);
        rejected = null;
        if (!MekNetNative.ServerConnect(address, out error))
        {
            Say("!" + error);
            return false;
        }
        State = Phase.Connecting;
        Say("Connecting...");
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Steps run in order: leaving the match tells the peers, leaving the room tells the server,
    /// then the server link closes.
    /// </summary>
    public void Shutdown()
    {
        if (!MekNetNative.Initialized) return;
        if (State == Phase.InMatch) LeaveMatch();
        if (InRoom) LeaveRoom();
        Disconnect();
    }

    public void Disconnect()
    {
        if (!MekNetNative.Initialized) return;
        // LeaveLobby is sent only when a server session exists; the native links are closed either
        // way.
        if (State != Phase.Offline)
        {
            Diagnose(string.Format("NetLobby: LeaveLobby, state {0}, scene {1}", State, SceneManager.GetActiveScene().name), true);
            Send(new NetProtocol.Writer(NetProtocol.Msg.LeaveLobby));
        }
        MekNetNative.MekNet_P2PCloseAll();
        MekNetNative.MekNet_ServerClose();
        ClearRoom();
        State = Phase.Offline;
        Games.Clear();
    }

    public void RefreshGames()
    {
        // Ignored outside the lobby; the answer arrives later as GameList in HandleServer.
        if (State == Phase.Lobby) Send(new NetProtocol.Writer(NetProtocol.Msg.ListGames));
    }

    /// <summary>
    /// The phase stays Lobby until the server's Hosted message; nothing is sent when the native
    /// layer cannot listen for peers.
    /// </summary>
    public void HostGame(string name, int maxPlayers, string password, int region)
    {
        if (State != Phase.Lobby) return;
        if (MekNetNative.MekNet_P2PListen() == 0)
        {
            Say("!Can't listen for players");
            return;
        }
        Send(new NetProtocol.Writer(NetProtocol.Msg.HostGame).Str(name).U8(maxPlayers).Str(password ?? "")
            .U8(NetProtocol.CheckRegion(region)));
        // Kept for the status lines; Hosted announces this name.
        RoomName = name;
        Say("Hosting...");
    }

    /// <summary>
    /// Phase becomes Joining at once; JoinAccepted moves it to Room, JoinFailed back to Lobby.
    /// </summary>
    public void JoinGame(GameInfo game, string password)
    {
        if (State != Phase.Lobby) return;
        Send(new NetProtocol.Writer(NetProtocol.Msg.JoinGame).U32(game.Id).Str(password ?? ""));
        RoomName = game.Name;
        State = Phase.Joining;
        Say("Joining " + game.Name + "...");
        Changed?.Invoke();
    }

    public void LeaveRoom()
    {
        // Also cancels a pending join.
        if (!InRoom && State != Phase.Joining) return;
        Diagnose(string.Format("NetLobby: LeaveRoom, state {0}, hosting {1}, host {2} {3}", State, Hosting, hostCallsign, hostState), true);
        // A host closes its game for everyone; a joiner only leaves it.
        Send(new NetProtocol.Writer(Hosting ? NetProtocol.Msg.CloseGame : NetProtocol.Msg.LeaveGame));
        MekNetNative.MekNet_P2PCloseAll();
        ClearRoom();
        State = Phase.Lobby;
        Changed?.Invoke();
        RefreshGames();
    }

    /// <summary>
    /// Chat goes only through the host: joiners send to it, the host sends to every connected
    /// joiner, and the local line is shown through Chat only after sending.
    /// </summary>
    public void SendChat(string text)
    {
        if (State != Phase.Room || string.IsNullOrWhiteSpace(text)) return;
        // Text is cut to 200 characters, the same cap the host applies to relayed chat.
        if (text.Length > 200) text = text.Substring(0, 200);
        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.Chat).Str(Callsign).Str(text).ToArray();
        if (Hosting)
        {
            foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
                if (entry.Value == NetProtocol.PeerState.Connected)
                    MekNetNative.MekNet_P2PSend(entry.Key, message, message.Length, 1);
        }
        else if (hostState == NetProtocol.PeerState.Connected)
            MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
        else
        {
            // Nothing is echoed locally when no message could be sent.
            Say("!Not connected to the host yet");
            return;
        }
        Chat?.Invoke(Callsign, text);
    }

    /// <summary>
    /// Empty chassis gives an empty text; otherwise "chassis - variant".
    /// </summary>
    private string MechText
    {
        get { return MechChassis.Length != 0 ? MechChassis + " - " + MechVariant : ""; }
    }

    /// <summary>
    /// The short overloads keep the current faction, key and file and fall through to the full
    /// form.
    /// </summary>
    public void SetMech(string chassis, string variant, int tons)
    {
        SetMech(chassis, variant, tons, Faction, MechKey);
    }

    public void SetFaction(int faction) { SetMech(MechChassis, MechVariant, MechTons, faction, MechKey); }
    public void SetMech(string chassis, string variant, int tons, int faction, string key) { SetMech(chassis, variant, tons, faction, key, MechFile); }
    public void SetMech(string chassis, string variant, int tons, int faction, string key, string file)
    {
        MechFile = file ?? "";
        Faction = NetProtocol.CheckFaction(faction);
        MechKey = key ?? "";
        MechChassis = chassis ?? "";
        MechVariant = variant ?? "";
        // Clamped because tons travel as one byte.
        MechTons = Mathf.Clamp(tons, 0, 255);
        // Any change of mech withdraws readiness; a host's joiners see its new mech through
        // SendStatus, while a joiner's host gets a Mech message.
        Ready = false;
        if (State != Phase.Room) return;
        if (Hosting) SendStatus(); else SendMech();
        RebuildRoom();
    }

    public bool Spectator { get; private set; }
    public bool Ready { get; private set; }

    public void SetSpectator(bool spectator)
    {
        // A host coming back from spectating gets the team BalancedTeam picks, since spectators
        // have no team.
        if (Hosting && Spectator && !spectator) Team = BalancedTeam();
        Spectator = spectator;
        Ready = false;
        if (State != Phase.Room) return;
        if (Hosting) SendStatus(); else SendMech();
        RebuildRoom();
    }
    public void SetReady(bool ready)
    {
        // the host owns the launch press (LaunchBlocked), so Ready stays off for it
        if (Hosting || Spectator || State != Phase.Room) return;
        if (hostState != NetProtocol.PeerState.Connected)
        {
            Say("!Not connected to the host yet");
            return;
        }
        // Readiness is refused while the own mech breaks the tech rules; withdrawing it is always
        // allowed.
        if (ready && OwnBanned) { Say("!" + BannedRefusal); return; }
        Ready = ready;
        byte[] ready_message = new NetProtocol.Writer(NetProtocol.PeerMsg.Ready).U8(ready ? 1 : 0).ToArray();
        MekNetNative.MekNet_P2PSend(hostNetId, ready_message, ready_message.Length, 1);
        RebuildRoom();
    }

    // why the host's launch press would not go through, or null when it would
    public string LaunchBlocked()
    {
        // Checks run in a fixed order and the first failure is returned, so the text names one
        // reason at a time.
        if (!Hosting) return "Only the host launches";
        if (State != Phase.Room) return "Not in a room";
        if (string.IsNullOrEmpty(MapCode)) return "Pick a map to launch";
        if (Spectator) return "A spectating host can't launch yet";
        if (string.IsNullOrEmpty(MechKey)) return "Pick a mech to launch";
        if (OwnBanned) return BannedRefusal;
        // Spectating joiners are skipped; every other joiner must have a mech within the tech
        // rules and a stored ready flag.
        foreach (ulong net_id in joinOrder)
        {
            bool is_watcher;
            if (joinerSpectators.TryGetValue(net_id, out is_watcher) && is_watcher) continue;
            if (JoinerBanned(net_id)) return "A player's mech breaks the room's tech rules";
            bool is_ready;
            if (!joinerReady.TryGetValue(net_id, out is_ready) || !is_ready)
                return "Waiting for every player to be ready";
        }
        return null;
    }

    private void ClearJoinersReady()
    {
        // Status is sent only when some flag was actually cleared.
        if (joinerReady.Count == 0) return;
        joinerReady.Clear();
        SendStatus();
    }

    // Moving is refused when it would leave the player's team without players; the host
    // checks its own move here and a joiner's when the request arrives
    public void RequestTeam(int team)
    {
        // The team is normalised first so the comparison with the current team is meaningful;
        // outside team mode or while spectating nothing happens.
        team = NetProtocol.CheckTeam(team);
        if (State != Phase.Room || !TeamMode || Spectator || team == Team) return;
        Ready = false;
        if (Hosting)
        {
            // The host checks its own move here; a joiner's request is checked when SwitchTeam
            // arrives.
            if (TeamWouldEmpty(Team, Spectator)) { Say("!" + TeamRefusal); return; }
            Team = team;
            SendStatus();
            RebuildRoom();
        }
        else if (hostState == NetProtocol.PeerState.Connected)
        {
            // The host answers a refused move with TeamRefused; an accepted one shows up in the
            // next Status message.
            byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.SwitchTeam).U8(team).ToArray();
            MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
        }
        else Say("!Not connected to the host yet");
    }

    private List<(int team, bool spectator)> Teams()
    {
        // The host's own seat comes first, then each joiner with team 0 when none is stored.
        List<(int team, bool spectator)> all = new List<(int, bool)> { (Team, Spectator) };
        foreach (ulong net_id in joiners.Keys)
        {
            int team;
            bool is_watcher;
            all.Add((joinerTeams.TryGetValue(net_id, out team) ? team : 0,
                joinerSpectators.TryGetValue(net_id, out is_watcher) && is_watcher));
        }
        return all;
    }

    // Spectators make no team.
    private bool TeamWouldEmpty(int team, bool spectator)
    {
        // A spectator occupies no team, so its leaving can empty none.
        if (spectator) return false;
        int players = 0, on_team = 0;
        foreach ((int team, bool spectator) seat in Teams())
        {
            if (seat.spectator) continue;
            players++;
            if (seat.team == team) on_team++;
        }
        // Refused when the mover is the last player on its team and another player exists.
        // Example: host on 0 and one joiner on 1 gives two players and one on team 0, so the
        // host's move is refused; a player alone in the room may move freely.
        return on_team <= 1 && players >= 2;
    }

    private int BalancedTeam()
    {
        // Players starts at 1 to count the seat being placed, which callers leave out of Teams: a
        // new joiner is not yet in joiners, and a returning spectator is still marked as watching.
        int players = 1, on_zero = 0;
        foreach ((int team, bool spectator) seat in Teams())
        {
            if (seat.spectator) continue;
            players++;
            if (seat.team == 0) on_zero++;
        }
        // Example: host alone on team 0 gives players 2 and on_zero 1, so the first joiner goes to
        // team 1; with host on 0 and that joiner on 1, players is 3 and the second joiner goes to
        // team 0.
        return players > 2 * on_zero ? 0 : 1;
    }

    // free for all: a faction's own side, or a side past the faction list for a factionless player
    public static int FfaSide(RoomPlayer player, int index)
    {
        // Example: with N faction names, a factionless player placed fourth in the room, index 3,
        // gets side N + 3, distinct from every faction side and from other factionless players.
        return player.Spectator ? -1
            : player.Faction == 255 ? NetProtocol.FactionNames.Length + index
            : player.Faction;
    }

    public void SetCatalog(HashSet<string> chassis, HashSet<string> missions)
    {
        // Null sets are replaced by empty ones so the intersection and key lists never see null.
        ownChassis = chassis ?? new HashSet<string>();
        ownMissions = missions ?? new HashSet<string>();
        if (State != Phase.Room) return;
        // A host recomputes and broadcasts the shared sets; a joiner sends its catalog to the
        // host, which does the same.
        if (Hosting) UpdateShared(); else SendCatalog();
    }


    public NetFactions.Picture Logo { get; private set; }

    public void SetLogo(NetFactions.Picture logo)
    {
        Logo = logo;
        if (State != Phase.Room) return;
        // The host tags its logo with its own callsign; a joiner sends an empty name because the
        // host attaches the joiner's callsign from its own records when relaying.
        byte[] message = LogoMessage(Hosting ? Callsign : "", logo);
        if (Hosting) SendToJoiners(message, 0);
        else if (hostState == NetProtocol.PeerState.Connected)
            MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
        RebuildRoom();
    }

    /// <summary>
    /// Joiners keep null rather than empty strings for an unset map, as read from the Settings
    /// message.
    /// </summary>
    public string MapName { get; private set; }
    public string MapCode { get; private set; }

    public string MapKey { get; private set; }
    public bool MoonBunny { get; private set; }

    public bool TeamMode { get; private set; }

    public int Team { get; private set; }

    /// <summary>
    /// Host side, keyed by joiner net id; ForgetJoiner, RoomUpdate and ClearRoom remove entries
    /// together with the other joiner dictionaries.
    /// </summary>
    private readonly Dictionary<ulong, int> joinerTeams = new Dictionary<ulong, int>();
    private readonly Dictionary<ulong, bool> joinerSpectators = new Dictionary<ulong, bool>();

    // a peer's reading of the host's status
    private readonly Dictionary<string, int> reportedTeams = new Dictionary<string, int>();
    /// <summary>
    /// Joiner side, keyed by callsign and rebuilt from each Status message.
    /// </summary>
    private readonly Dictionary<string, bool> reportedSpectators = new Dictionary<string, bool>();

    /// <summary>
    /// Null until the host's intersection is computed or received; see SharedChassis.
    /// </summary>
    private HashSet<string> sharedChassis;
    private HashSet<string> sharedMissions;

    public MechWarriorGame MapGame { get; private set; }
    public GameEdition MapEdition { get; private set; }
    public void SetSettings(string mapName, string mapCode, int tonnageLimit) { SetSettings(mapName, mapCode, tonnageLimit, MapKey); }
    public void SetSettings(string mapName, string mapCode, int tonnageLimit, string mapKey) { SetSettings(mapName, mapCode, tonnageLimit, mapKey, TeamMode); }

    public void SetSettings(string mapName, string mapCode, int tonnageLimit, string mapKey, bool teamMode)
    {
        // Compared before any field is overwritten, using the checked tonnage so an out-of-range
        // request that maps to the current limit counts as no change.
        bool changed = TeamMode != teamMode || MapKey != mapKey || MapCode != mapCode
            || TonnageLimit != NetProtocol.CheckTonnage(tonnageLimit);
        TeamMode = teamMode;
        MapName = mapName;
        MapCode = mapCode;
        MapKey = mapKey;
        TonnageLimit = NetProtocol.CheckTonnage(tonnageLimit);
        // Joiners only store settings; a host outside a room stores them for when the room opens.
        if (State != Phase.Room || !Hosting) return;
        byte[] message = SettingsMessage();
        foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
            if (entry.Value == NetProtocol.PeerState.Connected)
                MekNetNative.MekNet_P2PSend(entry.Key, message, message.Length, 1);
        // readiness given under the old settings is dropped
        if (changed) ClearJoinersReady();
        RebuildRoom();
    }

    /// <summary>
    /// Field order must match the Settings reader in HandlePeer; the rule flags pack into one byte:
    /// 1 regenerate, 2 spawn protection, 4 mechs only, 8 tech only, 16 moon bunny.
    /// </summary>
    private byte[] SettingsMessage()
    {
        // The zero byte after team mode is read and discarded by joiners.
        return new NetProtocol.Writer(NetProtocol.PeerMsg.Settings)
            .Str(MapName)
            .Str(MapCode)
            .U8(TonnageLimit)
            .Str(MapKey)
            .U8(TeamMode ? 1 : 0)
            .U8(0)
            .U8((Regenerate ? 1 : 0) | (SpawnProtection ? 2 : 0) | (IsMechsOnly ? 4 : 0)
                | (IsTechOnly ? 8 : 0) | (MoonBunny ? 16 : 0))
            .U8(SoccerMinutes)
            .ToArray();
    }

    public void SetMoonBunny(bool moonBunny)
    {
        // Unchanged values send nothing; a change always withdraws every joiner's readiness.
        if (MoonBunny == moonBunny) return;
        MoonBunny = moonBunny;
        if (State != Phase.Room || !Hosting) return;
        SendToJoiners(SettingsMessage(), 0);
        ClearJoinersReady();
        RebuildRoom();
    }

    public void SetTechRules(bool mechsOnly, bool techOnly)
    {
        // Joiners whose mech now breaks the rules lose readiness; others keep it.
        if (IsMechsOnly == mechsOnly && IsTechOnly == techOnly) return;
        IsMechsOnly = mechsOnly;
        IsTechOnly = techOnly;
        if (State != Phase.Room || !Hosting) return;
        SendToJoiners(SettingsMessage(), 0);
        foreach (ulong net_id in joinOrder)
            if (JoinerBanned(net_id)) joinerReady.Remove(net_id);
        SendStatus();
        RebuildRoom();
    }

    public bool Banned(string key, byte[] config)
    {
        // An empty or null key is never banned, so a player without a mech is not flagged.
        return !string.IsNullOrEmpty(key) && (
            (IsMechsOnly && !NetTechBase.IsInnerSphere(key, null))
            || (IsTechOnly && !NetTechBase.IsInnerSphereTech(config)));
    }

    public bool Allowed(string name, string prefix, byte[] config)
    {
        // Unlike Banned this checks a name with a prefix rather than a stored key, and it holds
        // for an empty name.
        return (!IsMechsOnly || NetTechBase.IsInnerSphere(name, prefix))
            && (!IsTechOnly || NetTechBase.IsInnerSphereTech(config));
    }

    /// <summary>
    /// Spectators are never banned.
    /// </summary>
    public bool OwnBanned { get { return !Spectator && Banned(MechKey, mechConfig); } }

    private bool JoinerBanned(ulong netId)
    {
        bool watching;
        // Spectators are never banned; a joiner with no key or no config is checked with null
        // values.
        if (joinerSpectators.TryGetValue(netId, out watching) && watching) return false;
        string key;
        (byte[], int, int) config;
        return Banned(joinerKeys.TryGetValue(netId, out key) ? key : null,
            joinerConfigs.TryGetValue(netId, out config) ? config.Item1 : null);
    }

    public bool IsMechsOnly { get; private set; }
    public bool IsTechOnly { get; private set; }

    /// <summary>
    /// Keeps the current soccer length.
    /// </summary>
    public void SetMatchRules(bool regenerate, bool spawnProtection) { SetMatchRules(regenerate, spawnProtection, SoccerMinutes); }

    public void SetMatchRules(bool regenerate, bool spawnProtection, int soccerMinutes)
    {
        // Checked first so a clamped value equal to the current one counts as no change; unlike
        // settings changes, these rules keep readiness.
        soccerMinutes = SoccerField.CheckMinutes(soccerMinutes);
        if (Regenerate == regenerate && SpawnProtection == spawnProtection && SoccerMinutes == soccerMinutes) return;
        Regenerate = regenerate;
        SpawnProtection = spawnProtection;
        SoccerMinutes = soccerMinutes;
        if (State != Phase.Room || !Hosting) return;
        byte[] message = SettingsMessage();
        foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
            if (entry.Value == NetProtocol.PeerState.Connected)
                MekNetNative.MekNet_P2PSend(entry.Key, message, message.Length, 1);
        RebuildRoom();
    }

    /// <summary>Pushes the lobby's mech to the host (after choosing or changing in the room).</summary>
    private void SendMech()
    {
        // Sent only once the host link is up; SetPeerState sends it again when the link connects.
        if (hostState != NetProtocol.PeerState.Connected) return;
        // The field order must match the Mech reader in HandlePeer: chassis, variant, tons,
        // faction, key, spectator, file, config game, config edition, config blob.
        byte[] config = mechConfig ?? System.Array.Empty<byte>();
        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.Mech)
            .Str(MechChassis).Str(MechVariant).U8(MechTons).U8(Faction).Str(MechKey)
            .U8(Spectator ? 1 : 0).Str(MechFile)
            .U8(mechConfigGame).U8(mechConfigEdition)
            .Blob(config, config.Length)
            .ToArray();
        MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
    }

    private void SendCatalog()
    {
        if (hostState != NetProtocol.PeerState.Connected) return;
        byte[] message = NetProtocol.Keys(NetProtocol.Keys(new NetProtocol.Writer(NetProtocol.PeerMsg.Catalog),
            Capped(ownChassis)), Capped(ownMissions)).ToArray();
        MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
    }

    // the keys in ordinal order, cut off where the list would outgrow its share of a message
    private static List<string> Capped(IEnumerable<string> keys)
    {
        // Sorted in ordinal order so the cut keeps the same keys on every machine.
        List<string> list = new List<string>(keys);
        list.Sort(System.StringComparer.Ordinal);
        // The budget starts at 2 and each key adds 2 plus its UTF-8 length. Example: keys "A" and
        // "BC" cost 2 + 3 + 4 = 9 bytes; the first key that pushes the total past 8128 is dropped
        // with all after it.
        int bytes = 2;
        for (int i = 0; i < list.Count; i++)
        {
            bytes += 2 + System.Text.Encoding.UTF8.GetByteCount(list[i]);
            if (bytes > 8128)
            {
                list.RemoveRange(i, list.Count - i);
                break;
            }
        }
        return list;
    }

    private byte[] SharedMessage()
    {
        // Built from the shared sets, or the host's own catalog before any intersection exists.
        return NetProtocol.Keys(NetProtocol.Keys(new NetProtocol.Writer(NetProtocol.PeerMsg.Shared),
            Capped(SharedChassis)), Capped(SharedMissions)).ToArray();
    }

    private static byte[] LogoMessage(string callsign, NetFactions.Picture logo)
    {
        NetProtocol.Writer writer = new NetProtocol.Writer(NetProtocol.PeerMsg.Logo).Str(callsign);
        // A missing logo is written with zero width and height, which ReadLogo turns back into
        // null.
        if (logo == null)
            return writer.U8(0).U8(0).U16(256).Blob(System.Array.Empty<byte>(), 0).Blob(System.Array.Empty<byte>(), 0).ToArray();
        return writer.U8(logo.Width).U8(logo.Height).U16(logo.Clear)
            .Blob(logo.Palette, logo.Palette.Length).Blob(logo.Pixels, logo.Pixels.Length).ToArray();
    }

    private static NetFactions.Picture ReadLogo(NetProtocol.Reader reader)
    {
        int width = reader.U8();
        int height = reader.U8();
        int clear = reader.U16();
        byte[] palette = reader.Blob();
        byte[] pixels = reader.Blob();
        // Any read failure, a zero size, a palette under 768 bytes or fewer pixels than width ×
        // height yields null, which callers treat as removing the logo.
        if (!reader.Ok || width == 0 || height == 0 || palette.Length < 768 || pixels.Length < width * height) return null;
        return new NetFactions.Picture { Width = width, Height = height, Clear = clear, Palette = palette, Pixels = pixels };
    }

    private void SendToJoiners(byte[] message, ulong except)
    {
        // except is the joiner a relayed message came from; 0 sends to every connected joiner.
        foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
            if (entry.Key != except && entry.Value == NetProtocol.PeerState.Connected)
                MekNetNative.MekNet_P2PSend(entry.Key, message, message.Length, 1);
    }

    private void UpdateShared()
    {
        // Starts from copies of the own catalog, so with no joiner catalogs the shared sets equal
        // the own ones.
        HashSet<string> chassis = new HashSet<string>(ownChassis);
        HashSet<string> missions = new HashSet<string>(ownMissions);
        foreach (KeyValuePair<ulong, (HashSet<string>, HashSet<string>)> entry in joinerCatalogs)
        {
            // Joiners that never sent a catalog do not narrow the result.
            chassis.IntersectWith(entry.Value.Item1);
            missions.IntersectWith(entry.Value.Item2);
        }
        sharedChassis = chassis;
        sharedMissions = missions;
        // Every change is pushed at once: the new sets to joiners, then a status with fresh
        // unshared flags.
        SendToJoiners(SharedMessage(), 0);
        SendStatus();
        RebuildRoom();
    }

    private bool Unshared(string key)
    {
        // An empty key is never unshared.
        return !string.IsNullOrEmpty(key) && !SharedChassis.Contains(key);
    }

    public void Poll()
    {
        // Does nothing before Connect or after the connection is closed.
        if (!MekNetNative.Initialized || State == Phase.Offline) return;
        // The native layer is pumped once before its events and messages are drained.
        MekNetNative.MekNet_Poll();

        int kind;
        ulong peer;
        string text;
        // Native events come first so peer states are current before messages are handled.
        while (MekNetNative.PollEvent(out kind, out peer, out text))
        {
            switch (kind)
            {
                case 1: // reached the lobby server
                    Send(new NetProtocol.Writer(NetProtocol.Msg.Hello).U16(10).Str(Callsign)
                        .U64(MekNetNative.MekNet_LocalNetId()).U8(Region).Str(Application.version));
                    break;
                case 2: // the lobby server closed the connection
                    // Closing resets the room and phase and returns at once, skipping the message
                    // loops below.
                    Diagnose("NetLobby: server closed: " + (rejected ?? text), false);
                    MekNetNative.MekNet_P2PCloseAll();
                    ClearRoom();
                    State = Phase.Offline;
                    Say("!" + (rejected ?? "Disconnected: " + text));
                    Changed?.Invoke();
                    return;
                // A connected or closed peer link updates the joiner or host state; SetPeerState
                // ignores these outside a room.
                case 3:
                    Diagnose(string.Format("NetLobby: P2P {0:x} connected", peer), false);
                    SetPeerState(peer, NetProtocol.PeerState.Connected);
                    break;
                case 4:
                    Diagnose(string.Format("NetLobby: P2P {0:x} closed: {1}", peer, text), false);
                    SetPeerState(peer, NetProtocol.PeerState.Failed);
                    break;
                // Native log lines go only to the diagnostics file and console.
                case 6:
                    Diagnose("MekNet: " + text, false);
                    break;
            }
        }

        int size;
        ulong to = 0, from = 0;
        // Each loop runs until a receive call returns zero or less, so all queued messages are
        // handled this frame.
        while ((size = Take(() => MekNetNative.MekNet_ServerReceive(buffer, buffer.Length))) > 0)
            HandleServer(size);
        // Signals the native layer produced for a peer are wrapped in SignalTo and routed through
        // the lobby server; the other side gets them as SignalFrom.
        while ((size = Take(() => MekNetNative.MekNet_TakeSignal(out to, buffer, buffer.Length))) > 0)
            Send(new NetProtocol.Writer(NetProtocol.Msg.SignalTo).U64(to).Blob(buffer, size));
        while ((size = Take(() => MekNetNative.MekNet_P2PReceive(out from, buffer, buffer.Length))) > 0)
        {
            // Every message, of any kind, refreshes the sender's last-heard time that Silent
            // reads.
            lastHeard[from] = Time.unscaledTime;
            HandlePeer(from, size);
        }

        // Keep-alives and timeouts apply only in a room or match.
        if (InRoom) KeepAlive();
        PumpMap();
        PumpWeb();

        // Every 2 seconds in a room the host resends status so pings refresh, and both sides
        // rebuild the view.
        if (State == Phase.Room && Time.unscaledTime - lastStatus >= 2f)
        {
            lastStatus = Time.unscaledTime;
            if (Hosting) SendStatus();
            RebuildRoom();
        }
        // Heartbeats start once Welcome arrived and repeat every 5 seconds.
        if (State != Phase.Connecting && Time.unscaledTime - lastHeartbeat >= 5f)
        {
            lastHeartbeat = Time.unscaledTime;
            Send(new NetProtocol.Writer(NetProtocol.Msg.Heartbeat));
        }
    }

    private void KeepAlive()
    {
        // KeepAlive messages every 2 seconds keep the peers' last-heard times fresh while the room
        // is quiet.
        float now = Time.unscaledTime;
        if (now - lastKeepAlive >= 2f)
        {
            lastKeepAlive = now;
            byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.KeepAlive).ToArray();
            if (Hosting) SendToJoiners(message, 0);
            else if (hostState == NetProtocol.PeerState.Connected)
                MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
        }
        // Silent peers are collected first, because SetPeerState removes joiners from joinerStates
        // and the dictionary cannot change while enumerated.
        List<ulong> silent = new List<ulong>();
        if (Hosting)
        {
            foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
                if (entry.Value == NetProtocol.PeerState.Connected && Silent(entry.Key, now)) silent.Add(entry.Key);
        }
        else if (hostState == NetProtocol.PeerState.Connected && Silent(hostNetId, now))
            silent.Add(hostNetId);
        foreach (ulong net_id in silent)
        {
            Diagnose(string.Format("NetLobby: {0:x} silent for {1} s; dropped", net_id, PeerTimeoutSeconds), false);
            MekNetNative.MekNet_P2PClose(net_id);
            SetPeerState(net_id, NetProtocol.PeerState.Failed);
            // A joiner that loses the host leaves the room inside SetPeerState, so the loop stops.
            if (!InRoom) return;
        }
    }

    private bool Silent(ulong peer, float now)
    {
        float heard;
        // The first check only starts the clock, so a peer is never dropped before it was seen
        // once.
        if (!lastHeard.TryGetValue(peer, out heard))
        {
            lastHeard[peer] = now;
            return false;
        }
        return now - heard > PeerTimeoutSeconds;
    }

    private void ForgetJoiner(ulong netId)
    {
        // A joiner still in a match has its slot marked left first, while its net id can still be
        // found.
        DropSlot(netId);
        string name;
        // The name stays in dropped so RebuildRoom hides it while the lobby server still lists it;
        // RoomUpdate removes names the server no longer lists.
        if (joiners.TryGetValue(netId, out name)) dropped.Add(name);
        joiners.Remove(netId);
        joinOrder.Remove(netId);
        joinerFiles.Remove(netId);
        joinerConfigs.Remove(netId);
        joinerStates.Remove(netId);
        joinerMechs.Remove(netId);
        joinerKeys.Remove(netId);
        joinerCatalogs.Remove(netId);
        joinerTeams.Remove(netId);
        joinerSpectators.Remove(netId);
        joinerReady.Remove(netId);
        lastHeard.Remove(netId);
        MekNetNative.MekNet_P2PClose(netId);
    }

    private void HandleServer(int size)
    {
        // The kind is the first byte; the reader starts after it.
        NetProtocol.Reader reader = new NetProtocol.Reader(buffer, 1, size);
        NetProtocol.Msg kind = (NetProtocol.Msg)buffer[0];
        switch (kind)
        {
            case NetProtocol.Msg.Welcome:
            {
                // The first field is read and not used; the STUN list is passed on as is.
                reader.U64();
                MekNetNative.SetStunServers(reader.Str());
                string turn = reader.Str();
                string turn_user = reader.Str();
                string turn_password = reader.Str();
                // The TURN relay is set only when all its fields read; otherwise an empty address
                // is passed.
                MekNetNative.SetTurnServer(reader.Ok ? turn : "", turn_user, turn_password);
                if (reader.Ok && turn.Length > 0) Debug.Log("NetLobby: TURN relay " + turn);
                string url = reader.Str();
                string token = reader.Str();
                // An old server that ends the message early leaves the web route empty, so maps go
                // peer to peer.
                webUrl = reader.Ok ? url : "";
                webToken = reader.Ok ? token : "";
                State = Phase.Lobby;
                lastHeartbeat = Time.unscaledTime;
                Say("Connected as " + Callsign);
                Changed?.Invoke();
                RefreshGames();
                return;
            }
            // Only the reason is kept; the closing of the connection that follows shows it.
            case NetProtocol.Msg.Rejected:
                rejected = reader.Str();
                return;
            case NetProtocol.Msg.GameList:
            {
                Games.Clear();
                // Reading stops at the first failure and a partly read entry is not added.
                for (int count = reader.U16(), i = 0; i < count && reader.Ok; i++)
                {
                    GameInfo game = new GameInfo
                    {
                        Id = reader.U32(),
                        Name = reader.Str(),
                        Host = reader.Str(),
                        Players = reader.U8(),
                        MaxPlayers = reader.U8()
                    };
                    game.Locked = (reader.U8() & 1) != 0;
                    game.Region = NetProtocol.CheckRegion(reader.U8());
                    if (reader.Ok) Games.Add(game);
                }
                Changed?.Invoke();
                return;
            }
            // The host enters the room here, not in HostGame.
            case NetProtocol.Msg.Hosted:
                gameId = reader.U32();
                Hosting = true;
                State = Phase.Room;
                Say("Hosting " + RoomName);
                Changed?.Invoke();
                return;
            // The joiner enters the room before the peer link exists; hostState stays Connecting
            // until the native layer reports it.
            case NetProtocol.Msg.JoinAccepted:
                gameId = reader.U32();
                hostNetId = reader.U64();
                hostCallsign = reader.Str();
                hostState = NetProtocol.PeerState.Connecting;
                State = Phase.Room;
                MekNetNative.MekNet_P2PConnect(hostNetId);
                Say("Joined; connecting to " + hostCallsign + "...");
                RebuildRoom();
                return;
            case NetProtocol.Msg.JoinFailed:
                State = Phase.Lobby;
                Say("!" + reader.Str());
                Changed?.Invoke();
                RefreshGames();
                return;
            case NetProtocol.Msg.PeerJoining:
            {
                ulong net_id = reader.U64();
                string name = reader.Str();
                // The team is picked before the joiner is added, so BalancedTeam's extra count
                // stands for this newcomer.
                joinerTeams[net_id] = BalancedTeam();
                joiners[net_id] = name;
                // Removing first keeps one entry per net id and moves a rejoining player to the
                // end of the arrival order.
                joinOrder.Remove(net_id);
                joinOrder.Add(net_id);
                joinerStates[net_id] = NetProtocol.PeerState.Connecting;
                Say(name + " is joining");
                RebuildRoom();
                // Status goes out so the connected joiners see the newcomer as connecting.
                SendStatus();
                return;
            }
            case NetProtocol.Msg.SignalFrom:
            {
                ulong net_id = reader.U64();
                byte[] signal = reader.Blob();
                if (reader.Ok) MekNetNative.MekNet_ReceivedSignal(net_id, signal, signal.Length);
                return;
            }
            case NetProtocol.Msg.GameClosed:
                // Closes of other games, or arriving after leaving, are ignored.
                if (reader.U32() == gameId && InRoom)
                {
                    MekNetNative.MekNet_P2PCloseAll();
                    bool was_hosting = Hosting;
                    ClearRoom();
                    State = Phase.Lobby;
                    Say(was_hosting ? "!The server closed your game" : "!The host closed the game");
                    Changed?.Invoke();
                    RefreshGames();
                }
                return;
            case NetProtocol.Msg.RoomUpdate:
            {
                if (reader.U32() != gameId) return;
                int count = reader.U8();
                List<(string, int)> players = new List<(string, int)>();
                for (int i = 0; i < count && reader.Ok; i++)
                    players.Add((reader.Str(), NetProtocol.CheckRegion(reader.U8())));
                // No beep for the first list after entering; the own callsign is left out of both
                // comparisons.
                if (roomPlayers.Count > 0)
                {
                    bool arrived = players.Exists(p => p.Item1 != Callsign && !roomPlayers.Exists(o => o.Item1 == p.Item1));
                    bool departed = roomPlayers.Exists(o => o.Item1 != Callsign && !players.Exists(p => p.Item1 == o.Item1));
                    if (arrived || departed) Beep();
                }
                roomPlayers = players;
                // Logos of players no longer listed are forgotten.
                foreach (string name in new List<string>(logos.Keys))
                    if (!players.Exists(p => p.Item1 == name)) logos.Remove(name);
                // The host forgets joiners the server no longer lists, like ForgetJoiner but
                // without adding them to dropped.
                if (Hosting)
                {
                    List<ulong> gone = new List<ulong>();
                    foreach (KeyValuePair<ulong, string> entry in joiners)
                        if (!players.Exists(p => p.Item1 == entry.Value)) gone.Add(entry.Key);
                    foreach (ulong net_id in gone)
                    {
                        DropSlot(net_id);
                        joiners.Remove(net_id);
                        joinOrder.Remove(net_id);
                        joinerFiles.Remove(net_id);
                        joinerConfigs.Remove(net_id);
                        joinerStates.Remove(net_id);
                        joinerMechs.Remove(net_id);
                        joinerKeys.Remove(net_id);
                        joinerCatalogs.Remove(net_id);
                        joinerTeams.Remove(net_id);
                        joinerSpectators.Remove(net_id);
                        joinerReady.Remove(net_id);
                        MekNetNative.MekNet_P2PClose(net_id);
                    }
                    // Someone leaving can widen the shared sets, so they are recomputed and
                    // broadcast.
                    if (gone.Count > 0) UpdateShared();
                    // Names that the server has stopped listing no longer need hiding.
                    dropped.RemoveWhere(name => !players.Exists(p => p.Item1 == name));
                }
                else if (State == Phase.InMatch)
                {
                    // A joiner in a match marks slots left for players the server no longer lists.
                    for (int slot = 0; slot < Match.Count; slot++)
                    {
                        string slot_name = Match[slot].Name;
                        if (!players.Exists(p => p.Item1 == slot_name)) MarkSlotLeft(slot);
                    }
                }
                RebuildRoom();
                return;
            }
            // Stored like Rejected and shown when the server closes the connection.
            case NetProtocol.Msg.ServerShutdown:
                rejected = reader.Str();
                return;
            case NetProtocol.Msg.Error:
                Say("!" + reader.Str());
                // In the lobby, an error is followed by closing every peer link.
                if (State == Phase.Lobby) MekNetNative.MekNet_P2PCloseAll();
                return;
        }
    }

    private void HandlePeer(ulong from, int size)
    {
        // The kind is the first byte; the reader starts after it. The buffer is reused by the next
        // receive, so anything kept past this call must be copied.
        NetProtocol.Reader reader = new NetProtocol.Reader(buffer, 1, size);
        NetProtocol.PeerMsg kind = (NetProtocol.PeerMsg)buffer[0];
        switch (kind)
        {
            case NetProtocol.PeerMsg.Chat:
            {
                reader.Str();
                string text = reader.Str();
                if (!reader.Ok) return;
                string joiner;
                // The host trusts its own record of the sender's callsign rather than the name in
                // the message; unknown senders are ignored.
                string sender = Hosting ? (joiners.TryGetValue(from, out joiner) ? joiner : null) : null;
                if (Hosting)
                {
                    if (sender == null) return;
                    // The relayed text gets the same 200-character cap as local chat.
                    if (text.Length > 200) text = text.Substring(0, 200);
                    byte[] relay = new NetProtocol.Writer(NetProtocol.PeerMsg.Chat).Str(sender).Str(text).ToArray();
                    foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
                        if (entry.Key != from && entry.Value == NetProtocol.PeerState.Connected)
                            MekNetNative.MekNet_P2PSend(entry.Key, relay, relay.Length, 1);
                }
                else
                {
                    if (from != hostNetId) return;
                    // A joiner takes the name the host wrote, re-read from the start because the
                    // first read discarded it.
                    sender = new NetProtocol.Reader(buffer, 1, size).Str();
                }
                Beep();
                Chat?.Invoke(sender, text);
                return;
            }
            case NetProtocol.PeerMsg.Status:
            {
                // Only the host's status is accepted; each message replaces the whole earlier
                // reading.
                if (Hosting || from != hostNetId) return;
                reportedStates.Clear();
                reportedMechs.Clear();
                List<string> names = new List<string>();
                // The sections are read in the order SendStatus writes them: joiner rows and host
                // mech, flags, teams, ready. Flags, teams and ready are matched to names by index.
                int count = reader.U8();
                for (int i = 0; i < count && reader.Ok; i++)
                {
                    string name = reader.Str();
                    names.Add(name);
                    NetProtocol.PeerState state = (NetProtocol.PeerState)reader.U8();
                    ushort ping = reader.U16();
                    string mech = reader.Str();
                    int tons = reader.U8();
                    int faction = NetProtocol.CheckFaction(reader.U8());
                    // 65535 means the host has no ping for that joiner and becomes -1.
                    reportedStates[name] = (state, ping != 65535 ? ping : -1);
                    reportedMechs[name] = (mech, tons, faction);
                }
                string host_mech = reader.Str();
                int host_tons = reader.U8();
                int host_faction = NetProtocol.CheckFaction(reader.U8());
                // The host's mech is kept only when the message read this far.
                if (reader.Ok) hostMech = (host_mech, host_tons, host_faction);

                reportedUnshared.Clear();
                reportedBanned.Clear();
                reportedSpectators.Clear();
                // Flag bits: 1 unshared, 2 spectator, 4 banned; entries beyond the names list are
                // ignored.
                int flag_count = reader.U8();
                for (int i = 0; i < flag_count && reader.Ok; i++)
                {
                    int flags = reader.U8();
                    if (reader.Ok && i < names.Count)
                    {
                        reportedUnshared[names[i]] = (flags & 1) != 0;
                        reportedBanned[names[i]] = (flags & 4) != 0;
                        reportedSpectators[names[i]] = (flags & 2) != 0;
                    }
                }
                // Missing host flags leave all three false.
                int host_flags = reader.U8();
                hostUnshared = reader.Ok && (host_flags & 1) != 0;
                hostBanned = reader.Ok && (host_flags & 4) != 0;
                hostSpectator = reader.Ok && (host_flags & 2) != 0;

                reportedTeams.Clear();
                int team_count = reader.U8();
                for (int i = 0; i < team_count && reader.Ok; i++)
                {
                    int team = NetProtocol.CheckTeam(reader.U8());
                    if (reader.Ok && i < names.Count) reportedTeams[names[i]] = team;
                }
                int host_team = NetProtocol.CheckTeam(reader.U8());
                // A missing host team falls back to 0.
                hostTeam = reader.Ok ? host_team : 0;
                int own_team;
                // The joiner's own team follows the host's record of it, so a refused or forced
                // move shows up here.
                if (reportedTeams.TryGetValue(Callsign, out own_team)) Team = own_team;

                reportedReady.Clear();
                int ready_count = reader.U8();
                for (int i = 0; i < ready_count && reader.Ok; i++)
                {
                    int ready = reader.U8();
                    if (reader.Ok && i < names.Count) reportedReady[names[i]] = ready != 0;
                }
                // The own Ready flag is taken from the host's record only when the whole message
                // was read.
                if (reader.Ok)
                {
                    bool own_ready;
                    Ready = reportedReady.TryGetValue(Callsign, out own_ready) && own_ready;
                }
                RebuildRoom();
                return;
            }
            case NetProtocol.PeerMsg.Mech:
            {
                // Only joiners the host knows may report a mech.
                if (!Hosting || !joiners.ContainsKey(from)) return;
                string chassis = reader.Str();
                string variant = reader.Str();
                int tons = reader.U8();
                int faction = NetProtocol.CheckFaction(reader.U8());
                // Without chassis, variant, tons and faction nothing is stored; later fields fall
                // back to empty or no config when missing.
                if (!reader.Ok) return;
                string key = reader.Str();
                string text = chassis.Length == 0 ? "" : chassis + " - " + variant;
                // The shown text is cut to 45 characters.
                if (text.Length > 45) text = text.Substring(0, 45);

                (string, int, int) old_mech;
                string old_key;
                bool old_watching;
                string old_file;
                ((string, int, int) mech, string key, bool watching, string file) before = (
                    joinerMechs.TryGetValue(from, out old_mech) ? old_mech : ("", 0, 255),
                    joinerKeys.TryGetValue(from, out old_key) ? old_key : null,
                    joinerSpectators.TryGetValue(from, out old_watching) && old_watching,
                    joinerFiles.TryGetValue(from, out old_file) ? old_file : null);

                // The earlier values were taken above so any change below can withdraw readiness.
                joinerMechs[from] = (text, tons, faction);
                joinerKeys[from] = reader.Ok ? key : "";
                bool spectating = reader.U8() != 0;
                bool was_watching;
                // A joiner that stops spectating is placed by BalancedTeam while still marked as
                // watching, so it is not yet counted.
                if (joinerSpectators.TryGetValue(from, out was_watching) && was_watching && !spectating)
                    joinerTeams[from] = BalancedTeam();
                joinerSpectators[from] = spectating;
                string file = reader.Str();
                joinerFiles[from] = reader.Ok ? file : "";
                int config_game = reader.U8();
                int config_edition = reader.U8();
                byte[] config = reader.Blob();
                // A config is kept only when present, fully read and within MaxConfigBytes;
                // otherwise the joiner has none.
                if (reader.Ok && config.Length != 0 && config.Length <= MaxConfigBytes)
                    joinerConfigs[from] = (config, config_game, config_edition);
                else
                    joinerConfigs.Remove(from);

                (string, int, int) now_mech = joinerMechs[from];
                // A change of mech, tons, faction, key, spectating or file withdraws the joiner's
                // readiness.
                if (before.mech.Item1 != now_mech.Item1 || before.mech.Item2 != now_mech.Item2
                    || before.mech.Item3 != now_mech.Item3 || before.key != joinerKeys[from]
                    || before.watching != spectating || before.file != joinerFiles[from])
                    joinerReady.Remove(from);
                SendStatus();
                RebuildRoom();
                return;
            }
            case NetProtocol.PeerMsg.Settings:
            {
                // Only the host's settings are accepted; map, tonnage and key are required, the
                // fields after them have defaults.
                if (Hosting || from != hostNetId) return;
                string name = reader.Str();
                string code = reader.Str();
                int tonnage = reader.U8();
                if (!reader.Ok) return;
                string key = reader.Str();
                // The comparison is made before MapCode is overwritten, using null for an empty
                // code.
                if (MapCode != (code.Length == 0 ? null : code) || TonnageLimit != NetProtocol.CheckTonnage(tonnage))
                    Ready = false;
                MapName = name.Length == 0 ? null : name;
                MapCode = code.Length == 0 ? null : code;
                MapKey = reader.Ok && key.Length > 0 ? key : null;
                TonnageLimit = NetProtocol.CheckTonnage(tonnage);
                int team_mode = reader.U8();
                TeamMode = reader.Ok && team_mode == 1;
                // The byte after team mode is read and not used.
                reader.U8();
                int rules = reader.U8();
                // A missing rules byte leaves regenerate on and every other rule off.
                Regenerate = !reader.Ok || (rules & 1) != 0;
                SpawnProtection = reader.Ok && (rules & 2) != 0;
                IsMechsOnly = reader.Ok && (rules & 4) != 0;
                IsTechOnly = reader.Ok && (rules & 8) != 0;
                bool moon_bunny = reader.Ok && (rules & 16) != 0;
                if (MoonBunny != moon_bunny) Ready = false;
                MoonBunny = moon_bunny;
                // A mech that the new tech rules ban cannot stay ready.
                if (OwnBanned) Ready = false;
                int minutes = reader.U8();
                SoccerMinutes = reader.Ok ? SoccerField.CheckMinutes(minutes) : 10;
                RebuildRoom();
                return;
            }
            case NetProtocol.PeerMsg.Catalog:
            {
                if (!Hosting || !joiners.ContainsKey(from)) return;
                // Both sets must read fully or the message is ignored.
                HashSet<string> chassis = reader.Keys();
                HashSet<string> missions = reader.Keys();
                if (!reader.Ok) return;
                // Replaces the joiner's earlier catalog, then UpdateShared recomputes and
                // broadcasts.
                joinerCatalogs[from] = (chassis, missions);
                UpdateShared();
                return;
            }
            case NetProtocol.PeerMsg.Shared:
            {
                if (Hosting || from != hostNetId) return;
                HashSet<string> chassis = reader.Keys();
                HashSet<string> missions = reader.Keys();
                if (!reader.Ok) return;
                // The joiner adopts the host's sets whole.
                sharedChassis = chassis;
                sharedMissions = missions;
                RebuildRoom();
                return;
            }
            case NetProtocol.PeerMsg.SwitchTeam:
            {
                if (!Hosting || !joiners.ContainsKey(from)) return;
                // Ignored outside team mode, for spectators and for a move to the same team.
                int team = NetProtocol.CheckTeam(reader.U8());
                if (!reader.Ok || !TeamMode) return;
                int current;
                current = joinerTeams.TryGetValue(from, out current) ? current : 0;
                bool watching;
                watching = joinerSpectators.TryGetValue(from, out watching) && watching;
                if (team == current || watching) return;
                // The current team is checked as a non-spectator seat; a refusal goes back to that
                // joiner only.
                if (TeamWouldEmpty(current, false))
                {
                    byte[] refusal = new NetProtocol.Writer(NetProtocol.PeerMsg.TeamRefused).Str(TeamRefusal).ToArray();
                    MekNetNative.MekNet_P2PSend(from, refusal, refusal.Length, 1);
                    return;
                }
                joinerTeams[from] = team;
                joinerReady.Remove(from);
                SendStatus();
                RebuildRoom();
                return;
            }
            case NetProtocol.PeerMsg.Ready:
            {
                // Only in a room; a spectating or banned joiner's request is stored as not ready.
                if (!Hosting || !joiners.ContainsKey(from) || State != Phase.Room) return;
                int ready = reader.U8();
                if (!reader.Ok) return;
                bool watching;
                watching = joinerSpectators.TryGetValue(from, out watching) && watching;
                joinerReady[from] = ready != 0 && !watching && !JoinerBanned(from);
                SendStatus();
                RebuildRoom();
                return;
            }
            case NetProtocol.PeerMsg.TeamRefused:
            {
                if (Hosting || from != hostNetId) return;
                string why = reader.Str();
                if (!reader.Ok) return;
                Say("!" + why);
                return;
            }
            case NetProtocol.PeerMsg.Logo:
            {
                // Both sides read the same message; a null logo means the sender removed it.
                string name = reader.Str();
                NetFactions.Picture logo = ReadLogo(reader);
                if (!reader.Ok) return;
                // The host stores the logo under the joiner's own callsign and relays it to
                // everyone else.
                if (Hosting)
                {
                    string joiner;
                    if (!joiners.TryGetValue(from, out joiner)) return;
                    if (logo == null) logos.Remove(joiner); else logos[joiner] = logo;
                    SendToJoiners(LogoMessage(joiner, logo), from);
                }
                else
                {
                    // A joiner accepts logos only from the host and never for its own callsign.
                    if (from != hostNetId || name.Length == 0 || name == Callsign) return;
                    if (logo == null) logos.Remove(name); else logos[name] = logo;
                }
                RebuildRoom();
                return;
            }
            case NetProtocol.PeerMsg.Start:
            {
                // Start is accepted only from the host while in the room.
                if (Hosting || from != hostNetId || State != Phase.Room) return;
                string key = reader.Str();
                string code = reader.Str();
                bool team_mode = reader.U8() != 0;
                int count = reader.U8();
                List<MatchSlot> slots = new List<MatchSlot>();
                for (int i = 0; i < count && reader.Ok; i++)
                {
                    MatchSlot slot = new MatchSlot
                    {
                        NetId = reader.U64(),
                        Name = reader.Str(),
                        ChassisKey = reader.Str(),
                        Variant = reader.Str(),
                        Bwd = reader.Str()
                    };
                    slot.Team = NetProtocol.CheckTeam(reader.U8());
                    slot.Faction = NetProtocol.CheckFaction(reader.U8());
                    slot.ConfigGame = reader.U8();
                    slot.ConfigEdition = reader.U8();
                    byte[] config = reader.Blob();
                    // Configs that are empty or oversized are dropped, as when sending.
                    slot.Config = config.Length != 0 && config.Length <= MaxConfigBytes ? config : null;
                    slots.Add(slot);
                }
                MechWarriorGame game = (MechWarriorGame)reader.U8();
                GameEdition edition = (GameEdition)reader.U8();
                // Start is ignored when it did not read fully, has no slots or more than 8, or has
                // no map code.
                if (!reader.Ok || slots.Count == 0 || slots.Count > 8 || code.Length == 0) return;
                ulong own = MekNetNative.MekNet_LocalNetId();
                // The own slot is found by net id first, then by callsign.
                int local = slots.FindIndex(s => s.NetId == own);
                if (local < 0) local = slots.FindIndex(s => s.Name == Callsign);
                // A joiner without a slot stays in the room.
                if (local < 0)
                {
                    Say("The match has started; spectating isn't available yet");
                    return;
                }
                MapGame = game;
                MapEdition = edition;
                bool missing;
                AssetSource map = ResolveMap(game, edition, code, out missing);
                // Missing map: the match starts anyway with MapPending set and the pack is
                // requested; a joiner without a web URL asks for the peer-to-peer route.
                if (missing)
                {
                    MapPending = true;
                    MapProgress = 0f;
                    mapIncoming = null;
                    mapReceived = 0;
                    mapShownQuarter = -1;
                    Say("Receiving the host's map (" + GameEditions.Name(edition) + ")...");
                    RequestMap(webUrl.Length == 0);
                }
                // Null here also when ResolveMap found the map in the running install.
                MatchMap = map;
                EnterMatch(slots, local, code, key, team_mode);
                return;
            }
            case NetProtocol.PeerMsg.MapRequest:
            {
                // Only a player still in the match can ask for the map.
                if (!Hosting || State != Phase.InMatch) return;
                int slot = Match.FindIndex(s => s.NetId == from);
                if (slot < 0 || Match[slot].Left) return;
                // The peer-to-peer route is used when the joiner asked for it, there is no web
                // URL, or the upload already failed.
                bool direct = reader.U8() == 1 || webUrl.Length == 0 || mapWeb == MapWeb.Failed;
                // Built once and reused for every joiner until ClearMatch.
                if (mapPack == null) mapPack = MapPack.Build(MatchMap ?? AssetSource.Local, MatchCode);
                if (mapPack == null)
                {
                    Debug.LogError("NetLobby: no map pack of " + MatchCode + " for " + Match[slot].Name);
                    return;
                }
                if (!MapReceiving.Contains(slot)) MapReceiving.Add(slot);
                if (direct)
                {
                    // Starting at offset 0 also restarts a transfer this joiner had already begun.
                    mapSends[from] = 0;
                    Say(string.Format("Sending the map to {0} ({1} KB)", Match[slot].Name, mapPack.Length / 1024));
                    return;
                }
                // Without a web copy yet, the joiner waits in mapWaiting; the first request starts
                // the upload, later ones wait for it.
                if (!mapWaiting.Contains(from)) mapWaiting.Add(from);
                if (mapWeb == MapWeb.Ready)
                {
                    MapWebReady();
                    return;
                }
                if (mapWeb != MapWeb.None) return;
                StartMapUpload();
                return;
            }
            case NetProtocol.PeerMsg.MapReady:
            {
                // A joiner accepts MapReady only while waiting for the map and with no download
                // running.
                if (Hosting || from != hostNetId || !MapPending || mapDownload != null) return;
                string hash = reader.Str();
                uint pack_size = reader.U32();
                // The hash must be 64 characters, the length of Sha256Hex output, and the size
                // must be within bounds.
                if (!reader.Ok || pack_size == 0 || pack_size > MaxMapPack || hash.Length != 64) return;
                // A cached pack is used only when its content hashes to the announced value.
                byte[] cached = ReadCachedPack(hash);
                if (cached != null)
                {
                    Say("The host's map was cached here");
                    MapArrived(cached);
                    return;
                }
                mapHash = hash;
                mapDownloadSize = pack_size;
                // The download progress and result are handled in PumpWeb.
                mapDownload = UnityWebRequest.Get(MapUrl(hash));
                mapDownload.SendWebRequest();
                Say(string.Format("Downloading the host's map ({0} KB)...", pack_size / 1024));
                return;
            }
            case NetProtocol.PeerMsg.MapPart:
            {
                // Parts are accepted only in order: each offset must equal the bytes received so
                // far, so a gap or repeat is ignored.
                if (Hosting || from != hostNetId || !MapPending) return;
                int total = (int)reader.U32();
                int offset = (int)reader.U32();
                byte[] part = reader.Blob();
                if (!reader.Ok || total <= 0 || total > MaxMapPack || offset != mapReceived || offset + part.Length > total) return;
                // A new total starts a fresh buffer.
                if (mapIncoming == null || mapIncoming.Length != total) mapIncoming = new byte[total];
                System.Array.Copy(part, 0, mapIncoming, offset, part.Length);
                mapReceived += part.Length;
                MapProgress = (float)mapReceived / total;
                // Example: 600 of 1000 bytes gives quarter 2 and "Map 50%"; quarter 4 is never
                // announced, since arrival completes the map.
                int quarter = mapReceived * 4 / total;
                if (quarter != mapShownQuarter && quarter < 4)
                {
                    mapShownQuarter = quarter;
                    Say(string.Format("Map {0}%", quarter * 25));
                }
                // Only the complete pack is read.
                if (mapReceived < total) return;
                MapArrived(mapIncoming);
                mapIncoming = null;
                return;
            }
            case NetProtocol.PeerMsg.InWorld:
            case NetProtocol.PeerMsg.Input:
            case NetProtocol.PeerMsg.Begin:
            case NetProtocol.PeerMsg.Step:
            case NetProtocol.PeerMsg.Checksum:
            case NetProtocol.PeerMsg.SnapshotPart:
            case NetProtocol.PeerMsg.MechState:
            case NetProtocol.PeerMsg.Fire:
            case NetProtocol.PeerMsg.Lock:
            case NetProtocol.PeerMsg.Damage:
            case NetProtocol.PeerMsg.Respawn:
            case NetProtocol.PeerMsg.Success:
            case NetProtocol.PeerMsg.Score:
            case NetProtocol.PeerMsg.SoccerBall:
            case NetProtocol.PeerMsg.SoccerEvent:
            {
                // Match traffic is passed on only during a match; the host tags it with the
                // sender's slot and ignores players who left.
                if (State != Phase.InMatch) return;
                int slot = -1;
                if (Hosting)
                {
                    slot = Match.FindIndex(s => s.NetId == from);
                    if (slot < 0 || Match[slot].Left) return;
                    // The host records which slots reported being in the world.
                    if (kind == NetProtocol.PeerMsg.InWorld) InWorld.Add(slot);
                }
                else if (from != hostNetId) return;
                // Copied because the shared buffer is overwritten by the next receive.
                byte[] copy = new byte[size];
                System.Array.Copy(buffer, copy, size);
                MatchEvent?.Invoke(slot, copy);
                return;
            }
            case NetProtocol.PeerMsg.Voice:
            case NetProtocol.PeerMsg.VoiceEnd:
                // Voice is accepted in a room or match; a joiner takes it only from the host.
                if (!InRoom || (!Hosting && from != hostNetId)) return;
                MekNetVoice.Receive(this, from, kind, new NetProtocol.Reader(buffer, 1, size));
                return;
            case NetProtocol.PeerMsg.TeamKey:
            {
                if (Hosting || from != hostNetId || (State != Phase.InMatch && State != Phase.Room)) return;
                // The team byte is read and not used; only a 16-byte key is kept.
                reader.U8();
                byte[] secret = reader.Blob();
                if (!reader.Ok || secret.Length != TeamSecretBytes) return;
                TeamSecret = secret;
                return;
            }
            case NetProtocol.PeerMsg.LeftMatch:
            {
                if (State != Phase.InMatch) return;
                // The slot index must be in range.
                int slot = reader.U8();
                if (!reader.Ok || slot >= Match.Count) return;
                if (Hosting)
                {
                    // The host accepts a leave only for the sender's own slot, then tells the
                    // other players.
                    if (Match[slot].NetId != from) return;
                    MarkSlotLeft(slot);
                    byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.LeftMatch).U8(slot).ToArray();
                    SendToMatch(message, from, true, false);
                }
                else if (from == hostNetId)
                {
                    // A joiner whose host left ends the match; any other slot is only marked left.
                    if (Match[slot].NetId == hostNetId)
                    {
                        Say("!The host left the match");
                        EndMatch();
                        return;
                    }
                    MarkSlotLeft(slot);
                }
                return;
            }
        }
    }

    public bool StartMatch()
    {
        // The checks repeat parts of LaunchBlocked so the common refusals get their own messages.
        if (!Hosting || State != Phase.Room) return false;
        if (string.IsNullOrEmpty(MapCode))
        {
            Say("!Pick a map first");
            return false;
        }
        if (Spectator)
        {
            Say("!A spectating host can't launch yet");
            return false;
        }
        if (string.IsNullOrEmpty(MechKey))
        {
            Say("!Pick a mech first");
            return false;
        }
        string blocked = LaunchBlocked();
        if (blocked != null)
        {
            Say("!" + blocked);
            return false;
        }
        // The running game and edition are the default map source.
        if (!mapSourceSet) SetMapSource(MechWarriorGames.Current, GameFiles.Edition);
        bool missing;
        // A missing map refuses the launch; a found one is kept as MatchMap for building packs
        // later.
        AssetSource map = ResolveMap(MapGame, MapEdition, MapCode, out missing);
        if (missing)
        {
            Say("!This machine's " + GameEditions.Name(MapEdition) + " install of the map didn't open");
            return false;
        }

        // The host is always slot 0, followed by joiners in arrival order.
        List<MatchSlot> slots = new List<MatchSlot>
        {
            new MatchSlot
            {
                NetId = MekNetNative.MekNet_LocalNetId(), Name = Callsign, ChassisKey = MechKey, Variant = MechFile,
                Team = Team, Faction = Faction, Config = mechConfig, ConfigGame = mechConfigGame, ConfigEdition = mechConfigEdition
            }
        };
        foreach (ulong net_id in joinOrder)
        {
            string joiner;
            string name = joiners.TryGetValue(net_id, out joiner) ? joiner : net_id.ToString("x");
            // Slots cap at 8 with the host counted; later joiners are left out with a message.
            if (slots.Count >= 8)
            {
                LeftOut(name, "the match is full");
                continue;
            }
            NetProtocol.PeerState state;
            // A joiner without a recorded state is reported as "no state".
            if (!joinerStates.TryGetValue(net_id, out state) || state != NetProtocol.PeerState.Connected)
            {
                LeftOut(name, "not connected (" + (joinerStates.ContainsKey(net_id) ? state.ToString() : "no state") + ")");
                continue;
            }
            bool watching;
            // Spectating joiners get no slot and are not reported as left out.
            if (joinerSpectators.TryGetValue(net_id, out watching) && watching) continue;
            string key;
            // A joiner that never sent a mech key is left out.
            key = joinerKeys.TryGetValue(net_id, out key) ? key : "";
            if (key.Length == 0)
            {
                LeftOut(name, "no mech received");
                continue;
            }
            string file;
            int team;
            (string, int, int) mech;
            (byte[], int, int) config;
            // With no stored config, the TryGetValue leaves config at its default, so ConfigGame
            // and ConfigEdition become 0 and Config null.
            slots.Add(new MatchSlot
            {
                NetId = net_id,
                Name = joiners[net_id],
                ChassisKey = key,
                Variant = joinerFiles.TryGetValue(net_id, out file) ? file : "",
                Team = joinerTeams.TryGetValue(net_id, out team) ? team : 0,
                Faction = joinerMechs.TryGetValue(net_id, out mech) ? mech.Item3 : 255,
                Config = joinerConfigs.TryGetValue(net_id, out config) ? config.Item1 : null,
                ConfigGame = config.Item2,
                ConfigEdition = config.Item3
            });
        }

        // everyone on one team: the later half moves to the other one
        if (TeamMode && slots.Count >= 2)
        {
            // Only an all-one-team lineup is changed; uneven teams are kept as chosen.
            int on_zero = slots.Count(s => s.Team == 0);
            if (on_zero == 0 || on_zero == slots.Count)
            {
                // Example: 5 slots all on team 1 give on_zero 0 and other 0; 5 / 2 = 2 slots move,
                // slots 4 and 3, leaving three on team 1 and two on team 0.
                int other = on_zero == 0 ? 0 : 1;
                for (int i = slots.Count - 1, moved = 0; i >= 0 && moved < slots.Count / 2; i--, moved++)
                    slots[i].Team = other;
            }
        }

        NetProtocol.Writer start = new NetProtocol.Writer(NetProtocol.PeerMsg.Start)
            .Str(MapKey ?? "").Str(MapCode).U8(TeamMode ? 1 : 0).U8(slots.Count);
        foreach (MatchSlot slot in slots)
        {
            // The chassis file is filled for every slot, the host's included, or left empty when
            // none is found.
            slot.Bwd = NetHandoff.ChassisFile(slot.ChassisKey) ?? "";
            byte[] config = slot.Config ?? System.Array.Empty<byte>();
            start.U64(slot.NetId).Str(slot.Name).Str(slot.ChassisKey).Str(slot.Variant).Str(slot.Bwd)
                .U8(slot.Team).U8(slot.Faction).U8(slot.ConfigGame).U8(slot.ConfigEdition).Blob(config, config.Length);
        }
        // The map's game and edition close the message, matching the joiner's reader.
        start.U8((int)MapGame).U8((int)MapEdition);
        SendToJoiners(start.ToArray(), 0);
        MatchMap = map;
        EnterMatch(slots, 0, MapCode, MapKey, TeamMode);
        // Team keys follow EnterMatch because SendTeamKeys walks Match and LocalSlot, and
        // SendToSlot sends only in a match.
        if (TeamMode) SendTeamKeys();
        return true;
    }

    // a fresh random key per team, sent only to that team's players
    private void SendTeamKeys()
    {
        using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            // Each team gets its own key, sent only to that team's slots; the host keeps its own
            // team's key locally.
            foreach (int team in new[] { 0, 1 })
            {
                byte[] secret = new byte[TeamSecretBytes];
                random.GetBytes(secret);
                byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.TeamKey).U8(team).Blob(secret, secret.Length).ToArray();
                for (int slot = 0; slot < Match.Count; slot++)
                {
                    if (Match[slot].Team != team) continue;
                    if (slot == LocalSlot) TeamSecret = secret;
                    else SendToSlot(slot, message);
                }
            }
        }
    }

    private void EnterMatch(List<MatchSlot> slots, int local, string code, string key, bool teamMode)
    {
        // Replaces any earlier match; InWorld starts empty so every player must report again.
        Match.Clear();
        Match.AddRange(slots);
        InWorld.Clear();
        LocalSlot = local;
        MatchCode = code;
        MatchKey = key;
        MatchTeamMode = teamMode;
        State = Phase.InMatch;
        Say("Launching...");
        Changed?.Invoke();
        MatchStarted?.Invoke();
    }

    // arrival order for deterministic match order
    private byte[] buffer = new byte[16 * 1024];

    /// <summary>
    /// Host side, each joiner's net id to its callsign; the other joiner dictionaries below share
    /// these keys.
    /// </summary>
    private readonly Dictionary<ulong, string> joiners = new Dictionary<ulong, string>();
    private readonly List<ulong> joinOrder = new List<ulong>(); // arrival order for deterministic match order

    /// <summary>
    /// Each joiner's file, used as the Variant of its match slot.
    /// </summary>
    private readonly Dictionary<ulong, string> joinerFiles = new Dictionary<ulong, string>();

    // each joiner's config block with the game and edition it came from
    private readonly Dictionary<ulong, (byte[], int, int)> joinerConfigs = new Dictionary<ulong, (byte[], int, int)>();

    /// <summary>
    /// Last time anything arrived from each peer; checked by Silent.
    /// </summary>
    private readonly Dictionary<ulong, float> lastHeard = new Dictionary<ulong, float>();
    /// <summary>
    /// Callsigns of joiners dropped for silence or a closed link, hidden from the room view until
    /// the server stops listing them.
    /// </summary>
    private readonly HashSet<string> dropped = new HashSet<string>();
    /// <summary>
    /// Host side ready flags; a missing entry counts as not ready.
    /// </summary>
    private readonly Dictionary<ulong, bool> joinerReady = new Dictionary<ulong, bool>();
    /// <summary>
    /// Joiner side copy of the ready flags by callsign, from the host's Status message.
    /// </summary>
    private readonly Dictionary<string, bool> reportedReady = new Dictionary<string, bool>();
    private readonly Dictionary<ulong, NetProtocol.PeerState> joinerStates = new Dictionary<ulong, NetProtocol.PeerState>();
    /// <summary>
    /// Joiner side state and ping per callsign, with -1 for unknown ping.
    /// </summary>
    private readonly Dictionary<string, (NetProtocol.PeerState, int)> reportedStates = new Dictionary<string, (NetProtocol.PeerState, int)>();
    private readonly Dictionary<ulong, (string, int, int)> joinerMechs = new Dictionary<ulong, (string, int, int)>();
    private readonly Dictionary<string, (string, int, int)> reportedMechs = new Dictionary<string, (string, int, int)>();
    private readonly Dictionary<ulong, string> joinerKeys = new Dictionary<ulong, string>();
    /// <summary>
    /// Each joiner's chassis and mission keys, intersected in UpdateShared.
    /// </summary>
    private readonly Dictionary<ulong, (HashSet<string>, HashSet<string>)> joinerCatalogs = new Dictionary<ulong, (HashSet<string>, HashSet<string>)>();
    private readonly Dictionary<string, bool> reportedUnshared = new Dictionary<string, bool>();
    private readonly Dictionary<string, bool> reportedBanned = new Dictionary<string, bool>();
    private readonly Dictionary<string, NetFactions.Picture> logos = new Dictionary<string, NetFactions.Picture>();
    /// <summary>
    /// The lobby server's list of callsigns and regions in the room, from RoomUpdate.
    /// </summary>
    private List<(string, int)> roomPlayers = new List<(string, int)>();

    // who is in the match, and in what order
    public sealed class MatchSlot
    {
        /// <summary>
        /// NetId identifies who controls the slot; the host's own slot carries its local net id.
        /// </summary>
        public ulong NetId;
        public string Name = "";

        public string ChassisKey = "";

        /// <summary>
        /// Variant holds the player's mech file, and Bwd the chassis file the host looked up from
        /// the key.
        /// </summary>
        public string Variant = "";
        public string Bwd = "";

        public int Team;

        public int Faction = 255;

        /// <summary>
        /// Set once by MarkSlotLeft and never cleared; left slots get no further messages.
        /// </summary>
        public bool Left;

        /// <summary>
        /// Null when the player has no config; ConfigGame and ConfigEdition then stay 0.
        /// </summary>
        public byte[] Config;

        public int ConfigGame;
        public int ConfigEdition;
    }

    public int SlotPing(int slot)
    {
        // Only the host measures slot pings; its own slot and any slot out of range report 0, and
        // an unknown ping is clamped to 0.
        if (!Hosting || slot < 0 || slot >= Match.Count || slot == LocalSlot) return 0;
        return System.Math.Max(0, MekNetNative.MekNet_P2PPing(Match[slot].NetId));
    }

    public void SendUnreliableToHost(byte[] message)
    {
        // Only a joiner in a match with its host link up sends here.
        if (State != Phase.InMatch || LocalSlot < 0 || Hosting || hostState != NetProtocol.PeerState.Connected) return;
        MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 3);
    }

    public void SendMatchEvent(byte[] message)
    {
        if (State != Phase.InMatch || LocalSlot < 0) return;
        // The host sends to every other connected player; a joiner sends only to the host, which
        // relays.
        if (Hosting)
        {
            SendToMatch(message, 0, true, true);
            return;
        }
        if (hostState == NetProtocol.PeerState.Connected)
            MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 2);
    }

    public void SendUnreliableToMatch(byte[] message)
    {
        // Host only; players who left or whose link is down are skipped.
        if (!Hosting || State != Phase.InMatch) return;
        foreach (MatchSlot slot in Match)
        {
            NetProtocol.PeerState state;
            if (!slot.Left && joinerStates.TryGetValue(slot.NetId, out state) && state == NetProtocol.PeerState.Connected)
                MekNetNative.MekNet_P2PSend(slot.NetId, message, message.Length, 3);
        }
    }

    public void SendUnreliableToSlot(int slot, byte[] message)
    {
        // Host only, and only to a connected player still in the match other than itself.
        if (!Hosting || State != Phase.InMatch || slot < 0 || slot >= Match.Count || slot == LocalSlot || Match[slot].Left) return;
        NetProtocol.PeerState state;
        if (!joinerStates.TryGetValue(Match[slot].NetId, out state) || state != NetProtocol.PeerState.Connected) return;
        MekNetNative.MekNet_P2PSend(Match[slot].NetId, message, message.Length, 3);
    }

    public void RelayMatchEvent(byte[] message, int fromSlot)
    {
        if (!Hosting || State != Phase.InMatch) return;
        // The sender's own slot is excluded; a slot out of range excludes no one.
        SendToMatch(message, fromSlot >= 0 && fromSlot < Match.Count ? Match[fromSlot].NetId : 0UL, true, true);
    }

    public void SendToSlot(int slot, byte[] message)
    {
        // The reliable counterpart of SendUnreliableToSlot, with the same checks.
        if (!Hosting || State != Phase.InMatch || slot < 0 || slot >= Match.Count || slot == LocalSlot || Match[slot].Left) return;
        NetProtocol.PeerState state;
        if (!joinerStates.TryGetValue(Match[slot].NetId, out state) || state != NetProtocol.PeerState.Connected) return;
        MekNetNative.MekNet_P2PSend(Match[slot].NetId, message, message.Length, 1);
    }

    public void LeaveMatch()
    {
        if (State != Phase.InMatch) return;
        // The other players learn of the leave before this side resets its match state.
        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.LeftMatch).U8(LocalSlot).ToArray();
        if (Hosting) SendToMatch(message, 0, true, false);
        else if (hostState == NetProtocol.PeerState.Connected)
            MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
        EndMatch();
    }

    public NetResults TakeResults()
    {
        // Results can be taken only once; later calls get null until another match ends.
        NetResults results = lastResults;
        lastResults = null;
        return results;
    }

    private void EndMatch()
    {
        if (State != Phase.InMatch) return;
        // Results are captured before ClearMatch empties the slots.
        lastResults = NetResults.Capture(Match, MatchTeamMode);
        ClearMatch();
        State = Phase.Room;
        RebuildRoom();
    }

    private void RequestMap(bool peerToPeer)
    {
        // The byte asks for the peer-to-peer route when 1.
        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.MapRequest).U8(peerToPeer ? 1 : 0).ToArray();
        MekNetNative.MekNet_P2PSend(hostNetId, message, message.Length, 1);
    }

    private string MapUrl(string hash)
    {
        // The token is escaped; the hash is lowercase hex and needs none.
        return webUrl + "/map.php?h=" + hash + "&t=" + System.Uri.EscapeDataString(webToken);
    }

    private static string Sha256Hex(byte[] data)
    {
        // Lowercase hex, always 64 characters, which MapReady checks.
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            return string.Concat(System.Array.ConvertAll(sha.ComputeHash(data), b => b.ToString("x2")));
    }

    private static string CachedPackPath(string hash)
    {
        // Packs are cached under the persistent data folder, named by their hash.
        return System.IO.Path.Combine(Application.persistentDataPath, "MapPacks", hash + ".gz");
    }

    private static byte[] ReadCachedPack(string hash)
    {
        try
        {
            string path = CachedPackPath(hash);
            if (!System.IO.File.Exists(path)) return null;
            byte[] data = System.IO.File.ReadAllBytes(path);
            // A cached file whose content no longer hashes to its name is ignored; read errors are
            // logged and give null.
            return Sha256Hex(data) == hash ? data : null;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("NetLobby: map pack cache: " + e.Message);
            return null;
        }
    }

    private static void CachePack(string hash, byte[] data)
    {
        try
        {
            string path = CachedPackPath(hash);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Write errors are only logged; the map still loads from memory.
            System.IO.File.WriteAllBytes(path, data);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("NetLobby: map pack cache: " + e.Message);
        }
    }

    private void MapArrived(byte[] pack)
    {
        // The pending flag clears even when the pack does not load; MatchMap then stays null and a
        // message says the match is not joined.
        MapPending = false;
        MapProgress = 1f;
        MatchMap = MapPack.Read(pack);
        if (MatchMap == null) Say("!The host's map didn't load; not joining the match");
    }

    private void StartMapUpload()
    {
        // A HEAD request first asks whether the web cache already holds this hash.
        mapHash = Sha256Hex(mapPack);
        mapWeb = MapWeb.Busy;
        mapUploadPosted = false;
        mapUpload = UnityWebRequest.Head(MapUrl(mapHash));
        mapUpload.SendWebRequest();
    }

    private void MapWebReady()
    {
        mapWeb = MapWeb.Ready;
        // Every waiting joiner gets the hash and size so it can check the download.
        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.MapReady).Str(mapHash).U32((uint)mapPack.Length).ToArray();
        foreach (ulong net_id in mapWaiting)
            MekNetNative.MekNet_P2PSend(net_id, message, message.Length, 1);
        mapWaiting.Clear();
    }

    private void MapWebFailed(string why)
    {
        mapWeb = MapWeb.Failed;
        Diagnose("NetLobby: map pack upload failed (" + why + "); sending it peer to peer", false);
        // Every waiting joiner is switched to the peer-to-peer stream from offset 0.
        foreach (ulong net_id in mapWaiting) mapSends[net_id] = 0;
        mapWaiting.Clear();
    }

    private void PumpWeb()
    {
        // The upload runs as steps: HEAD gives 200 when cached, 404 leads to a POST, a successful
        // POST means ready; any other outcome falls back to peer to peer.
        if (mapUpload != null && mapUpload.isDone)
        {
            UnityWebRequest request = mapUpload;
            mapUpload = null;
            long code = request.responseCode;
            bool ok = request.result == UnityWebRequest.Result.Success;
            string error = request.error;
            request.Dispose();
            if (!mapUploadPosted && code == 200)
                MapWebReady();
            else if (!mapUploadPosted && code == 404)
            {
                // Set before the POST so its answer is judged by success rather than by the HEAD
                // codes.
                mapUploadPosted = true;
                UploadHandlerRaw upload = new UploadHandlerRaw(mapPack);
                upload.contentType = "application/octet-stream";
                mapUpload = new UnityWebRequest(MapUrl(mapHash), "POST", new DownloadHandlerBuffer(), upload);
                mapUpload.SendWebRequest();
                Say(string.Format("Uploading the map ({0} KB)...", mapPack.Length / 1024));
            }
            else if (mapUploadPosted && ok)
                MapWebReady();
            else
                MapWebFailed(string.Format("{0} {1}", code, error));
        }
        // Progress follows the download while it runs, replacing the chunk progress.
        if (mapDownload != null)
        {
            MapProgress = mapDownload.downloadProgress;
            if (!mapDownload.isDone) return;
            UnityWebRequest request = mapDownload;
            mapDownload = null;
            byte[] data = request.result == UnityWebRequest.Result.Success ? request.downloadHandler.data : null;
            string why = data == null ? string.Format("{0} {1}", request.responseCode, request.error) : "it didn't match";
            request.Dispose();
            // A finished download is dropped when the map arrived another way meanwhile.
            if (!MapPending) return;
            // The download must match the announced size and hash before it is cached and used.
            if (data != null && data.Length == mapDownloadSize && Sha256Hex(data) == mapHash)
            {
                CachePack(mapHash, data);
                MapArrived(data);
                return;
            }
            // A failed or mismatched download falls back to asking the host peer to peer.
            Diagnose("NetLobby: map pack download failed (" + why + "); asking peer to peer", false);
            MapProgress = 0f;
            RequestMap(true);
        }
    }

    private void PumpMap()
    {
        // Nothing to send until a pack exists and a joiner asked for the direct route.
        if (mapSends.Count == 0 || mapPack == null) return;
        // Keys are copied because the dictionary changes inside the loop.
        foreach (ulong net_id in new List<ulong>(mapSends.Keys))
        {
            int offset = mapSends[net_id];
            for (int n = 0; n < MapChunksPerPoll && offset < mapPack.Length; n++)
            {
                int length = System.Math.Min(MapChunk, mapPack.Length - offset);
                byte[] chunk = new byte[length];
                System.Array.Copy(mapPack, offset, chunk, 0, length);
                byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.MapPart)
                    .U32((uint)mapPack.Length).U32((uint)offset).Blob(chunk, length).ToArray();
                // A send the native layer refuses stops this joiner's chunks for the frame; the
                // same offset is tried next Poll.
                if (MekNetNative.MekNet_P2PSend(net_id, message, message.Length, 1) == 0) break;
                offset += length;
            }
            // Finished transfers leave the map; unfinished ones keep their next offset.
            if (offset >= mapPack.Length) mapSends.Remove(net_id);
            else mapSends[net_id] = offset;
        }
    }

    private void ClearMatch()
    {
        // Every map transfer and web request is stopped and disposed, and the slot, key and team
        // secret are reset.
        Match.Clear();
        InWorld.Clear();
        MatchMap = null;
        MapReceiving.Clear();
        mapPack = null;
        mapSends.Clear();
        mapIncoming = null;
        MapPending = false;
        mapUpload?.Dispose();
        mapDownload?.Dispose();
        mapUpload = mapDownload = null;
        mapWeb = MapWeb.None;
        mapHash = null;
        mapWaiting.Clear();
        LocalSlot = -1;
        MatchCode = MatchKey = null;
        MatchTeamMode = false;
        TeamSecret = null;
    }

    private void MarkSlotLeft(int slot)
    {
        // Repeated calls for a slot already left do nothing, so the status line and beep appear
        // once.
        if (slot < 0 || slot >= Match.Count || Match[slot].Left) return;
        Match[slot].Left = true;
        Say(Match[slot].Name + " left the match");
        Beep();
        SlotLeft?.Invoke(slot);
    }

    private void DropSlot(ulong netId)
    {
        // Only the host drops slots, and it tells every other player.
        if (!Hosting || State != Phase.InMatch) return;
        int slot = Match.FindIndex(s => s.NetId == netId);
        if (slot < 0 || Match[slot].Left) return;
        MarkSlotLeft(slot);
        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.LeftMatch).U8(slot).ToArray();
        SendToMatch(message, netId, true, false);
    }

    private void SendToMatch(byte[] message, ulong except, bool reliable, bool immediate = false)
    {
        foreach (MatchSlot slot in Match)
        {
            NetProtocol.PeerState state;
            // Players who left, the excluded peer and any slot without a connected joiner link are
            // skipped; the host's own slot has none.
            if (slot.NetId != except && !slot.Left && joinerStates.TryGetValue(slot.NetId, out state)
                && state == NetProtocol.PeerState.Connected)
                MekNetNative.MekNet_P2PSend(slot.NetId, message, message.Length, reliable ? (immediate ? 2 : 1) : 0);
        }
    }

    public NetFactions.Picture LogoOf(string callsign)
    {
        // The own logo comes from Logo; others from the stored logos by callsign.
        if (callsign == Callsign) return Logo;
        NetFactions.Picture logo;
        if (callsign == null || !logos.TryGetValue(callsign, out logo)) return null;
        return logo;
    }

    private void SetPeerState(ulong peer, NetProtocol.PeerState state)
    {
        // Peer links outside a room or match are ignored.
        if (!InRoom) return;
        if (Hosting)
        {
            // Only known joiners are tracked; a newly connected one gets the settings, shared
            // sets, the host's logo and every other logo stored, except its own.
            if (!joinerStates.ContainsKey(peer)) return;
            joinerStates[peer] = state;
            if (state == NetProtocol.PeerState.Connected)
            {
                Say(joiners[peer] + " connected peer to peer");
                byte[] settings = SettingsMessage();
                MekNetNative.MekNet_P2PSend(peer, settings, settings.Length, 1);
                byte[] shared = SharedMessage();
                MekNetNative.MekNet_P2PSend(peer, shared, shared.Length, 1);
                byte[] own_logo = LogoMessage(Callsign, Logo);
                MekNetNative.MekNet_P2PSend(peer, own_logo, own_logo.Length, 1);
                foreach (KeyValuePair<string, NetFactions.Picture> entry in logos)
                {
                    if (entry.Key == joiners[peer]) continue;
                    byte[] logo = LogoMessage(entry.Key, entry.Value);
                    MekNetNative.MekNet_P2PSend(peer, logo, logo.Length, 1);
                }
            }
            else if (state == NetProtocol.PeerState.Failed)
            {
                // A closed link removes the joiner fully, then the shared sets are recomputed,
                // which also sends status.
                Say("!" + joiners[peer] + " left (connection closed)");
                ForgetJoiner(peer);
                UpdateShared();
                return;
            }
            // A fresh link starts its silence clock now, so an old timestamp cannot drop it at
            // once.
            if (state == NetProtocol.PeerState.Connected) lastHeard[peer] = Time.unscaledTime;
            SendStatus();
        }
        else if (peer == hostNetId)
        {
            // On a joiner only the host's link matters; once up, the mech, catalog and logo go to
            // the host.
            hostState = state;
            if (state == NetProtocol.PeerState.Connected)
            {
                SendMech();
                SendCatalog();
                byte[] logo = LogoMessage("", Logo);
                MekNetNative.MekNet_P2PSend(hostNetId, logo, logo.Length, 1);
            }
            if (state == NetProtocol.PeerState.Failed)
            {
                // The callsign is kept before LeaveRoom clears it, for the message.
                string host = hostCallsign;
                if (State == Phase.InMatch) EndMatch();
                LeaveRoom();
                Say("!Lost the connection to " + host + "; left the room");
                return;
            }
            lastHeard[peer] = Time.unscaledTime;
            Say("Connected to " + hostCallsign + " peer to peer");
        }
        RebuildRoom();
    }

    private void SendStatus()
    {
        // Field order must match the Status reader in HandlePeer: rows of name, state, ping, mech
        // text, tons, faction; the host's mech; then flags, teams and ready, each prefixed by the
        // joiner count and in the same dictionary order.
        NetProtocol.Writer writer = new NetProtocol.Writer(NetProtocol.PeerMsg.Status).U8(joiners.Count);
        foreach (KeyValuePair<ulong, string> entry in joiners)
        {
            int ping = MekNetNative.MekNet_P2PPing(entry.Key);
            // Ping is capped at 65534 so 65535 can mean unknown.
            writer.Str(entry.Value).U8((int)joinerStates[entry.Key]).U16(ping < 0 ? 65535 : System.Math.Min(ping, 65534));
            (string, int, int) mech;
            mech = joinerMechs.TryGetValue(entry.Key, out mech) ? mech : ("", 0, 255);
            writer.Str(mech.Item1).U8(mech.Item2).U8(mech.Item3);
        }
        // The host's own mech follows the joiner rows.
        writer.Str(MechText).U8(MechTons).U8(Faction);

        // Spectators send flag 2 alone; others combine 1 for unshared and 4 for banned.
        writer.U8(joiners.Count);
        foreach (KeyValuePair<ulong, string> entry in joiners)
        {
            bool watching;
            watching = joinerSpectators.TryGetValue(entry.Key, out watching) && watching;
            string key;
            writer.U8(watching ? 2
                : (Unshared(joinerKeys.TryGetValue(entry.Key, out key) ? key : null) ? 1 : 0) | (JoinerBanned(entry.Key) ? 4 : 0));
        }
        writer.U8(Spectator ? 2 : (Unshared(MechKey) ? 1 : 0) | (OwnBanned ? 4 : 0));

        // Teams follow in the same joiner order, the host's last.
        writer.U8(joiners.Count);
        foreach (KeyValuePair<ulong, string> entry in joiners)
        {
            int team;
            writer.U8(joinerTeams.TryGetValue(entry.Key, out team) ? team : 0);
        }
        writer.U8(Team);

        // Ready flags have no host entry; joiners always show the host as ready unless it
        // spectates.
        writer.U8(joiners.Count);
        foreach (KeyValuePair<ulong, string> entry in joiners)
        {
            bool ready;
            writer.U8(joinerReady.TryGetValue(entry.Key, out ready) && ready ? 1 : 0);
        }

        byte[] message = writer.ToArray();
        // Only joiners with a connected link receive the status.
        foreach (KeyValuePair<ulong, NetProtocol.PeerState> entry in joinerStates)
            if (entry.Value == NetProtocol.PeerState.Connected)
                MekNetNative.MekNet_P2PSend(entry.Key, message, message.Length, 1);
    }

    private void RebuildRoom()
    {
        Room.Clear();
        // Built from the server's list, with the host added at the front when missing, such as
        // before the first RoomUpdate.
        List<(string, int)> players = new List<(string, int)>(roomPlayers);
        string host = Hosting ? Callsign : hostCallsign;
        if (host != null && !players.Exists(p => p.Item1 == host))
            players.Insert(0, (host, Hosting ? Region : 0));
        // A joiner measures its ping to the host once for the host's and its own rows.
        int host_ping = Hosting ? -1 : MekNetNative.MekNet_P2PPing(hostNetId);

        foreach ((string name, int region) in players)
        {
            // Dropped joiners stay hidden while the server still lists them.
            if (Hosting && dropped.Contains(name)) continue;
            RoomPlayer player = new RoomPlayer { Callsign = name, Region = region, IsHost = name == host, IsSelf = name == Callsign };
            if (player.IsSelf)
            {
                player.Mech = MechText;
                player.Tons = MechTons;
                player.Faction = Faction;
                player.Logo = Logo;
                player.Team = Team;
                player.Spectator = Spectator;
            }
            else if (player.IsHost)
            {
                player.Mech = hostMech.Item1;
                player.Tons = hostMech.Item2;
                player.Faction = hostMech.Item3;
                player.Team = hostTeam;
                player.Spectator = hostSpectator;
            }
            NetFactions.Picture logo;
            if (!player.IsSelf && logos.TryGetValue(name, out logo)) player.Logo = logo;
            bool reported_unshared, reported_banned;
            // The host computes its own flags and fills each joiner's in the loop below; a joiner
            // takes host flags and reported ones, and computes its own only before the first
            // status.
            player.Unshared = Hosting ? player.IsSelf && Unshared(MechKey)
                : player.IsHost ? hostUnshared
                : reportedUnshared.TryGetValue(name, out reported_unshared) ? reported_unshared
                : player.IsSelf && Unshared(MechKey);
            player.Banned = Hosting ? player.IsSelf && OwnBanned
                : player.IsHost ? hostBanned
                : reportedBanned.TryGetValue(name, out reported_banned) ? reported_banned
                : player.IsSelf && OwnBanned;

            // The host shows itself as connected, then overrides each joiner's row from the entry
            // with the same callsign.
            if (Hosting)
            {
                player.State = NetProtocol.PeerState.Connected;
                foreach (KeyValuePair<ulong, string> entry in joiners)
                {
                    if (entry.Value != name) continue;
                    player.State = joinerStates[entry.Key];
                    player.PingMs = MekNetNative.MekNet_P2PPing(entry.Key);
                    (string, int, int) mech;
                    if (joinerMechs.TryGetValue(entry.Key, out mech))
                    {
                        player.Mech = mech.Item1;
                        player.Tons = mech.Item2;
                        player.Faction = mech.Item3;
                    }
                    string key;
                    player.Unshared = Unshared(joinerKeys.TryGetValue(entry.Key, out key) ? key : null);
                    player.Banned = JoinerBanned(entry.Key);
                    int team;
                    player.Team = joinerTeams.TryGetValue(entry.Key, out team) ? team : 0;
                    bool watching;
                    player.Spectator = joinerSpectators.TryGetValue(entry.Key, out watching) && watching;
                }
            }
            else if (player.IsHost || player.IsSelf)
            {
                player.State = hostState;
                (NetProtocol.PeerState, int) reported;
                // A joiner's own ping comes from the host's measurement when reported; the host's
                // row uses the joiner's own measurement.
                player.PingMs = player.IsSelf && reportedStates.TryGetValue(name, out reported) ? reported.Item2 : host_ping;
            }
            else
            {
                (NetProtocol.PeerState, int) reported;
                // A player not yet in the host's report shows as connecting.
                if (reportedStates.TryGetValue(name, out reported))
                {
                    player.State = reported.Item1;
                    player.PingMs = reported.Item2;
                    (string, int, int) mech;
                    if (reportedMechs.TryGetValue(name, out mech))
                    {
                        player.Mech = mech.Item1;
                        player.Tons = mech.Item2;
                        player.Faction = mech.Item3;
                    }
                }
                else player.State = NetProtocol.PeerState.Connecting;
            }

            // Other joiners' teams and spectating come from the host's report, team 0 when
            // missing.
            if (!player.IsSelf && !Hosting && !player.IsHost)
            {
                int team;
                player.Team = reportedTeams.TryGetValue(name, out team) ? team : 0;
                bool watching;
                player.Spectator = reportedSpectators.TryGetValue(name, out watching) && watching;
            }
            // Spectators are never shown as unshared or banned.
            if (player.Spectator) player.Unshared = player.Banned = false;

            bool reported_ready;
            // The host's row always counts as ready unless spectating; a joiner's own row uses
            // Ready, others the host's stored or reported flags.
            player.Ready = !player.Spectator && (player.IsHost || (player.IsSelf ? Ready
                : Hosting ? joiners.Any(e => { bool ready; return e.Value == name && joinerReady.TryGetValue(e.Key, out ready) && ready; })
                : reportedReady.TryGetValue(name, out reported_ready) && reported_ready));
            // Side is the team in team mode; in free for all FfaSide uses the row's position in
            // Room.
            player.Side = player.Spectator ? -1 : TeamMode ? player.Team : FfaSide(player, Room.Count);
            Room.Add(player);
        }
        Changed?.Invoke();
    }

    private void ClearRoom()
    {
        // Everything tied to the room goes, including the match, while the player's own mech,
        // spectating choice and logo stay.
        Hosting = false;
        gameId = 0;
        TeamSecret = null;
        hostNetId = 0;
        hostCallsign = null;
        joiners.Clear();
        joinOrder.Clear();
        joinerFiles.Clear();
        joinerConfigs.Clear();
        ClearMatch();
        joinerStates.Clear();
        reportedStates.Clear();
        joinerMechs.Clear();
        reportedMechs.Clear();
        joinerKeys.Clear();
        joinerCatalogs.Clear();
        reportedUnshared.Clear();
        reportedBanned.Clear();
        logos.Clear();
        hostUnshared = false;
        hostBanned = false;
        joinerTeams.Clear();
        joinerSpectators.Clear();
        joinerReady.Clear();
        reportedReady.Clear();
        lastHeard.Clear();
        dropped.Clear();
        Ready = false;
        reportedTeams.Clear();
        reportedSpectators.Clear();
        // Team and team mode return to their defaults, like the map and tonnage below.
        hostTeam = Team = 0;
        hostSpectator = TeamMode = false;
        sharedChassis = sharedMissions = null;
        hostMech = ("", 0, 255);
        MapKey = null;
        MapCode = null;
        MapName = null;
        TonnageLimit = 100;
        roomPlayers.Clear();
        Room.Clear();
    }

    private void Send(NetProtocol.Writer writer)
    {
        // Messages go to the lobby server, not to peers.
        byte[] message = writer.ToArray();
        MekNetNative.MekNet_ServerSend(message, message.Length);
    }

    private void Say(string line)
    {
        // Raises the status event; nothing is logged here.
        Status?.Invoke(line);
    }

    private void LeftOut(string who, string why)
    {
        // Both the log and the room's status line get the reason.
        Debug.LogWarning("NetLobby: " + who + " left out of the match: " + why);
        Say("!" + who + " left out: " + why);
    }

    private static void Beep()
    {
        // The archive is opened first when none is loaded, before playing the sound.
        if (MWImporter.MWArchive.Instance.Prj == null) MWImporter.MWArchive.Instance.Open(GameFiles.Prj);
        CockpitSound.PlaySoundEffect(SoundIds.Of(220), 100, 64, 5, 50);
    }
}
