/// <summary>
/// Like FloatRamp, but the value wraps at Period and moves the short way around: from Period - 1 to 1 is a step
/// of two, not Period - 2.
/// </summary>
public struct WrappedRamp
{
    public long Target;
    public long Value;
    public long Duration;
    public long Period;
    public int Time;

    public bool Start(long p_target, long p_value, long p_duration, long p_period)
    {
        Target = p_target;
        Value = p_value;
        Duration = p_duration;
        Time = SimClock.Current;
        Period = p_period;
        return Duration > 0;
    }

    public long Update()
    {
        long half = Period / 2;

        long delta = Target - Value;
        // The C# remainder keeps the sign, so delta lies between -Period and Period before folding
        // to the short way. With Period 360, going from 359 to 1 gives +2.
        delta %= Period;

        if (delta > half)
        {
            delta -= Period;
        }
        else if (delta < -half)
        {
            delta += Period;
        }

        long step = Fixed.Div16L(delta * (SimClock.Current - Time), Duration);

        if ((delta < 0 && step <= delta) || (delta > 0 && step >= delta))
        {
            Value = Target;
        }
        else
        {
            Value += step;
        }

        // Value keeps its sign too, so -1 can stand for Period - 1.
        Value %= Period;

        Time = SimClock.Current;

        return Value;
    }
}
