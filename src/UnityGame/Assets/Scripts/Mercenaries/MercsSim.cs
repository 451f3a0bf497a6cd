using UnityEngine;

/// <summary>
/// The Mercenaries' use of the simulator's hand-off.
/// </summary>
public static class MercsSim
{
    public static bool Active
    {
        get { return MechWarriorGames.Current == MechWarriorGame.Mercenaries; }
    }

    /// <summary>
    /// The command line a hand-off file carries, while Mercenaries is the
    /// current game; null otherwise.
    /// </summary>
    public static string CommandLine(byte[] handoff)
    {
        // null both when another game is current and when the data is too short.
        if (!Active) return null;
        return MercsHandoff.ReadCommandLine(handoff);
    }
}
