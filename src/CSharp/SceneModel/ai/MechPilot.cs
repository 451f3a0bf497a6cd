/*
 * Runs one mech's combat logic: anti-missile defense, PPC lock jamming, guided-weapon lock,
 * eye-based aiming and launch-effect placement, along with the data tables and network records the
 * class uses. Positions and lengths are 16.16 fixed point, so N units appear as N << 16 (50000
 * units is 3276800000), and headings wrap at 23592960, which is 360 << 16. AmsSpawn draws ammo and
 * then calls AmsIntercept, which rolls each threatening missile's intercept distance once through
 * RollAmsDistance. UpdateWeaponLock and JamLock share bits 64, 128 and 32768 of Flags, and JamLock
 * clears all three at once. UpdateAimDistance eases AimRange toward whatever the eye ray hits, and
 * GetMechAimDirection aims from the firing point at that range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
    public int CollidedWith { get; set; } = -1;
    public int Mobility { get; set; } = 65536;

    private struct PoolScope {
        public AmmoPool p_pool;
        public MechPilot Owner;
    }

    /// <summary>
    /// Callers must handle null, which is returned when the pool's Current index is negative or
    /// past the end of Config.AmmoBins.
    /// </summary>
    private AmmoBin CurrentBin(ref PoolScope p_scope)
    {
        if(p_scope.p_pool.Current < 0 || p_scope.p_pool.Current >= Config.AmmoBins.Length)
        {
            return null;
        }

        return Config.AmmoBins[p_scope.p_pool.Current];
    }

    /// <summary>
    /// Count is Entries.Length, which includes the all-zero closing row that the larger tables
    /// have, so a table built on MechManeuvers reports 13.
    /// </summary>
    private sealed class ManeuverTable
    {
        public int[][] Entries;
        public int FollowOnly;

        public int Count
        {
            get { return Entries.Length; }
        }
    }

    /// <summary>
    /// 65536 is 1.0 in the 16.16 format used by Fixed.Mul16.
    /// </summary>
    private int cosHeading = 65536;

    /// <summary>
    /// Arms the anti-missile slot when any enemy missile is inside 50000 units and closing. It acts
    /// only on a slot in state 1, and it skips the scan when the first shot entry is null.
    /// </summary>
    private void AmsUpdate(WeaponSlot p_slot, WeaponDef p_def)
    {
        if(p_slot.State != 1 || Shots.g_shots[0] == null)
        {
            return;
        }

        int localSide = Combat.PlayerSide(player.Index);
        for(int i = 0; i < Shots.g_shots.Length; ++i)
        {
            Shot shot = Shots.g_shots[i];
            if (shot.Flags == 0 || shot.Object == null)
            {
                continue;
            }

            if (shot.Flags != 0 && shot.Object != null && Shots.IsMissile(shot.Type) && !Combat.SameSide(player.Index, shot.Shooter, localSide))
            {
                // d points from the missile to this mech, so a positive dot product with the
                // missile's velocity means the missile is moving toward the mech.
                FixVec d = FixVec.FromUnits(ObjectPosition) - shot.Position;
                // The Mercs rule uses the approximate length with a strict bound of 50001 << 16.
                // The other rule uses the exact length with an inclusive bound of 50000 << 16.
                if ((MercsWeapons ? d.ApproxLength < 3276865536L : d.Length <= 3276800000L) && FixVec.Dot(shot.Velocity, d) > 0L)
                {
                    // The loop does not stop here, so every closing missile resets the slot and
                    // calls DodgeShot again.
                    p_slot.State = 2;
                    p_slot.Volley = p_def.Volley;
                    p_slot.Time = 0;
                    p_slot.Target = p_slot.TargetKind = 0;
                    DodgeShot(p_slot);
                }
            }
        }
    }

    /// <summary>
    /// Returns the number of rounds fired for this activation. It returns 0 when there is no firing
    /// object, when the pool index is invalid, or when the pool has no shots left.
    /// </summary>
    private int AmsSpawn(WeaponSlot p_slot, WeaponDef p_def)
    {
        if (firingObj == null)
        {
            return 0;
        }

        AmmoPool pool = ((p_slot.Pool < 0) || (p_slot.Pool >= Config.PoolCount)) ?
            null : Config.Pools[p_slot.Pool];
        bool autoAmmo = pool == null || pool.Shots == 0;
        if (autoAmmo) return 0;
        int volley = 2;
        SceneModel.Player localPlayer = Combat.PlayerOf(Combat.LocalPlayerId);
        // The shot counters are raised only after the pool is known to hold shots, and before any
        // ammo is drawn.
        if (IsLocal)
        {
            ++Combat.Career.ShotsFired;
        }
        if (localPlayer != null && player.Team == localPlayer.Team)
        {
            ++Combat.Career.TeamShotsFired;
        }

        // A pool whose Shots is -1 is never drawn from, and the volley stays at 2.
        if (pool.Shots != -1)
        {
            // Ammo is spent unless the unlimited-ammo difficulty is on and this mech is the pilot.
            if (!Combat.Difficulty.UnlimitedAmmo || !IsPilot)
            {
                // The roll is RandomIntBelow(5) + 1, capped at the slot's remaining Volley. For
                // example, a roll of 4 with Volley 3 fires 3.
                volley = SimRandom.RandomIntBelow(5) + 1;
                if (p_slot.Volley - volley < 0)
                {
                    volley = p_slot.Volley;
                }
                if (MercsWeapons)
                {
                    DrawFromPoolMercs(pool, volley, true);
                }
                else
                {
                    DrawFromPool(pool, volley);
                }
                // If this draw empties the pool, the slot goes to state -1, the volley is reported
                // as 0, and cockpit sound 10 plays.
                if (pool.Shots == 0)
                {
                    p_slot.State = -1;
                    volley = 0;
                    MissionSpeech.PlayCockpitSound(10, 0);
                }
            }
        }

        // Interception still runs in this call even when the draw just emptied the pool.
        AmsIntercept();
        return volley;
    }

    /// <summary>
    /// Marks incoming enemy missiles for interception, using the same 50000-unit window as
    /// AmsUpdate.
    /// </summary>
    private void AmsIntercept()
    {
        int localSide = Combat.PlayerSide(player.Index);
        for(int i = 0; i < Shots.g_shots.Length; ++i)
        {
            Shot shot = Shots.g_shots[i];
            if (shot.Flags == 0 || shot.Object == null) 
            { 
                continue;
            }

            if (!Shots.IsMissile(shot.Type))
            {
                continue;
            }

            if (shot.Flags != 0 && shot.Object != null && Shots.IsMissile(shot.Type) && !Combat.SameSide(player.Index, shot.Shooter, localSide))
            {
                FixVec d = FixVec.FromUnits(ObjectPosition) - shot.Position;
                long distance = MercsWeapons ? d.ApproxLength : d.Length;
                if (!(MercsWeapons ? distance >= 3276865536L : distance > 3276800000L))
                {
                    // The distance is rolled only once per missile, because RollAmsDistance
                    // returns at once when AmsDistance is already 0 or more.
                    RollAmsDistance(shot, d, distance);
                    // AmsDistance is in whole units, so it is shifted by 16 before it is compared
                    // with the fixed-point distance. A value of 0 never marks the missile. With
                    // AmsDistance 4500, the missile is marked once it is within 4500 << 16.
                    if (shot.AmsDistance > 0 && distance <= (long)shot.AmsDistance << 16)
                    {
                        shot.Flags |= 32768;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compares squared lengths in long arithmetic, so no square root is needed. The boundary
    /// counts as inside, and p_radius must use the same units as the vector components.
    /// </summary>
    private static bool IsWithinRadius(Vector3Int p_d, long p_radius)
    {
        return (long)p_d.x * (long)p_d.x + (long)p_d.y * (long)p_d.y + (long)p_d.z * (long)p_d.z
            <= p_radius * p_radius;
    }

    /// <summary>
    /// AmsDistance acts as a state: a negative value means not rolled yet, 0 means the missile is
    /// never intercepted, and a positive value is the distance in units at which it gets marked.
    /// </summary>
    private static void RollAmsDistance(Shot p_shot, FixVec p_d, long p_distance)
    {
        if (p_shot.AmsDistance >= 0) { return; }

        // 163840000 is 2500 << 16, so a missile already within 2500 units gets 0 permanently.
        long excessDistance = p_distance - 163840000L;
        if (excessDistance <= 0L)
        {
            p_shot.AmsDistance = 0;
            return;
        }

        // A receding missile leaves AmsDistance negative, so it is rolled again on a later call.
        if (FixVec.Dot(p_shot.Velocity, p_d) > 0L)
        {
            // 24 of the 100 possible results set AmsDistance to 0.
            if (SimRandom.RandomIntBelow(100) >= 76)
            {
                p_shot.AmsDistance = 0;
                return;
            }
            // Each 6553600 (100 << 16) of excess adds one 100-unit step. For example, at 10000
            // units the excess is 7500 units, giving RandomIntBelow(75) * 100 + 2500. Less than
            // 100 units of excess gives exactly 2500.
            p_shot.AmsDistance = excessDistance >= 6553600L ? SimRandom.RandomIntBelow((int)(excessDistance / 6553600L)) * 100 + 2500 : 2500;
        }
    }

    public bool LockJammed
    {
        get { return SimClock.Current < lockJamUntil; }
    }

    /// <summary>
    /// Computes the value on first use from the player's chassis and caches it in the nullable
    /// innerSphere field.
    /// </summary>
    private bool InnerSphere
    {
        get
        {
            bool value = innerSphere ?? false;
            if (innerSphere == null)
            {
                value = NetTechBase.IsInnerSphere(player?.Chassis);
                innerSphere = value;
                return value;
            }

            return value;
        }
    }

    /// <summary>
    /// Applies a lock jam when a PPC hits, and only while MoonBunnyActive is set. A name containing
    /// "PPC" in any letter case qualifies.
    /// </summary>
    public static void PpcHit(Shot p_shot, MechPilot p_mech)
    {
        if (!GameplayOptions.MoonBunnyActive)
        {
            return;
        }

        string weaponName = WeaponDef.Of(p_shot.Weapon).Name;
        if(weaponName == null || weaponName.IndexOf("PPC", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }

        // With the damper in place, the jam goes ahead only when RandomIntBelow(40) returns 0. A
        // null Config always lets it through.
        if(p_mech.Config != null && !p_mech.Config.DamperRemoved && SimRandom.RandomIntBelow(40) != 0)
        {
            return;
        }

        bool energyWeapon = p_shot.Weapon < 35;
        // Weapons below 35 that hit an Inner Sphere mech jam for 5. Other weapons that hit a mech
        // that is not Inner Sphere jam for 1. Every other mix jams for 3.
        int jamTicks = (energyWeapon && p_mech.InnerSphere) ? 5 :
            !energyWeapon && !p_mech.InnerSphere ? 1 : 3;
        // 181 ticks per second, the same rate Ramp uses, so a 3 becomes 543 ticks.
        jamTicks *= 181;
        p_mech.JamLock(jamTicks);
        NetMatchDriver.LockJam(p_mech, jamTicks);
    }

    /// <summary>
    /// Math.Max means a shorter, later jam never cuts an active one short. 32960 is 32768 | 128 |
    /// 64, so every lock bit is cleared.
    /// </summary>
    public void JamLock(int p_ticks)
    {
        lockJamUntil = Math.Max(lockJamUntil, SimClock.Current + p_ticks);
        Flags &= ~32960;
    }

    /// <summary>
    /// Computes whether the weapon target sensors are currently locked on the enemy mech.
    /// </summary>
    private void UpdateWeaponLock()
    {
        // Mechs that fire by network event get their lock state from those events, not from this
        // calculation.
        if (NetMatchDriver.FiresByEvent(this))
        {
            return;
        }

        if (LockJammed)
        {
            Flags &= ~32960;
            return;
        }

        // A Titanium AI of type 2 with a nonzero aiLockChance keeps a lock (bit 128) once it has
        // one.
        if(TitaniumWeapons && player.Ai == 2 && aiLockChance != 0 && (Flags & 128) != 0)
        {
            return;
        }

        // Bit 128 is cleared on every call. It comes back only through a Narc or the finished
        // countdown below, so the lock must be earned again each call.
        Flags &= -129;
        WeaponDef def = (SelectedWeapon < 0 || Config == null) ?
            default : WeaponDef.Of(Config.Weapons[SelectedWeapon].Type);

        int targetId = Target.Id;
        // No lock is possible without a weapon, with target id 0, with bit 4096 or the nav bit in
        // the id, or with an unguided weapon.
        if (SelectedWeapon == -1 || targetId == 0 || (targetId & 4096) != 0 || (targetId & TargetNav) != 0
            || def.Guided == 0)
        {
            // Masking with 32767 keeps only bits 0 to 14, and 65471 then also clears bit 64.
            Flags &= 32767;
            Flags &= 65471;
            return;
        }

        if (TitaniumWeapons || GblWeapons)
        {
            if ((targetId & TargetPlayer) != 0)
            {
                // The low 8 bits of the target id select the mech. A Narced mech gives a full lock
                // at once.
                MechPilot targetMech = Combat.MechOf(targetId & 255);
                if (!(targetMech is null) && targetMech.Narced)
                {
                    stateTime = 0;
                    Flags |= 32960;
                    return;
                }
            }
        }

        Vector3Int offset = ObjectPosition - Target.Position;
        int locked;
        int targetTwist;
        int targetPitch;
        // A lock needs the target outside ShortRange and inside LongRange. A target that is closer
        // or farther fails.
        if(!IsWithinRadius(offset, def.ShortRange) && IsWithinRadius(offset, def.LongRange))
        {
            locked = 1;
            // The heading is wrapped into [0, 23592960) even when it is negative. The twist uses
            // only %, so it can stay negative.
            int wrappedHeading = ((this.heading % 23592960) + 23592960) % 23592960;
            int wrappedTwist = torsoTwist.Value % 23592960;
            int targetHeading = Target.Heading - wrappedHeading;
            // Wraps the difference into the range of plus or minus 11796480 (180 << 16). For
            // example, a target at 350 << 16 seen from heading 10 << 16 gives 340 << 16, which
            // becomes -20 << 16.
            targetHeading = targetHeading > 11796480 ? targetHeading - 23592960 :
                !(targetHeading < -11796480) ? targetHeading : targetHeading + 23592960;
            targetTwist = targetHeading - wrappedTwist;
            targetTwist = targetTwist > 11796480 ? targetTwist - 23592960 :
                targetTwist < -11796480 ? targetTwist + 23592960 : targetTwist;
            targetPitch = (Target.Pitch + torsoPitch.Value) % 23592960;
        }
        else
        {
            locked = 0;
            // 1114112 is 17 << 16, just outside the 16 << 16 cone, so the cone test below fails.
            targetTwist = targetPitch = 1114112;
            Flags &= 32767;
        }

        // 1048576 is 16 << 16, the half-width of the lock cone for both twist and pitch.
        if (locked != 0 && Math.Abs(targetTwist) < 1048576 && Math.Abs(targetPitch) < 1048576)
        {
            Flags |= 32768;
            // The first call inside the cone sets bit 64 and starts a countdown of
            // RespawnGraceTicks. Later calls subtract SimClock.Delta, and bit 128 is set once the
            // countdown has reached 0.
            if ((Flags & 64) == 0)
            {
                Flags |= 64;
                stateTime = RespawnGraceTicks;
                return;
            }
            else
            {
                if (stateTime <= 0)
                {
                    stateTime = 0;
                    Flags |= 128;
                    return;
                }

                stateTime -= SimClock.Delta;
                return;
            }
        }
        else
        {
            Flags &= 32767;
        }

        // Outside the cone the countdown climbs back, and bit 64 drops once it reaches
        // RespawnGraceTicks. A brief loss of aim therefore resumes the countdown instead of
        // restarting it. With a grace of 100, counted down to 40, twenty ticks outside bring it
        // back to 60.
        if ((Flags & 64) != 0)
        {
            stateTime += SimClock.Delta;
            if (stateTime >= RespawnGraceTicks)
            {
                Flags &= -65;
            }
        }
    }

    /// <summary>
    /// Falls back to 50000 while the aimRange ramp does not exist.
    /// </summary>
    public int AimRange
    {
        get
        {
            if (aimRange == null)
            {
                return 50000;
            }

            return aimRange.Value;
        }
    }

    public int Throttle
    {
        get
        {
            if (throttle == null)
            {
                return TargetThing;
            }

            return throttle.Value;
        }
    }

    /// <summary>
    /// Casts the eye ray and updates the aim distance only for nav or player shapes. Other hits
    /// leave the previous distance in place. It returns whatever shape the segment reported.
    /// </summary>
    public CollisionShape UpdateAimDistance()
    {
        aimDistance.Update();
        CollisionRay ray = BuildAimRay();
        CollisionShape shape;
        if (ShapeCollision.TestSegmentCollision(ref ray, out shape, player.Index) && shape != null)
        {
            if ((shape.Kind & TargetNav) != 0 || (shape.Kind & TargetPlayer) != 0)
            {
                long length = ray.GetLength();
                // 131072000 is 2000 << 16, so hits closer than 2000 units are clamped to 2000.
                aimDistance.Value = length > 131072000L ? (int)(length >> 16) : 2000;
                if (IsPilot)
                {
                    PilotAimedShape = shape;
                }
                if (IsLocal)
                {
                    Combat.AimedShape = shape;
                }
            }
        }

        // aimRange eases toward the new distance over its ramp, instead of jumping to it.
        aimRange.Target = aimDistance.Value;
        aimRange.Update();
        return shape;
    }

    /// <summary>
    /// 9830400000 is 150000 &lt;&lt; 16, the length of the ray.
    /// </summary>
    public CollisionRay BuildAimRay()
    {
        FixVec eye = FxUnitsOf(EyeObj);
        // Under NetRules each mech uses its own cockpit height. Otherwise the local mech's height
        // applies to every ray.
        MechPilot viewer = Combat.NetRules ? this : Combat.LocalMech;
        if (viewer != null)
        {
            eye.Y += (long)viewer.CockpitHeight << 16;
        }

        return CollisionRay.FromDirection(eye, GetEyeAimDirection(), 9830400000L);
    }

    /// <summary>
    /// Builds a 16.16 unit vector from the eye's world yaw and the torso pitch. Y is the negated
    /// sine, so a positive TorsoPitch aims downward.
    /// </summary>
    private FixVec GetEyeAimDirection()
    {
        int yaw = SimNodes.World(EyeObj).Yaw;
        int cosPitch = Fixed.Cos(TorsoPitch);
        return new FixVec(Fixed.Mul16(Fixed.Sin(yaw), cosPitch), -Fixed.Sin(TorsoPitch), Fixed.Mul16(Fixed.Cos(yaw), cosPitch));
    }

    /// <summary>
    /// The result is not normalized. It points from the firing position to the aim point at
    /// AimRange, so shots converge on what the eye sees.
    /// </summary>
    private FixVec GetMechAimDirection()
    {
        CollisionRay ray = BuildAimRay();
        ray.SetLength((long)AimRange << 16);
        return ray.End - FiringPosition;
    }

    private FixVec FiringPosition
    {
        get
        {
            if (firingObj == null)
            {
                return FixVec.FromUnits(ObjectPosition);
            }

            return FxUnitsOf(firingObj);
        }
    }

    /// <summary>
    /// Orients and places a launch effect along p_dir and returns the position it used.
    /// </summary>
    private FixVec SpawnLaunchFx(SimShapeObject p_obj, float p_radius, FixVec p_dir, bool p_spread, bool p_atMuzzle = false)
    {
        int yaw = Fixed.Heading(p_dir.X, p_dir.Z);
        int pitch = Fixed.Asin(p_dir.Y);
        // Angles are divided by 65536 to give the float degrees that Quaternion.Euler takes, and
        // pitch is negated.
        p_obj.SetRotation(Quaternion.Euler(-pitch / 65536f, yaw / 65536f, 0f));
        FixVec position = FiringPosition;
        if (p_spread)
        {
            int spread = SimRandom.RandomIntBelow(200) - 100;
            // side is horizontal and perpendicular to p_dir, and up below is p_dir × side.
            FixVec side = new FixVec(-p_dir.Z, 0L, p_dir.X).NormalizeGuarded();
            position.X += spread * side.X;
            position.Z += spread * side.Z;
            FixVec up = new FixVec(Fixed.Mul16L(p_dir.Y, side.Z), Fixed.Mul16L(p_dir.Z, side.X) - Fixed.Mul16L(p_dir.X, side.Z), -Fixed.Mul16L(p_dir.Y, side.X));
            // The same spread value scales both side and up, so the jitter lies along one diagonal
            // line through the firing point.
            position += new FixVec(spread * up.X, spread * up.Y, spread * up.Z);
        }

        if (!p_atMuzzle)
        {
            // Unless the effect is placed at the muzzle, it is moved ahead along p_dir by twice
            // p_radius.
            position += p_dir.Mul(Fixed.FromFloatL(p_radius * 2f));
        }

        p_obj.SetPosition(position.ToFloat());
        return position;
    }

    private readonly AiScripts.Script[] ruleSets = new AiScripts.Script[3];
    private readonly int[] stackStates = new int[2];
    private readonly int[] stackTargets = new int[2];

    private int aiHeatLimit = 65;
    private int gblAvoidRange = 15000;
    private int mercsAvoidRange = 15000;
    
    public int Nav = 4096;
    private readonly UnityEngine.Transform[] objects = new UnityEngine.Transform[8];
    private int gravity = 1940;

    public TargetInfo Target { get; } = new TargetInfo();
    public TargetInfo Route { get; } = new TargetInfo();
    public int Killer { get; private set; } = -1;

    private int prevTargetId = -2;
    private int prevRouteId = -2;
    private readonly TargetInfo prevTarget = new TargetInfo();
    private readonly TargetInfo prevRoute = new TargetInfo();

    private readonly TargetInfo renderTarget = new TargetInfo();
    private readonly TargetInfo renderRoute = new TargetInfo();
    private int liveSyncClock = -1;

    private readonly List<CollisionShape> partShapes = new List<CollisionShape>();
    private readonly Dictionary<UnityEngine.Transform, CollisionShape> partByTransform = new Dictionary<UnityEngine.Transform, CollisionShape>();
    private readonly HashSet<CollisionShape> releasedParts = new HashSet<CollisionShape>();

    /// <summary>
    /// These 361 rules are static, so every mech shares them.
    /// </summary>
    private static readonly AiRule[] s_aiRules = new AiRule[361];
    public static bool AiSpreadTargets = true;

    public sealed class AiRule
    {
        public int Message;
        public int Target;
        public int Arg;
        public int Transition;
        public int NewState;
        public int NewTarget;
    }

    /// <summary>
    /// Eases Value toward Target over Duration ticks.
    /// </summary>
    public sealed class Ramp
    {
        public int Target;
        public int Value;
        public int Duration;
        public int Time;

        /// <summary>
        /// Target equals Value here, so the ramp starts already settled.
        /// </summary>
        public Ramp(int p_value, double p_seconds) : this(p_value, p_value, p_seconds)
        {
        }

        public Ramp(int p_target, int p_value, double p_seconds)
        {
            Target = p_target;
            Value = p_value;
            // 181 ticks per second, so 0.5 seconds gives 90.
            Duration = (int)(p_seconds * 181d);
            Time = SimClock.Current;
        }

        public int Update()
        {
            int remaining = Target - Value;
            if (remaining != 0)
            {
                // Each step covers the share elapsed / Duration of the remaining gap, multiplied
                // in long to avoid overflow. For example, with a gap of 100, a Duration of 181 and
                // 18 elapsed ticks, the step is 9.
                int step = (int)((long)(SimClock.Current - Time) * (long)remaining / Duration);
                // Snaps to Target when the step reaches or passes the gap.
                if (remaining < 0 && step <= remaining || remaining > 0 && step >= remaining)
                {
                    Value = Target;
                }
                else
                {
                    Value += step;
                }
            }

            // Time is reset on every call, so each step measures only the time since the last
            // Update and the approach slows as the gap shrinks.
            Time = SimClock.Current;
            return Value;
        }
    }

    private sealed class Remembered
    {
        public long X;
        public long Y;
        public long Z;
        public int Heading;
        public readonly List<(UnityEngine.Transform Node, UnityEngine.Transform Parent, Vector3 LocalPosition, Quaternion LocalRotation, Vector3 LocalScale, bool Active, bool HasNode, SimNode.Saved Sim)> Objects =
            new List<(UnityEngine.Transform, UnityEngine.Transform, Vector3, Quaternion, Vector3, bool, bool, SimNode.Saved)>();
        public readonly List<(Renderer, bool)> Renderers = new List<(Renderer, bool)>();
        public readonly List<(CollisionShape, int, int, int, bool)> Shapes = new List<(CollisionShape, int, int, int, bool)>();
    }

    public struct NetState
    {
        public long X;
        public long Y;
        public long Z;
        public int VelX;
        public int VelY;
        public int VelZ;
        public int Heading;
        public int Twist;
        public int Pitch;
        public int Speed;
        public int Throttle;
        public int TurnRate;
        public int PowerState;
        public bool OnGround;
        public bool Kept;

        /// <summary>
        /// Compares every field except Kept.
        /// </summary>
        public bool SameAs(in NetState p_other)
        {
            return X == p_other.X && Y == p_other.Y && Z == p_other.Z
                && VelX == p_other.VelX && VelY == p_other.VelY && VelZ == p_other.VelZ
                && Heading == p_other.Heading && Twist == p_other.Twist && Pitch == p_other.Pitch
                && Speed == p_other.Speed && Throttle == p_other.Throttle && TurnRate == p_other.TurnRate
                && PowerState == p_other.PowerState && OnGround == p_other.OnGround;
        }

        /// <summary>
        /// The field order must match Read exactly.
        /// </summary>
        public void Write(NetProtocol.Writer p_w)
        {
            // The long coordinates are truncated to their low 32 bits. PowerState is written as a
            // single byte.
            p_w.U32((uint)X).U32((uint)Y).U32((uint)Z)
                .U32((uint)VelX).U32((uint)VelY).U32((uint)VelZ)
                .U32((uint)Heading).U32((uint)Twist).U32((uint)Pitch)
                .U32((uint)Speed).U32((uint)Throttle).U32((uint)TurnRate)
                .U8(PowerState).U8(OnGround ? 1 : 0);
        }

        public static NetState Read(NetProtocol.Reader p_r)
        {
            // The coordinates are sign-extended through (int), so positions outside the int range
            // do not survive a write and read round trip.
            NetState state = new NetState
            {
                X = (int)p_r.U32(),
                Y = (int)p_r.U32(),
                Z = (int)p_r.U32(),
                VelX = (int)p_r.U32(),
                VelY = (int)p_r.U32(),
                VelZ = (int)p_r.U32(),
                Heading = (int)p_r.U32(),
                Twist = (int)p_r.U32(),
                Pitch = (int)p_r.U32(),
                Speed = (int)p_r.U32(),
                Throttle = (int)p_r.U32(),
                TurnRate = (int)p_r.U32()
            };
            state.PowerState = p_r.U8();
            state.OnGround = p_r.U8() != 0;
            return state;
        }
    }

    public struct NetHistory
    {
        public bool Valid;
        public NetState State;
        public int TwistTarget;
        public int PitchTarget;
        public int TurnTarget;
        public int ThrottleTarget;
        public int SpeedTarget;
        public int Turn;
        public int Jets;
        public int JumpFuel;
    }

    /// <summary>
    /// Nine entries, the same count as MercsPersonalities and ManeuverTables.
    /// </summary>
    private static readonly (int p_mode, int p_aggression, int p_ruleSkill)[] TitaniumPersonalities =
    {
        (0, 75, 25),
        (0, 75, 25),
        (1, 100, 15),
        (2, 75, 25),
        (2, 75, 60),
        (0, 75, 100),
        (0, 80, 85),
        (0, 75, 25),
        (0, 75, 35)
    };

    private static readonly (int p_optimalRange, bool p_supportive)[] MercsPersonalities =
    {
        (0, false),
        (20000, false),
        (20000, false),
        (15000, false),
        (15000, false),
        (25000, false),
        (15000, true),
        (25000, false),
        (30000, true),
    };

    /// <summary>
    /// Version of Shader.PropertyToId("_BaseColor") to avoid PropertyToId() over and over again.
    /// </summary>
    private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");

    private int maneuver = -1;
    private int lastManeuver = -1;

    /// <summary>
    /// 39 speech ids.
    /// </summary>
    private static readonly int[] DamageSpeech =
    {
        20, 48, 58, 59, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 36, 37, 38, 39, 40, 41, 43, 44, 45,
        46, 47, 49, 50, 51, 52, 53, 55, 56, 57, 65, 60, 61
    };

    private int probeScale = 1;
    private readonly bool[] skillFlags = new bool[7];

    /// <summary>
    /// Sixteen two-int pairs, each with components from -2 to 2 and none equal to (0, 0).
    /// </summary>
    private static readonly int[,] ProbeDirections = {
        { 0, 1 },
        { 2, 1 },
        { 1, 1 },
        { 1, 2 },
        { 1, 0 },
        { 1, -2 },
        { 1, -1 },
        { 2, -1 },
        { 0, -1 },
        { -2, -1 },
        { -1, -1 },
        { -1, -2 },
        { -1, 0 },
        { -1, 2 },
        { -1, 1 },
        { -2, 1 }
    };

    /// <summary>
    /// Each row holds nine ints, and its first int equals its position, 0 to 11. The table ends
    /// with an all-zero row.
    /// </summary>
    private static readonly int[][] MechManeuvers = {
        new int[] { 0, 6, 0, 1, 2, 3, 4, 4, 0 },
        new int[] { 1, 5, 0, 1, 2, 3, 4, 0, 0 },
        new int[] { 2, 3, 7, 8, 4, 0, 0, 0, 0 },
        new int[] { 3, 2, 7, 8, 0, 0, 0, 0, 0 },
        new int[] { 4, 3, 5, 5, 8, 0, 0, 0, 0 },
        new int[] { 5, 2, 7, 8, 0, 0, 0, 0, 0 },
        new int[] { 6, 1, 6, 0, 0, 0, 0, 0, 0 },
        new int[] { 7, 3, 0, 1, 8, 0, 0, 0, 0 },
        new int[] { 8, 5, 0, 1, 2, 3, 4, 0, 0 },
        new int[] { 9, 3, 0, 8, 7, 0, 0, 0, 0 },
        new int[] { 10, 3, 7, 7, 4, 0, 0, 0, 0 },
        new int[] { 11, 2, 3, 1, 0, 0, 0, 0, 0 },
        new int[9]
    };

    private static readonly int[][] AltMechManeuvers = new int[][]{
        new int[] { 0, 7, 0, 1, 2, 3, 4, 4, 4 },
        new int[] { 1, 6, 0, 1, 2, 3, 4, 4, 0 },
        new int[] { 2, 4, 7, 8, 4, 4, 0, 0, 0 },
        new int[] { 3, 4, 7, 8, 4, 4, 0, 0, 0 },
        new int[] { 4, 3, 5, 5, 8, 0, 0, 0, 0 },
        new int[] { 5, 2, 7, 8, 0, 0, 0, 0, 0 },
        new int[] { 6, 1, 6, 0, 0, 0, 0, 0, 0 },
        new int[] { 7, 5, 0, 1, 2, 8, 4, 0, 0 },
        new int[] { 8, 6, 0, 1, 2, 3, 4, 4, 0 },
        new int[] { 9, 3, 0, 8, 7, 0, 0, 0, 0 },
        new int[] { 10, 4, 7, 7, 4, 4, 0, 0, 0 },
        new int[] { 11, 1, 3, 0, 0, 0, 0, 0, 0 },
        new int[9]
    };

    private static readonly int[][] StupidManeuvers = {
        new int[] { 0, 1, 0, 0, 0, 0, 0, 0, 0 }
    };

    private static readonly int[][] CircleManeuvers = {
        new int[] { 12, 1, 12, 0, 0, 0, 0, 0, 0 }
    };

    private static readonly int[][] BehindManeuvers = {
        new int[] { 1, 1, 1, 0, 0, 0, 0, 0, 0 }
    };

    /// <summary>
    /// Entries 1, 2, 3, 5 and 6 share StupidManeuvers, and only the two larger tables have
    /// FollowOnly 7.
    /// </summary>
    private static readonly ManeuverTable[] ManeuverTables =
    {
        new ManeuverTable { Entries = MechManeuvers, FollowOnly = 7 },
        new ManeuverTable { Entries = StupidManeuvers, FollowOnly = 0 },
        new ManeuverTable { Entries = StupidManeuvers, FollowOnly = 0 },
        new ManeuverTable { Entries = StupidManeuvers, FollowOnly = 0 },
        new ManeuverTable { Entries = CircleManeuvers, FollowOnly = 0 },
        new ManeuverTable { Entries = StupidManeuvers, FollowOnly = 0 },
        new ManeuverTable { Entries = StupidManeuvers, FollowOnly = 0 },
        new ManeuverTable { Entries = BehindManeuvers, FollowOnly = 0 },
        new ManeuverTable { Entries = AltMechManeuvers, FollowOnly = 7 }
    };

    private static readonly ManeuverTable GblStupidTable =
        new ManeuverTable { Entries = StupidManeuvers, FollowOnly = 0 };

    private static readonly int[][] GblCautiousManeuvers = {
        new int[] { 0, 7, 0, 0, 0, 0, 0, 8, 8 },
        new int[] { 1, 6, 0, 0, 0, 0, 0, 1, 0 },
        new int[] { 2, 7, 0, 0, 0, 0, 0, 7, 1 },
        new int[] { 3, 1, 0, 0, 0, 0, 0, 0, 0 },
        new int[] { 4, 4, 0, 0, 8, 5, 0, 0, 0 },
        new int[] { 5, 4, 0, 0, 7, 8, 0, 0, 0 },
        new int[] { 6, 1, 6, 0, 0, 0, 0, 0, 0 },
        new int[] { 7, 3, 0, 0, 8, 0, 0, 0, 0 },
        new int[] { 8, 5, 0, 0, 0, 8, 0, 0, 0 },
        new int[] { 9, 4, 0, 0, 8, 7, 0, 0, 0 },
        new int[] { 10, 3, 0, 0, 7, 0, 0, 0, 0 },
        new int[] { 11, 1, 0, 0, 0, 0, 0, 0, 0 },
        new int[9]
    };

    private static readonly int[][] GblCautiousManeuvers2 = {
        new int[] { 0, 7, 0, 0, 0, 0, 0, 2, 8 },
        new int[] { 1, 6, 0, 0, 0, 0, 0, 1, 0 },
        new int[] { 2, 7, 0, 0, 0, 0, 0, 7, 1 },
        new int[] { 3, 1, 0, 0, 0, 0, 0, 0, 0 },
        new int[] { 4, 4, 0, 0, 8, 5, 0, 0, 0 },
        new int[] { 5, 4, 0, 0, 7, 8, 0, 0, 0 },
        new int[] { 6, 1, 6, 0, 0, 0, 0, 0, 0 },
        new int[] { 7, 3, 0, 0, 8, 0, 0, 0, 0 },
        new int[] { 8, 5, 0, 0, 0, 8, 0, 0, 0 },
        new int[] { 9, 4, 0, 0, 8, 7, 0, 0, 0 },
        new int[] { 10, 3, 0, 0, 7, 0, 0, 0, 0 },
        new int[] { 11, 1, 0, 0, 0, 0, 0, 0, 0 },
        new int[9]
    };

    private static readonly int[][] GblGroupManeuvers = {
        new int[] { 0, 6, 0, 1, 2, 3, 4, 4, 0 },
        new int[] { 1, 5, 0, 1, 2, 3, 4, 0, 0 },
        new int[] { 2, 2, 7, 4, 0, 0, 0, 0, 0 },
        new int[] { 3, 1, 7, 0, 0, 0, 0, 0, 0 },
        new int[] { 4, 3, 5, 5, 8, 0, 0, 0, 0 },
        new int[] { 5, 2, 7, 8, 0, 0, 0, 0, 0 },
        new int[] { 6, 1, 6, 0, 0, 0, 0, 0, 0 },
        new int[] { 7, 2, 0, 1, 0, 0, 0, 0, 0 },
        new int[] { 8, 5, 0, 1, 2, 3, 4, 0, 0 },
        new int[] { 9, 3, 0, 8, 7, 0, 0, 0, 0 },
        new int[] { 10, 3, 7, 7, 4, 0, 0, 0, 0 },
        new int[] { 11, 2, 3, 1, 0, 0, 0, 0, 0 },
        new int[9]
    };

    /// <summary>
    /// Four personalities, each with its own ManeuverTable instance.
    /// </summary>
    private static readonly (ManeuverTable p_maneuverSet, int p_optimalRange, bool p_follow)[] GblPersonalities =
    {
        (new ManeuverTable { Entries = AltMechManeuvers, FollowOnly = 7 }, 0, false),
        (new ManeuverTable { Entries = GblCautiousManeuvers, FollowOnly = 7 }, 25000, false),
        (new ManeuverTable { Entries = GblGroupManeuvers, FollowOnly = 7 }, 5000, true),
        (new ManeuverTable { Entries = GblCautiousManeuvers2, FollowOnly = 7 }, 20000, false)
    };

    private readonly int[] placesTaken = new int[8];
    private bool singleWeaponFire = true;

    private static readonly string[] JetButtons =
    {
        "jumpjet_enabled",
        "jumpjet_fire_left",
        "jumpjet_fire_right",
        "jumpjet_fire_forward",
        "jumpjet_fire_backward"
    };

    /// <summary>
    /// Static, so all mechs share these 14 flags.
    /// </summary>
    public static readonly bool[] NetWeaponFired = new bool[14];
}
