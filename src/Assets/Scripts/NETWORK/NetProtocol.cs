/*
 * Defines the wire format shared by lobby clients, the lobby server and peers: limits, message
 * type enums, and a little-endian Writer/Reader pair. A message is built by constructing a Writer
 * with a Msg or PeerMsg, which makes that type its first byte, then chaining field writes and
 * calling ToArray. The receiver reads the fields back in the same order and widths with a Reader
 * over a byte range. Writer.Keys and Reader.Keys are matching halves, a 2-byte count followed by
 * that many length-prefixed strings.
 */
using System;
using System.Collections.Generic;
using System.Text;

public static class NetProtocol
{
  public const ushort ProtocolVersion = 10;
  public const int DefaultPort = 3057;

  public const int MaxCallsign = 15;
  public const int MaxGameName = 32;
  public const int MaxPassword = 32;
  public const int MaxChat = 200;
  public const int MaxPlayersLimit = 8;
  public const int HeartbeatSeconds = 5;
  public const int StatusSeconds = 2;

  public const ushort NoPing = 0xFFFF;
  public const byte GameLocked = 1;

  /// <summary>Display names of the two teams.</summary>
  public static readonly string[] TeamNames = { "Team A", "Team B" };
  public const int MaxSlots = 8;
  public const int MaxPeerMessage = 16 * 1024;
  public const byte PickUnshared = 1;
  public const byte PickSpectator = 2;
  public const byte PickBanned = 4;
  public const int TeamA = 0;
  public const int TeamB = 1;

  /// <summary>
  /// Any value other than TeamB becomes TeamA, so 5 and -1 both come back as 0.
  /// </summary>
  public static int CheckTeam(int team) => team == TeamB ? TeamB : TeamA;

  public const int MinTonnage = 25;
  public const int MaxTonnage = 100;
  public const int TonnageStep = 5;

  /// <summary>
  /// Out-of-range values are replaced by MaxTonnage rather than clamped, so 10 and 120 both give
  /// 100; a value inside the range passes through unchanged whatever its step.
  /// </summary>
  public static int CheckTonnage(int tons) => tons < MinTonnage || tons > MaxTonnage ? MaxTonnage : tons;

  /// <summary>Index 0 is unspecified.</summary>
  public static readonly string[] RegionNames =
  {
    "Unspecified",
    "North America East (New York)", "North America Central", "North America West",
    "South America",
    "Europe West", "Europe East",
    "Middle East",
    "Africa",
    "Asia East", "Asia South/Southeast",
    "Oceania",
  };

  /// <summary>Short forms of RegionNames, in the same order.</summary>
  public static readonly string[] RegionShortNames =
  {
    "-",
    "NA East", "NA Central", "NA West",
    "S America",
    "EU West", "EU East",
    "Mid East",
    "Africa",
    "Asia East", "Asia S/SE",
    "Oceania",
  };

  /// <summary>
  /// The bound comes from RegionNames, so RegionShortNames must stay the same length for a checked
  /// index to be valid in both.
  /// </summary>
  public static int CheckRegion(int region) => region < 0 || region >= RegionNames.Length ? 0 : region;

  /// <summary>No faction chosen.</summary>
  public const int NoFaction = 255;

  public static readonly string[] FactionNames = Array.ConvertAll(Factions.All, f => f.Name);

  /// <summary>
  /// NoFaction passes through; any other id that NetFactions does not mark selectable falls back to
  /// NetFactions.Default.
  /// </summary>
  public static int CheckFaction(int faction) => faction == NoFaction ? NoFaction : NetFactions.IsSelectable(faction) ? faction : NetFactions.Default;

  /// <summary>
  /// Gives an empty string for NoFaction; any other id is checked first, so the FactionNames index
  /// is always a checked one.
  /// </summary>
  public static string FactionName(int faction) => CheckFaction(faction) == NoFaction ? "" : FactionNames[CheckFaction(faction)];

  /// <summary>The compact form the lobby columns and dropdowns show.</summary>
  public static string FactionShortName(int faction)
  {
    string name = FactionName(faction);
    // For example, "Clan Wolf" becomes "Wolf".
    return name == "Federated Commonwealth" ? "FedCom" : name.StartsWith("Clan ") ? name.Substring(5) : name;
  }

  public static Writer Keys(this Writer w, ICollection<string> keys)
  {
    w.U16(keys.Count);
    foreach (string key in keys)
      w.Str(key);
    return w;
  }

  /// <summary>
  /// Client-to-server types count up from 1 and server-to-client types count up from 64. Each value
  /// is the first byte on the wire, so moving a member changes the protocol.
  /// </summary>
  public enum Msg : byte
  {
    // Client to lobby server.
    Hello = 1,
    ListGames,
    HostGame,
    Heartbeat,
    CloseGame,
    JoinGame,
    LeaveGame,
    SignalTo,
    LeaveLobby,
    Shutdown,

    // Lobby server to client.
    Welcome = 64,
    Rejected,
    GameList,
    Hosted,
    JoinAccepted,
    JoinFailed,
    PeerJoining,
    SignalFrom,
    GameClosed,
    RoomUpdate,
    Error,
    ServerShutdown,
  }

  /// <summary>Client to client.</summary>
  public enum PeerMsg : byte
  {
    Chat = 1,
    Status,
    Mech,
    Settings,
    Catalog,
    Shared,
    Logo,
    SwitchTeam,
    TeamRefused,
    Start,
    /// <summary>
    /// From here the values are set explicitly and leave gaps; each number is what peers send and
    /// match on, so existing values must not change.
    /// </summary>
    LeftMatch = 12,
    Ready,
    KeepAlive,
    InWorld = 21,
    Input = 22,
    Begin = 24,
    Step = 26,
    Checksum = 27,
    SnapshotPart = 28,
    TeamKey = 29,
    DesyncDetail = 30,
    MechState = 31,
    Fire = 32,
    Lock = 33,
    Damage = 34,
    Respawn = 35,
    MapRequest = 36,
    MapPart = 37,
    MapReady = 38,
    Success = 39,
    Score = 40,
    Voice = 41,
    VoiceEnd = 42,
    SoccerBall = 43,
    SoccerEvent = 44,
  }

  /// <summary>
  /// Values are written low byte first into a growing list. A Writer built with a type starts with
  /// that type byte, and the parameterless one starts empty.
  /// </summary>
  public sealed class Writer
  {
    private readonly List<byte> data = new();

    public Writer(Msg type) => data.Add((byte)type);
    public Writer(PeerMsg type) => data.Add((byte)type);
    public Writer() { }

    public Writer U8(int v) { data.Add((byte)v); return this; }

    /// <summary>
    /// Only the low 16 bits are kept; 0x1234 is written as 0x34 then 0x12.
    /// </summary>
    public Writer U16(int v)
    {
      for (int n = 0; n < 2; n++)
        data.Add((byte)(v >> (8 * n)));
      return this;
    }

    public Writer U32(uint v)
    {
      for (int n = 0; n < 4; n++)
        data.Add((byte)(v >> (8 * n)));
      return this;
    }

    public Writer U64(ulong v)
    {
      for (int n = 0; n < 8; n++)
        data.Add((byte)(v >> (8 * n)));
      return this;
    }

    /// <summary>
    /// The float's IEEE bit pattern is written as a U32, and Reader.F32 reverses this exactly.
    /// </summary>
    public Writer F32(float v) => U32((uint)BitConverter.SingleToInt32Bits(v));

    /// <summary>A blob with a 2-byte length prefix.</summary>
    public Writer Blob(byte[] bytes, int count)
    {
      // The bytes array must hold at least count entries.
      count = Math.Min(count, ushort.MaxValue); // the length prefix's own ceiling
      U16(count);
      for (int n = 0; n < count; n++)
        data.Add(bytes[n]);
      return this;
    }

    /// <summary>Raw bytes, without a length prefix.</summary>
    public Writer Bytes(byte[] bytes)
    {
      data.AddRange(bytes);
      return this;
    }

    /// <summary>A string as a blob of UTF-8 bytes, not NUL-terminated.</summary>
    public Writer Str(string s)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
      return Blob(bytes, bytes.Length);
    }

    public byte[] ToArray() => data.ToArray();
  }

  /// <summary>
  /// Reads little-endian fields from data between start and end, where end is exclusive.
  /// </summary>
  public sealed class Reader
  {
    private readonly byte[] p;
    private readonly int n;
    private int at;
    public bool Ok = true; // malformed packets never throw; a short read just turns this false

    public Reader(byte[] data, int start, int end)
    {
      p = data;
      at = start;
      n = end;
    }

    /// <summary>
    /// Once Ok is false, every later read returns 0 or empty without advancing. A caller can
    /// therefore read a whole message and check Ok once at the end.
    /// </summary>
    private ulong Take(int size)
    {
      if (!Ok || at + size > n)
      {
        Ok = false;
        return 0;
      }
      ulong v = 0;
      for (int i = 0; i < size; i++)
        v |= (ulong)p[at + i] << (8 * i);
      at += size;
      return v;
    }

    public byte U8() => (byte)Take(1);
    public ushort U16() => (ushort)Take(2);
    public uint U32() => (uint)Take(4);
    public ulong U64() => Take(8);
    public float F32() => BitConverter.Int32BitsToSingle((int)U32());

    /// <summary>
    /// The length prefix is checked against end before copying; a prefix that runs past it yields
    /// an empty array and clears Ok.
    /// </summary>
    public byte[] Blob()
    {
      int count = U16();
      if (!Ok || at + count > n)
      {
        Ok = false;
        return Array.Empty<byte>();
      }
      byte[] bytes = new byte[count];
      Array.Copy(p, at, bytes, 0, count);
      at += count;
      return bytes;
    }

    public string Str() => Encoding.UTF8.GetString(Blob());

    /// <summary>
    /// Reading stops as soon as Ok turns false; repeated strings collapse into one entry.
    /// </summary>
    public HashSet<string> Keys()
    {
      var keys = new HashSet<string>();
      for (int count = U16(); count > 0 && Ok; count--)
        keys.Add(Str());
      return keys;
    }
  }

  public enum PeerState : byte { Connecting, Connected, Failed }
}
