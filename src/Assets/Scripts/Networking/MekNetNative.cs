/*
 * Wraps the MekNet native library through P/Invoke and gives C# callers a small layer over it.
 * Init starts the plugin once and then subscribes, once per process, a quit handler that raises
 * Quitting before it kills the plugin. Strings go in as null-terminated UTF-8 byte arrays. Reasons
 * and event text come back in fixed caller-owned buffers and are decoded up to the first zero
 * byte. Most calls are exposed raw as their extern declarations; only Init, ServerConnect,
 * PollEvent and the server setters get managed wrappers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// The MekNet native plugin, a flat C API over GameNetworkingSockets: the server connection, P2P connections, signaling and polled events.
/// Started once per process and killed when the application quits. Main thread only.
/// </summary>
public static class MekNetNative {
    /// <summary>
    /// Every import below binds to this one library name with the Cdecl calling convention.
    /// </summary>
    const string Dll = "MekNet";
    // Poll event kinds.
    public const int EventServerConnected = 1;
    public const int EventServerClosed    = 2;
    public const int EventPeerConnected   = 3;
    public const int EventPeerClosed      = 4;
    public const int EventPeerConnecting  = 5;
    public const int EventLog             = 6;
    /// <summary>
    /// Set only after the native Init reports success, and cleared by the quit handler just before
    /// MekNet_Kill, so Initialized is false once the plugin is torn down.
    /// </summary>
    static bool initialized;
    /// <summary>
    /// Kept separate from initialized so that a later Init does not subscribe a second quit
    /// handler.
    /// </summary>
    static bool quitHooked;

    /// <summary>
    /// Returns zero on failure and writes the reason as null-terminated text into the error buffer,
    /// which Init decodes with FromC.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int MekNet_Init(byte[] error, int errorSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MekNet_Shutdown();

    // Forced teardown, used when the application quits.
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MekNet_Kill();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong MekNet_LocalNetId();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void MekNet_SetStunServers(byte[] list);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern void MekNet_SetTurnServer(byte[] server, byte[] user, byte[] password);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MekNet_Poll();

    /// <summary>
    /// Returns nonzero when an event was dequeued and fills its type, peer and text; PollEvent
    /// wraps it with a 512-byte text buffer.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int MekNet_PollEvent(out int type, out ulong peer, byte[] text, int textSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int MekNet_ServerConnect(byte[] address, byte[] error, int errorSize);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MekNet_ServerClose();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_ServerSend(byte[] data, int size);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_ServerReceive(byte[] buffer, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_TakeSignal(out ulong peer, byte[] buffer, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_ReceivedSignal(ulong fromPeer, byte[] data, int size);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_P2PListen();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MekNet_P2PCloseAll();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_P2PConnect(ulong peer);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MekNet_P2PClose(ulong peer);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_P2PSend(ulong peer, byte[] data, int size, int reliable);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_P2PPing(ulong peer);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MekNet_P2PReceive(out ulong peer, byte[] buffer, int capacity);

    /// <summary>Starts GameNetworkingSockets, once; error is the reason when it can't.</summary>
    public static bool Init(out string error) {
        error = null;
        // A repeated call returns true with a null error and does not touch the native side again.
        if (initialized) return true;
        try {
            byte[] buffer = new byte[256];
            if (MekNet_Init(buffer, buffer.Length) == 0) {
                error = "GameNetworkingSockets failed to start: " + FromC(buffer);
                return false;
            }
        } catch (DllNotFoundException) {
            error = "The MekNet plugin (MekNet.dll, libMekNet.so on Linux) is missing; NetMekEngine is unavailable";
            return false;
        } catch (EntryPointNotFoundException) {
            error = "The MekNet plugin is out of date";
            return false;
        }
        initialized = true;
        if (!quitHooked) {
            quitHooked = true;
            Application.quitting += delegate {
                // Makes the handler a no-op if it runs again after teardown.
                if (!initialized) return;
                // The subscribers get their last chance to send before the plugin is killed.
                try {
                    // A throwing subscriber is logged rather than rethrown, so MekNet_Kill still
                    // runs.
                    Quitting?.Invoke();
                } catch (Exception ex) {
                    Debug.LogException(ex);
                }
                initialized = false;
                MekNet_Kill();
            };
        }
        return true;
    }

    public static bool Initialized => initialized;

    /// <summary>Raised when the application quits, before the plugin is killed.</summary>
    public static event Action Quitting;

    /// <summary>
    /// A null argument is sent as an empty string; the text itself is passed through unparsed.
    /// </summary>
    public static void SetStunServers(string list) => MekNet_SetStunServers(ToC(list ?? ""));

    public static void SetTurnServer(string server, string user, string password) => MekNet_SetTurnServer(ToC(server ?? ""), ToC(user ?? ""), ToC(password ?? ""));

    public static bool ServerConnect(string address, out string error) {
        byte[] buffer = new byte[256];
        // A nonzero return means connected. On failure the error is whatever reason text the
        // plugin wrote into the 256-byte buffer.
        bool ok = MekNet_ServerConnect(ToC(address), buffer, buffer.Length) != 0;
        error = ok ? null : FromC(buffer);
        return ok;
    }

    /// <summary>One queued event with its text; false and a null text when none is queued.</summary>
    public static bool PollEvent(out int type, out ulong peer, out string text) {
        byte[] buffer = new byte[512];
        bool ok = MekNet_PollEvent(out type, out peer, buffer, buffer.Length) != 0;
        text = ok ? FromC(buffer) : null;
        return ok;
    }

    /// <summary>
    /// Appends the terminator before encoding, so the native side sees a C string. For example,
    /// "ab" becomes the bytes 61 62 00.
    /// </summary>
    static byte[] ToC(string text) => Encoding.UTF8.GetBytes(text + "\0");

    static string FromC(byte[] buffer) {
        // Decoding stops at the first zero byte, or uses the whole buffer if it has none. For
        // example, 6F 6B 00 FF decodes as "ok".
        int end = Array.IndexOf(buffer, (byte) 0);
        return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
    }
}
