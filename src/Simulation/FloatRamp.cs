/// <summary>
/// Max change per time is evaluated at 16 bit fixed point precision.
/// </summary>
public struct FloatRamp
{
    public long Target;
    public long Value;
    public long Duration;
    public int Time;

    /// <summary>
    /// Starts the ramp and tells whether there is anything to evaluate afterwards.
    /// </summary>
    public bool Start(long p_target, long p_value, long p_duration)
    {
        Target = p_target;
        Value = p_value;
        Duration = p_duration;
        Time = SimClock.Current;
        return Duration > 0;
    }

    public long Update()
    {
        long delta = Target - Value;

        if (delta != 0)
        {
            // Time resets on each Update, so each step scales the remaining distance by the time
            // since the last call.
            long step = Fixed.Div16L(delta * (SimClock.Current - Time), Duration);

            // A step that reaches or passes the target snaps to it exactly.
            if ((delta < 0 && step <= delta) || (delta > 0 && step >= delta))
            {
                Value = Target;
            }
            else
            {
                Value += step;
            }
        }

        Time = SimClock.Current;

        return Value;
    }
}
