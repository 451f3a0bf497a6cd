/// <summary>
/// The game's switches the shell and the simulation read.
/// </summary>
public static class GameplayOptions
{
    /// <summary>The Moon Bunny edition's rules: the mech lab offers the SLDF field damper.</summary>
    public static bool MoonBunnyEdition;

    /// <summary>Every lockstep session is recorded and, when it ends, replayed twice to check that it comes out the same.</summary>
    public static bool VerifyDeterminism;

    /// <summary>Every lockstep session is kept as a movie under GameRecordings.</summary>
    public static bool RecordMovies;
}
