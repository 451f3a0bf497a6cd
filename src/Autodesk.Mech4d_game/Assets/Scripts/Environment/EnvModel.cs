/*
 * Loads named movement paths from records and runs scripted object behaviours on an integer clock,
 * scaling values by 1 << 16. PathTable keeps up to 64 parsed paths. TaskObject wraps SimNode moves
 * and rotations and offers lenient number parsing for task arguments. The spin, orbit, path and
 * ambient-sound tasks share one Run protocol: event 0 parses the text after the first ';' in
 * p_data and binds, event 1 advances from the clock, and the sound task stops on event 2.
 * PlayerSteering holds named control values and routes the local player's names through InputMap.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public static class PathTable
{
	public sealed class Path
	{
		public string Name;
		public Point[] Points;

		public int Count { get { return Points.Length; } }
	}

	public struct Point
	{
		public int X;
		public int Y;
		public int Z;
		public int Pitch;
		public int Heading;
		public int Roll;
		public int Duration;
	}

	public static readonly List<Path> g_paths = new List<Path>();

	public static void Reset()
	{
		g_paths.Clear();
	}

	public static bool LoadPathTable(BwdRecord p_record)
	{
		// A 0x48-byte header holds the name at 0x08, followed by seven 32-bit ints for each
		// 28-byte point. Example: Size 128 gives (128 - 72) / 28 = 2 points. A record shorter than
		// the header yields an empty path, while a full table or more than 64 points rejects the
		// record.
		int l_count = (p_record.Size - 0x48) / 28;
		if (g_paths.Count >= 64 || l_count > 64) return false;
		Path l_path = new Path
		{
			Name = p_record.Text(0x08),
			Points = new Point[Math.Max(l_count, 0)]
		};
		for (int i = 0; i < l_path.Points.Length; i++)
		{
			int o = 0x48 + i * 28;
			l_path.Points[i] = new Point
			{
				X = p_record.S32(o),
				Y = p_record.S32(o + 4),
				Z = p_record.S32(o + 8),
				Pitch = p_record.S32(o + 12),
				Heading = p_record.S32(o + 16),
				Roll = p_record.S32(o + 20),
				Duration = p_record.S32(o + 24)
			};
		}
		g_paths.Add(l_path);
		return true;
	}

	/// <summary>
	/// Searches only the first p_count entries, case-insensitively, and returns the earliest match
	/// or null.
	/// </summary>
	public static Path Find(string p_name, int p_count)
	{
		for (int i = 0; i < p_count && i < g_paths.Count; i++)
			if (string.Equals(g_paths[i].Name, p_name, StringComparison.OrdinalIgnoreCase)) return g_paths[i];
		return null;
	}
}

public static class TaskObject
{
	public static void SetPosition(Transform p_obj, long p_x, long p_y, long p_z)
	{
		SimNode l_nodes = SimNodes.Of(p_obj);
		if (l_nodes != null) l_nodes.SetLocalPosition(new FixVec(p_x, p_y, p_z));
	}

	public static void Move(Transform p_obj, long p_x, long p_y, long p_z)
	{
		SimNode l_nodes = SimNodes.Of(p_obj);
		if (l_nodes != null) l_nodes.MoveLocal(new FixVec(p_x, p_y, p_z));
	}

	public static void SetRotation(Transform p_obj, long p_x, long p_y, long p_z)
	{
		SimNode l_nodes = SimNodes.Of(p_obj);
		if (l_nodes != null) l_nodes.SetLocalRotation(SimRotation.Euler(p_x, p_y, p_z), Fixed.Rotation(p_x, p_y, p_z));
	}

	public static void Rotate(Transform p_obj, long p_x, long p_y, long p_z)
	{
		SimNode l_nodes = SimNodes.Of(p_obj);
		if (l_nodes != null) l_nodes.RotateLocal(SimRotation.Euler(p_x, p_y, p_z), Fixed.Rotation(p_x, p_y, p_z));
	}

	public static bool ScanFloat(string p_text, out float p_value)
	{
		string l_text = p_text.Trim();
		// Takes the longest run of sign, digit, point and exponent characters, then shortens it
		// until it parses in the invariant culture. Example: "2e" fails whole and parses as 2.
		// Text with no such leading character returns false with 0.
		int l_length = 0;
		while (l_length < l_text.Length && ("+-.eE".IndexOf(l_text[l_length]) >= 0 || char.IsDigit(l_text[l_length]))) l_length++;
		while (l_length > 0 && !float.TryParse(l_text.Substring(0, l_length), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float l_ignored)) l_length--;
		p_value = 0f;
		return l_length > 0 && float.TryParse(l_text.Substring(0, l_length), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p_value);
	}

	public static void ScanFloats(string p_text, float[] p_values)
	{
		string[] l_values = p_text.Split(',');
		// Fills slots in order and stops at the first bad field; ScanFloat leaves that slot at 0,
		// and later slots keep their old values.
		for (int i = 0; i < p_values.Length && i < l_values.Length; i++)
			if (!ScanFloat(l_values[i], out p_values[i])) break;
	}

	public static float Atan2(float p_x, float p_z)
	{
		// Returns degrees with x before z, so +z is 0 and +x is 90. Near-zero inputs skip the
		// library call: both zero give 45, zero x gives 0 or 180 by the sign of z, and zero z
		// gives plus or minus 90.
		if (Math.Abs(p_x) < 0.0000001f) return Math.Abs(p_z) < 0.0000001f ? 45f : p_z < 0f ? 180f : 0f;
		if (Math.Abs(p_z) < 0.0000001f) return p_x < 0f ? -90f : 90f;
		return Mathf.Atan2(p_x, p_z) * 57.29578f;
	}

	public static int Atoi(string p_text)
	{
		string l_text = p_text.TrimStart();
		// Reads an optional sign and then digits, ignoring the rest. "+12ab" gives 12, and a sign
		// or text with no digit gives 0.
		int l_length = l_text.Length > 0 && (l_text[0] == '-' || l_text[0] == '+') ? 1 : 0;
		int l_minimum = l_length;
		while (l_length < l_text.Length && char.IsDigit(l_text[l_length])) l_length++;
		return l_length == l_minimum ? 0 : int.Parse(l_text.Substring(0, l_length), System.Globalization.CultureInfo.InvariantCulture);
	}
}

public sealed class SpinTask : TimedTask
{
	private readonly Func<Transform> getObject;
	private long m_rateX, m_rateY, m_rateZ, m_period;
	private int m_lastClock;
	private bool m_bound;

	public SpinTask(Func<Transform> p_getObject)
	{
		getObject = p_getObject;
	}

	public override bool Run(int p_event, string p_data, int p_clock, int p_period)
	{
		switch (p_event)
		{
			case 0:
				// The data after ';' holds the x, y and z rates plus a period that is multiplied
				// by 181; a zero or missing period falls back to 181 << 16. Without a ';' the
				// previous settings and clock stay.
				int l_colon = p_data.IndexOf(';');
				if (l_colon >= 0)
				{
					float[] l_values = new float[4];
					TaskObject.ScanFloats(p_data.Substring(l_colon + 1), l_values);
					m_rateX = Fixed.FromFloatL(l_values[0]);
					m_rateY = Fixed.FromFloatL(l_values[1]);
					m_rateZ = Fixed.FromFloatL(l_values[2]);
					m_period = Fixed.FromFloatL(l_values[3] * 181f);
					if (m_period == 0) m_period = 181L << 16;
					m_lastClock = p_clock;
				}
				m_bound = getObject != null;
				return m_bound;
			case 1:
				Transform l_spin = m_bound ? getObject() : null;
				if (l_spin == null) return false;
				// The elapsed clock over the period as a fixed fraction, so each rate is the angle
				// turned per period. Example: elapsed time equal to the period gives 1 << 16 and
				// turns by the full rates.
				long l_scale = Fixed.Div16L((long)(p_clock - m_lastClock) << 16, m_period);
				long l_time = Fixed.Mul16L(l_scale, m_rateX);
				long l_y = Fixed.Mul16L(m_rateY, l_scale);
				long l_z = Fixed.Mul16L(m_rateZ, l_scale);
				m_lastClock = p_clock;
				TaskObject.Rotate(l_spin, l_time, l_y, l_z);
				return true;
			default:
				return true;
		}
	}
}

public sealed class OrbitTask : TimedTask
{
	private readonly Func<Transform> getObject;
	private long m_turnRate, m_speed, m_angle;
	private bool m_enabled;
	private int m_lastClock;
	private bool m_bound;

	public OrbitTask(Func<Transform> p_getObject)
	{
		getObject = p_getObject;
	}

	public override bool Run(int p_event, string p_data, int p_clock, int p_period)
	{
		switch (p_event)
		{
			case 0:
				m_enabled = false;
				int l_colon = p_data.IndexOf(';');
				if (l_colon >= 0)
				{
					string[] l_values = p_data.Substring(l_colon + 1).Split(',');
					float l_speed = 0f, l_time = 0f;
					int l_enabled = 0;
					// The fields are speed, time and an enable flag; the flag is read only when
					// the first two parse, and otherwise the orbit stays disabled.
					if (l_values.Length > 0 && TaskObject.ScanFloat(l_values[0], out l_speed) && l_values.Length > 1 && TaskObject.ScanFloat(l_values[1], out l_time) && l_values.Length > 2) l_enabled = TaskObject.Atoi(l_values[2]);
					// Per 181 clock units the object turns 360 / time degrees and travels 2π ×
					// speed / time. Example: time 2 gives 180 degrees per 181 units.
					m_turnRate = Fixed.FromFloatL((float)(360d / l_time));
					m_speed = Fixed.FromFloatL((float)(l_speed * Math.PI * 2.0 / l_time));
					m_enabled = l_enabled != 0;
					m_angle = 0L;
				}
				m_lastClock = p_clock;
				m_bound = getObject != null;
				return m_bound;
			case 1:
				if (!m_bound || !m_enabled) return false;
				Transform l_orbit = getObject();
				if (l_orbit == null) return false;
				// The cosine is taken as the sine a quarter turn ahead, with a full turn being 360
				// << 16.
				long l_cosine = Fixed.Sin(m_angle + (90L << 16));
				long l_sine = Fixed.Sin(m_angle);
				long l_scale = Fixed.Div16L((long)(p_clock - m_lastClock) << 16, 181L << 16);
				m_lastClock = p_clock;
				long l_step = Fixed.Mul16L(l_scale, m_speed);
				// Stepping along (cos, -sin) and then turning about y by the same amount the angle
				// advances traces a circle, with the object's heading following its path.
				long l_x = Fixed.Mul16L(l_step, l_cosine);
				long l_z = -Fixed.Mul16L(l_sine, l_step);
				TaskObject.Move(l_orbit, l_x, 0L, l_z);
				l_step = Fixed.Mul16L(m_turnRate, l_scale);
				TaskObject.Rotate(l_orbit, 0L, l_step, 0L);
				m_angle += l_step;
				m_angle %= 360L << 16;
				return true;
			default:
				return true;
		}
	}
}

public sealed class PathTask : TimedTask
{
	private readonly Func<Transform> getObject;
	private readonly int pathCount;
	private PathTable.Path m_path;
	private int m_mode;
	private bool m_rotate;
	private int m_startClock, m_duration;
	private FloatRamp m_x, m_y, m_z;
	private WrappedRamp m_pitch, m_heading, m_roll;
	private bool m_bound;
	const long RampTicks = 3558604L;
	const long Turn = 360L << 16;

	public PathTask(Func<Transform> p_getObject, int p_pathCount)
	{
		getObject = p_getObject;
		pathCount = p_pathCount;
	}

	void StartRamps(PathTable.Point p_point)
	{
		m_x.Start((long)p_point.X << 16, (long)p_point.X << 16, RampTicks);
		m_y.Start((long)p_point.Y << 16, (long)p_point.Y << 16, RampTicks);
		m_z.Start((long)p_point.Z << 16, (long)p_point.Z << 16, RampTicks);
		m_pitch.Start(0, 0, RampTicks, Turn);
		m_heading.Start(0, 0, RampTicks, Turn);
		m_roll.Start(0, 0, RampTicks, Turn);
	}

	bool Begin()
	{
		StartRamps(m_path.Points[0]);
		int l_duration = 0;
		for (int i = 0; i < m_path.Count; i++)
			l_duration += m_path.Points[i].Duration;
		m_duration = l_duration;
		m_bound = getObject != null;
		return m_bound;
	}

	public override bool Run(int p_event, string p_data, int p_clock, int p_period)
	{
		switch (p_event)
		{
			// Event -1 restarts the current path from the given clock without reparsing, keeping
			// the mode and the rotate flag.
			case -1:
				m_startClock = p_clock;
				return m_path == null || m_path.Count <= 0 || Begin();
			case 0:
				m_startClock = p_clock;
				int l_colon = p_data.IndexOf(';');
				if (l_colon >= 0)
				{
					string[] l_values = p_data.Substring(l_colon + 1).Split(',');
					string l_mode = l_values.Length > 0 ? l_values[0] : "";
					string l_space = l_values.Length > 1 ? l_values[1] : "";
					string l_name = l_values.Length > 2 ? l_values[2] : "";
					// The fields are mode, rotate flag and path name. "loop" is mode 0, "repeat"
					// is mode 1, and anything else is mode 2.
					if (string.Equals(l_mode, "loop", StringComparison.OrdinalIgnoreCase)) m_mode = 0;
					else if (string.Equals(l_mode, "repeat", StringComparison.OrdinalIgnoreCase)) m_mode = 1;
					else m_mode = 2;
					m_rotate = string.Equals(l_space, "rotate", StringComparison.OrdinalIgnoreCase);
					m_path = PathTable.Find(l_name, pathCount);
				}
				// With no matching path or an empty one it returns true without calling Begin, and
				// every later Step then returns false.
				return m_path == null || m_path.Count <= 0 || Begin();
			case 1:
				return Step(p_clock);
			default:
				return true;
		}
	}

	bool Step(int p_clock)
	{
		if (!m_bound || m_path == null) return false;
		Transform l_path = getObject();
		if (l_path == null) return false;
		PathTable.Path l_table = m_path;
		if (l_table.Count <= 1) return false;
		int l_time = p_clock - m_startClock;
		int l_end = 0;
		int l_start = 0;
		int l_point = 0;
		// Finds the segment whose running end time reaches the elapsed time. Example: durations
		// 10, 20, 30 and elapsed 25 stop at point 1 with start 10 and end 30. Elapsed time beyond
		// 60 leaves l_point equal to Count.
		while (l_point < l_table.Count)
		{
			l_start = l_end;
			l_end += l_table.Points[l_point].Duration;
			if (l_end >= l_time) break;
			l_point++;
		}
		if (l_point >= l_table.Count - 1)
		{
			// Reaching the last point ends mode 2 and restarts mode 1 at once with snapped ramps.
			// Loop mode wraps only after running past every point, carrying the overshoot into the
			// new start clock and snapping only the position ramps.
			if (m_mode == 2) return false;
			if (m_mode == 1)
			{
				l_point = 0;
				l_time = 0;
				m_startClock = p_clock;
				l_start = 0;
				l_end = l_table.Points[0].Duration;
				StartRamps(l_table.Points[0]);
				SimInterpolation.Touch(l_path, true, false, false);
			}
			else if (l_table.Count == l_point)
			{
				l_point = 0;
				l_time -= m_duration;
				m_startClock = p_clock - l_time;
				l_start = 0;
				l_end = l_table.Points[0].Duration;
				m_x.Start((long)l_table.Points[0].X << 16, (long)l_table.Points[0].X << 16, RampTicks);
				m_y.Start((long)l_table.Points[0].Y << 16, (long)l_table.Points[0].Y << 16, RampTicks);
				m_z.Start((long)l_table.Points[0].Z << 16, (long)l_table.Points[0].Z << 16, RampTicks);
				SimInterpolation.Touch(l_path, true, false, false);
			}
		}
		PathTable.Point l_from = l_table.Points[l_point];
		PathTable.Point l_to = l_table.Count - 1 == l_point ? l_table.Points[0] : l_table.Points[l_point + 1];
		// In loop mode the final segment turns toward point 0, but its position target stays at
		// the last point.
		PathTable.Point l_direction = m_mode == 0 && l_table.Count - 1 == l_point ? l_from : l_to;
		// The fraction of the current segment elapsed, scaled by 1 << 16; a zero-duration segment
		// gives 0. Example: start 10, elapsed 25 and duration 20 give 15 / 20, which is 49152.
		long l_scale = l_from.Duration != 0 ? Fixed.Div16L((long)(l_time - l_start) << 16, (long)l_from.Duration << 16) : 0L;
		m_x.Target = (l_direction.X - l_from.X) * l_scale + ((long)l_from.X << 16);
		m_y.Target = (l_direction.Y - l_from.Y) * l_scale + ((long)l_from.Y << 16);
		m_z.Target = (l_direction.Z - l_from.Z) * l_scale + ((long)l_from.Z << 16);
		long l_x = m_x.Update(), l_y = m_y.Update(), l_z = m_z.Update();
		TaskObject.SetPosition(l_path, l_x, l_y, l_z);
		long l_angle = (long)l_from.Heading << 16;
		if (m_rotate) l_angle += Fixed.Heading(l_to.X - l_from.X, l_to.Z - l_from.Z);
		Aim(ref m_heading, l_angle);
		l_angle = (long)l_from.Pitch << 16;
		if (m_rotate) l_angle -= Fixed.Asin(l_to.Y - l_from.Y);
		Aim(ref m_pitch, l_angle);
		Aim(ref m_roll, (long)l_from.Roll << 16);
		long l_pitch = m_pitch.Update(), l_heading = m_heading.Update(), l_roll = m_roll.Update();
		TaskObject.SetRotation(l_path, l_pitch, l_heading, l_roll);
		return true;
	}

	static void Aim(ref WrappedRamp p_ramp, long p_angle)
	{
		// Moves the ramp's value by whole turns until it lies within half a turn of the target, so
		// the ramp turns the short way. Example: value 350 and target 10 give a delta of -340,
		// then 20, so the value becomes -10.
		long l_delta = p_angle - p_ramp.Value;
		while (l_delta > Turn / 2) l_delta -= Turn;
		while (l_delta < -Turn / 2) l_delta += Turn;
		p_ramp.Target = p_angle;
		p_ramp.Value = p_angle - l_delta;
	}
}

public sealed class PlayerSteering
{
	public static PlayerSteering Local;
	private readonly Dictionary<string, int> values = new Dictionary<string, int>();
	private readonly bool local;

	public PlayerSteering(bool p_local)
	{
		local = p_local;
	}

	public bool IsLocal { get { return local; } }

	public int this[string p_name]
	{
		get
		{
			// For the local player, names that InputMap knows are read and written there.
			// Everything else lives in this instance's dictionary and reads 0 when unset.
			if (local && InputMap.Has(p_name)) return InputMap.Get(p_name);
			int l_value;
			return values.TryGetValue(p_name, out l_value) ? l_value : 0;
		}
		set
		{
			if (local && InputMap.Has(p_name)) InputMap.Set(p_name, value);
			else values[p_name] = value;
		}
	}

	public bool Pressed(string p_name)
	{
		return this[p_name] != 0;
	}
}

public sealed class AmbientSoundTask : TimedTask
{
	private const int Slots = 8;
	/// <summary>
	/// Shared by all instances, so at most eight ambient sources exist at once.
	/// </summary>
	private static readonly AudioSource[] s_slots = new AudioSource[Slots];
	private readonly Func<Transform> getObject;
	private readonly Func<string, int> findSound;
	private readonly MWImporter.MWArchive archive;
	private int m_range;
	private AudioSource m_source;
	private bool m_enabled, m_skip;
	private int m_id, m_slot = -1;

	public AmbientSoundTask(Func<Transform> p_getObject, Func<string, int> p_findSound, MWImporter.MWArchive p_archive)
	{
		getObject = p_getObject;
		findSound = p_findSound;
		archive = p_archive;
	}

	public override bool Run(int p_event, string p_data, int p_clock, int p_period)
	{
		switch (p_event)
		{
			case 0:
				m_slot = -1;
				m_source = null;
				m_skip = true;
				string l_voc = "";
				int l_colon = p_data.IndexOf(';');
				if (l_colon >= 0)
				{
					string[] l_values = p_data.Substring(l_colon + 1).Split(',');
					// The fields are range, sound name and enable flag, with the range multiplied
					// by 100. Split always yields a first field, and a blank one reads as 0.
					m_range = TaskObject.Atoi(l_values[0]) * 100;
					if (l_values.Length > 1) l_voc = l_values[1];
					m_enabled = l_values.Length > 2 && TaskObject.Atoi(l_values[2]) != 0;
				}
				m_id = findSound(l_voc);
				return getObject != null;
			case 1:
				if (getObject == null || !m_enabled)
				{
					Stop();
					return false;
				}
				Transform l_sound = getObject();
				if (l_sound == null)
				{
					Stop();
					return false;
				}
				Update(l_sound);
				return true;
			case 2:
				Stop();
				return true;
			default:
				return true;
		}
	}

	void Update(Transform p_obj)
	{
		bool l_new = false;
		if (m_skip)
		{
			m_skip = false;
			return;
		}
		float l_distance = (EffectSound.EyeUnits - SimNodes.Units(p_obj).ToFloat()).magnitude;
		if (m_range < l_distance)
		{
			Stop();
			return;
		}
		if (m_slot == -1 || m_source == null)
		{
			m_slot = -1;
			// A new source takes the first free slot and loops as a child of the object. A missing
			// clip gives the slot back until the next update.
			for (int i = 0; i < Slots; i++)
				if (s_slots[i] == null)
				{
					m_slot = i;
					break;
				}
			if (m_slot == -1) return;
			AudioClip l_clip = EffectSound.Clip(m_id, archive);
			if (l_clip == null)
			{
				m_slot = -1;
				return;
			}
			GameObject l_gameObject = new GameObject("Ambient sound " + m_id);
			l_gameObject.transform.SetParent(p_obj, false);
			m_source = l_gameObject.AddComponent<AudioSource>();
			m_source.clip = l_clip;
			m_source.loop = true;
			m_source.playOnAwake = false;
			AudioFalloff.Apply(m_source, m_range / 100f);
			s_slots[m_slot] = m_source;
			l_new = true;
		}
		// The distance volume only decides whether to keep playing. The source's own volume is the
		// effects scale divided by four, and its pitch resamples the clip to a random rate.
		int l_volume = EffectSound.GetDistanceVolume((int)l_distance);
		if (l_volume <= 0)
		{
			Stop();
			return;
		}
		m_source.volume = SoundConfig.EffectsScale / 4f;
		m_source.pitch = EffectSound.RandomSampleRate() / (float)m_source.clip.frequency;
		if (l_new || !m_source.isPlaying) m_source.Play();
	}

	void Stop()
	{
		if (m_source == null)
		{
			m_slot = -1;
			return;
		}
		UnityEngine.Object.Destroy(m_source.gameObject);
		s_slots[m_slot] = null;
		m_slot = -1;
		m_source = null;
	}
}
