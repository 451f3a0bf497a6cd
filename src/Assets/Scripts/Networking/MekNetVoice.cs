/*
 * Runs lobby voice chat through static state. Start builds a voice server when hosting, then a
 * client and a UniVoice session. The session takes microphone input through an Opus encode filter
 * and feeds decoded audio into per-talker VoiceBusOutput objects. After that, Receive routes
 * incoming voice packets, Tick runs each frame, and Transmit turns sending on and off. Stop tears
 * everything down and leaves the statics ready for another Start. VoiceBusOutput keeps a static
 * map from talker id to output, which lets key events and Clear reach every talker's VoiceBus
 * channel.
 */
using System;
using System.Collections.Generic;
using Adrenak.UniMic;
using Adrenak.UniVoice;
using Adrenak.UniVoice.Filters;
using Adrenak.UniVoice.Inputs;
using Adrenak.UniVoice.Utils;
using UnityEngine;

/// <summary>
/// NetMekEngine's voice over the lobby's connections: a UniVoice session with Opus (Concentus) encode and decode, a UniMic microphone and
/// VoiceBus outputs. The host also runs the voice server.
/// </summary>
public static class MekNetVoice
{
    /// <summary>
    /// Also used as the frame length passed to the microphone's StartRecording.
    /// </summary>
    public const int FrameMs           = 20;
    public const int Bitrate          = 32000;
    public const int Complexity        = 5;
    /// <summary>
    /// Cast as is to ConcentusFrequencies for the encode filter built in Start.
    /// </summary>
    public const int EncodeRate        = 16000;
    /// <summary>The resampler's quality passed to the encoder.</summary>
    public const int ResamplerQuality = 2;

    static NetLobby                s_lobby;
    static MekNetVoiceServer       s_server;
    static MekNetVoiceClient       s_client;
    static ClientSession<ulong>    s_session;
    static Mic.Device              s_device;
    static string                  s_deviceWanted;       // the device name last asked for ("" is the default)
    static bool                    s_on;

    /// <summary>Is the voice session running (built by <see cref="Start"/>, gone after <see cref="Stop"/>)?</summary>
    public static bool Running => s_session != null;

    /// <summary>Is the player transmitting right now?</summary>
    public static bool TransmittingNow => s_on;

    /// <summary>The peers the voice client knows.</summary>
    public static int Talkers => s_client == null ? 0 : s_client.PeerIDs.Count;

    /// <summary>
    /// Runs when a play session starts, so the statics and VoiceBus talkers from an earlier run
    /// don't carry over.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        s_lobby        = null;
        s_server       = null;
        s_client       = null;
        s_session      = null;
        s_device       = null;
        s_deviceWanted = null;
        s_on           = false;
        VoiceBusOutput.Clear();
    }

    public static void Start(NetLobby p_lobby, VoiceConfig.Settings p_settings)
    {
        // A second Start for the same lobby is ignored. Starting with a different lobby fully
        // stops the old session first.
        if (s_session != null && s_lobby == p_lobby) return;
        Stop();
        s_lobby = p_lobby;
        if (p_lobby.Hosting)
        {
            s_server = new MekNetVoiceServer(p_lobby);
            s_server.Start();
        }
        // For a joiner s_server is null. For the host, the server is given the local client so
        // both ends are linked.
        s_client = new MekNetVoiceClient(p_lobby, s_server);
        if (s_server != null) s_server.LocalClient = s_client;
        s_session = new ClientSession<ulong>(s_client, OpenMic(p_settings), new VoiceBusOutput.Factory(s_client));
        s_session.InputFilters.Add(new ConcentusEncodeFilter((ConcentusFrequencies) EncodeRate, ResamplerQuality, Complexity, Bitrate, 46080));
        s_session.AddOutputFilter<ConcentusDecodeFilter>(() => new ConcentusDecodeFilter(11520));
        // The microphone stays muted until Transmit enables input.
        s_session.InputEnabled = false;
        // Key events from the client are forwarded to VoiceBusOutput, which looks up the talker's
        // output by id.
        s_client.Keyed += VoiceBusOutput.Key;
        s_client.Join();
        Debug.Log("MekNetVoice: started (" + (s_server != null ? "host" : "joiner") + ", mic " + (s_device != null ? s_device.Name : "none") + ")");
    }

    public static void Stop()
    {
        // Safe to call when nothing is running. The session is disposed before the server, and all
        // outputs are cleared last.
        s_on = false;
        if (s_session != null)
        {
            s_session.InputEnabled = false;
            s_session.Dispose();
            Debug.Log("MekNetVoice: stopped");
        }
        s_session = null;
        s_client  = null;
        s_server?.Dispose();
        s_server = null;
        s_lobby  = null;
        CloseMic();
        VoiceBusOutput.Clear();
    }

    /// <summary>A voice packet off the lobby's connection, to the server when this process hosts, else to the client.</summary>
    public static void Receive(NetLobby p_lobby, ulong p_from, NetProtocol.PeerMsg p_type, NetProtocol.Reader p_reader)
    {
        // Packets for a lobby other than the current one, or arriving after Stop, are dropped.
        if (p_lobby != s_lobby || s_client == null) return;
        if (s_server != null) s_server.Receive(p_from, p_type, p_reader);
        else                  s_client.Receive(p_type, p_reader);
    }

    /// <summary>
    /// Per-frame: reopens the microphone when the input device changed, applies the mic volume and ticks the client.
    /// </summary>
    public static void Tick(VoiceConfig.Settings p_settings)
    {
        if (s_session == null) return;
        // A null device is treated as "" so it matches s_deviceWanted. Any change reopens the
        // microphone and swaps the session's input.
        if ((p_settings.inputDevice ?? "") != s_deviceWanted) s_session.Input = OpenMic(p_settings);
        // micVolume is clamped to 0..1 and then doubled, so 0.75 gives 1.5 and 1.4 gives 2.
        if (s_device != null) s_device.VolumeMultiplier = Mathf.Clamp01(p_settings.micVolume) * 2f;
        s_client.Tick();
    }

    public static void Transmit(bool p_on, bool p_team)
    {
        if (s_session == null) return;
        // Turning off, or switching between team and all while on, ends the current transmission
        // before a new Begin. For example, going from all to team calls End and then Begin(true).
        if (s_on && (!p_on || p_team != s_client.ToTeam)) s_client.End();
        if (p_on) s_client.Begin(p_team);
        s_on = p_on;
        s_session.InputEnabled = p_on;
    }

    static IAudioInput OpenMic(VoiceConfig.Settings p_settings)
    {
        CloseMic();
        // Recorded before the device lookup, so a device that can't be found or fails to record is
        // not retried on every Tick.
        s_deviceWanted = p_settings.inputDevice ?? "";
        List<Mic.Device> devices = Mic.AvailableDevices;
        Mic.Device chosen = devices.Find(delegate (Mic.Device d) { return d.Name == s_deviceWanted; });
        if (chosen == null && s_deviceWanted.Length > 0) Debug.LogWarning("MekNetVoice: no mic " + s_deviceWanted + "; using the default");
        // If the named device isn't found, or none was named, the first listed device is used.
        if (chosen == null && devices.Count > 0)         chosen = devices[0];
        if (chosen == null)
        {
            Debug.LogWarning("MekNetVoice: no microphone; listening only");
            // The session is still built around an empty input, so the player can hear others.
            // s_device stays null, so Tick applies no volume.
            return new EmptyAudioInput();
        }
        try
        {
            chosen.StartRecording(FrameMs);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("MekNetVoice: couldn't record from " + chosen.Name + ": " + ex.Message);
            return new EmptyAudioInput();
        }
        s_device = chosen;
        s_device.VolumeMultiplier = Mathf.Clamp01(p_settings.micVolume) * 2f;
        return new UniMicInput(chosen);
    }

    static void CloseMic()
    {
        if (s_device != null && s_device.IsRecording) s_device.StopRecording();
        s_device = null;
    }
}

/// <summary>
/// UniVoice's output for NetMekEngine: one per talker, feeding that talker's VoiceBus channel; Key and Clear are static over the whole set.
/// </summary>
public sealed class VoiceBusOutput : IAudioOutput, IDisposable
{
    /// <summary>
    /// Holds at most one output per talker id; this is what Key and Clear operate on.
    /// </summary>
    static readonly Dictionary<ulong, VoiceBusOutput> s_byTalker = new Dictionary<ulong, VoiceBusOutput>();
    readonly ulong            talkerId;
    VoiceBus.Talker talker;

    public sealed class Factory : IAudioOutputFactory
    {
        readonly MekNetVoiceClient client;
        public Factory(MekNetVoiceClient p_client) { client = p_client; }
        /// <summary>
        /// The talker id for the new output is whatever client.Joining holds at the moment UniVoice
        /// calls Create.
        /// </summary>
        public IAudioOutput Create() => new VoiceBusOutput(client.Joining);
    }

    VoiceBusOutput(ulong p_talker)
    {
        talkerId = p_talker;
        talker   = VoiceBus.AddTalker();
        // Disposing an old output for the same talker removes its VoiceBus channel and its map
        // entry; the line after then registers this output.
        if (s_byTalker.TryGetValue(p_talker, out VoiceBusOutput old)) old.Dispose();
        s_byTalker[p_talker] = this;
    }

    public void Feed(AudioFrame p_frame)
    {
        // Once disposed, the talker is null and further frames are ignored.
        if (talker == null || p_frame.samples == null) return;
        float[] samples = Bytes.BytesToFloats(p_frame.samples);
        talker.Write(samples, samples.Length, p_frame.channelCount, p_frame.frequency);
    }

    public void Dispose()
    {
        VoiceBus.RemoveTalker(talker);
        talker = null;
        // The map entry is removed only if it still points to this output, so a replacement that
        // is already registered is not removed.
        if (s_byTalker.TryGetValue(talkerId, out VoiceBusOutput me) && me == this) s_byTalker.Remove(talkerId);
    }

    public static void Key(ulong p_talker, bool p_on)
    {
        // Key events for a talker with no output are ignored.
        if (s_byTalker.TryGetValue(p_talker, out VoiceBusOutput output)) output.talker?.Key(p_on);
    }

    public static void Clear()
    {
        // Iterates over a copy because each Dispose removes its own entry from the map.
        foreach (VoiceBusOutput output in new List<VoiceBusOutput>(s_byTalker.Values)) output.Dispose();
        s_byTalker.Clear();
    }
}
