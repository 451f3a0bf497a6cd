using UnityEngine;

/// <summary>
/// Which MechWarrior game this session plays. Chosen on the Games screen, read wherever mission data is named after the game - the box, the
/// mission list, an install's verification.
/// </summary>
public static class MechWarriorGames
{
    public static MechWarriorGame Current { get; set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Every play session starts on 31st Century Combat until the Games screen changes it.
        Current = MechWarriorGame.ThirtyFirstCentury;
    }

    public static string Name(MechWarriorGame game)
    {
        switch (game)
        {
            case MechWarriorGame.ThirtyFirstCentury: return "31st Century Combat";
            case MechWarriorGame.GhostBearsLegacy: return "Ghost Bear's Legacy";
            case MechWarriorGame.Mercenaries: return "Mercenaries";
            // A game without a display name shows its enum name.
            default: return game.ToString();
        }
    }

    /// <summary>The Resources folder of a game's transcription - every file under it, by its path from there.</summary>
    public static string Box(MechWarriorGame game)
    {
        switch (game)
        {
            case MechWarriorGame.GhostBearsLegacy: return "Boxes/gbl";
            case MechWarriorGame.Mercenaries: return "Boxes/mercs";
            // Every other game, 31st Century Combat included, reads the 31cc box.
            default: return "Boxes/31cc";
        }
    }

    /// <summary>
    /// Whether a game is playable.
    /// </summary>
    public static bool Implemented(MechWarriorGame game)
    {
        return game == MechWarriorGame.ThirtyFirstCentury || game == MechWarriorGame.GhostBearsLegacy ||
               game == MechWarriorGame.Mercenaries;
    }

    /// <summary>Whether this session plays Ghost Bear's Legacy.</summary>
    public static bool IsGhostBearsLegacy { get { return Current == MechWarriorGame.GhostBearsLegacy; } }

    /// <summary>
    /// Distinct keeps each value once, even where enum names share a number.
    /// </summary>
    public static readonly MechWarriorGame[] All = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct((MechWarriorGame[])System.Enum.GetValues(typeof(MechWarriorGame))));

    public static bool OnEdition(MechWarriorGame game, GameEdition edition)
    {
        // Mercenaries ships on Original, Mercs3DEnhanced and both Titanium editions.
        if (game == MechWarriorGame.Mercenaries)
        {
            return edition == GameEdition.Original || edition == GameEdition.Mercs3DEnhanced ||
                   edition == GameEdition.Titanium8 || edition == GameEdition.Titanium16;
        }

        // Mercs3DEnhanced carries Mercenaries alone.
        if (edition == GameEdition.Mercs3DEnhanced)
        {
            return false;
        }

        // Ghost Bear's Legacy is limited to the listed editions. Every other game runs on every
        // edition except Mercs3DEnhanced.
        return game != MechWarriorGame.GhostBearsLegacy || edition == GameEdition.Original ||
               edition == GameEdition.Pentium || edition == GameEdition.BattlePack ||
               edition == GameEdition.Titanium8 || edition == GameEdition.Titanium16;
    }
}
