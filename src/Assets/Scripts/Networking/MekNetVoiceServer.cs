using System;
using System.Collections.Generic;
using Adrenak.UniVoice;
using UnityEngine;

/// <summary>
/// MekNet's voice transport, client side. It carries no sound itself: it presents
/// the stock IAudioClient members, hands every outgoing voice frame to the host
/// (or straight to the local MekNetVoiceServer when this machine is the host), and
/// raises the normal UniVoice events for whatever frames it is handed back.
/// </summary>
public sealed class MekNetVoiceClient : IAudioClient<ulong>, IDisposable
{
    // Seconds of silence after which a speaker's gate closes (LostSeconds) and
    // after which the speaker is dropped from the roster (IdleSeconds).
    const float IdleSeconds = 60f;
    const float LostSeconds = 1f;

    readonly NetLobby lobby;

    readonly MekNetVoiceServer server;
    ushort seq;
    bool transmitting;
    bool startNext;

    public bool ToTeam;

    float sendFailedAt = -10f;

    /// <summary>This machine's net id, for as long as this client lives.</summary>
    public ulong ID { get; private set; }

    public List<ulong> PeerIDs { get; } = new List<ulong>();

    /// <summary>The peer most recently heard for the first time, set before OnPeerJoined is raised.</summary>
    public ulong Joining { get; private set; }

    public VoiceSettings YourVoiceSettings { get; } = new VoiceSettings();

    public MekNetVoiceClient(NetLobby p_lobby, MekNetVoiceServer p_server)
    {
        lobby = p_lobby;
        server = p_server;
        ID = MekNetNative.MekNet_LocalNetId();
    }

    /// <summary>There is no rendezvous to wait for: the link already exists.</summary>
    public void Join()
    {
        OnJoined?.Invoke(ID, PeerIDs);
    }

    /// <summary>Transmitting while the key is down.</summary>
    public void Begin(bool p_team)
    {
        ToTeam = p_team;
        if (transmitting) return;
        transmitting = true;
        startNext = true;
    }

    public void End()
    {
        if (!transmitting) return;
        transmitting = false;

        if (startNext)
        {
            // The key went down and up without a frame being sent: there is no
            // start to announce and none to end.
            startNext = false;
            return;
        }

        if (server != null)
        {
            server.RouteEnd(ID, seq);
            return;
        }

        byte[] end = new NetProtocol.Writer(NetProtocol.PeerMsg.VoiceEnd).U16(seq).U8(0).ToArray();
        Send(end, 2);
    }

    public void SendAudioFrame(AudioFrame p_frame)
    {
        // Empty frames carry nothing worth sending.
        if (p_frame.samples == null || p_frame.samples.Length == 0) return;

        // Frames are only sent while the key is down.
        if (!transmitting) return;

        // Only the first frame after the key goes down carries FlagStart. The team flag is read
        // per frame, so a Begin with another team choice while already keyed changes later frames.
        byte flags = (byte)((startNext ? MekNetVoiceServer.FlagStart : 0) | (ToTeam ? MekNetVoiceServer.FlagTeam : 0));
        startNext = false;
        // Incremented before use, so the first frame this client sends has sequence 1. The value
        // wraps at 65535 and After copes with that.
        seq++;

        if (server != null)
        {
            server.Route(ID, flags, seq, p_frame);
            return;
        }

        byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.Voice)
            .U8(flags).U16(seq).U32((uint)p_frame.frequency).U8(p_frame.channelCount)
            .Blob(p_frame.samples, p_frame.samples.Length).ToArray();
        Send(message, 3);
    }

    void Send(byte[] p_message, int p_mode)
    {
        // The host id is looked up on every send rather than kept.
        ulong host = lobby.HostNetId;
        // A failed send is warned about, at most once a second.
        int result = MekNetNative.MekNet_P2PSend(host, p_message, p_message.Length, p_mode);
        if (result != 0) return;
        if (Time.unscaledTime - sendFailedAt < 1f) return;
        sendFailedAt = Time.unscaledTime;
        Debug.LogWarning($"MekNetVoiceClient: send to the host {host:x16} failed ({(NetProtocol.PeerMsg)p_message[0]}, {p_message.Length} bytes, mode {p_mode})");
    }

    public void SubmitVoiceSettings() { }

    public void UpdateVoiceSettings(Action<VoiceSettings> p_modification)
    {
        p_modification?.Invoke(YourVoiceSettings);
    }

    /// <summary>A voice frame or voice end relayed by the host.</summary>
    public void Receive(NetProtocol.PeerMsg p_type, NetProtocol.Reader p_reader)
    {
        ulong talkerId = p_reader.U64();
        if (p_type == NetProtocol.PeerMsg.Voice)
        {
            byte flags = p_reader.U8();
            ushort at = p_reader.U16();
            uint frequency = p_reader.U32();
            byte channels = p_reader.U8();
            byte[] samples = p_reader.Blob();
            // Frames with no samples, more than two channels, or a rate of zero or above 48000 are
            // dropped without a word.
            if (!p_reader.Ok || samples.Length == 0 || channels == 0 || channels > 2 || frequency == 0 || frequency > 48000) return;

            Deliver(talkerId, flags, at, new AudioFrame { frequency = (int)frequency, channelCount = (byte)channels, samples = samples });
        }
        else
        {
            ushort at = p_reader.U16();
            byte flags = p_reader.U8();
            if (p_reader.Ok) DeliverEnd(talkerId, at, flags);
        }
    }

    /// <summary>
    /// Compares sequence numbers modulo 2^16, so wraparound still counts as later. For example,
    /// After(2, 65535) casts 2 - 65535 = -65533 to short, giving 3, which is true. After(5, 5) is
    /// false.
    /// </summary>
    static bool After(ushort p_a, ushort p_b) { return (short)(p_a - p_b) > 0; }

    sealed class Heard
    {
        public ushort lastSeq;
        public ushort endSeq;
        public bool any;
        public bool ended;
        public bool open;
        public float lastAt;
    }

    readonly Dictionary<ulong, Heard> heard = new Dictionary<ulong, Heard>();

    public void Deliver(ulong p_talker, byte p_flags, ushort p_seq, AudioFrame p_frame)
    {
        if (p_talker == ID) return;
        // A talker's first frame adds it to the roster. Because any is still false, that frame is
        // never dropped.
        Heard h = Peer(p_talker);

        // Drop anything already moved past: a frame older than the last one is a
        // reordering, and a frame not after the talker's end is a late one.
        if (h.any && !After(p_seq, h.lastSeq)) return;
        // Once a talker has ended, only sequence numbers past its end can reopen the gate.
        if (h.ended && !After(p_seq, h.endSeq)) return;

        h.any = true;
        h.lastSeq = p_seq;
        h.lastAt = Time.unscaledTime;

        // Keyed(true) is raised once per opening, before the frame, so listeners see the gate open
        // first.
        if (!h.open) { h.open = true; Keyed?.Invoke(p_talker, true); }
        OnReceivedPeerAudioFrame?.Invoke(p_talker, p_frame);
    }

    public void DeliverEnd(ulong p_talker, ushort p_seq, byte p_flags = 0)
    {
        // An end from a talker never heard is ignored and adds nobody to the roster.
        if (p_talker == ID || !heard.TryGetValue(p_talker, out Heard h)) return;
        h.ended = true;
        h.endSeq = p_seq;
        h.lastAt = Time.unscaledTime;
        if (!h.open) return;
        h.open = false;
        Keyed?.Invoke(p_talker, false);
    }

    Heard Peer(ulong p_talker)
    {
        if (heard.TryGetValue(p_talker, out Heard h)) return h;
        h = new Heard { lastAt = Time.unscaledTime };
        // The entry and PeerIDs are filled, and Joining is set, before OnPeerJoined fires, so
        // handlers see the new peer in place.
        heard[p_talker] = h;
        PeerIDs.Add(p_talker);
        Joining = p_talker;
        OnPeerJoined?.Invoke(p_talker);
        return h;
    }

    /// <summary>
    /// Gates close after LostSeconds of silence; the roster is pruned only after
    /// IdleSeconds.
    /// </summary>
    readonly List<ulong> idle = new List<ulong>();

    public void Tick()
    {
        float now = Time.unscaledTime;
        // Removal waits until after the loop, because removing from a Dictionary while enumerating
        // it throws.
        idle.Clear();
        foreach (var kv in heard)
        {
            if (kv.Value.open && now - kv.Value.lastAt > LostSeconds)
            {
                kv.Value.open = false;
                Keyed?.Invoke(kv.Key, false);
            }
            // lastAt is set when the entry is made, so a talker that never sends again leaves
            // after IdleSeconds all the same.
            if (now - kv.Value.lastAt > IdleSeconds) idle.Add(kv.Key);
        }
        foreach (ulong id in idle)
        {
            heard.Remove(id);
            PeerIDs.Remove(id);
            OnPeerLeft?.Invoke(id);
        }
    }

    public void Dispose()
    {
        // The release goes out before the roster is cleared and the handlers are dropped. OnLeft
        // fires before it is nulled.
        End();
        heard.Clear();
        PeerIDs.Clear();
        OnLeft?.Invoke();
        OnJoined = null; OnLeft = null; OnPeerJoined = null;
        OnPeerLeft = null; OnReceivedPeerAudioFrame = null; Keyed = null;
    }

    public event Action<ulong, List<ulong>> OnJoined;
    public event Action OnLeft;
    public event Action<ulong> OnPeerJoined;
    public event Action<ulong> OnPeerLeft;
    public event Action<ulong, AudioFrame> OnReceivedPeerAudioFrame;
    public event Action<ulong, bool> Keyed;
}

/// <summary>
/// The host's side of MekNet voice: it relays each talker's frames to everyone
/// entitled to hear them, delivering to the local client directly.
/// </summary>
public sealed class MekNetVoiceServer : IAudioServer<ulong>, IDisposable
{
    public const byte FlagStart = 1;
    public const byte FlagTeam = 2;

    public MekNetVoiceClient LocalClient;

    public List<ulong> ClientIDs
    {
        get
        {
            // A new list is built on every read, with the host always last.
            lobby.ConnectedJoiners(joiners);
            var all = new List<ulong>(joiners);
            all.Add(hostId);
            return all;
        }
    }

    public Dictionary<ulong, VoiceSettings> ClientVoiceSettings { get; } = new Dictionary<ulong, VoiceSettings>();

    public event Action OnServerStart;
    public event Action OnServerStop;
    public event Action OnClientVoiceSettingsUpdated { add { } remove { } }

    readonly NetLobby lobby;
    readonly ulong hostId;
    readonly List<ulong> joiners = new List<ulong>();
    readonly List<ulong> audience = new List<ulong>();
    // The flags a talker's frames were relayed with, remembered for its end.
    readonly Dictionary<ulong, byte> lastFlags = new Dictionary<ulong, byte>();
    /// <summary>
    /// Keyed by recipient, so one failing peer does not hide warnings about another.
    /// </summary>
    readonly Dictionary<ulong, float> sendFailedAt = new Dictionary<ulong, float>();

    public MekNetVoiceServer(NetLobby p_lobby)
    {
        lobby = p_lobby;
        hostId = MekNetNative.MekNet_LocalNetId();
    }

    public void Start() { OnServerStart?.Invoke(); }
    public void Dispose() { LocalClient = null; OnServerStop?.Invoke(); }

    public void Receive(ulong p_from, NetProtocol.PeerMsg p_type, NetProtocol.Reader p_reader)
    {
        // Whether p_from may be heard at all is decided by Audience.
        if (p_type == NetProtocol.PeerMsg.Voice)
        {
            byte flags = p_reader.U8();
            ushort seq = p_reader.U16();
            uint frequency = p_reader.U32();
            byte channels = p_reader.U8();
            byte[] samples = p_reader.Blob();
            if (!p_reader.Ok || samples.Length == 0 || channels == 0 || channels > 2 || frequency == 0 || frequency > 48000) return;
            Route(p_from, flags, seq, new AudioFrame { frequency = (int)frequency, channelCount = (byte)channels, samples = samples });
        }
        else
        {
            ushort seq = p_reader.U16();
            byte flags = p_reader.U8();
            if (!p_reader.Ok) return;
            RouteEnd(p_from, seq);
        }
    }

    /// <summary>Relays one voice frame: the host's own microphone (via
    /// MekNetVoiceClient.SendAudioFrame) and remote frames both arrive here.</summary>
    public void Route(ulong p_talker, byte p_flags, ushort p_seq, AudioFrame p_frame)
    {
        // The team flag of this frame picks the audience. It is remembered below so the matching
        // end reaches the same people.
        if (!Audience(p_talker, (p_flags & FlagTeam) != 0)) return;
        lastFlags[p_talker] = p_flags;

        byte[] packet = null;
        // The audience list is shared and refilled by every Audience call, so it holds only this
        // talker's listeners until the next Route or RouteEnd.
        foreach (ulong recipient in audience)
        {
            if (recipient == hostId)
            {
                // The host's own client is handed the frame directly and is never sent a packet.
                LocalClient?.Deliver(p_talker, p_flags, p_seq, p_frame);
                continue;
            }
            if (packet == null)
                packet = new NetProtocol.Writer(NetProtocol.PeerMsg.Voice)
                    .U64(p_talker).U8(p_flags).U16(p_seq)
                    .U32((uint)p_frame.frequency).U8(p_frame.channelCount)
                    .Blob(p_frame.samples, p_frame.samples.Length)
                    .ToArray();
            Send(recipient, packet, 3);
        }
    }

    /// <summary>The talker's release, relayed to the same audience as its frames.</summary>
    public void RouteEnd(ulong p_talker, ushort p_seq)
    {
        // An end with no frame relayed before it is dropped. Removing the entry makes a repeated
        // end a no-op.
        if (!lastFlags.TryGetValue(p_talker, out byte flags)) return;
        lastFlags.Remove(p_talker);
        // With p_ending set, a talker destroyed mid-transmission still has its release relayed, so
        // listeners' gates close.
        if (!Audience(p_talker, (flags & FlagTeam) != 0, true)) return;

        byte[] packet = null;
        foreach (ulong recipient in audience)
        {
            if (recipient == hostId) { LocalClient?.DeliverEnd(p_talker, p_seq, 0); continue; }
            if (packet == null)
                packet = new NetProtocol.Writer(NetProtocol.PeerMsg.VoiceEnd).U64(p_talker).U16(p_seq).U8(0).ToArray();
            Send(recipient, packet, 2);
        }
    }

    void Send(ulong p_peer, byte[] p_message, int p_mode)
    {
        // A failed send is warned about per recipient, at most once a second.
        int result = MekNetNative.MekNet_P2PSend(p_peer, p_message, p_message.Length, p_mode);
        if (result != 0) return;
        float now = Time.unscaledTime;
        if (sendFailedAt.TryGetValue(p_peer, out float at) && now - at < 1f) return;
        sendFailedAt[p_peer] = now;
        Debug.LogWarning($"MekNetVoiceServer: send to {p_peer:x16} failed ({(NetProtocol.PeerMsg)p_message[0]}, {p_message.Length} bytes, mode {p_mode})");
    }

    /// <summary>
    /// Who hears this talker. Fills the audience list and returns false when the
    /// talker may not be heard at all. Only the host and connected joiners may
    /// talk; in a match a talker who left or was destroyed is refused (except
    /// for an end), and team talk in team mode reaches only the talker's team.
    /// Otherwise everybody but the talker hears it.
    /// </summary>
    bool Audience(ulong p_talker, bool p_team, bool p_ending = false)
    {
        audience.Clear();
        lobby.ConnectedJoiners(joiners);
        // Anyone who is neither the host nor a connected joiner gets an empty audience and false.
        if (p_talker != hostId && !joiners.Contains(p_talker)) return false;

        if (lobby.State == NetLobby.Phase.InMatch)
        {
            int index = lobby.Match.FindIndex(s => s.NetId == p_talker);
            if (!p_ending)
            {
                // A destroyed player has no voice.
                if (index < 0 || lobby.Match[index].Left || NetMatchDriver.SlotDestroyed(index)) return false;
                if (p_talker == hostId && Debris.LocalMechLost) return false;
            }
            // When the talker is not in the match, team talk falls through and goes to everyone.
            if (p_team && lobby.MatchTeamMode && index >= 0)
            {
                int team = lobby.Match[index].Team;
                foreach (var other in lobby.Match)
                    if (!other.Left && other.Team == team && other.NetId != p_talker && (other.NetId == hostId || joiners.Contains(other.NetId)))
                        audience.Add(other.NetId);
                return true;
            }
        }

        // The host hears every remote talker. Joiners hear everyone but themselves.
        if (p_talker != hostId) audience.Add(hostId);
        foreach (ulong joiner in joiners)
            if (joiner != p_talker) audience.Add(joiner);
        return true;
    }
}
