/*
 * Drives a mech pilot, in several parts. AI maneuver steps aim, fire and steer through the shared
 * Steering channels, keep their phase in maneuverParam and maneuverTimer, queue follow-ups in
 * nextManeuver, and return true when finished. Helpers cast collision probe rays for obstacle
 * avoidance, shot dodging and flank placement. RememberMechSegments snapshots the model, its
 * renderers and its part shapes so that a later ReloadPlayerMech can restore them and respawn the
 * mech; it returns early unless that snapshot exists. The netcode methods capture and apply pose,
 * ramp inputs and damage, and WriteDamageState and ReadDamageState must keep the same field order.
 */
using System;
using UnityEngine;

public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
    /// <summary>
    /// Runs as a three-phase state machine in maneuverParam. Phase 0 jumps while a hidden player
    /// target is above. Phase 1 keeps the jets on for 181 ticks while steering at the target. Phase
    /// 2 brakes the fall and finishes on landing.
    /// </summary>
    private bool DoManeuverWpeek(int p_target)
    {
        bool halt = false;
        SetTarget(p_target);
        int deviation = GetTargetBearing();
        RunAIWeapons(deviation);
        switch (maneuverParam)
        {
            case 0:
                if (CanJump(40)
                    && IsBelowHiddenTarget())
                {
                    SetJumpJets(true);
                }
                else
                {
                    SetJumpJets(false);
                    maneuverParam = 1;
                    // A 1-in-4 roll, with heat under 20, queues maneuver 5 to follow this one.
                    if (CanJump(20) && SimRandom.RandomIntBelow(4) == 0)
                        nextManeuver = 5;
                    maneuverTimer = SimClock.Current + 181;
                }
                break;
            case 1:
                if (maneuverTimer < SimClock.Current)
                {
                    maneuverParam = 2;
                    SetJumpJets(false);
                }
                else
                    SetJumpJets(true);
                SteerToTarget();
                break;
            case 2:
                // BrakeFall returns onGround, so the maneuver ends on the tick the mech lands.
                if (BrakeFall())
                    halt = true;
                break;
        }
        return halt;
    }

    /// <summary>
    /// Only aims and fires, and finishes once the mech is at least 2000 units above the target's y.
    /// </summary>
    private bool DoManeuverAjmpin(int p_target)
    {
        SetTarget(p_target);
        RunAIWeapons(GetTargetBearing());
        return posY >= Target.Position.y + 2000;
    }

    /// <summary>
    /// Never finishes by itself; it only keeps the weapons working on the target.
    /// </summary>
    private bool DoManeuverSprint(int p_target)
    {
        SetTarget(p_target);
        RunAIWeapons(GetTargetBearing());
        return false;
    }

    /// <summary>
    /// Phase 2 finishes on ground contact or a collision. In earlier phases, beyond 1000 units it
    /// jumps with a direction chosen from the closing rate, and at close range it shuts the jets
    /// off. It also finishes once CanJump(40) fails, or whenever it is grounded or colliding.
    /// </summary>
    private bool DoManeuverAdfa(int p_target)
    {
        SetTarget(p_target);
        int deviation = GetTargetBearing();
        RunAIWeapons(deviation);
        bool done = onGround || CollisionTicks != 0;
        if (maneuverParam == 2)
            return done;
        deviation = Math.Abs(deviation);
        // With a twist limit T, deviations strictly between T and 3T make the jump run the other
        // way, swapping both direction choices below.
        bool goBackward = deviation > maxTorsoTwist && deviation < maxTorsoTwist * 3;
        bool sprint = Target.Distance > 1000;
        if (sprint)
        {
            // The closing-rate threshold is 9 within 6000 units and 36 beyond. Only this branch
            // calls GetClosingRate, so lastTargetDistance is refreshed only while sprinting.
            if (GetClosingRate() > (Target.Distance <= 6000 ? 9 : 36))
                SetJumpDirection(goBackward ? 1 : 0);
            else
                SetJumpDirection(goBackward ? 0 : 1);
            SetJumpJets(true);
            if (!CanJump(40))
                done = true;
        }
        else
        {
            // Each close-range tick that still finds the jets on advances the phase. At 2, the
            // early return above takes over.
            if (Steering["jumpjet_enabled"] != 0)
                maneuverParam++;
            SetJumpJets(false);
            Steering["jumpjet_fire_forward"] = 0;
            Steering["jumpjet_fire_backward"] = 0;
        }
        return done;
    }

    private void DoManeuverAvoid(int p_target)
    {
        SetTarget(p_target);
        int deviation;
        // When not reversing, avoidance steering wins, and the target bearing is used only for
        // aiming. Otherwise the mech steers straight at the target.
        if (Steering["reverse"] == 0)
        {
            deviation = AvoidObstacles() ? GetTargetBearing() : SteerToTarget();
        }
        else
            deviation = SteerToTarget();
        RunAIWeapons(deviation);
        // Full throttle is forced after AvoidObstacles, overriding any throttle it chose.
        Steering["throttle"] = 1024;
        JumpToTurn();
    }

    private bool DoManeuverCircle(int p_target)
    {
        // The goal is targeted first so weapons aim at it. Every 1448 ticks, a goal farther than
        // 15000 units makes the patrol navs be placed again.
        SetTarget(S16(AiGoal));
        if (maneuverTimer < SimClock.Current)
        {
            if (Target.Distance > 15000)
            {
                ReleaseNavPoints();
                PlacePatrolNavs();
            }
            maneuverTimer = SimClock.Current + 1448;
        }
        int deviation = GetTargetBearing();
        RunAIWeapons(deviation);
        // The target then switches to the nav point for steering. The mech advances to the next
        // nav once within 3000 units, and the maneuver never reports itself finished.
        SetTarget(S16(AiTarget));
        if (!AvoidObstacles())
        {
            Steering["throttle"] = GetApproachThrottle(3000);
            SteerToTarget();
        }
        JumpToTurn();
        if (Target.Distance <= 3000)
            AdvanceNavTarget(S16(AiTarget));
        return false;
    }

    // -----------------------------------------------------------------
    // Jump jets and avoidance.

    private bool IsBelowHiddenTarget()
    {
        // Only player targets count (bits 8-11 equal to TargetPlayer), and only when there is no
        // line to them from the mech's current height.
        if ((Target.Id & 0xF00) != TargetPlayer || HasLineToTarget((int)posY))
            return false;
        // The target must be more than 800 units higher, and JumpFuel must not be negative.
        return Target.Position.y - 800 > posY && JumpFuel >= 0;
    }

    private bool BrakeFall()
    {
        // A mech without jump capability just reports whether it is grounded.
        if (JumpFuel < 0 || JumpThrust == 0)
            return onGround;
        bool jets = Steering["jumpjet_enabled"] != 0;
        // Below height 20000 this gives hysteresis: falling faster than -899859 fires the jets,
        // slower than -793994 cuts them, and values in between keep the current state. Higher up
        // the state is left unchanged.
        if (posY < 20000L)
        {
            if (velY < -899859)
                jets = true;
            else if (velY > -793994)
                jets = false;
        }
        SetJumpJets(jets);
        return onGround;
    }

    private void SetJumpJets(bool on) => Steering["jumpjet_enabled"] = on ? 1 : 0;

    /// <summary>
    /// Returns true when it wrote avoidance steering. A side chosen once (avoidSide, avoidShape) is
    /// kept across calls until a clear, on-target probe resets it.
    /// </summary>
    private bool AvoidObstacles()
    {
        int response = 0;
        // Skips mechs that cannot move, idle mechs with no side chosen, and mechs in reverse.
        if (topSpeed == 0 || ((avoidSide == 0 && Steering["throttle"] == 0)
            || Steering["reverse"] != 0))
            return false;
        // Between checks the previous answer is reused: the mech is still avoiding while a shape
        // is remembered.
        if (nextAvoidCheck > SimClock.Current)
            return avoidShape != null;
        if (avoidSide == 0)
        {
            // Probe length follows horizontal speed and is frozen while a side is chosen. It is
            // halved for types other than 1, with a floor of 19660 (about 0.3 of 65536).
            int walk = ApproximateVectorLength(velX, 0, velZ);
            probeScale = FixedDiv16(walk, 500000L);
            if (Type != 1)
                probeScale >>= 1;
            if (probeScale <= 19660)
                probeScale = 19660;
        }
        int step;
        // Up to four probes fan out from straight ahead toward the chosen side. Each step moves
        // one entry along ProbeDirections.
        for (step = 0; step < 4; step++)
        {
            CollisionRay ray = BuildProbeRay(avoidSide, step,
                FixedMul16(probeScale, 327680000L) >> 16, false);
            if (ShapeCollision.TestSegmentCollision(ref ray, out CollisionShape shape, player.Index))
            {
                // Hitting walkable ground stops probing without adding a turn. IsStandableShape
                // must run right after the test because it reads ShapeCollision.SegmentNormal from
                // that test.
                if (IsStandableShape(shape))
                    break;
                if (avoidSide == 0)
                {
                    // The first blocking shape fixes which way to turn.
                    avoidSide = GetAvoidSide(shape, (int)posX, (int)posY, (int)posZ);
                    avoidShape = shape;
                }
                // Each blocked probe adds 13421772 of turn. Four of them give 53687088, just under
                // the clamp limit of 53687091.
                response += avoidSide * 13421772;
            }
            else
            {
                // GetTargetBearing is in 16.16 degrees, so 65536 is one degree. A clear first
                // probe with the target almost dead ahead ends the avoidance.
                if (step == 0 && Math.Abs(GetTargetBearing()) <= 65536)
                {
                    avoidShape = null;
                    avoidSide = 0;
                }
                if (step != 0 || avoidSide == 0)
                    break;
                // If the first probe is clear while a side is still held, a ray from the opposite
                // edge of the mech's radius checks whether the flank still grazes the obstacle. If
                // it does, a stronger turn of 26843545 is added.
                CollisionRay exposed = BuildProbeRay(-avoidSide, 1,
                    FixedMul16(probeScale, 327680000L) >> 16, true);
                if (!ShapeCollision.TestSegmentCollision(ref exposed, out CollisionShape exposedShape, player.Index)
                    || IsStandableShape(exposedShape))
                    break;
                response += avoidSide * 26843545;
                break;
            }
        }
        if (response != 0)
        {
            response = ClampMagnitude(response, 53687091);
            Steering["turn"] = response;
            int speed = IsPilot ? maneuverParam : 1024;
            // step is 0 only when the response came from the edge probe, which allows normal
            // throttle. Blocked forward probes slow the mech to 256. For pilots the normal
            // throttle value is maneuverParam, otherwise 1024.
            Steering["throttle"] = step == 0 ? speed : 256;
            // Type 6 never turns or moves for avoidance but still reports that it avoided.
            if (Type == 6)
            {
                Steering["throttle"] = 0;
                Steering["turn"] = 0;
            }
        }
        // Pilots recheck every 10 ticks. Others recheck after 90 ticks while avoiding a shape and
        // after 181 ticks otherwise.
        nextAvoidCheck = SimClock.Current + (IsPilot
            ? 10 : (avoidShape != null ? 90 : 181));
        return response != 0;
    }

    private static bool IsStandableShape(CollisionShape p_shape)
    {
        if (p_shape == null)
            return false;
        // Types 0 and 5 count as ground when the last segment normal has Y at least 50203, about
        // 0.766 of 65536.
        if ((p_shape.CollisionType == 0 || p_shape.CollisionType == 5)
            && ShapeCollision.SegmentNormal.Y >= 50203L)
            return true;
        // Any other shape counts only if bits 4-7 of Kind equal 5.
        return (p_shape.Kind & (15 << 4)) == 5 << 4;
    }

    private CollisionRay BuildProbeRay(int p_side, int p_step, int p_length, bool p_fromEdge)
    {
        // A negative side mirrors the step index, so step 1 becomes 15 and step 0 stays 0.
        int dirStep = p_side >= 0 ? p_step : (16 - p_step) % 16;
        int x = ProbeDirections[dirStep, 0];
        int z = ProbeDirections[dirStep, 1];
        // Table entries are divisors of the length, and a zero entry leaves that axis at zero.
        if (x != 0)
            x = p_length / x;
        if (z != 0)
            z = p_length / z;
        long sin = Fixed.Sin(heading);
        long cos = Fixed.Cos(heading);
        FixVec start = FixVec.FromUnits((int)posX, (int)posY, (int)posZ);
        // The local (x, z) offset is rotated by heading into world space, and the ray stays level.
        FixVec end = start + new FixVec(x * cos + z * sin, 0, z * cos - x * sin);
        if (p_fromEdge)
        {
            // Edge rays start one unit inside the radius on the given side.
            int edge = p_side >= 0 ? Radius - 1 : -Radius + 1;
            start += new FixVec(edge * cos, 0, -edge * sin);
        }
        // The end's x and z are truncated to whole units, while y keeps the start height.
        return CollisionRay.FromSegment(start, new FixVec(end.X / 65536 << 16, start.Y, end.Z / 65536 << 16));
    }

    private int GetAvoidSide(CollisionShape p_shape, int p_x, int p_y, int p_z)
    {
        FixVec delta = p_shape.FxCenter - FixVec.FromUnits(p_x, p_y, p_z);
        // The relative bearing to the shape centre is wrapped into ±180 degrees. A negative
        // bearing gives +1, and 0 or positive gives -1.
        int bearing = Fixed.Heading(delta.X, delta.Z) - heading;
        if (bearing > 180 << 16)
            bearing -= 360 << 16;
        else if (bearing < -180 << 16)
            bearing += 360 << 16;
        return bearing < 0 ? 1 : -1;
    }

    /// <summary>
    /// Bearing to <paramref name="p_target"/> wrapped into <c>0..360</c>
    /// degrees (16.16 fixed point); the current target is kept.
    /// </summary>
    private int GetHeadingTo(int p_target)
    {
        int previous = Target.Id;
        SetTarget(p_target);
        // Adding 360<<16 before the modulo makes negatives wrap. For example, -90<<16 gives
        // (-5898240 + 23592960) % 23592960 = 270<<16.
        int bearing = (GetTargetBearing() + (360 << 16)) % (360 << 16);
        SetTarget(previous);
        return bearing;
    }

    private static int ClampMagnitude(int p_value, int p_limit)
    {
        if (p_value > p_limit)
            return p_limit;
        if (p_value < -p_limit)
            return -p_limit;
        return p_value;
    }

    public bool IsOutOfAmmo()
    {
        // A mech without a config is never reported out of ammo.
        if (Config == null)
            return false;
        bool hasAmmo = false;
        for (int w = 0; w < Config.WeaponCount && !hasAmmo; w++)
        {
            WeaponSlot slot = Config.Weapons[w];
            // Slots in state -1 are skipped. A mech whose every slot is skipped counts as out of
            // ammo, but one with no weapons does not.
            if (slot.State == -1)
                continue;
            if (WeaponDef.Titanium ? Config.TitaniumHasAmmo(slot) : slot.Ammo != 0)
                hasAmmo = true;
        }
        return !hasAmmo && Config.WeaponCount != 0;
    }

    /// <summary>
    /// Sets exactly one of the two fire-direction channels when called with 0 or 1.
    /// </summary>
    private void SetJumpDirection(int p_value)
    {
        Steering["jumpjet_fire_forward"] = p_value;
        Steering["jumpjet_fire_backward"] = p_value == 0 ? 1 : 0;
    }

    private int GetClosingRate()
    {
        // A zero delta returns 0 and leaves lastTargetDistance unchanged.
        if (SimClock.Delta == 0)
            return 0;
        int distance = Target.Distance;
        // Positive means closing. For example, 5000 before, 4820 now and a delta of 5 give 36 per
        // tick.
        int rate = (lastTargetDistance - distance) / SimClock.Delta;
        lastTargetDistance = distance;
        return rate;
    }

    private void JumpToTurn()
    {
        // Needs skill flag 0, no avoidance side in force, and any maneuver other than 10.
        if (!skillFlags[0] || avoidSide != 0 || maneuver == 10)
            return;
        SetTarget(S16(AiTarget));
        int deviation = Math.Abs(GetTargetBearing());
        // A target beyond the torso twist limit starts a hop from the ground when heat is under 20
        // and the jets are off.
        if (deviation >= maxTorsoTwist || deviation <= -maxTorsoTwist && Steering["throttle"] != 0)
        {
            if (CanJump(20) && onGround &&
                Steering["jumpjet_enabled"] == 0)
                SetJumpJets(true);
        }
        else if (!controlsJets && Steering["jumpjet_enabled"] != 0 && onGround)
        {
            SetJumpJets(false);
        }
    }

    private bool CanJump(int p_limit)
    {
        // Heat is compared by its integer part: Heat >> 16 must be below p_limit, so CanJump(40)
        // fails at 40<<16.
        return JumpFuel >= 6
            && JumpThrust != 0
            && Heat >> 16 < p_limit;
    }

    private CollisionShape GetTargetShape(int p_target)
    {
        // Low 8 bits hold the index and bits 8-11 the kind. Unknown kinds give null.
        int id = p_target & 255;
        switch (p_target & 0xF00)
        {
            case TargetPlayer:
                return MechAt(id)?.RootShape;
            case TargetThing:
                return world.ThingShape(id);
            default:
                return null;
        }
    }

    /// <summary>
    /// Makes this mech's current target, not this mech, react to a guided shot (or weapon type 21).
    /// The reaction is a dodge maneuver 11, or maneuver 4 as a fallback.
    /// </summary>
    private void DodgeShot(WeaponSlot p_slot)
    {
        // Needs skill flag 2, and then proceeds two times in three.
        if (!skillFlags[2] || SimRandom.RandomIntBelow(3) == 0)
            return;
        if (WeaponDef.Of(p_slot.Type).Guided == 0 && p_slot.Type != 21)
            return;
        int shooterRef;
        // Ai mode 2 uses the current target. Otherwise a goal with any TargetPlayer bit set wins,
        // and the exact kind check follows below.
        if (player.Ai == 2)
            shooterRef = Target.Id;
        else if ((AiGoal & TargetPlayer) != 0)
            shooterRef = AiGoal;
        else
            shooterRef = Target.Id;
        int prefix = shooterRef & 0xF00;
        int shooter = shooterRef & 255;
        MechPilot pilot = MechAt(shooter);
        // Skips index 0, non-player kinds, missing mechs, and mechs already queued for maneuver 4.
        if (shooter == 0 || prefix != TargetPlayer || pilot == null || pilot.nextManeuver == 4)
            return;
        MechPilot byFire = player.Ai == 2 ? pilot : null;
        Cockpit cockpit = Cockpit.Current;
        // Outside Ai mode 2, the dodge happens only if the target projects onto the cockpit and
        // sits within the pitch limit and ±15 whole degrees of bearing.
        if (byFire == null && cockpit != null
            && cockpit.ProjectAimPoint(out _, out _)
            && cockpit.ProjectWorldPoint(pilot.ObjectPosition, out _, out _, out float _))
        {
            int pitchLimit = 196608;
            int bearingLimit = 15;
            int pitch = Target.Pitch / 3840;
            int bearing = (GetTargetBearing() >> 16) % 360;
            if (pitch < pitchLimit && -pitchLimit < pitch && bearing < bearingLimit && -bearingLimit < bearing)
                byFire = pilot;
        }
        // The dodger needs fuel, thrust and heat under 65.
        if (byFire == null || !pilot.CanJump(65))
            return;
        if (SimRandom.RandomIntBelow(3) != 0)
        {
            // 5898240 is 90<<16, so the dodger's heading to this mech becomes a quarter 0-3. The
            // next quarter times 4 gives a probe step; for example, 100 degrees gives 1 and then
            // step 8.
            int relative = FixedDiv16(pilot.GetHeadingTo(player.Index | TargetPlayer), 5898240L) >> 16;
            int side = SimRandom.RandomIntBelow(2) != 0 ? -1 : 1;
            relative = ((relative + 1) % 4) * 4;
            // A random side is tried first, then the other. The first clear 5000-unit ray queues
            // maneuver 11, with its step in maneuverParam.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                CollisionRay dodgeRay = pilot.BuildProbeRay(side, relative, 5000, false);
                if (!ShapeCollision.TestSegmentCollision(ref dodgeRay, out _, pilot.player.Index))
                {
                    pilot.nextManeuver = 11;
                    pilot.maneuverParam = relative;
                    break;
                }
                side = -side;
            }
        }

        // If nothing else is queued, skill flag 1 falls back to maneuver 4.
        if (pilot.nextManeuver == 0 && pilot.skillFlags[1])
            pilot.nextManeuver = 4;
    }

    /// <summary>
    /// Picks a place around the goal mech from the 45-degree sector this mech occupies as seen from
    /// it. Returns 0 without that mech, otherwise an even value 4-12.
    /// </summary>
    private int ChooseFlankPlace()
    {
        MechPilot away = MechAt(AiGoal & 255);
        if (away == null)
            return 0;
        // Adding 1<<15 rounds to the nearest sector. For example, 100 degrees gives 2.22 + 0.5, so
        // sector 2; 350 degrees rounds to 8 and wraps to 0 below.
        int side = (FixedDiv16(away.GetHeadingTo(player.Index | TargetPlayer),
            45 << 16) + (1 << 15)) >> 16;
        if (side is >= 8)
            side = 0;
        if (side is 0 or 1 or 7)
        {
            // Sector 0 picks 2 or 6 at random and switches to the other if it is taken, without
            // checking that one. Sectors 1 and 7 move out to 3 and 5.
            if (side == 0)
            {
                side = SimRandom.RandomIntBelow(2) != 0 ? 2 : 6;
                if (away.placesTaken[side] != 0)
                    side = side == 2 ? 6 : 2;
            }
            if (side == 1)
                side = 3;
            if (side == 7)
                side = 5;
        }
        else
        {
            bool free = false;
            int place;
            // The search runs 6 down to 4 or 2 up to 4, and the post-loop step undoes the loop's
            // last step. If every checked place is taken, both searches end on 4.
            if (side > 4)
            {
                for (place = 6; place > 3 && !free; place--)
                    if (away.placesTaken[place] == 0)
                        free = true;
                place++;
            }
            else
            {
                for (place = 2; place < 5 && !free; place++)
                    if (away.placesTaken[place] == 0)
                        free = true;
                place--;
            }
            side = place;
        }
        return side * 2;
    }

    private bool IsStuck()
    {
        // The mech counts as stuck when colliding, not in reverse state 1, not controlling its
        // jets, and not in maneuver 10.
        return (CollisionTicks != 0
            && Steering["reverse"] != 1)
            && !controlsJets
            && !(maneuver == 10);
    }

    // -----------------------------------------------------------------
    // Destruction recovery.

    public bool HasRememberedStart => remembered != null;

    public void RememberMechSegments()
    {
        // Types 3 and 7 and mechs without a model keep no snapshot, so ReloadPlayerMech later does
        // nothing for them.
        if (Type is 3 or 7 || player.Model == null)
            return;
        Remembered r = new()
        {
            X = posX, Y = posY, Z = posZ, Heading = heading
        };
        // Includes inactive children. Sim state is saved only for nodes registered in SimNodes.
        foreach (Transform node in player.Model.GetComponentsInChildren<Transform>(true))
        {
            bool hadNode = SimNodes.TryGet(node, out SimNode sim);
            r.Objects.Add((node, node.parent, node.localPosition, node.localRotation, node.localScale,
                node.gameObject.activeSelf, hadNode, hadNode ? sim.Save() : default));
        }

        foreach (Renderer renderer in player.Model.GetComponentsInChildren<Renderer>(true))
            r.Renderers.Add((renderer, renderer.enabled));
        foreach (CollisionShape shape in partShapes)
            r.Shapes.Add((shape, shape.Kind, shape.Owner, shape.Flags, shape.Collides));
        remembered = r;
    }

    private void RestoreMechSegments()
    {
        Remembered r = remembered;
        // Any debris chunk built around a remembered node is removed before the transforms are put
        // back.
        foreach (var e in r.Objects)
        {
            if (Debris.FindPieceObject(e.Node) is SimShapeObject chunk)
                Debris.RemoveChunk(chunk, null);
        }

        // Nodes destroyed since the snapshot are skipped. Parents are restored with local values,
        // not world positions.
        foreach (var e in r.Objects)
        {
            if (e.Node == null)
                continue;
            if (e.Node.parent != e.Parent)
                e.Node.SetParent(e.Parent, worldPositionStays: false);
            e.Node.SetLocalPositionAndRotation(e.LocalPosition, e.LocalRotation);
            e.Node.localScale = e.LocalScale;
            e.Node.gameObject.SetActive(e.Active);
        }
        // Sim nodes are restored in a separate pass after every transform is back in place.
        foreach (var e in r.Objects)
        {
            if (e.Node != null && e.HasNode && SimNodes.TryGet(e.Node, out SimNode sim))
            {
                sim.Restore(e.Sim);
                SimInterpolation.Touch(e.Node, true, false, false);
            }
        }

        // One shared empty property block is created once and set on every material index,
        // clearing per-renderer overrides.
        s_noBlock ??= new MaterialPropertyBlock();
        foreach ((Renderer renderer, bool on) in r.Renderers)
        {
            if (renderer == null)
                continue;
            renderer.enabled = on;
            for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                renderer.SetPropertyBlock(s_noBlock, i);
        }

        // Part shapes get back their kind, owner and flags, and are re-registered or unregistered
        // for collision as captured.
        foreach ((CollisionShape shape, int kind, int owner, int flags, bool collides) in r.Shapes)
        {
            shape.Kind = kind;
            shape.Owner = owner;
            shape.Flags = flags;
            if (collides)
                ShapeCollision.Enable(shape);
            else
                ShapeCollision.Disable(shape);
        }

        releasedParts.Clear();
    }

    /// <summary>
    /// Brings a destroyed mech back with a freshly loaded configuration at the
    /// remembered start of <paramref name="p_spawn"/>, or at its own.
    /// </summary>
    public void ReloadPlayerMech(MechPilot p_spawn = null)
    {
        // Without a snapshot, or for a mech that cannot move, the call does nothing.
        if (remembered == null || !NetMoves)
            return;
        // Ramps are zeroed in both value and target so the mech does not ramp back to its old
        // motion.
        speed.Value = speed.Target = 0;
        torsoTwist.Value = torsoTwist.Target = 0;
        turnRate.Value = turnRate.Target = 0;
        torsoPitch.Value = torsoPitch.Target = 0;
        Steering["throttle"] = 0;
        Steering["throttle_set"] = 1;
        foreach (string channel in new[]
        {
            "jumpjet_enabled", "jumpjet_fire_left", "jumpjet_fire_right",
            "jumpjet_fire_forward", "jumpjet_fire_backward", "weapon_fire",
            "weapon_cycle", "legs_pan_minus", "legs_pan_plus", "reverse",
            "advance_nav", "autopilot"
        })
        {
            Steering[channel] = 0;
        }

        MechConfig previous = Config;
        MechConfig.NetRespawnKeepsGroups = WeaponDef.Mercs;
        // The group-keeping switch is on only during the load, and the finally clears it even if
        // loading throws.
        try
        {
            Config = MechConfig.Load(player, IsLocal, world.PlayerSide(player.Index),
                world.Settings.Temperature);
        }
        finally
        {
            MechConfig.NetRespawnKeepsGroups = false;
        }

        // Groups are copied index by index over the shorter of the two weapon lists.
        if (WeaponDef.Mercs && previous != null && Config != null)
        {
            for (int i = 0; i < Config.Weapons.Length && i < previous.Weapons.Length; i++)
                Config.Weapons[i].Group = previous.Weapons[i].Group;
        }

        AutoGroupWeapons();
        Narced = false;
        topSpeed = Config != null ? Config.TopSpeed : 0;
        // A missing config leaves JumpFuel at -2, which CanJump, BrakeFall and IsBelowHiddenTarget
        // all treat as having no jets.
        JumpFuel = Config != null ? Config.JumpFuel : -2;
        JumpJets = Config != null ? Config.JumpJets : 0;
        JumpThrust = Config != null ? Config.JumpThrust : 0;
        Cooling = Config != null ? Config.Cooling : 0;
        Flags = Config != null ? Config.Flags : 0;
        AiValue = Config != null ? Config.Value : 0;
        pendingNetHeat = 0;
        // Segments are restored before the position is set. The start comes from the spawn's
        // snapshot when it has one, otherwise from this mech's own.
        RestoreMechSegments();

        Remembered start = p_spawn?.remembered ?? remembered;
        posX = start.X;
        posY = start.Y;
        posZ = start.Z;
        heading = start.Heading;
        Target.Reset();
        Route.Reset();
        Killer = -1;
        ejectStarted = destroyedSeen = false;
        SensorsDamaged = false;
        lockJamUntil = 0;
        // Clears bits 0, 1, 2 and 14 and sets bit 4.
        PlayerFlags = PlayerFlags & ~6 & ~((1 << 14) | 1) | 16;
        if (Combat.NetRules)
            world.RestartStarMission(player.Team);
        if (Motion != null)
            GPAnim.ResetMotion(Motion);
        FirstMech();
        if (IsLocal)
        {
            Cockpit.Current?.ResetCockpitPanels();
            Debris.LocalMechLost = false;
            Combat.LocalMechDestroyed = false;
        }
    }

    // -----------------------------------------------------------------
    // Netcode capture/apply surface.

    public bool NetMoves
    {
        // Types 3 and 7, and mechs without a torso twist ramp, take no part in netcode movement or
        // reload.
        get => Type is not 3 and not 7 && torsoTwist != null;
    }

    public NetHistory CaptureHistory()
    {
        NetHistory history = new()
        {
            Valid = true,
            State = CaptureNetState(),
            TwistTarget = torsoTwist.Target,
            PitchTarget = torsoPitch.Target,
            TurnTarget = turnRate.Target,
            ThrottleTarget = throttle.Target,
            SpeedTarget = speed.Target,
            Turn = Steering["turn"],
            JumpFuel = JumpFuel,
        };
        // Bit i records whether JetButtons[i] is held. RestoreNetInputs reverses this, turning any
        // nonzero value into 1.
        for (int i = 0; i < JetButtons.Length; i++)
        {
            if (Steering[JetButtons[i]] != 0)
                history.Jets |= 1 << i;
        }
        return history;
    }

    public void RestoreNetInputs(in NetHistory p_h)
    {
        torsoTwist.Target = p_h.TwistTarget;
        torsoPitch.Target = p_h.PitchTarget;
        turnRate.Target = p_h.TurnTarget;
        throttle.Target = p_h.ThrottleTarget;
        speed.Target = p_h.SpeedTarget;
        Steering["turn"] = p_h.Turn;
        for (int i = 0; i < JetButtons.Length; i++)
            Steering[JetButtons[i]] = (p_h.Jets & (1 << i)) == 0 ? 0 : 1;
        JumpFuel = p_h.JumpFuel;
    }

    /// <summary>
    /// All five input ramps share the given clock.
    /// </summary>
    public void SetNetRampTime(int p_clock)
    {
        torsoTwist.Time = torsoPitch.Time = turnRate.Time = throttle.Time = speed.Time = p_clock;
    }

    public void ResimulateStep()
    {
        if (!NetMoves)
            return;
        UpdateMechClass();
    }

    /// <summary>
    /// Layout per section: two armor values and internal as U32, flags as U16, then each slot as
    /// U16. Weapons, ammo bins and pools follow, each list preceded by a U8 count. Config must be
    /// present.
    /// </summary>
    public void WriteDamageState(NetProtocol.Writer p_w)
    {
        MechConfig config = Config;
        for (int s = 0; s < 8; s++)
        {
            MechSection section = config.Sections[s];
            p_w.U32((uint)section.Armor[0]).U32((uint)section.Armor[1]).U32((uint)section.Internal).U16(section.Flags);
            for (int i = 0; i < section.Slots.Length; i++)
                p_w.U16(section.Slots[i]);
        }
        p_w.U8(config.Weapons.Length);
        foreach (WeaponSlot weapon in config.Weapons)
            p_w.U8(weapon.Status).U8(weapon.State).U32((uint)weapon.Ammo);
        p_w.U8(config.AmmoBins.Length);
        foreach (AmmoBin bin in config.AmmoBins)
            p_w.U16(bin.Shots);
        p_w.U8(config.Pools.Length);
        foreach (AmmoPool pool in config.Pools)
            p_w.U16(pool.Shots);
    }

    public void ReadDamageState(NetProtocol.Reader p_r, int p_attacker)
    {
        // States 2 and 3 are the mid-volley states, which ReleaseWeaponTriggers returns to 1.
        bool midVolley(int p_state) => p_state == 2 || p_state == 3;

        MechConfig config = Config;
        int[,] armor = new int[8, 3];
        int[] sectionFlags = new int[8];
        int[,] sectionSlots = new int[8, 12];
        // The whole message is read into locals first, so a short or failed read changes nothing.
        // The reader expects exactly 12 slot values per section.
        for (int s = 0; s < 8; s++)
        {
            armor[s, 0] = (int)p_r.U32();
            armor[s, 1] = (int)p_r.U32();
            armor[s, 2] = (int)p_r.U32();
            // Flags, status and state are sign-extended, so an incoming 255 state reads as -1.
            sectionFlags[s] = (short)p_r.U16();
            for (int i = 0; i < 12; i++)
                sectionSlots[s, i] = p_r.U16();
        }
        int weaponCount = p_r.U8();
        (int Status, int State, int Ammo)[] weapons = new (int, int, int)[weaponCount];
        for (int w = 0; w < weaponCount; w++)
            weapons[w] = ((sbyte)p_r.U8(), (sbyte)p_r.U8(), (int)p_r.U32());
        int binCount = p_r.U8();
        int[] bins = new int[binCount];
        for (int i = 0; i < binCount; i++)
            bins[i] = p_r.U16();
        int poolCount = p_r.U8();
        int[] pools = new int[poolCount];
        for (int i = 0; i < poolCount; i++)
            pools[i] = p_r.U16();
        if (!p_r.Ok || config == null)
            return;

        bool hadSensors = HasSensorSlot();
        for (int s = 0; s < 8; s++)
        {
            // Sections that newly carry flag 8192 are destroyed (numbered 1-8) before the copy
            // below, while the config still holds the old flags.
            if ((sectionFlags[s] & 8192) != 0 && (config.Sections[s].Flags & 8192) == 0)
                DestroySection(p_attacker, s + 1);
        }
        int armorPerLevel = MechConfig.ArmorPerLevel(IsLocal);
        for (int s = 0; s < 8; s++)
        {
            MechSection section = config.Sections[s];
            section.Armor[0] = armor[s, 0];
            section.Armor[1] = armor[s, 1];
            section.Internal = armor[s, 2];
            section.Flags = sectionFlags[s];
            for (int i = 0; i < 12 && i < section.Slots.Length; i++)
                section.Slots[i] = sectionSlots[s, i];
            for (int side = 0; side < 2; side++)
            {
                // The low nibble sizes side 0 and the high nibble side 1; a size of 0 skips that
                // side.
                int size = side == 0 ? section.Flags & 15 : (section.Flags & 240) >> 4;
                if (size != 0)
                {
                    // Armor is scaled by armorPerLevel before being added to internal. For
                    // example, internal 65536, armor 0 and size 1 give 3, so level 12, while a
                    // wrecked side gives 15.
                    int level = 15 - (int)((section.Internal + (long)section.Armor[side] / armorPerLevel) * 3L / ((long)size << 16));
                    RaisePartDamageLevel(PartTree, level, s + 1);
                }
            }
        }
        if (hadSensors && !HasSensorSlot())
            SensorsDamaged = true;

        // Weapon status is always taken over. Ammo, state, bins and pools are taken over only when
        // this mech fires by event.
        bool notByEvent = !NetMatchDriver.FiresByEvent(this);
        for (int w = 0; w < weaponCount && w < config.Weapons.Length; w++)
        {
            WeaponSlot slot = config.Weapons[w];
            slot.Status = weapons[w].Status;
            if (!notByEvent)
            {
                // Ammo is left alone while either side is mid-volley.
                if (!midVolley(slot.State) && !midVolley(weapons[w].State))
                    slot.Ammo = weapons[w].Ammo;
                if (weapons[w].State == -1 || slot.Status == 0)
                    slot.State = -1;
            }
        }
        if (notByEvent)
            return;
        for (int i = 0; i < binCount && i < config.AmmoBins.Length; i++)
            config.AmmoBins[i].Shots = bins[i];
        for (int i = 0; i < poolCount && i < config.Pools.Length; i++)
            config.Pools[i].Shots = pools[i];
    }

    /// <summary>
    /// Heat accumulates here until consumed; ReloadPlayerMech clears it.
    /// </summary>
    public void AddNetHeat(int p_heat) => pendingNetHeat += p_heat;

    public NetState CaptureNetState() => new()
    {
        X = posX, Y = posY, Z = posZ,
        VelX = velX, VelY = velY, VelZ = velZ,
        Heading = heading,
        Twist = torsoTwist.Value, Pitch = torsoPitch.Value,
        Speed = speed.Value, Throttle = throttle.Value, TurnRate = turnRate.Value,
        PowerState = PowerState, OnGround = onGround, Kept = true,
    };

    /// <summary>
    /// Moves the pilot's pose and netcode fields to <paramref name="p_state"/>.
    /// Power state is taken over only outside a rewind.
    /// </summary>
    public void ApplyNetState(in NetState p_state, bool p_rewind = false)
    {
        if (!NetMoves)
            return;

        // Outside a rewind, a jump larger than SnapUnits in x plus z distance snaps the pose
        // instead of blending.
        bool snap = !p_rewind
            && System.Math.Abs(p_state.X - posX) + System.Math.Abs(p_state.Z - posZ)
            > SimRenderLerp.SnapUnits;
        posX = p_state.X;
        posY = p_state.Y;
        posZ = p_state.Z;
        velX = p_state.VelX;
        velY = p_state.VelY;
        velZ = p_state.VelZ;
        heading = p_state.Heading;
        torsoTwist.Value = p_state.Twist;
        torsoPitch.Value = p_state.Pitch;
        speed.Value = p_state.Speed;
        throttle.Value = p_state.Throttle;
        turnRate.Value = p_state.TurnRate;
        onGround = p_state.OnGround;
        // Rewinds keep the local power state. A power state of 2 or more stops waiting for the
        // host power-up.
        if (!p_rewind)
        {
            PowerState = p_state.PowerState;
            if (PowerState >= 2)
                AwaitHostPowerUp = false;
        }
        // Trig is refreshed from the new heading before posing.
        UpdateHeadingTrig();
        Pose(snap);
    }

    // -----------------------------------------------------------------
    // Weapons.

    private static bool TitaniumWeapons => WeaponDef.Titanium;

    private static bool MercsWeapons => WeaponDef.Mercs;

    /// <summary>
    /// Applies only outside network rules.
    /// </summary>
    private static bool GblWeapons => MechWarriorGames.IsGhostBearsLegacy && !Combat.NetRules;

    /// <summary>
    /// Without a local mech this reports single fire.
    /// </summary>
    public static bool SingleWeaponFire => Combat.LocalMech == null || Combat.LocalMech.singleWeaponFire;

    private void ReleaseWeaponTriggers()
    {
        if (Config == null)
            return;
        foreach (WeaponSlot slot in Config.Weapons)
        {
            if (slot.State == 2 || slot.State == 3)
                slot.State = 1;
        }
    }

    /// <summary>
    /// True while any of the seven fire channels is held.
    /// </summary>
    private bool AnyFireHeld()
    {
        return Steering.Pressed("weapon_fire")
            || Steering.Pressed("weapon_fire_group")
            || Steering.Pressed("weapon_fire_group_1")
            || Steering.Pressed("weapon_fire_group_2")
            || Steering.Pressed("weapon_fire_group_3")
            || Steering.Pressed("weapon_fire_group_4")
            || Steering.Pressed("weapon_fire_group_5");
    }

    private void StartVolley(WeaponSlot p_slot, WeaponDef p_def)
    {
        // Mechs that fire by event start nothing locally here. Others fire locally, then report
        // the slot index (from Array.IndexOf) to the match driver.
        if (NetMatchDriver.FiresByEvent(this))
            return;
        StartVolleyHere(p_slot, p_def);
        NetMatchDriver.Fired(this, Array.IndexOf(Config.Weapons, p_slot), p_slot.Target, p_slot.TargetKind, 0);
    }
}
