using System;

/// <summary>Knowledge about the MechWarrior 2 releases: display names, and which art format
/// each one ships.</summary>
public static class GameEditions
{
    /// <summary>Every release.</summary>
    public static readonly GameEdition[] All = (GameEdition[])Enum.GetValues( typeof(GameEdition) );

    public static string Name( GameEdition edition )
    {
        switch ( edition )
        {
        case GameEdition.Original      :
            // The name depends on the current game, not on the edition alone.
            return MechWarriorGames.Current == MechWarriorGame.Mercenaries
                 ? "MechWarrior 2: Mercenaries DOS \\ Win95"
                 : "MechWarrior 2: 31st Century Combat DOS \\ Win95";
        case GameEdition.Pentium       : return "MechWarrior 2: Pentium Edition";
        case GameEdition.ThreeDfx      : return "MechWarrior 2: 3Dfx Edition";
        case GameEdition.S3Virge       : return "MechWarrior 2: S3 ViRGE Edition";
        case GameEdition.AtiRage       : return "MechWarrior 2: ATI Rage Edition";
        case GameEdition.MatroxMystique: return "MechWarrior 2: Matrox Mystique Edition";
        case GameEdition.PowerVR       : return "MechWarrior 2: PowerVR Edition";
        case GameEdition.Gold          : return "MechWarrior 2: Gold Edition";
        case GameEdition.BattlePack    : return "MechWarrior 2: BattlePack";
        case GameEdition.Titanium8     : return "MechWarrior 2: Titanium Edition 8-bit";
        case GameEdition.Titanium16    : return "MechWarrior 2: Titanium Edition 16-bit";
        case GameEdition.Mercs3DEnhanced: return "MechWarrior 2: Mercenaries 3D Enhanced";
        }
        // Editions not listed fall back to their enum name.
        return edition.ToString();
    }

    /// <summary>True if the edition's cels carry 8-bit palette indices (with a shared palette
    /// in the library).</summary>
    public static bool PalettedCels( GameEdition edition )
    {
        return edition == GameEdition.Original || edition == GameEdition.Pentium
            || edition == GameEdition.BattlePack
            || edition == GameEdition.Titanium8 || edition == GameEdition.Titanium16;
    }

    /// <summary>The cockpit material index for the cockpit glass in this release: 87 for
    /// Mercenaries, 71 for the Titanium releases and 78 otherwise.</summary>
    public static int WindshieldMaterial( GameEdition edition )
    {
        // This check comes first, so a Titanium edition under Mercenaries gets 87.
        if ( MechWarriorGames.Current == MechWarriorGame.Mercenaries ) return 87;
        if ( edition == GameEdition.Titanium8 || edition == GameEdition.Titanium16 ) return 71;
        return 78;
    }

    /// <summary>Whether the edition's art paints the scrolling starfield into the sky
    /// region; the Titanium releases do not.</summary>
    public static bool ScrollingSky( GameEdition edition )
    {
        return edition != GameEdition.Titanium8 && edition != GameEdition.Titanium16;
    }

    /// <summary>True for the two Titanium Edition releases.</summary>
    public static bool IsTitanium( GameEdition edition )
    {
        return edition == GameEdition.Titanium8 || edition == GameEdition.Titanium16;
    }

    /// <summary>True if the edition's cels are in the PowerVR Edition's "sgl" format.</summary>
    public static bool SglCels( GameEdition edition )
    {
        return edition == GameEdition.PowerVR;
    }

    /// <summary>True if the edition's cels are in the Titanium 16-bit and 3D Enhanced
    /// "tex" format.</summary>
    public static bool TexCels( GameEdition edition )
    {
        return edition == GameEdition.Titanium16 || edition == GameEdition.Mercs3DEnhanced;
    }

    /// <summary>True if the edition's cels are raw 16-bit ARGB 1555 images (the Matrox
    /// Mystique and ATI Rage releases).</summary>
    public static bool Argb1555Cels( GameEdition edition )
    {
        return edition == GameEdition.MatroxMystique || edition == GameEdition.AtiRage;
    }

    /// <summary>How many assets the edition carries, 0..3.</summary>
    public static int Tier( GameEdition edition )
    {
        switch ( edition )
        {
        case GameEdition.Original      :
        case GameEdition.Pentium       :
        case GameEdition.Gold          :
        case GameEdition.Titanium8     : return 0;
        case GameEdition.BattlePack    : return 1;
        case GameEdition.Titanium16    : return 3;
        }
        // Every edition not listed above lands here, including any added later.
        return 2;   // The accelerator editions and Mercs 3D Enhanced.
    }

    /// <summary>How different a candidate install is from the chosen edition, 0 being that
    /// edition itself.</summary>
    public static int Closeness( GameEdition chosen, GameEdition candidate )
    {
        // An exact match is always 0, and any other edition is at least 1. For example, chosen
        // Titanium16 (tier 3) gives Original 4 and BattlePack 3.
        return candidate == chosen ? 0 : 1 + Math.Abs( Tier( chosen ) - Tier( candidate ) );
    }

    /// <summary>The saved install to run the edition from when its own folder is gone, or none.</summary>
    public static ( GameEdition, string )? BestInstall( MechWarriorGame game, GameEdition chosen )
    {
        ( GameEdition, string )? best = null;
        int bestCloseness = int.MaxValue;
        foreach ( ( MechWarriorGame otherGame, GameEdition otherEdition, string root )
                  in GameFiles.SavedInstalls() )
        {
            // Skips installs of the other game, and roots where MW2.PRJ cannot be found for that
            // edition.
            if ( otherGame != game
                || GameFiles.LocateIn( root, otherEdition, "MW2.PRJ" ) == null ) continue;
            int closeness = Closeness( chosen, otherEdition );
            // Using >= keeps the first install among equally close ones, in SavedInstalls order.
            if ( closeness >= bestCloseness ) continue;
            bestCloseness = closeness;
            best          = ( otherEdition, root );
        }
        return best;
    }

    /// <summary>The edition's enum name.</summary>
    public static string Key( GameEdition edition )
    {
        // The key equals the enum name, so renaming a member changes its key.
        return edition.ToString();
    }
}
