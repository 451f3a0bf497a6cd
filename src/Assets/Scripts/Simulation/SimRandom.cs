using Unity.Collections;

/// <summary>
/// Deterministic randomness, split into two independent pools.
/// </summary>
/// <remarks>
/// Gameplay draws must replay identically, so they read a table filled once by an LCG.
/// Cosmetic draws get a separate pool so that a purely visual difference cannot
/// diverge two "identical" games. Each consumer owns its own cursors and seed.
/// </remarks>
public static class SimRandom
{
    /// <summary>
    /// Cursors wrap modulo this, so each sequence repeats every 127 draws.
    /// </summary>
    private const int Count = 127;

    private struct Stream
    {
        public NativeArray<int> RandomInts;

        public NativeArray<int> NormalRandomInts;

        public NativeArray<int> Indexes;

        public bool IsCreated => RandomInts.IsCreated;

        public void Dispose()
        {
            if (RandomInts.IsCreated)
            {
                RandomInts.Dispose();
            }

            if (NormalRandomInts.IsCreated)
            {
                NormalRandomInts.Dispose();
            }

            if (Indexes.IsCreated)
            {
                Indexes.Dispose();
            }
        }
    }

    /// <summary>
    /// Each draw yields 15 bits, 0 to 32767.
    /// </summary>
    private const int RandMax = 0x7FFF;

    /// <summary>The gameplay pool; re-seeded per mission by <see cref="InitRandom"/>.</summary>
    private static Stream s_gameplay;

    /// <summary>The cosmetic pool; fixed seed, drawn from the main thread only.</summary>
    private static Stream s_cosmetic;

    /// <summary>The cosmetic pool's seed, a constant so replays look the same.</summary>
    private const uint CosmeticSeed = 0x5EED;

    private const long NormalScale = 2546602337L;

    public static NativeArray<int> RandomInts
    {
        get
        {
            Ensure();
            return s_gameplay.RandomInts;
        }
    }

    public static NativeArray<int> Indexes
    {
        get
        {
            Ensure();
            return s_gameplay.Indexes;
        }
    }

    public static void InitRandom(uint p_seed)
    {
        // The old native arrays are freed before the refill. Removing the handler before adding it
        // keeps exactly one quitting subscription.
        s_gameplay.Dispose();
        s_gameplay = Fill(p_seed);
        UnityEngine.Application.quitting -= Dispose;
        UnityEngine.Application.quitting += Dispose;
    }

    /// <summary>The 127-entry LCG table and normal deviates for one seed.</summary>
    private static Stream Fill(uint p_seed)
    {
        var stream = new Stream
        {
            RandomInts = new NativeArray<int>(Count, Allocator.Persistent),
            NormalRandomInts = new NativeArray<int>(Count, Allocator.Persistent),
            Indexes = new NativeArray<int>(4, Allocator.Persistent),
        };

        uint holdrand = p_seed;
        int Rand()
        {
            // uint arithmetic wraps modulo 2^32, which serves as the generator's modulus.
            holdrand = (holdrand * 214013) + 2531011;
            // The high bits are kept because the low bits of an LCG cycle quickly.
            return (int)(holdrand >> 16) & RandMax;
        }

        for (int i = 0; i < Count; i++)
        {
            stream.RandomInts[i] = Rand();
        }

        // The normal table continues the same generator after the 127 uniform draws, so it depends
        // on them and on their order.
        for (int i = 0; i < Count; i++)
        {
            int sum = 0;
            // A sum of 30 uniform draws is close to normal; its mean is 30 * 32767 / 2 = 491505.
            for (int j = 0; j < 30; j++)
            {
                sum += Rand();
            }

            // 983010 equals 30 * 32767, so 2 * sum - 983010 is centred on zero. The worst case,
            // 983010 * 2546602337 * 1024, is about 2.6e18, which is under the long limit.
            stream.NormalRandomInts[i] = (int)((((2L * sum) - 983010L) * NormalScale * 1024) / 263874737602560L);
        }

        return stream;
    }

    private static void Ensure()
    {
        if (!s_gameplay.IsCreated)
        {
            // A draw made before any InitRandom seeds the gameplay pool with 0.
            InitRandom(0);
        }
    }

    public static int RandomIntBelow(int p_max)
    {
        Ensure();
        return RandomIntBelow(s_gameplay.RandomInts, s_gameplay.Indexes, p_max);
    }
    /// <summary>
    /// The cursor in p_indexes is advanced in place, so callers sharing those arrays share the
    /// sequence.
    /// </summary>
    public static int RandomIntBelow(NativeArray<int> p_randomInts, NativeArray<int> p_indexes, int p_max)
    {
        // p_max must be non-zero, since % by zero throws. Table values are non-negative, so the
        // result lies in 0 to |p_max| - 1.
        int random = p_randomInts[p_indexes[0]] % p_max;
        p_indexes[0] = (p_indexes[0] + 1) % Count;

        return random;
    }

    public static int RandomNormal()
    {
        Ensure();
        return RandomNormal(ref s_gameplay);
    }

    private static int RandomNormal(ref Stream p_stream)
    {
        int random = p_stream.NormalRandomInts[p_stream.Indexes[1]];
        p_stream.Indexes[1] = (p_stream.Indexes[1] + 1) % Count;

        return random;
    }

    public static int RandomIntBelow2(int p_max)
    {
        Ensure();
        int random = s_gameplay.RandomInts[s_gameplay.Indexes[2]] % p_max;
        s_gameplay.Indexes[2] = (s_gameplay.Indexes[2] + 1) % Count;

        return random;
    }

    public static int RandomNormal2()
    {
        Ensure();
        int random = s_gameplay.NormalRandomInts[s_gameplay.Indexes[3]];
        s_gameplay.Indexes[3] = (s_gameplay.Indexes[3] + 1) % Count;

        return random;
    }

    /// <summary>Releases both pools' native memory; also runs at Application.quit.</summary>
    public static void Dispose()
    {
        // Each array is checked before disposal, so calling this twice is harmless.
        s_gameplay.Dispose();
        s_cosmetic.Dispose();
    }

    /// <summary>
    /// Cosmetic randomness, driven from the main thread only.
    /// </summary>
    public static class Cosmetic
    {
        private static void Ensure()
        {
            if (s_cosmetic.IsCreated)
            {
                return;
            }

            // Built lazily with the fixed seed; InitRandom never touches this pool.
            s_cosmetic = Fill(CosmeticSeed);
            UnityEngine.Application.quitting -= Dispose;
            UnityEngine.Application.quitting += Dispose;
        }

        public static NativeArray<int> RandomInts
        {
            get
            {
                Ensure();
                return s_cosmetic.RandomInts;
            }
        }

        public static NativeArray<int> Indexes
        {
            get
            {
                Ensure();
                return s_cosmetic.Indexes;
            }
        }

        public static int RandomIntBelow(int p_max)
        {
            Ensure();
            return SimRandom.RandomIntBelow(s_cosmetic.RandomInts, s_cosmetic.Indexes, p_max);
        }

        public static int RandomNormal()
        {
            Ensure();
            return SimRandom.RandomNormal(ref s_cosmetic);
        }
    }
}
