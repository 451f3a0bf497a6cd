using UnityEngine;

/// <summary>
/// Sub-tick blending between the last two simulation snapshots, shared by the render
/// pass.
/// </summary>
public static class SimRenderLerp
{
    /// <summary>
    /// Angles are taken modulo this; half of it is the limit for taking the short way round.
    /// </summary>
    private const int FullTurn = 23592960;

    public static float SnapUnits => 5000;

    public static int Fixed(int p_prev, int p_cur)
    {
        // The difference is taken in long, so ends of opposite sign near the int limits cannot
        // overflow.
        return p_prev + (int)(((long)p_cur - p_prev) * SimClock.Alpha);
    }

    public static float Float(float p_prev, float p_cur)
    {
        return p_prev + ((p_cur - p_prev) * SimClock.Alpha);
    }

    /// <summary>An angle takes the short way round: a swing past half a turn crosses the seam.</summary>
    public static int FixedAngle(int p_prev, int p_cur)
    {
        // Positive mod, so the delta lies within one turn whichever lap either angle is on.
        long delta = (((long)p_cur - p_prev) % FullTurn + FullTurn) % FullTurn;

        if (delta > FullTurn / 2)
        {
            delta -= FullTurn;
        }

        // Stepping back from cur means Alpha 1 returns cur exactly. For example, prev = FullTurn -
        // 10 and cur = 10 give delta 20; at Alpha 0.5 the result is 10 - 10 = 0.
        long value = p_cur - (long)(delta * (1 - SimClock.Alpha));

        // Wrap back into the turn only when both ends already lie inside it.
        if (p_prev >= 0 && p_cur >= 0 && p_prev < FullTurn && p_cur < FullTurn)
        {
            if (value < 0)
            {
                value += FullTurn;
            }
            else if (value >= FullTurn)
            {
                value -= FullTurn;
            }
        }

        return (int)value;
    }

    public static Vector3 Vector(Vector3 p_prev, Vector3 p_cur)
    {
        return Vector3.Lerp(p_prev, p_cur, SimClock.Alpha);
    }

    public static Vector3Int VectorInt(Vector3Int p_prev, Vector3Int p_cur)
    {
        return new Vector3Int(
            Fixed(p_prev.x, p_cur.x),
            Fixed(p_prev.y, p_cur.y),
            Fixed(p_prev.z, p_cur.z));
    }
}
