using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The per-user audio settings the Sound Settings window edits and the mixer plays to.
///
/// They live in the SIM folder's audio.json. Two copies of the settings are kept: Saved
/// is what's on disk, Live is what the window's controls edit and the mixer plays.
/// Restore copies the saved settings back, so closing the window without saving leaves
/// the disk alone.
/// </summary>
public static class AudioConfig
{
	/// <summary>
	/// The user's sound set, in gain units from mute (0) to full (1). JsonUtility needs the
	/// fields public and serializable.
	/// </summary>
	[Serializable]
	public sealed class Settings
	{
		/// <summary>The CD-Audio (Redbook) music.</summary>
		public float redbook = 1f;

		/// <summary>The MIDI music.</summary>
		public float midi = 1f;

		/// <summary>The game's own sounds.</summary>
		public float effects = 1f;

		/// <summary>The cockpit and header display's own movies.</summary>
		public float cockpit = 1f;

		/// <summary>The speaker mode to ask AudioSettings for, stored as the engine's number.</summary>
		public int speakerMode;

		/// <summary>A detached copy.</summary>
		public Settings Clone()
		{
			// Every field is a value type, so this shallow copy is fully detached.
			return (Settings)MemberwiseClone();
		}
	}

	static Settings live;
	static Settings saved;

	/// <summary>
	/// Raised when the audio configuration has changed, so playing sources can be restarted.
	/// </summary>
	public static event Action Restarted;

	/// <summary>Where audio.json lives.</summary>
	public static string FilePath => GameFiles.SimFile("audio.json");

	/// <summary>The settings the mixer plays and the window is editing.</summary>
	public static Settings Live
	{
		get
		{
			if (live == null)
			{
				// The first read of Live also loads Saved from disk.
				live = Saved.Clone();
			}
			return live;
		}
	}

	/// <summary>The settings on disk - what the next game will start with.</summary>
	public static Settings Saved
	{
		get
		{
			if (saved == null)
			{
				// A missing or unreadable file gives defaults: full gain everywhere and
				// speakerMode 0, which Wanted honours only if it is an available mode.
				saved = Load() ?? new Settings();
			}
			return saved;
		}
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics()
	{
		saved = null;
		live = null;
		// Handlers from the last play session would otherwise still run when the device changes.
		Restarted = null;
		// Unsubscribing first keeps the registration single when the domain isn't reloaded.
		AudioSettings.OnAudioConfigurationChanged -= ConfigurationChanged;
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void ApplyAtStart()
	{
		AudioSettings.OnAudioConfigurationChanged += ConfigurationChanged;
		ApplySpeakerMode();
	}

	/// <summary>
	/// The output device or its configuration changed: log the new state and let the
	/// listeners restart their sources.
	/// </summary>
	static void ConfigurationChanged(bool p_deviceChanged)
	{
		Debug.Log("[AudioDiag] config changed: deviceChanged=" + p_deviceChanged
			+ " mode=" + AudioSettings.GetConfiguration().speakerMode
			+ " driver=" + AudioSettings.driverCapabilities
			+ " focused=" + Application.isFocused + " paused=" + AudioListener.pause);
		Restarted?.Invoke();
	}

	static Settings Load()
	{
		try
		{
			if (!File.Exists(FilePath))
			{
				return null;
			}
			return JsonUtility.FromJson<Settings>(File.ReadAllText(FilePath));
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
		{
			Debug.LogWarning("AudioConfig: " + FilePath + " could not be read: " + e.Message);
			return null;
		}
	}

	/// <summary>
	/// What the window keeps: the live settings, written to disk and applied. A failed write
	/// still keeps the values for the session and only logs a warning.
	/// </summary>
	public static void Save()
	{
		// Saved is updated before the write, so the values hold for the session even if the write
		// fails. It is a clone, so later edits to Live don't reach it.
		saved = Live.Clone();
		try
		{
			File.WriteAllText(FilePath, JsonUtility.ToJson(saved, true));
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			Debug.LogWarning("AudioConfig: " + FilePath + " could not be written: " + e.Message);
		}
		// The speaker mode follows Saved, not Live, so editing in the window doesn't change the
		// output until Save.
		ApplySpeakerMode();
	}

	/// <summary>
	/// Drop whatever the window changed without saving.
	/// </summary>
	public static void Restore()
	{
		// A new Live object replaces the old one. A reference to the old Live held elsewhere goes
		// on editing a detached copy.
		live = Saved.Clone();
	}

	// ============================================================================
	// SPEAKER MODES
	// ----------------------------------------------------------------------------
	// Mono 1 ch, Stereo 2 ch, Quad 4 ch, 5.0 5 ch, 5.1 6 ch and 7.1 8 ch.
	// ============================================================================

	/// <summary>
	/// The speaker modes that can be asked for, in the order the window lists them.
	/// </summary>
	static readonly AudioSpeakerMode[] Modes =
	{
		AudioSpeakerMode.Mono,
		AudioSpeakerMode.Stereo,
		AudioSpeakerMode.Quad,
		AudioSpeakerMode.Surround,
		AudioSpeakerMode.Mode5point1,
		AudioSpeakerMode.Mode7point1,
	};

	/// <summary>The number of channels <p_mode> drives.</summary>
	public static int Channels(AudioSpeakerMode p_mode)
	{
		switch (p_mode)
		{
			case AudioSpeakerMode.Mono:     return 1;
			case AudioSpeakerMode.Quad:     return 4;
			case AudioSpeakerMode.Surround: return 5;
			case AudioSpeakerMode.Mode5point1: return 6;
			case AudioSpeakerMode.Mode7point1: return 8;
			default: return 2; // Stereo, the engine's own default, and anything unheard of.
		}
	}

	/// <summary>The name the window shows a mode by.</summary>
	public static string Name(AudioSpeakerMode p_mode)
	{
		switch (p_mode)
		{
			case AudioSpeakerMode.Mono:        return "Mono";
			case AudioSpeakerMode.Quad:        return "Quad";
			case AudioSpeakerMode.Surround:    return "5.0";
			case AudioSpeakerMode.Mode5point1: return "5.1";
			case AudioSpeakerMode.Mode7point1: return "7.1";
			default: return "Stereo";
		}
	}

	/// <summary>
	/// The modes with no more channels than AudioSettings.driverCapabilities, in the order
	/// the window lists them.
	/// </summary>
	public static List<AudioSpeakerMode> AvailableModes()
	{
		// Example: a 5.1 driver has 6 channels, which allows Mono, Stereo, Quad, 5.0 and 5.1 but
		// not 7.1.
		int driverChannels = Channels(AudioSettings.driverCapabilities);
		var modes = new List<AudioSpeakerMode>();
		foreach (AudioSpeakerMode mode in Modes)
		{
			if (Channels(mode) <= driverChannels)
			{
				modes.Add(mode);
			}
		}
		return modes;
	}

	/// <summary>
	/// The mode the settings ask for, if it is available; otherwise the driver's own mode,
	/// or failing that the last available one.
	/// </summary>
	public static AudioSpeakerMode Wanted(Settings p_settings)
	{
		List<AudioSpeakerMode> available = AvailableModes();
		// The stored number is cast unchecked; any value not in the available list falls through
		// to the driver's mode.
		var wanted = (AudioSpeakerMode)p_settings.speakerMode;
		if (available.Contains(wanted))
		{
			return wanted;
		}
		AudioSpeakerMode driver = AudioSettings.driverCapabilities;
		// Channels never returns less than 1, so Mono is always available and the list is never
		// empty.
		return available.Contains(driver) ? driver : available[available.Count - 1];
	}

	static void ApplySpeakerMode()
	{
		AudioConfiguration configuration = AudioSettings.GetConfiguration();
		AudioSpeakerMode wanted = Wanted(Saved);
		Debug.Log("[AudioDiag] apply: current=" + configuration.speakerMode
			+ " wanted=" + wanted + " driver=" + AudioSettings.driverCapabilities);
		// Already in the wanted mode: no Reset, so the audio output isn't rebuilt.
		if (configuration.speakerMode == wanted)
		{
			return;
		}
		configuration.speakerMode = wanted;
		// Reset rebuilds the audio output with the new speaker mode.
		if (!AudioSettings.Reset(configuration))
		{
			Debug.LogWarning("AudioConfig: the " + Name(wanted) + " speaker setup couldn't be set");
		}
	}
}
