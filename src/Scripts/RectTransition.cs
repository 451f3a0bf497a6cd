// A two-pane transition: eases an output pane between two panes, either on
// both axes at once or one axis after the other, including the reverse
// direction.
public sealed class RectTransition
{
    public const int AxisBoth = 0;
    public const int AxisHorizontal = 1;
    public const int AxisVertical = 2;

    /// <summary>
    /// Duration uses the same tick units that SimClock.FrameTicks adds to Elapsed on each update.
    /// </summary>
    public int Duration;
    public Pane First;
    public Pane Second;
    public Pane Out;
    /// <summary>
    /// Start sets Active and clears WasActive, so the next update snaps to the start pane before it
    /// begins easing.
    /// </summary>
    public bool Active;
    public bool WasActive;
    public int Elapsed;

    // Several consumers can share one transition's running state; a
    // consumer passes the shared descriptor here.
    readonly RectTransition state;

    /// <summary>
    /// When p_state is given, Active, WasActive and Elapsed are read and written on that shared
    /// instance. First, Second, Duration and Out stay per consumer.
    /// </summary>
    public RectTransition(int p_duration, Pane p_first, Pane p_second, RectTransition p_state = null)
    {
        Duration = p_duration;
        First = p_first;
        Second = p_second;
        state = p_state;
    }

    RectTransition State { get { return state ?? this; } }

    public void Start()
    {
        State.Active = true;
        State.WasActive = false;
    }

    public void Stop()
    {
        State.Active = false;
        State.WasActive = false;
    }

    public int StateElapsed
    {
        get { return State.Elapsed; }
        set { State.Elapsed = value; }
    }

    /// <summary>
    /// p_t is a Q16 fraction from 0 to One. Only the chosen axes are written and the rest keep
    /// p_out's values; since Pane is a struct, p_out is a copy.
    /// </summary>
    public static Pane Lerp(Pane p_from, Pane p_to, Pane p_out, int p_t, int p_axis)
    {
        if (p_axis != AxisVertical)
        {
            p_out.X0 = p_from.X0 + Fixed.Mul16(p_t, p_to.X0 - p_from.X0);
            p_out.X1 = p_from.X1 + Fixed.Mul16(p_t, p_to.X1 - p_from.X1);
        }

        if (p_axis != AxisHorizontal)
        {
            p_out.Y0 = p_from.Y0 + Fixed.Mul16(p_t, p_to.Y0 - p_from.Y0);
            p_out.Y1 = p_from.Y1 + Fixed.Mul16(p_t, p_to.Y1 - p_from.Y1);
        }

        return p_out;
    }

    /// <summary>
    /// Returns null while inactive. With Duration at four frames of ticks, the first call after
    /// Start outputs the start pane, and later calls give t = 0.25, 0.5 and 0.75. At t = One the
    /// call outputs the end pane and ends the run.
    /// </summary>
    public Pane? Update(bool p_reverse)
    {
        RectTransition p = State;
        Pane? r = null;
        bool active = p.Active;

        if (active)
        {
            Pane a = p_reverse ? Second : First;
            Pane b = p_reverse ? First : Second;

            if (!p.WasActive)
            {
                Out = a;
                p.Elapsed = 0;
            }
            else
            {
                p.Elapsed += SimClock.FrameTicks;
                int t = Fixed.Div16(p.Elapsed, Duration);

                if (t >= Fixed.One)
                {
                    Out = b;
                    p.Elapsed = 0;
                    active = false;
                }
                else
                {
                    Out = Lerp(a, b, Out, t, AxisBoth);
                }
            }

            r = Out;
        }

        // WasActive takes Active's value from before this call. After a finished run Active is
        // false, so the next call returns null.
        p.WasActive = p.Active;
        p.Active = active;
        return r;
    }

    public Pane? UpdateByAxis(bool p_reverse)
    {
        RectTransition p = State;
        Pane? r = null;
        bool active = p.Active;

        if (active)
        {
            Pane a = p_reverse ? Second : First;
            Pane b = p_reverse ? First : Second;
            // Forward runs move horizontally and then vertically. Reverse swaps both the panes and
            // the axis order, so it retraces the same path.
            int i = p_reverse ? AxisVertical : AxisHorizontal;
            int j = p_reverse ? AxisHorizontal : AxisVertical;

            if (!p.WasActive)
            {
                Out = a;
                p.Elapsed = 0;
            }
            else
            {
                p.Elapsed += SimClock.FrameTicks;
                int t = Fixed.Div16(p.Elapsed, Duration);

                if (t >= Fixed.One)
                {
                    Out = b;
                    p.Elapsed = 0;
                    active = false;
                }
                else if (t <= Fixed.Half)
                {
                    // In the first half t is doubled (Mul16 by 2.0) and moves axis i away from a,
                    // while the other axis stays at a's values.
                    Out = Lerp(a, b, a, Fixed.Mul16(t, Fixed.One << 1), i);
                }
                else
                {
                    // The second half starts from b, so axis i already holds its end value. At t =
                    // 0.75, axis j is halfway along.
                    Out = Lerp(a, b, b, Fixed.Mul16(t - Fixed.Half, Fixed.One << 1), j);
                }
            }

            r = Out;
        }

        p.WasActive = p.Active;
        p.Active = active;
        return r;
    }
}
