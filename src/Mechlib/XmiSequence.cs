using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary> A sequence playing on the external MIDI synthesizer: one server thread walks every
/// playing sequence's events in real-time XMIDI ticks and sends them.
/// Note durations follow the note-on as variable-length counts, controller 116 opens a loop
/// and controller 117 closes one, and only a META of 2F is the end of a sequence. </summary>
public sealed class XmiSequence
{
	/// <summary> The transport tick rate of XMIDI, also the resolution of the delta-times. </summary>
	private const int TicksPerSecond = 120;

	/// <summary> The first of the controllers that are not sent. </summary>
	private const int ReservedControllers = 110;

	/// <summary> The deepest loop nesting. </summary>
	private const int MaxLoopDepth = 4;

	/// <summary> The volume of a channel (controller 7) a sequence starts on. </summary>
	private const int DefaultChannelVolume = 100;

	public enum State { Done, Playing, Stopped }

	private static readonly object gate = new object();
	private static readonly List<XmiSequence> active = new List<XmiSequence>();

	private struct Loop
	{
		public int Position;
		public int Remaining;
	}

	private struct PendingNote
	{
		public int Tick;
		public int Channel;
		public int Note;
	}

	private static Thread server;

	private readonly byte[] events;
	private readonly int start, end;

	private int position;
	private int tick;
	private int nextEventTick;

	/// <summary>
	/// One means a single play. EndOfSequence counts loopsLeft down from this.
	/// </summary>
	private int loopCount = 1;
	private int loopsLeft;
	private int loopDepth;

	private int volume = 127;
	private int rampFrom, rampTo;
	private int rampTicks, rampTick;

	private State state = State.Done;
	private bool released;

	private readonly List<PendingNote> pending = new List<PendingNote>();
	private readonly Loop[] loops = new Loop[MaxLoopDepth];
	private readonly int[] channelVolume = new int[16];

	private XmiSequence(byte[] p_data, int p_start, int p_end)
	{
		events = p_data;
		start = p_start;
		end = p_end;
	}

	/// <summary> The sequence with the given number (a FORM is number 0) in a file of one or more
	/// sequences, or null when there is none. </summary>
	public static XmiSequence Create(byte[] p_data, int p_sequenceNum)
	{
		if (p_data == null || !FindEvents(p_data, p_sequenceNum, out int at, out int size))
		{
			return null;
		}

		return new XmiSequence(p_data, at, at + size);
	}

	/// <summary> How many sequences are playing right now. </summary>
	public static int ActiveCount
	{
		get
		{
			lock (gate)
			{
				int count = 0;

				foreach (var sequence in active)
				{
					if (sequence.state == State.Playing)
					{
						count++;
					}
				}

				return count;
			}
		}
	}

	public State Status
	{
		get { lock (gate) { return state; } }
	}

	/// <summary> How many times the sequence plays when started or restarted. Zero plays
	/// forever. </summary>
	public void SetLoopCount(int p_loopCount)
	{
		lock (gate)
		{
			loopCount = p_loopCount;
			loopsLeft = p_loopCount;
		}
	}

	public void Start()
	{
		lock (gate)
		{
			if (released)
			{
				return;
			}

			// Silences notes left over from an earlier play before the position is reset.
			NotesOff();
			position = start;
			tick = 0;
			loopDepth = 0;
			loopsLeft = loopCount;

			for (int c = 0; c < 16; ++c)
			{
				channelVolume[c] = DefaultChannelVolume;
			}

			// Reads the first event's delay while tick is 0, so that event is due relative to the
			// start.
			ReadDelay();
			state = State.Playing;

			for (int c = 0; c < 16; ++c)
			{
				SendVolume(c);
			}

			if (!active.Contains(this))
			{
				active.Add(this);
			}

			EnsureServer();
		}
	}

	public void Stop()
	{
		lock (gate)
		{
			if (state != State.Playing)
			{
				return;
			}

			state = State.Stopped;
			NotesOff();
		}
	}

	public void Resume()
	{
		lock (gate)
		{
			if (state != State.Stopped || released)
			{
				return;
			}

			state = State.Playing;

			for (int c = 0; c < 16; ++c)
			{
				SendVolume(c);
			}
		}
	}

	public void Release()
	{
		lock (gate)
		{
			NotesOff();
			state = State.Done;
			released = true;
			// Once off the list the server never ticks this sequence again, and Start refuses it.
			active.Remove(this);
		}
	}

	/// <summary> Fade to the given volume over the given time. </summary>
	public void SetVolume(int p_volume, int p_milliseconds)
	{
		lock (gate)
		{
			p_volume = Math.Max(0, Math.Min(127, p_volume));
			// For example, 500 ms gives 60 ticks. Under about 9 ms rounds to 0 and sets the volume
			// at once.
			rampTicks = p_milliseconds * TicksPerSecond / 1000;

			if (rampTicks <= 0)
			{
				volume = p_volume;
				rampTicks = 0;

				if (state == State.Playing)
				{
					for (int c = 0; c < 16; ++c)
					{
						SendVolume(c);
					}
				}

				return;
			}

			// The ramp starts from the current volume, so a new fade during another carries on
			// from where that one is.
			rampFrom = volume;
			rampTo = p_volume;
			rampTick = 0;
		}
	}

	#region Server

	private static void EnsureServer()
	{
		if (server != null && server.IsAlive)
		{
			return;
		}

		server = new Thread(Serve) { IsBackground = true, Name = "XmiSequence", Priority = System.Threading.ThreadPriority.AboveNormal };
		server.Start();
	}

	private static void Serve()
	{
		try
		{
			ServeLoop();
		}
		catch (Exception e)
		{
			Debug.LogException(e);

			lock (gate)
			{
				server = null;
			}
		}
	}

	private static void ServeLoop()
	{
		// Every playing sequence is walked once for each tick that has passed since the last walk.
		Stopwatch clock = Stopwatch.StartNew();
		long idleTicks = 0;

		while (true)
		{
			// Stopwatch ticks converted to XMIDI ticks at 120 per second.
			long now = clock.ElapsedTicks * TicksPerSecond / Stopwatch.Frequency;

			lock (gate)
			{
				// The thread ends when nothing is active. server is cleared under the gate, so a
				// Start that follows creates a new one.
				if (active.Count == 0)
				{
					server = null;
					return;
				}

				// Never more than one second behind.
				if (now - idleTicks > TicksPerSecond)
				{
					idleTicks = now - TicksPerSecond;
				}

				// Each missed tick is run in turn, so events keep their spacing after a late
				// wake-up.
				while (idleTicks < now)
				{
					for (int i = active.Count - 1; i >= 0; --i)
					{
						if (active[i].state == State.Playing)
						{
							active[i].Tick();
						}
					}

					idleTicks++;
				}
			}

			// Sleeps outside the gate, so callers are not blocked between walks.
			Thread.Sleep(2);
		}
	}

	/// <summary> Run one tick. Called with the gate held. </summary>
	private void Tick()
	{
		if (rampTicks > 0)
		{
			rampTick++;
			// Linear, from 100 to 0 over 60 ticks: 50 at tick 30, exactly 0 at tick 60.
			int v = rampFrom + ((rampTo - rampFrom) * rampTick) / rampTicks;

			if (rampTick >= rampTicks)
			{
				rampTicks = 0;
			}

			if (v != volume)
			{
				volume = v;

				for (int c = 0; c < 16; ++c)
				{
					SendVolume(c);
				}
			}
		}

		// Note-off first, or a note re-struck right after its off could be cut.
		for (int i = pending.Count - 1; i >= 0; --i)
		{
			if (pending[i].Tick <= tick)
			{
				MidiOut.Send(0x80 | pending[i].Channel, pending[i].Note, 0);
				pending.RemoveAt(i);
			}
		}

		// Runs every event due this tick, so zero-delay events play together. The state test stops
		// at an end of sequence.
		while (state == State.Playing && nextEventTick <= tick)
		{
			RunEvent();
		}

		tick++;
	}

	private void ReadDelay()
	{
		int delay = 0;

		// Delay bytes are those below 0x80, summed: 0x7F 0x7F 0x02 is 256 ticks. None means no
		// delay.
		while (position < end && events[position] < 0x80)
		{
			delay += events[position++];
		}

		nextEventTick = tick + delay;
	}

	private void RunEvent()
	{
		if (position >= end)
		{
			EndOfSequence();
			return;
		}

		int status = events[position++];
		int channel = status & 0x0F;

		switch (status & 0xF0)
		{
			case 0x90: // note-on, its duration follows as a variable-length count
			{
				int note = Byte(), velocity = Byte(), duration = Count();
				MidiOut.Send(status, note, velocity);
				// The note-off is queued after this tick's pending scan, so a duration of 0 ends
				// the note on the next tick.
				pending.Add(new PendingNote { Tick = tick + duration, Channel = channel, Note = note });
				break;
			}
			case 0x80:
			case 0xA0:
			case 0xE0:
				MidiOut.Send(status, Byte(), Byte());
				break;
			case 0xB0:
				Controller(channel, Byte(), Byte());
				break;
			case 0xC0:
			case 0xD0:
				MidiOut.Send(status, Byte(), 0);
				break;
			default:
				if (status == 0xFF)
				{
					int type = Byte(), length = Count();
					// Meta data is skipped. Only type 2F ends the sequence.
					position += length;

					if (type == 0x2F)
					{
						EndOfSequence();
						return;
					}
				}
				else if (status == 0xF0 || status == 0xF7)
				{
					position += Count();
				}

				break;
		}

		ReadDelay();
	}

	/// <summary> Controllers 110 to 120, other than the loop controllers, are not sent. </summary>
	private void Controller(int p_channel, int p_controller, int p_value)
	{
		switch (p_controller)
		{
			case 7: // channel volume, scaled by the sequence's fade
				channelVolume[p_channel] = p_value;
				SendVolume(p_channel);
				break;

			case 116: // loop start: the loop starts on the event after this one
				if (loopDepth < MaxLoopDepth)
				{
					// Position is already past this controller's bytes. Starts beyond four deep
					// are ignored.
					loops[loopDepth++] = new Loop { Position = position, Remaining = p_value };
				}

				break;

			case 117: // loop end, for values of 64 and up; a count of 0 loops forever
			{
				if (p_value < 64 || loopDepth == 0)
				{
					break;
				}

				ref var loop = ref loops[loopDepth - 1];

				// A count of 3 plays the body three times: back twice, then the loop is popped on
				// the third end.
				if (loop.Remaining != 0 && --loop.Remaining == 0)
				{
					loopDepth--;
					break;
				}

				position = loop.Position;
				break;
			}

			default:
				if (p_controller >= ReservedControllers && p_controller <= 120)
				{
					break;
				}

				MidiOut.Send(0xB0 | p_channel, p_controller, p_value);
				break;
		}
	}

	private void EndOfSequence()
	{
		Debug.Log("XmiSequence: end of sequence, loops left " + loopsLeft);

		// A loop count of 0 restarts forever, and 2 plays the sequence twice. Pending notes keep
		// sounding over the restart.
		if (loopCount == 0 || --loopsLeft > 0)
		{
			position = start;
			loopDepth = 0;
			ReadDelay();
			return;
		}

		NotesOff();
		state = State.Done;
		active.Remove(this);
	}

	private void SendVolume(int p_channel)
	{
		// The channel's own volume scaled by the fade: 100 at a fade of 64 sends 50.
		MidiOut.Send(0xB0 | p_channel, 7, (channelVolume[p_channel] * volume) / 127);
	}

	private void NotesOff()
	{
		foreach (var note in pending)
		{
			MidiOut.Send(0x80 | note.Channel, note.Note, 0);
		}

		pending.Clear();

		for (int c = 0; c < 16; ++c)
		{
			MidiOut.Send(0xB0 | c, 64, 0); // hold pedal off, or notes never stop
		}
	}

	private int Byte()
	{
		// Past the end it reads 0, so a cut-off event ends instead of throwing.
		return position < end ? events[position++] : 0;
	}

	/// <summary> A variable-length number, at most four bytes, seven bits each, the high bit set
	/// on all but the last. </summary>
	private int Count()
	{
		int value = 0;

		// For example, 0x81 0x00 is 128. The loop also stops at the end of the data.
		for (int n = 0; n < 4 && position < end; ++n)
		{
			int b = events[position++];
			value = (value << 7) | (b & 0x7F);

			if ((b & 0x80) == 0)
			{
				break;
			}
		}

		return value;
	}

	#endregion

	#region IFF

	/// <summary> The EVNT chunk of the sequence with the given number: a FORM is number 0,
	/// a CAT holds sequences one after the other. </summary>
	private static bool FindEvents(byte[] p_data, int p_sequenceNum, out int r_at, out int r_size)
	{
		r_at = r_size = 0;
		int at = 0;

		// The XDIR form only indexes the file. It is skipped to reach the CAT.
		if (Is(p_data, at, "FORM") && Is(p_data, at + 8, "XDIR")) // the index of a multi-sequence file
		{
			at += 8 + Even(BigEndian(p_data, at + 4));
		}

		if (Is(p_data, at, "CAT ") && Is(p_data, at + 8, "XMID"))
		{
			// Clamped, so a CAT length larger than the file can't read past it.
			int end = Math.Min(p_data.Length, at + 8 + BigEndian(p_data, at + 4));
			at += 12;
			int sequenceNum = 0;

			// Each entry is a FORM XMID. Its chunks start 12 bytes in, past the header and form
			// type.
			while (at + 12 <= end)
			{
				int length = BigEndian(p_data, at + 4);

				if (sequenceNum == p_sequenceNum)
				{
					return FindChunk(p_data, at + 12, at + 8 + length, "EVNT", out r_at, out r_size);
				}

				at += 8 + Even(length);
				sequenceNum++;
			}

			return false;
		}

		return p_sequenceNum == 0
			&& Is(p_data, at, "FORM") && Is(p_data, at + 8, "XMID")
			&& FindChunk(p_data, at + 12, at + 8 + BigEndian(p_data, at + 4), "EVNT", out r_at, out r_size);
	}

	private static bool FindChunk(byte[] p_data, int p_at, int p_end, string p_id, out int r_at, out int r_size)
	{
		p_end = Math.Min(p_end, p_data.Length);

		while (p_at + 8 <= p_end)
		{
			int length = BigEndian(p_data, p_at + 4);

			if (Is(p_data, p_at, p_id))
			{
				r_at = p_at + 8;
				// Clamped to the parent's end, so a chunk length too large can't run past the
				// data.
				r_size = Math.Min(length, p_end - r_at);
				return true;
			}

			p_at += 8 + Even(length);
		}

		r_at = r_size = 0;
		return false;
	}

	private static bool Is(byte[] p_data, int p_at, string p_id)
	{
		if (p_at + 4 > p_data.Length)
		{
			return false;
		}

		for (int i = 0; i < 4; ++i)
		{
			if (p_data[p_at + i] != p_id[i])
			{
				return false;
			}
		}

		return true;
	}

	private static int BigEndian(byte[] p_data, int p_at)
	{
		// Reads past the end give a length of 0.
		return p_at + 4 > p_data.Length ? 0
			: (p_data[p_at] << 24) | (p_data[p_at + 1] << 16) | (p_data[p_at + 2] << 8) | p_data[p_at + 3];
	}

	private static int Even(int p_size)
	{
		// IFF chunks are padded to an even length: 5 becomes 6, 6 stays 6.
		return p_size + 1 & ~1;
	}

	#endregion
}
