using System;
using UnityEngine;

// Where the salvage screen's art comes from.  The Titanium edition of Mercenaries carries it (its
// database holds the salvage background at 47, which moves the team photo and every later item up
// one: MercsShell.Item); the other editions borrow it from a Titanium install kept in the game
// folders, and draw plain buttons when there is none.
public static class MercsSalvageArt
{
    static MW2Database borrowed;
    static GameEdition? borrowedFrom;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        borrowed?.Dispose();
        borrowed = null;
        borrowedFrom = null;
    }

    /// <summary>Whether the edition played or a kept Titanium install has the art.</summary>
    public static Boolean Available
    {
        get { return GameEditions.IsTitanium(GameFiles.Edition) || From != null; }
    }

    /// <summary>The edition the art is borrowed from; null when it is the edition played (or there is none).</summary>
    public static GameEdition? From
    {
        get
        {
            if (GameEditions.IsTitanium(GameFiles.Edition)) return null;
            foreach ((MechWarriorGame game, GameEdition edition, String folder) in GameFiles.SavedInstalls())
                if (game == MechWarriorGame.Mercenaries && GameEditions.IsTitanium(edition)
                    && GameFiles.LocateIn(folder, edition, "DATABASE.MW2") != null)
                    return edition;
            return null;
        }
    }

    /// <summary>The database that holds the art: the shell's own, or the lending install's.</summary>
    public static MW2Database Database(ShellMain shell)
    {
        GameEdition? from = From;
        if (from == null) return shell.Database;
        if (borrowed == null || borrowedFrom != from)
        {
            borrowed?.Dispose();
            borrowed = new MW2Database(GameFiles.LocateIn(GameFiles.SavedPath(MechWarriorGame.Mercenaries, from.Value), from.Value, "DATABASE.MW2"));
            borrowedFrom = from;
        }
        return borrowed;
    }

    /// <summary>The palette entry of the shown palette nearest to a colour.</summary>
    public static Int32 Nearest(Color32 color)
    {
        Color32[] palette = ShellView.Current != null ? ShellView.Current.Palette : null;
        if (palette == null) return 0;
        Int32 best = 0, bestDistance = Int32.MaxValue;
        for (Int32 i = 0; i < palette.Length; i++)
        {
            Int32 r = palette[i].r - color.r, g = palette[i].g - color.g, b = palette[i].b - color.b;
            Int32 distance = r * r + g * g + b * b;
            if (distance < bestDistance) { best = i; bestDistance = distance; }
        }
        return best;
    }
}
