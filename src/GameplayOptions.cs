using System.Collections.Generic;

/// <summary>
/// The game's switches the shell and the simulation read.
/// </summary>
public static class GameplayOptions
{
    /// <summary>The Moon Bunny edition's rules: the mech lab offers the SLDF field damper.</summary>
    public static bool MoonBunnyEdition;

    /// <summary>The local pilot's weapons start grouped by family when none is grouped.</summary>
    public static bool AutoWeaponGroups;

    /// <summary>Shots test their hits through the physics scene instead of the shapes' own segment test.</summary>
    public static bool UnityPhysicsHitDetection;

    /// <summary>The Moon Bunny rules in force this mission: the match's in a network match, else the edition's.</summary>
    public static bool MoonBunnyActive => NetMatch.Active ? NetMatch.Lobby != null && NetMatch.Lobby.MoonBunny : MoonBunnyEdition;

    /// <summary>Whether any switch departs from the original game's play.</summary>
    public static bool NonStandard => NonStandardOptions().Count > 0;

    /// <summary>The switches on that depart from the original game's play, by name.</summary>
    public static List<string> NonStandardOptions()
    {
        List<string> options = new List<string>();
        if (AutoWeaponGroups) options.Add("auto weapon groups");
        if (UnityPhysicsHitDetection) options.Add("physics hit detection");
        return options;
    }

    /// <summary>Every lockstep session is recorded and, when it ends, replayed twice to check that it comes out the same.</summary>
    public static bool VerifyDeterminism;

    /// <summary>Every lockstep session is kept as a movie under GameRecordings.</summary>
    public static bool RecordMovies;
}
