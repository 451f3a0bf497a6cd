using System.Collections.Generic;

/// <summary>Tasks run on the simulation clock, each at its own period.</summary>
public sealed class TimedTaskList
{
	private const int MsgStart = 0;
	private const int MsgTick = 1;
	private const int MsgStop = 2;
	private const int MsgSignal = -1;

	private readonly List<TimedTask> tasks = new List<TimedTask>();

	/// <summary>Add a task and give it its start call; a task that declines it is dropped and null is returned.</summary>
	public TimedTask Create(TimedTask p_task, int p_period, string p_data)
	{
		p_task.Period = p_period;
		p_task.LastTime = SimClock.Current;
		// Due at once: the first tick comes on the next Run.
		p_task.NextTime = p_task.LastTime;
		// Newest first, and listed already during its start call.
		tasks.Insert(0, p_task);
		if (!p_task.Run(MsgStart, p_data, SimClock.Current, p_period))
		{
			tasks.Remove(p_task);
			return null;
		}
		return p_task;
	}

	/// <summary>Tick every task that is due; a task that returns false is dropped.</summary>
	public void Run()
	{
		int now = SimClock.Current;
		for (int i = 0; i < tasks.Count; i++)
		{
			TimedTask task = tasks[i];
			if (task.NextTime > now)
				continue;
			// Rescheduled from now rather than from the missed time, so a late task runs once, not
			// once per missed period.
			task.NextTime = task.Period + now;
			if (!task.Run(MsgTick, null, now, task.Period))
			{
				tasks.RemoveAt(i);
				// Stays on the index that the next task shifted into.
				i--;
			}
			else
				task.LastTime = now;
		}
	}

	/// <summary>Drop every task without notifying it.</summary>
	public void Clear()
	{
		tasks.Clear();
	}

	/// <summary>Give every task its stop call, then drop them all.</summary>
	public void RemoveAll()
	{
		for (int i = 0; i < tasks.Count; i++)
			tasks[i].Run(MsgStop, null, SimClock.Current, tasks[i].Period);
		tasks.Clear();
	}

	/// <summary>Send every task the signal call.</summary>
	public void Signal()
	{
		for (int i = 0; i < tasks.Count; i++)
			tasks[i].Run(MsgSignal, null, SimClock.Current, tasks[i].Period);
	}
}
