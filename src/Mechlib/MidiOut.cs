using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>The part of WINMM.dll's MIDI API we have use of.</summary>
public static class MidiOut
{
	/// <summary>
	/// The device id WINMM takes as the MIDI mapper.
	/// </summary>
	private const uint MidiMapper = uint.MaxValue;
	private const string DeviceKey = "audio.midiDevice";

	private static readonly object gate = new object();

	private static IntPtr handle;
	private static bool tried;

	/// <summary>The MIDI output device to use, as named by WINMM, or blank for the first one that
	/// isn't the Microsoft software synthesizer.</summary>
	public static string DeviceName
	{
		get => PlayerPrefs.GetString(DeviceKey, "");
		set
		{
			PlayerPrefs.SetString(DeviceKey, value ?? "");
			PlayerPrefs.Save();
		}
	}

	#region  DLL

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct MidiOutCaps
	{
		public ushort wMid, wPid;
		public uint   vDriverVersion;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string szPname;

		public ushort wTechnology, wVoices, wNotes, wChannelMask;
		public uint   dwSupport;
	}

	[DllImport("winmm.dll")] private static extern int midiOutOpen(out IntPtr handle, uint deviceId, IntPtr callback, IntPtr instance, uint flags);
	[DllImport("winmm.dll")] private static extern int midiOutGetNumDevs();
	[DllImport("winmm.dll", EntryPoint = "midiOutGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int midiOutGetDevCaps(UIntPtr deviceId, ref MidiOutCaps caps, uint size);
	[DllImport("winmm.dll")] private static extern int midiOutShortMsg(IntPtr handle, uint message);
	[DllImport("winmm.dll")] private static extern int midiOutReset(IntPtr handle);
	[DllImport("winmm.dll")] private static extern int midiOutClose(IntPtr handle);

	#endregion

	/// <summary>Open the MIDI output device, or return false when there is none.</summary>
	public static bool Open()
	{
		lock (gate)
		{
			// A failed open is final: tried is reset only by Close, which returns early when there
			// is no handle.
			if (tried)
			{
				// Already tried, keep the outcome.
				return handle != IntPtr.Zero;
			}

			tried = true;

			int count = midiOutGetNumDevs();
			string[] names = new string[count];

			for (int i = 0; i < count; ++i)
			{
				MidiOutCaps caps = new MidiOutCaps();
				// A device whose caps can't be read keeps a blank name, so indices stay equal to
				// device ids. Blank names are never chosen.
				names[i] = midiOutGetDevCaps((UIntPtr)i, ref caps, (uint)Marshal.SizeOf<MidiOutCaps>()) == 0 ? caps.szPname : "";
			}

			// The named device, else the first that isn't the Microsoft software synthesizer, else the mapper.
			uint device = MidiMapper;
			// A substring match ignoring case. With a blank DeviceName every name would match,
			// hence the length test below.
			int named = Array.FindIndex(names, n => n.Length > 0 && n.IndexOf(DeviceName, StringComparison.OrdinalIgnoreCase) >= 0);

			if (DeviceName.Length == 0 || named < 0)
			{
				named = Array.FindIndex(names, n => n.Length > 0 && !n.StartsWith("Microsoft GS"));
			}

			if (named >= 0)
			{
				device = (uint)named;
			}

			// If the chosen device won't open, the mapper is tried. If that fails too, the handle
			// is zeroed.
			if (midiOutOpen(out handle, device, IntPtr.Zero, IntPtr.Zero, 0) != 0
			 && midiOutOpen(out handle, MidiMapper, IntPtr.Zero, IntPtr.Zero, 0) != 0)
			{
				handle = IntPtr.Zero;
			}

			if (handle != IntPtr.Zero)
			{
				Application.quitting += Close;
				Debug.Log("MidiOut: opened " + (device == MidiMapper ? "MIDI Mapper" : names[device]) + " (devices: " + string.Join(", ", names) + ")");
			}
			else
			{
				Debug.LogWarning("MidiOut: no MIDI output device opened (devices: " + string.Join(", ", names) + ")");
			}

			return handle != IntPtr.Zero;
		}
	}

	/// <summary>Send one channel message, where p_status holds the message and the channel together.</summary>
	public static void Send(int p_status, int p_data1, int p_data2)
	{
		lock (gate)
		{
			if (handle != IntPtr.Zero)
			{
				// Status in the low byte, then data1, then data2, each data byte cut to 7 bits:
				// 0x90, 60, 100 gives 0x643C90.
				midiOutShortMsg(handle, (uint)((p_status & 0xFF) | ((p_data1 & 0x7F) << 8) | ((p_data2 & 0x7F) << 16)));
			}
		}
	}

	private static void Close()
	{
		lock (gate)
		{
			if (handle == IntPtr.Zero)
			{
				return;
			}

			// The reset turns off sounding notes before the handle goes.
			midiOutReset(handle);
			midiOutClose(handle);
			handle = IntPtr.Zero;
			tried = false;
		}
	}
}
