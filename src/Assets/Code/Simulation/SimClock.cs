/*
 * Keeps simulation time in ticks, 181 per second, run in fixed steps of 18 ticks. Advance turns
 * wall time into a fractional render target, measured from the first call minus dropped backlog,
 * or accumulated at Rate when NetDriven. Callers Step while StepDue, and Alpha gives the fraction
 * of the next step for interpolation. JumpTo, SetCurrent and Restart move time discontinuously and
 * bump Generation; TimedTask holds the timing fields of a periodic task.
 */
using System;
using UnityEngine;

public static class SimClock
{
    public const int TicksPerSecond = 181;

    public const int StepTicks = 18;

    /// <summary>
    /// -1 until the first Advance records the origin time.
    /// </summary>
    private static double s_origin = -1;

    public static double Rate = 1;

    public static bool NetDriven;

    public static bool Held;

    public static int Generation { get; private set; }

    public static int Current { get; private set; }

    public static int Delta { get; private set; }

    private static double s_target;

    private static double s_lastTarget;

    /// <summary>
    /// Ticks removed by DropBacklog, subtracted from the wall-time target so that it does not jump
    /// back.
    /// </summary>
    private static double s_dropped;

    public static float Alpha
    {
        // Example: target 100 and Current 90 give 10 / 18 ≈ 0.56, clamped to 0..1.
        get { return Mathf.Clamp01((float)((s_target - Current) / StepTicks)); }
    }

    public static float RenderTicks
    {
        get { return (float)s_target; }
    }

    public static float FrameDelta { get; private set; }

    public static int RenderClock
    {
        get { return (int)s_target; }
    }

    public static int FrameTicks { get; private set; }

    private static double s_lastNow = -1;

    public static void Restart()
    {
        double origin = 0, dropped = 0, last = 0;
        s_origin = -1;
        s_dropped = dropped;
        s_lastTarget = last;
        s_target = origin;
        s_lastNow = -1;
        Current = 0;
        Delta = 0;
        FrameDelta = 0;
        FrameTicks = 0;
        Generation++;
    }

    public static void Advance()
    {
        Advance(Time.timeAsDouble);
    }

    /// <summary>
    /// Example off the net: half a second after the origin the target is 90.5 ticks; when
    /// NetDriven, it instead grows by elapsed time × 181 × Rate.
    /// </summary>
    public static void Advance(double p_now)
    {
        if (s_origin < 0)
        {
            // First call.
            s_origin = p_now;
        }

        if (NetDriven)
        {
            if (s_lastNow < 0)
            {
                s_lastNow = p_now;
            }

            s_target += (p_now - s_lastNow) * TicksPerSecond * Rate;
            s_lastNow = p_now;
        }
        else
        {
            s_target = (p_now - s_origin) * TicksPerSecond - s_dropped;
        }

        // FrameTicks counts the whole tick boundaries crossed this frame and is never negative.
        FrameDelta = (float)Math.Max(0, s_target - s_lastTarget);
        FrameTicks = Math.Max(0, (int)s_target - (int)s_lastTarget);
        s_lastTarget = s_target;
    }

    public static bool StepDue
    {
        // Example: with Current 72, a step is due once the target reaches 90.
        get { return !Held && s_target >= Current + StepTicks; }
    }

    /// <summary>
    /// The tick is floored to a multiple of StepTicks: 40 becomes 36, and -5 gives (-5 + 18) % 18 =
    /// 13 and so becomes -18.
    /// </summary>
    public static void JumpTo(int p_tick)
    {
        // Floored, never truncated.
        p_tick -= ((p_tick % StepTicks) + StepTicks) % StepTicks;
        Current = p_tick;
        s_target = s_lastTarget = p_tick;
        Generation++;
    }

    public static void EndNet()
    {
        NetDriven = Held = false;
        Rate = 1;
        s_lastNow = -1;
    }

    public static void SetCurrent(int p_tick)
    {
        Current = p_tick;
        s_target = s_lastTarget = p_tick;
        Delta = StepTicks;
        Generation++;
    }

    public static void SetStepClock(int p_tick)
    {
        Current = p_tick;
        Delta = StepTicks;
    }

    /// <summary>
    /// Clamps the render target to between Current and just under Current + StepTicks.
    /// </summary>
    public static void FollowSteps()
    {
        if (s_target < Current)
        {
            s_target = s_lastTarget = Current;
        }

        if (s_target > Current + StepTicks - 0.001)
        {
            s_target = Current + StepTicks - 0.001;
        }
    }

    public static void Step()
    {
        Current += StepTicks;
        Delta = StepTicks;
    }

    /// <summary>
    /// Drops whole steps of backlog. Example: target 100 with Current 36 is a backlog of 64, so 54
    /// ticks are dropped; the target becomes 46, no step is due, and Alpha is 10 / 18.
    /// </summary>
    public static void DropBacklog()
    {
        double backlog = s_target - Current;
        if (backlog < StepTicks)
        {
            return;
        }

        double dropped = backlog - backlog % StepTicks;
        s_dropped += dropped;
        s_target -= dropped;
        s_lastTarget -= dropped;
    }
}

public abstract class TimedTask
{
    public int Period;

    public int NextTime;

    public int LastTime;

    public abstract bool Run(int p_event, string p_data, int p_clock, int p_period);

    protected TimedTask()
    {
    }
}
