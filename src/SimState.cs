using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The simulation's state as lockstep checks it: nine groups, each hashed at the
/// end of a step, so a replay or a peer that comes out differently says where.
/// The mechs, the shots and the effects (groups 3, 4 and 5) also hash root by
/// root, for the detail a divergence is logged with.
/// </summary>
public static class SimState
{
    public static readonly string[] GroupNames =
    {
        "step", "random", "combat", "mechs", "shots", "effects", "soccer", "commands", "world"
    };

    private const int Step = 0, Random = 1, CombatGroup = 2, Mechs = 3, ShotsGroup = 4, EffectsGroup = 5;
    private const int Soccer = 6, Commands = 7, World = 8;

    // A snapshot: "MKSS", the sim version, the gameplay random cursors.
    private const uint SnapshotMagic = 0x53534B4D;

    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>FNV-1a over the values added, 8 bytes each.</summary>
    private struct Hasher
    {
        public ulong Value;

        public static Hasher Start() => new Hasher { Value = FnvOffset };

        public void Add(long p_value)
        {
            for (int i = 0; i < 8; i++)
            {
                Value ^= (byte)(p_value >> (8 * i));
                Value *= FnvPrime;
            }
        }

        public void Add(FixVec p_value)
        {
            Add(p_value.X);
            Add(p_value.Y);
            Add(p_value.Z);
        }
    }

    /// <summary>
    /// Hashes the state at the end of step <paramref name="p_step"/> into
    /// <paramref name="p_groups"/> (nine) and returns their combination.
    /// </summary>
    public static ulong Hash(int p_step, ulong[] p_groups)
    {
        for (int g = 0; g < GroupNames.Length; g++)
            p_groups[g] = GroupHash(g, p_step);
        Hasher all = Hasher.Start();
        foreach (ulong group in p_groups)
            all.Add((long)group);
        return all.Value;
    }

    private static ulong GroupHash(int p_group, int p_step)
    {
        Hasher h = Hasher.Start();
        switch (p_group)
        {
            case Step:
                // The step, not the clock: the clock follows the frames while the world loads, and loads take
                // their own number of frames.
                h.Add(p_step);
                break;
            case Random:
                foreach (int index in SimRandom.Indexes)
                    h.Add(index);
                break;
            case CombatGroup:
                h.Add(Combat.LastHitShooter);
                h.Add(Combat.KillCount);
                h.Add(Combat.MechPoweredUp ? 1 : 0);
                h.Add(Combat.LocalMechDestroyed ? 1 : 0);
                break;
            case Mechs:
            case ShotsGroup:
            case EffectsGroup:
                foreach ((string name, ulong root) in RootHashes(p_group))
                    h.Add((long)root);
                break;
            case Soccer:
                h.Add(SoccerMatch.Goals(0));
                h.Add(SoccerMatch.Goals(1));
                h.Add(SoccerMatch.TicksLeft);
                break;
            case Commands:
                h.Add(Shots.TrackedShot);
                h.Add(Shots.LastLocalMissile);
                break;
            case World:
                h.Add(Combat.PlayerCount);
                h.Add(Combat.Mechs.Count);
                break;
        }
        return h.Value;
    }

    /// <summary>The hash of each root of group <paramref name="p_group"/>: each mech, live shot or live effect, by name.</summary>
    public static List<(string, ulong)> RootHashes(int p_group)
    {
        var roots = new List<(string, ulong)>();
        switch (p_group)
        {
            case Mechs:
                for (int i = 0; i < Combat.Mechs.Count; i++)
                {
                    MechPilot mech = Combat.Mechs[i];
                    if (mech == null)
                        continue;
                    Hasher h = Hasher.Start();
                    h.Add(mech.Position.x);
                    h.Add(mech.Position.y);
                    h.Add(mech.Position.z);
                    h.Add(mech.Velocity.x);
                    h.Add(mech.Velocity.y);
                    h.Add(mech.Velocity.z);
                    h.Add(mech.PowerState);
                    h.Add(mech.Flags);
                    h.Add(mech.PlayerFlags);
                    roots.Add(("mech " + i, h.Value));
                }
                break;
            case ShotsGroup:
                for (int i = 0; i < Shots.g_shots.Length; i++)
                {
                    Shot shot = Shots.g_shots[i];
                    if (shot == null || shot.Flags == 0)
                        continue;
                    Hasher h = Hasher.Start();
                    h.Add(shot.Type);
                    h.Add(shot.Flags);
                    h.Add(shot.Position);
                    h.Add(shot.Velocity);
                    h.Add(shot.Age);
                    h.Add(shot.Shooter);
                    roots.Add(("shot " + i, h.Value));
                }
                break;
            case EffectsGroup:
                for (int i = 0; i < Effects.g_effects.Length; i++)
                {
                    Effects.Effect effect = Effects.g_effects[i];
                    if (effect == null || !effect.Active)
                        continue;
                    Hasher h = Hasher.Start();
                    h.Add(effect.Type);
                    h.Add(effect.Position);
                    h.Add(effect.TimeLeft);
                    h.Add(effect.Owner);
                    roots.Add(("effect " + i, h.Value));
                }
                break;
        }
        return roots;
    }

    /// <summary>
    /// Takes a snapshot: the gameplay random cursors, which is all of the state
    /// a world loaded the same way does not already share. False, with the
    /// problem, for a snapshot of another version or one cut short.
    /// </summary>
    public static bool Read(byte[] p_snapshot, out string p_problem)
    {
        p_problem = null;
        try
        {
            using (var r = new BinaryReader(new MemoryStream(p_snapshot)))
            {
                if (r.ReadUInt32() != SnapshotMagic)
                {
                    p_problem = "not a snapshot";
                    return false;
                }
                int version = r.ReadInt32();
                if (version != Lockstep.SimVersion)
                {
                    p_problem = $"sim version {version}, this is {Lockstep.SimVersion}";
                    return false;
                }
                var indexes = SimRandom.Indexes;
                var read = new int[indexes.Length];
                for (int i = 0; i < read.Length; i++)
                    read[i] = r.ReadInt32();
                for (int i = 0; i < read.Length; i++)
                    indexes[i] = read[i];
                return true;
            }
        }
        catch (EndOfStreamException)
        {
            p_problem = "cut short";
            return false;
        }
    }

    /// <summary>Forgets the tracked shot, the last missile and the last hit: they were the last world's.</summary>
    public static void ResetOrders()
    {
        Shots.TrackedShot = -1;
        Shots.LastLocalMissile = -1;
        Combat.LastHitShooter = -1;
        Combat.AimedShape = null;
    }
}
