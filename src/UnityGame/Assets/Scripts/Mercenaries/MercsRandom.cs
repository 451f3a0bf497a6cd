/// <summary>
/// The simulator's QuickRand: state = state * 214013 + 2531011 in uint32,
/// returning (state >> 16) &amp; 0x7fff.
/// </summary>
public static class MercsRandom
{
    /// <summary>Seeds the generator.</summary>
    public static void Seed(int seed) { holdrand = (uint)seed; }

    /// <summary>Read-only view of the generator's state.</summary>
    public static int State { get { return (int)holdrand; } }

    private static uint holdrand = 1;

    public static int Next()
    {
        // The arithmetic wraps modulo 2^32, and results run from 0 to 32767. Until Seed is called
        // the state is 1.
        holdrand = holdrand * 214013u + 2531011u;
        return (int)((holdrand >> 16) & 32767);
    }
}
