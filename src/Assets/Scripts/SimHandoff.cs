using UnityEngine;

/// <summary>
/// What the shell hands the single-player simulation for a mission and takes back after it: the simulation's
/// command line, and the two stars as they were when the shell left, so the shell comes back to them.
/// </summary>
public static class SimHandoff
{
    /// <summary>The simulation's command line; the star files add their formation options to it.</summary>
    public static string CmdLine = "";

    public static CustomStar PlayerStar;
    public static CustomStar EnemyStar;

    /// <summary>Whether the player's star was the one selected, rather than the enemy's.</summary>
    public static bool PlayerStarSelected = true;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        CmdLine = "";
        PlayerStar = null;
        EnemyStar = null;
        PlayerStarSelected = true;
    }
}
