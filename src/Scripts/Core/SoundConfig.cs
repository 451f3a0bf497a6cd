using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The game's sound settings: get, preview, apply and restore for the settings dialog, plus the
/// mw2snd.cfg save. The effect/cockpit/music levels live in {@link AudioConfig}, the single source
/// of the multipliers the mixer binds; this class keeps the cfg block (a live and a saved copy)
/// with the speech and music flags.
///
/// Settings: 0 effects, 1 voice volume, 2 music, 3 the block's first word, 4 speech on/off.
/// Flag bits in SimFlags: 2 speech, 4 and 8 music.
/// </summary>
public static class SoundConfig
{
	/// <summary>The 60-byte save: eleven LE dwords then a 16-byte driver name.</summary>
	private const string FileName = "mw2snd.cfg";

	/// <summary>Reset on each play-mode start: Live and Saved seeded to the defaults.</summary>
	[RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics ()
	{
		// Static fields can outlive a play session when domain reload is off. This reseeds both
		// copies so each session starts from the defaults rather than the last session's edits.
		Live = Block.Defaults ();
		Saved = Block.Defaults ();
	}

	// --- The sliders ---------------------------------------------------------

	/// <summary>The effects level, {@link AudioConfig.Live}.effects — what the mixer multiplies.</summary>
	public static float EffectsScale
	{
		get
		{
			return AudioConfig.Live.effects;
		}
	}

	/// <summary>The voice level, {@link AudioConfig.Live}.cockpit.</summary>
	public static float VoiceScale
	{
		get
		{
			return AudioConfig.Live.cockpit;
		}
	}

	/// <summary>The music level, {@link AudioConfig.Live}.redbook.</summary>
	public static float MusicScale
	{
		get
		{
			return AudioConfig.Live.redbook;
		}
	}

	/// <summary>The MIDI level, {@link AudioConfig.Live}.midi.</summary>
	public static float MidiScale
	{
		get
		{
			return AudioConfig.Live.midi;
		}
	}

	/// <summary>Scale to slider value: round(scale × 65536).</summary>
	private static int Fixed (float p_scale)
	{
		// Levels travel as 16.16 fixed point: 1.0 gives 65536 and 0.5 gives 32768.
		return Mathf.RoundToInt (p_scale * 65536.0f);
	}

	/// <summary>Slider value to scale: clamp(value / 65536, 0, 1).</summary>
	private static float Scale (int p_value)
	{
		// Out-of-range values are clamped, so 98304 gives 1.0 and any negative value gives 0.
		return Mathf.Clamp01 (p_value / 65536.0f);
	}

	/// <summary>The speech bit (bit 1) of the live flags.</summary>
	public static bool SpeechOn
	{
		get
		{
			return (Live.SimFlags & 2) != 0;
		}
	}

	// --- The setting convention ------------------------------------------------

	/// <summary>The live setting (0 effects, 1 voice, 2 music, 3 the block's first word,
	/// 4 speech on/off).</summary>
	public static int GetSoundSetting (int p_setting)
	{
		switch (p_setting)
		{
			case 3:
				// The first word is passed through raw, with no fixed-point conversion.
				return Live.Unk0x00;
			case 0:
				return Fixed (EffectsScale);
			case 1:
				return Fixed (VoiceScale);
			case 2:
				// Reading the music setting sets bit 8 and leaves a started but paused track, so
				// the music preview's Resume has a track even when the level was not zero.
				Live.SimFlags |= 8;
				MissionMusic.Start ();
				MissionMusic.Pause ();
				return Fixed (MusicScale);
			case 4:
				return SpeechOn ? 1 : 0;
			default:
				return 0;
		}
	}

	/// <summary>The slider drag preview: the change applies at once; the music preview restarts
	/// the music only when the level rises from zero.</summary>
	public static void PreviewSoundSetting (int p_setting, int p_value)
	{
		// Unknown settings return before the music pause below, so they change nothing.
		if (p_setting < 0 || p_setting > 4)
		{
			return;
		}

		// Previewing anything but music pauses the music; only the music preview resumes it.
		if (p_setting != 2)
		{
			MissionMusic.Pause ();
		}

		switch (p_setting)
		{
			case 3:
				Live.Unk0x00 = p_value;
				break;
			case 0:
			{
				// A changed effects level plays a cockpit sample at the new volume.
				int before = Fixed (EffectsScale);

				AudioConfig.Live.effects = Scale (p_value);

				// The levels are compared in slider units, so a drag that rounds to the current
				// value plays no sample.
				if (p_value != before)
				{
					CockpitSound.PlaySample (SoundIds.Of (210), 100, EffectsScale, 0x40, 592);
				}

				break;
			}
			case 1:
			{
				// A changed voice level plays the voice volume test.
				int before = Fixed (VoiceScale);

				AudioConfig.Live.cockpit = Scale (p_value);

				// The speech bit follows the voice level, so a zero level turns speech off.
				if (p_value != 0)
				{
					Live.SimFlags |= 2;
				}
				else
				{
					Live.SimFlags &= ~2;
				}

				if (p_value != before)
				{
					MissionSpeech.PlayVoiceVolumeTest ();
				}

				break;
			}
			case 2:
			{
				int before = Fixed (MusicScale);
				AudioConfig.Live.redbook = Scale (p_value);

				// A fresh start on the first audible rise; the playing track follows the level.
				if (p_value != before && before == 0)
				{
					MissionMusic.Start ();
				}

				MissionMusic.Resume ();
				break;
			}
		}
	}

	/// <summary>Apply a setting (dialog OK): the level goes to {@link AudioConfig} and is saved;
	/// the flags follow it.</summary>
	public static void SetSoundSetting (int p_setting, int p_value)
	{
		switch (p_setting)
		{
			case 3:
				// Setting 3 writes the live and the saved copy in one step.
				Saved.Unk0x00 = Live.Unk0x00 = p_value;
				break;
			case 0:
			{
				AudioConfig.Live.effects = Scale (p_value);
				AudioConfig.Save ();
				break;
			}
			case 1:
			{
				AudioConfig.Live.cockpit = Scale (p_value);
				AudioConfig.Save ();

				// Only the live speech bit changes here; the saved one changes through setting 4.
				if (p_value != 0)
				{
					Live.SimFlags |= 2;
				}
				else
				{
					Live.SimFlags &= ~2;
				}

				break;
			}
			case 2:
			{
				AudioConfig.Live.redbook = Scale (p_value);
				AudioConfig.Save ();

				// Zero stops the music and clears the music bits; otherwise they are set.
				if (p_value != 0)
				{
					// 12 covers both music bits, 4 and 8.
					Saved.SimFlags |= 12;
					MissionMusic.Pause ();
				}
				else
				{
					Saved.SimFlags &= ~12;
					MissionMusic.Stop ();
				}

				// The whole flag word is copied, so a live-only bit, such as a speech bit set by
				// setting 1, gives way to the saved one.
				Live.SimFlags = Saved.SimFlags;
				break;
			}
			case 4:
			{
				if (p_value != 0)
				{
					Saved.SimFlags |= 2;
				}
				else
				{
					Saved.SimFlags &= ~2;
				}

				Live.SimFlags = Saved.SimFlags;
				break;
			}
		}
	}

	/// <summary>Revert the current setting to the saved value (the dialog's Default button).</summary>
	public static void RestoreSoundSetting (int p_setting)
	{
		switch (p_setting)
		{
			case 3:
				Live.Unk0x00 = Saved.Unk0x00;
				break;
			case 0:
				AudioConfig.Live.effects = AudioConfig.Saved.effects;
				break;
			case 1:
			{
				// The volume restore plus the matching speech bit.
				AudioConfig.Live.cockpit = AudioConfig.Saved.cockpit;

				// Only an exact zero counts as off; any nonzero saved level turns speech back on.
				if (AudioConfig.Live.cockpit != 0.0f)
				{
					Live.SimFlags |= 2;
				}
				else
				{
					Live.SimFlags &= ~2;
				}

				break;
			}
			case 2:
			{
				AudioConfig.Live.redbook = AudioConfig.Saved.redbook;

				if (AudioConfig.Live.redbook != 0.0f)
				{
					Live.SimFlags |= 12;
					MissionMusic.Pause ();
				}
				else
				{
					Live.SimFlags &= ~12;
					MissionMusic.Stop ();
				}

				break;
			}
			case 4:
			{
				// This restores the whole flag word, not just the speech bit.
				Live.SimFlags = Saved.SimFlags;
				break;
			}
		}
	}

	// --- The cfg block -----------------------------------------------------------

	/// <summary>The save layout: 11 DWORD fields then the 16-byte driver name. Fields this port
	/// doesn't use keep their saved/default values so the file round-trips.</summary>
	public sealed class Block
	{
		public int Unk0x00;
		public int EffectsVolume;
		public int VoiceVolume;
		public int MidiVolume;
		public int SimFlags;
		public int ObjectTextmaps;
		public int TerrainTextmaps;
		public int DisplayDetail;
		public int ObjectDensity;
		public int ExplosionChunks;
		public int DisplayBrightness;
		public byte[] VideoDriver = new byte[16];

		public Block Copy ()
		{
			// MemberwiseClone alone would share the driver array between copies; cloning it keeps
			// Live edits out of Saved.
			Block copy = (Block)MemberwiseClone ();
			copy.VideoDriver = (byte[])VideoDriver.Clone ();
			return copy;
		}

		public static Block Defaults ()
		{
			// 65536 is a level of 1.0 in slider units. The flags start with speech (2) and music
			// bit 8 on.
			return new Block
			{
				Unk0x00 = 65536,
				EffectsVolume = 65536,
				VoiceVolume = 65536,
				MidiVolume = 65536,
				SimFlags = 8 | 2 | 1,
				ObjectTextmaps = 1,
				TerrainTextmaps = 1,
				DisplayDetail = 1,
				ObjectDensity = 1,
				ExplosionChunks = 1,
				DisplayBrightness = 9,
				VideoDriver = Driver ("mcga.dll")
			};
		}

		private static byte[] Driver (string p_name)
		{
			byte[] name = new byte[16];
			// The name is zero-padded to 16 bytes. A name longer than 16 bytes makes CopyTo throw.
			Encoding.ASCII.GetBytes (p_name).CopyTo (name, 0);
			return name;
		}
	}

	// --- Persistence ---------------------------------------------------------------

	public static Block Live = Block.Defaults ();
	public static Block Saved = Block.Defaults ();

	// Reads the saved file, else the install's copy; an unreadable file counts as missing, not a crash.
	public static void Load ()
	{
		byte[] data = null;

		// The per-sim file wins over the install copy. The first path that exists ends the search,
		// and a read error moves on to the next path.
		foreach (string path in new string[] { GameFiles.SimFile(FileName), GameFiles.Locate (FileName) })
		{
			try
			{
				if (GameFs.FileExists (path))
				{
					data = GameFs.ReadAllBytes (path);
					break;
				}
			}
			catch (System.Exception exc) when (exc is System.IO.IOException || exc is System.UnauthorizedAccessException)
			{
			}
		}

		// A file under 44 bytes lacks the eleven dwords and falls back to the defaults. Exactly 44
		// bytes parses with the driver name left zero-filled.
		Saved = (data == null || data.Length < 44) ? Block.Defaults () : Parse (data);
		// The speech and music bits follow the saved voice and music levels.
		Saved.SimFlags = AudioConfig.Saved.cockpit > 0.0f ? Saved.SimFlags | 2 : Saved.SimFlags & ~2;
		Saved.SimFlags = AudioConfig.Saved.redbook > 0.0f ? Saved.SimFlags | 8 | 4 : Saved.SimFlags & ~12;
		// Live starts as a separate copy, so previews leave Saved untouched until an apply.
		Live = Saved.Copy ();
	}

	// A write failure is no user problem — the settings just won't persist.
	public static void Save ()
	{
		Block saved = Saved;
		int[] fields = new int[]
		{
			saved.Unk0x00,
			saved.EffectsVolume,
			saved.VoiceVolume,
			saved.MidiVolume,
			saved.SimFlags,
			saved.ObjectTextmaps,
			saved.TerrainTextmaps,
			saved.DisplayDetail,
			saved.ObjectDensity,
			saved.ExplosionChunks,
			saved.DisplayBrightness
		};

		byte[] data = new byte[44 + 16];

		for (int i = 0; i < fields.Length; i++)
		{
			// Field i lands at byte i × 4, so SimFlags (index 4) goes to 0x10, the offset Parse
			// reads it from.
			BitConverter.GetBytes (fields[i]).CopyTo (data, i * 4);
		}

		// A driver array shorter than 16 bytes leaves the rest of the name zero; a longer one is
		// cut at 16.
		Array.Copy (saved.VideoDriver, 0, data, 44, Math.Min (16, saved.VideoDriver.Length));

		try
		{
			File.WriteAllBytes (GameFiles.SimFile (FileName), data);
		}
		catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
		{
			// This is only a warning; Saved still holds the values in memory.
			Debug.LogWarning ("SoundConfig: " + FileName + " not written: " + exc.Message);
		}
	}

	private static Block Parse (byte[] p_data)
	{
		int At (int p_at)
		{
			// A field past the end reads as 0. Load only parses 44 bytes or more, so all eleven
			// fields are present there.
			return p_at + 4 <= p_data.Length ? BitConverter.ToInt32 (p_data, p_at) : 0;
		}

		Block block = new Block
		{
			Unk0x00 = At (0x00),
			EffectsVolume = At (0x04),
			VoiceVolume = At (0x08),
			MidiVolume = At (0x0C),
			SimFlags = At (0x10),
			ObjectTextmaps = At (0x14),
			TerrainTextmaps = At (0x18),
			DisplayDetail = At (0x1C),
			ObjectDensity = At (0x20),
			ExplosionChunks = At (0x24),
			DisplayBrightness = At (0x28)
		};

		if (p_data.Length > 44)
		{
			// Up to 16 name bytes follow the dwords; a shorter tail leaves the rest of the name
			// zero.
			Array.Copy (p_data, 44, block.VideoDriver, 0, Math.Min (16, p_data.Length - 44));
		}

		return block;
	}
}
