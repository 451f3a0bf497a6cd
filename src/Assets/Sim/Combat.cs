using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared combat state of the flown mission: the world, the mechs by player index, the pilots this
/// program drives, the rules in force, and per-mission flags and tallies.
/// </summary>
public static class Combat
{
    private static readonly List<MechPilot> s_mechs = new List<MechPilot>();

    /// <summary>The mechs by player index; entries may be null.</summary>
    public static IReadOnlyList<MechPilot> Mechs => s_mechs;

    /// <summary>The mission's world. Null until the mission builder sets it.</summary>
    public static SceneModel World { get; private set; }

    public static TerrainHeight Terrain;

    /// <summary>The player whose cockpit the sim drives (§mp01).</summary>
    public static int LocalPlayerId = 0;

    /// <summary>The rules in force (§cw09).</summary>
    public static DifficultyCfg Difficulty = new DifficultyCfg();

    /// <summary>The flown mission's tally (§cw10) — reset by <see cref="Begin"/>, written by
    /// <see cref="CareerRecord.Save"/>.</summary>
    public static CareerRecord Career = new CareerRecord();

    /// <summary>The last round to hit the local player's mech (§fl02). -1 until a hit registers.</summary>
    public static int LastHitShooter = -1;

    /// <summary>Whether the local mech is powered up (§hd02).</summary>
    public static bool MechPoweredUp;

    /// <summary>The enemy skill networked matches play at.</summary>
    public const int NetEnemySkill = 1;

    /// <summary>Resets match tallies and per-mission flags for a new mission. The rules are
    /// reloaded here so an edited difficulty.cfg applies to the next mission (§cw09).</summary>
    public static void Begin(SceneModel p_world)
    {
        World = p_world;
        Difficulty = MechConfig.LoadDifficulty();
        if (NetRules)
        {
            // Networked matches run on fixed rules, with no cheats.
            Difficulty.Invulnerable = false;
            Difficulty.UnlimitedAmmo = false;
            Difficulty.SplashDamage = true;
            Difficulty.CollisionDamage = true;
            Difficulty.HeatTracking = true;
            Difficulty.EnemySkill = 1;
            MechPilot.LairdoCheat = MechPilot.ZombieCheat = MechPilot.InfiniteJumpFuel = false;
        }
        Career = new CareerRecord();
        MercsSalvageCapture.Reset();
        for (int p = 0; p < p_world.Players.Count; p++)
        {
            switch (p_world.PlayerSide(p))
            {
                case 0: Career.SideCounts[0]++; break;
                case 2: Career.SideCounts[1]++; break;
                case 1: Career.SideCounts[2]++; break;
            }
        }
        for (int t = 0; t < p_world.GameThings.Count; t++)
        {
            switch (p_world.ThingSide(t))
            {
                case 0: Career.SideCounts[3]++; break;
                case 2: Career.SideCounts[4]++; break;
                case 1: Career.SideCounts[5]++; break;
            }
        }
        Career.Outcome = 1;
        Career.Winner = -1;
        MechPoweredUp = false;
        AimedShape = null;
        LastHitShooter = -1;
        AutoEject = false;
        KillCount = 0;
        LocalMechDestroyed = false;
        EjectStarted = false;
        HitFadePending = false;
        HitFadeCount = 0;
        CriticalHeatWarned = false;
        s_mechs.Clear();
    }

    /// <summary>Clears the static state when play starts.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        End();
    }

    public static void End()
    {
        World = null;
        LocalPlayerId = 0;
        s_pilots.Clear();
        s_pilotsSet = false;
        s_mechs.Clear();
        AimedShape = null;
    }

    public static void AddMech(MechPilot p_mech)
    {
        int index = p_mech.Player.Index;
        while (s_mechs.Count <= index)
        {
            s_mechs.Add(null);
        }
        s_mechs[index] = p_mech;
    }

    public static int PlayerCount => World == null ? 0 : World.Players.Count;

    public static MechPilot MechOf(int p_index)
    {
        return p_index < 0 || p_index >= s_mechs.Count ? null : s_mechs[p_index];
    }

    public static MechPilot LocalMech => MechOf(LocalPlayerId);

    public static SceneModel.Player PlayerOf(int p_index)
    {
        return World == null || p_index < 0 || p_index >= World.Players.Count
            ? null : World.Players[p_index];
    }

    public static int PlayerSide(int p_index)
    {
        return World == null ? 2 : World.PlayerSide(p_index);
    }

    public static int ThingSide(int p_index)
    {
        return World == null ? 2 : World.ThingSide(p_index);
    }

    /// <summary>Networked rules apply in a net match and in the replay of one (§rp03).</summary>
    public static bool NetRules => NetMatch.Active || Lockstep.ReplayNetRules;

    /// <summary>The players this program pilots. While unset, the local player alone.</summary>
    private static readonly HashSet<int> s_pilots = new HashSet<int>();
    private static bool s_pilotsSet = false;

    public static void SetPilots(IEnumerable<int> p_players)
    {
        s_pilots.Clear();
        foreach (int p in p_players)
        {
            if (p >= 0)
            {
                s_pilots.Add(p);
            }
        }
        s_pilotsSet = true;
    }

    /// <summary>Whether a player is piloted by this program (§mp05).</summary>
    public static bool IsPilot(int p_index)
    {
        return p_index >= 0 && (!s_pilotsSet ? p_index == LocalPlayerId : s_pilots.Contains(p_index));
    }

    /// <summary>False when no human pilots this mission at all (§sp02).</summary>
    public static bool HasPilot => s_pilotsSet ? s_pilots.Count > 0 : PlayerOf(LocalPlayerId) != null;

    /// <summary>The lowest-numbered pilot of this program under networked rules (§sp18); the local
    /// player otherwise.</summary>
    public static int UserId
    {
        get
        {
            if (!NetRules || !s_pilotsSet)
            {
                return LocalPlayerId;
            }
            int user = -1;
            foreach (int p in s_pilots)
            {
                if (user < 0 || p < user)
                {
                    user = p;
                }
            }
            return user;
        }
    }

    /// <summary>Whether any of this program's pilots belongs to a team (§sp05).</summary>
    public static bool IsPilotStar(int p_team)
    {
        if (World == null)
        {
            return false;
        }
        if (!s_pilotsSet)
        {
            var self = PlayerOf(LocalPlayerId);
            return self != null && self.Team == p_team;
        }
        foreach (int p in s_pilots)
        {
            var other = PlayerOf(p);
            if (other != null && other.Team == p_team)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>A player's side relative to a viewer (§mp01). Without networked rules the world side
    /// stands; with them, teammates are 0 and other teams 1.</summary>
    public static int SideOf(int p_viewer, int p_index)
    {
        if (World == null)
        {
            return 2;
        }
        int worldSide = World.PlayerSide(p_index);
        if (!NetRules || worldSide == 2)
        {
            return worldSide;
        }
        var viewer = PlayerOf(p_viewer);
        var player = PlayerOf(p_index);
        if (viewer == null || player == null)
        {
            return 2;
        }
        return viewer.Team == player.Team ? 0 : 1;
    }

    /// <summary>A thing's side relative to a viewer, by the thing's team under networked rules.</summary>
    public static int ThingSideOf(int p_viewer, int p_index)
    {
        if (World == null)
        {
            return 2;
        }
        if (!NetRules)
        {
            return World.ThingSide(p_index);
        }
        var viewer = PlayerOf(p_viewer);
        int team = World.ThingTeam(p_index);
        if (team < 0 || viewer == null)
        {
            return 2;
        }
        return team == viewer.Team ? 0 : 1;
    }

    /// <summary>Whether two players stand on the same side (§sp28).</summary>
    public static bool SameSide(int p_a, int p_b, int p_sideA)
    {
        if (!NetRules)
        {
            // the legacy reading: same world side as the viewer
            return PlayerSide(p_b) == p_sideA;
        }
        var a = PlayerOf(p_a);
        var b = PlayerOf(p_b);
        return a != null && b != null && a.Team == b.Team;
    }

    /// <summary>True while any piloted mech's torso lean is active (§hi23).</summary>
    public static bool AnyFeetToTorso
    {
        get
        {
            foreach (var mech in s_mechs)
            {
                if (mech != null && mech.FeetToTorsoActive && mech.IsPilot)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Clears every mech's aimed shape (<see cref="MechPilot.PilotAimedShape"/>) that matches
    /// the kind and owner (§hi17).</summary>
    public static void ForgetAimed(int p_kind, int p_owner)
    {
        foreach (var mech in s_mechs)
        {
            var pilot = mech != null ? mech.PilotAimedShape : null;
            if (pilot != null && (pilot.Kind & p_kind) != 0 && pilot.Owner == p_owner)
            {
                mech.PilotAimedShape = null;
            }
        }
    }

    /// <summary>The shape the local pilot aims at.</summary>
    public static CollisionShape AimedShape;

    /// <summary>Automatic ejection (§sp16).</summary>
    public static bool AutoEject;

    /// <summary>Kills by the local pilot's own fire this mission.</summary>
    public static int KillCount;

    /// <summary>The local mech was destroyed.</summary>
    public static bool LocalMechDestroyed;

    /// <summary>The ejection countdown has started.</summary>
    public static bool EjectStarted;

    /// <summary>A hit is due to start WorldFade's damage flash (§fl02); <see cref="HitFadeCount"/>
    /// is the number of hits since the flash last fired.</summary>
    public static bool HitFadePending;
    public static int HitFadeCount;

    /// <summary>True once the critical-heat countdown (§hi02) has begun, so the audible warning
    /// fires once per countdown.</summary>
    public static bool CriticalHeatWarned;

    /// <summary>The time of the last critical-heat warning (§hi06).</summary>
    public static int CriticalHeatWarningTime;
}
