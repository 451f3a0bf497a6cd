using UnityEngine;

/// <summary>
/// The sun's course through a simulated day: the phases' start times, the blend between the phase
/// before and after a clock time, and the direction to the sun for a day of the year.
/// </summary>
public static class SunSimulation
{
    /// <summary>Seconds of the day each phase (dawn, day, dusk, night) is at its fullest.</summary>
    private static readonly int[] PhaseClock = { 6 * 3600, 12 * 3600, 18 * 3600, 0 };

    /// <summary>Where a phase starts, in seconds of the day; night for any other phase.</summary>
    public static int PhaseStart(int p_phase)
    {
        return p_phase >= 0 && p_phase < PhaseClock.Length ? PhaseClock[p_phase] : PhaseClock[3];
    }

    /// <summary>The phases either side of a clock time, and how far along from the one to the other.</summary>
    public static void Blend(float p_clock, out int p_from, out int p_to, out float p_t)
    {
        float clock = Mathf.Repeat(p_clock, 86400f);
        // Night, dawn, day, dusk and night again, in clock order.
        int[] order = { 3, 0, 1, 2, 3 };
        float[] at = { 0f, PhaseClock[0], PhaseClock[1], PhaseClock[2], 86400f };
        int i = 0;
        while (i < at.Length - 2 && clock >= at[i + 1])
        {
            i++;
        }
        p_from = order[i];
        p_to = order[i + 1];
        p_t = Mathf.Clamp01((clock - at[i]) / (at[i + 1] - at[i]));
    }

    /// <summary>
    /// The unit direction to the sun: it rises along the azimuth's left, stands highest at noon toward
    /// the azimuth, and is lower in winter (23.44 degrees of tilt at 45 degrees of latitude).
    /// </summary>
    public static Vector3 ToSun(float p_clock, int p_day, Vector3 p_azimuth)
    {
        float declination = 23.44f * Mathf.Deg2Rad * Mathf.Sin(2f * Mathf.PI * (p_day - 80) / 365f);
        float latitude = 45f * Mathf.Deg2Rad;
        float hour = (p_clock / 3600f - 12f) * 15f * Mathf.Deg2Rad;
        float up = Mathf.Sin(latitude) * Mathf.Sin(declination) + Mathf.Cos(latitude) * Mathf.Cos(declination) * Mathf.Cos(hour);
        float east = -Mathf.Cos(declination) * Mathf.Sin(hour);
        float north = Mathf.Cos(latitude) * Mathf.Sin(declination) - Mathf.Sin(latitude) * Mathf.Cos(declination) * Mathf.Cos(hour);
        Vector3 forward = p_azimuth.sqrMagnitude > 0f ? p_azimuth.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        return (up * Vector3.up - north * forward - east * right).normalized;
    }
}
