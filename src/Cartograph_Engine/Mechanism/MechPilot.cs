/*
 * Runs one mech's per-tick simulation in three passes that share the smoothed controls (throttle,
 * speed, turnRate, torsoTwist, torsoPitch), each with a Target and a Value. LateUpdateMechClass
 * turns steering keys into those targets and also handles jump fuel, heat, MASC and the
 * power-state machine. UpdateMechClass calls Update on the controls and then integrates velocity
 * and position in fixed point, resolving collisions, ground contact, landing damage and slope
 * sliding. UpdateLocalMech handles one-shot requests such as weapon cycling, MASC toggling,
 * shutdown override and power requests. The Soccer methods only set PowerState or powerRequest,
 * and UpdateLocalMech acts on powerRequest.
 */
using System;
using UnityEngine;
using MWImporter;

/// This class contains all the mech state and implements control over mech simulation. It derives from the ICockpitMech
/// interface class for referencing from cockpit scripts.
public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
    // Destructive movement called from mech class update after impulses, gravity, steering, etc.
    private void UpdateMechClass()
    {
        // && binds tighter than ||, so this is (destroyed and resting on the ground) or TargetNav
        // set. Either case skips all movement and also the heading trig refresh at the end.
        if (PowerState == 4 && onGround || (Flags & TargetNav) != 0)
            return;

        // A resimulation pass leaves DeltaHeat and pendingNetHeat alone. Only a normal pass moves
        // the pending heat into DeltaHeat and clears it, so heat is not counted again when the
        // same ticks are replayed.
        bool resim = Resimulating;
        if (!resim)
        {
            DeltaHeat = pendingNetHeat;
            pendingNetHeat = 0;
        }

        bool local = IsLocal;
        // The tick delta is the integration step here and also a divisor for the ground steering
        // impulse.
        int time = SimClock.Delta;
        int depth = 0;
        CollisionShape shape = null;
        MechPilot other = null;

        // Down mechs freeze torso orientation (GamePlayer MPLAYER_FLAG_DOWN, MP3MWMech UpdateClass return > 3).
        if ((PlayerFlags & 1) == 0)
        {
            // Torso is now a physics body: actuate it before integration.
            if (!TakeLiveTorso())
            {
                torsoTwist.Update();
                torsoPitch.Update();
            }
            turnRate.Update();
            throttle.Update();
            speed.Update();

            // From here on, the work is done on copies of the velocity. velX/velY/velZ are written
            // back only at the end, or early on the collision path.
            int oldX = velX, oldY = velY, oldZ = velZ;
            int impulseX = 0, impulseZ = 0;
            // Vertical acceleration starts as pure gravity. The jump and ground branches below
            // replace it or add to it.
            int accel = -gravity;
            int accX = 0, accY = 0, accZ = 0;
            int jetX = 0, jetZ = 0;

            // JumpJet Impulse x, z
            bool jumping = Steering["jumpjet_enabled"] != 0
                && (!ShutdownStopsJets || PowerState == 2);
            // Ground steering applies when the mech is on the ground and either not jumping or out
            // of fuel. Otherwise the airborne branch computes drag components.
            if (onGround && (!jumping || JumpFuel <= 0))
            {
                // Clear tiny set speeds so a resting mech doesn't drift,
                // then steer velocity toward throttle*topSpeed, spread over
                // at least FireSlackTicks ticks.
                int setSpeed = speed.Value;
                // A dead zone of ±31 around zero. For example, a set speed of 20 becomes 0, while
                // 40 is kept.
                if (setSpeed < 32 && setSpeed > -32)
                    setSpeed = 0;
                // The target velocity is the set speed resolved along the current heading, using
                // the cached sine for X and cosine for Z.
                int targetVelX = FixedMul16(setSpeed, sinHeading);
                int targetVelZ = FixedMul16(setSpeed, cosHeading);
                // The velocity gap is spread over at least FireSlackTicks. For example, a gap of
                // 1000 with FireSlackTicks 4 gives 250 per tick when time is 2, and 100 when time
                // is 10. The time > 0 guard prevents a divide by zero when FireSlackTicks is not
                // positive.
                if (time < FireSlackTicks)
                {
                    impulseX = (targetVelX - velX) / FireSlackTicks;
                    impulseZ = (targetVelZ - velZ) / FireSlackTicks;
                }
                else if (time > 0)
                {
                    impulseX = (targetVelX - velX) / time;
                    impulseZ = (targetVelZ - velZ) / time;
                }
            }
            else
            {
                // Velocity vector based on airspeed.
                // Must have thrust to hit max speed, otherwise drag will limit it.
                int airspeed = ApproximateVectorLength(oldX, 0, oldZ);
                // The 64-bit multiply keeps 5120 * topSpeed from overflowing before the halving,
                // so cap equals 2560 * topSpeed, truncated to int.
                int cap = MulDiv64(5120, topSpeed, 2);

                // Integrator shortcut, 1.(0)^3 = 1, limit AoA so we can see attenuation.
                if (airspeed > 0 && cap > 0 && JumpThrust > 0)
                {
                    int speedSq = FixedMul16(cap, cap);
                    int newThrust = JumpThrust - FixedDiv16(JumpThrust, cap) / 3;
                    int speedDelta = speedSq - cap * 3 / 4;

                    // Inverse normalized cubic acceleration for direction.
                    newThrust = FixedDiv16(newThrust, speedDelta);
                    // The negated result pushes against the current horizontal motion. It is then
                    // split along oldX and oldZ in proportion to their share of airspeed, which
                    // the guard above keeps non-zero.
                    int impulse = -FixedMul16(
                        FixedDiv16(JumpThrust - FixedMul16(newThrust, speedSq), cap)
                        + FixedMul16(newThrust, airspeed), airspeed);

                    // Limit to AoA, simple centripetal lift to keep velocity within AoA.
                    jetX = MulDiv64(impulse, oldX, airspeed);
                    jetZ = MulDiv64(impulse, oldZ, airspeed);
                }
            }

            // Powered jump jets and fuel allow continued movement.
            if (jumping && JumpFuel > 0 && PowerState == 2)
            {
                // Reset gravity and apply thrust.
                oldX = velX;
                oldZ = velZ;
                int drag = 0;
                // This chooses the drag scale constant using the IsGhostBearsLegacy check and
                // whether network rules are active.
                int jumpJetScale = MechWarriorGames.IsGhostBearsLegacy && !Combat.NetRules ? 3640 : 3620;
                // Extra vertical drag applies only while rising (oldY > 0) and is divided by the
                // world's JumpJetDrag setting.
                if (oldY > 0)
                    drag = FixedMul16((gravity - JumpThrust) * jumpJetScale, oldY)
                        / world.Settings.JumpJetDrag;

                // Vertical velocity.
                accel += JumpThrust + drag;

                // Only the first matching key counts, and turn wins over every directional fire.
                // In each of these branches the vertical thrust is discarded: acceleration becomes
                // 0 when not rising and plain gravity when rising. So thrust plus drag lifts the
                // mech only when no turn and no directional fire key is held.
                if (Steering["turn"] != 0)
                    accel = oldY <= 0 ? 0 : -gravity;
                else if (Steering["jumpjet_fire_left"] != 0)
                {
                    // Firing sideways, so jump jets push at an angle:
                    accel = oldY <= 0 ? 0 : -gravity;
                    // The side thrust is perpendicular to the heading (−cos, +sin). The right-fire
                    // branch uses the opposite sign. The airborne drag components are added in
                    // both cases.
                    impulseX += -FixedMul16(cosHeading, JumpThrust) + jetX;
                    impulseZ += jetZ + FixedMul16(sinHeading, JumpThrust);
                }
                else if (Steering["jumpjet_fire_right"] != 0)
                {
                    accel = oldY <= 0 ? 0 : -gravity;
                    impulseX += jetX + FixedMul16(cosHeading, JumpThrust);
                    impulseZ += -FixedMul16(sinHeading, JumpThrust) + jetZ;
                }
                else if (Steering["jumpjet_fire_forward"] != 0)
                {
                    accel = oldY <= 0 ? 0 : -gravity;
                    // Forward fire pushes along the heading vector (sin, cos) and backward fire
                    // pushes against it. Both also add the drag components.
                    impulseX += jetX + FixedMul16(sinHeading, JumpThrust);
                    impulseZ += jetZ + FixedMul16(cosHeading, JumpThrust);
                }
                else if (Steering["jumpjet_fire_backward"] != 0)
                {
                    accel = oldY <= 0 ? 0 : -gravity;
                    impulseX += -FixedMul16(sinHeading, JumpThrust) + jetX;
                    impulseZ += -FixedMul16(cosHeading, JumpThrust) + jetZ;
                }
            }
            else if (oldY == 0 && onGround)
            {
                // Don't let the mech move vertically on ground.
                accel = 0;
            }

            // Step the velocity and position.
            IntegrateMidpoint(ref accX, ref oldX, impulseX, time);
            IntegrateMidpoint(ref accY, ref oldY, accel, time);
            IntegrateMidpoint(ref accZ, ref oldZ, impulseZ, time);

            // Force a stop at a minimum horizontal speed.
            if (oldX < 4096 && oldX > -4096) oldX = 0;
            if (oldZ < 4096 && oldZ > -4096) oldZ = 0;

            // These are captured before collision handling changes the velocity. The impact sound
            // reads them as the speed at the moment of the hit.
            newVelX = oldX;
            newVelY = oldY;
            newVelZ = oldZ;

            // Step the mech position by velocity, accounting for collisions.
            int x = (int) posX;
            int y = (int) posY;
            int z = (int) posZ;
            // CollidedWith is reset before each move attempt.
            CollidedWith = -1;
            // A non-zero return means the move hit something. The displacement is then rebuilt
            // from where the first pass stopped, the velocity is restored from the committed
            // values, and a second probe runs with its own shape and position outputs.
            if (MoveMechWithCollisions(ref shape, ref other, accX, accY, accZ, ref x, ref y, ref z) != 0)
            {
                // Try the full acceleration instead.
                accX = x - (int)posX;
                accY = y - (int)posY;
                accZ = z - (int)posZ;
                oldX = velX;
                oldY = velY;
                oldZ = velZ;
                int saveCollisionTicks = CollisionTicks;
                CollisionShape shape2 = null;
                int x2 = 0;
                int y2 = 0;
                int z2 = 0;
                if (MoveMechWithCollisions(ref shape2, ref other, accX, accY, accZ, ref x2, ref y2, ref z2) != 0)
                {
                    // Stay put if the second pass hit a different shape.
                    if (shape2 != shape)
                    {
                        x = (int) posX;
                        y = (int) posY;
                        z = (int) posZ;
                    }

                    // Speed up the velocity (bounce effect).
                    oldX = velX = oldX * 2;
                    oldY = velY = oldY * 2;
                    oldZ = velZ = oldZ * 2;
                }
                // Only the second probe's effect on CollisionTicks is undone. Any change made by
                // the first move stays.
                CollisionTicks = saveCollisionTicks;

                // Collisions may trigger the mech down/destroyed.
                if (PowerState == 4)
                {
                    if (!resim)
                        KnockMechOver();
                    onGround = true;
                    return;
                }

                // depth is how far the mech's foot level (y minus height) sits above the terrain
                // under the new position. A negative value means it is below the ground.
                GroundHeight = GetTerrainHeight(x, y, z, out groundNormal);
                depth = y - height - GroundHeight;
                // A hit whose surface normal has Y above 46341, within a small depth band, is
                // treated as standing ground rather than a crash. Forcing depth to -1 makes the
                // ground code below set onGround and snap y to the terrain, and no sound or damage
                // is applied.
                if (s_segmentNormal.y > 46341 && depth < 1000 && depth > -10000)
                {
                    CollisionTicks = 0;
                    depth = -1;
                }
                else
                {
                    // The flag is cleared only by a collision-free move of a local mech. So a wall
                    // slide spanning many ticks plays one sound.
                    if (local && !resim && CockpitCamera.InCockpitView && !s_collisionSoundPlayed)
                    {
                        // Hit sound on first impact only, since sliding
                        // along a wall keeps colliding. Volume scales with
                        // impact speed.
                        s_collisionSoundPlayed = true;
                        int hitSpeed = ApproximateVectorLength(newVelX, newVelY, newVelZ);
                        // Impacts at or below 200000 are silent. The effect is 240 for another
                        // mech, 200 for a shape whose Kind has TargetPlayer, and 229 otherwise.
                        if (hitSpeed > 200000)
                        {
                            int id = other != null ? 240 : (shape != null && (shape.Kind & TargetPlayer) != 0 ? 200 : 229);
                            int hitVol = hitSpeed;
                            // Volume is speed clamped to 1500000 and mapped onto 0–200. For
                            // example, 750000 gives 100.
                            if (hitVol > 1500000)
                                hitVol = 1500000;
                            hitVol = MulDiv64(200, hitVol, 1500000);
                            CockpitSound.PlaySoundEffect(SoundIds.Of(id), hitVol, 64, 5, 50);
                            // Cockpit shake on collision.
                            CameraShake.PlayPlayerHitFeedback(
                                (Vector3)s_segmentNormal);
                        }
                    }
                    // Damage applies once per collision; resimulation
                    // across frames would otherwise apply it every frame.
                    if (!resim)
                    {
                        // A mech-to-mech hit damages through DamageMechsInCollision. Any other hit
                        // passes the static shape, which may be null.
                        if (other != null)
                            DamageMechsInCollision(other);
                        else
                            DamageMechHittingShape(shape);
                    }
                }
            }
            else
            {
                // A move with no collision re-arms the impact sound for local mechs.
                if (local)
                    s_collisionSoundPlayed = false;
                GroundHeight = GetTerrainHeight(x, y, z, out groundNormal);
                depth = y - height - GroundHeight;
            }
            // onGround is recomputed from depth below. It stays false while the mech is airborne.
            onGround = false;

            MotionPlayer motors = Motion;
            // More than one mech height of clearance counts as flying. Fly animation bit 4 is set,
            // bit 1 is cleared, and the landing sound is re-armed.
            if (depth > height)
            {
                // Fly animation.
                if (motors != null)
                {
                    motors.AnimFlags &= ~1u;
                    motors.AnimFlags |= 4u;
                }
                fallSoundPlayed = false;
            }
            else
            {
                // Handle ground impacts.
                if (motors != null)
                    motors.AnimFlags &= ~4u;   // Not fly.
                // The landing sound plays once per airborne period, only on the Titanium edition,
                // and only if the named resource resolves to an id above 0. It fires as soon as
                // clearance drops to one height or less, before touchdown.
                if (GameEditions.IsTitanium(GameFiles.Edition) && !fallSoundPlayed && !resim)
                {
                    fallSoundPlayed = true;
                    int fsi = PrjCache.FindResourceIdByName(MWArchive.Instance.Prj, 11, "MECHFALL");
                    if (fsi > 0)
                        EffectSound.PlaySoundAt(EyeOffset(), fsi, CockpitCamera.InCockpitView, false);
                }
                // Zero depth is plain contact. Negative depth means the mech went through the
                // ground this tick, which triggers landing handling and a snap back up.
                if (depth <= 0)
                {
                    onGround = true;   // Regular ground.
                    if (depth < 0)
                    {
                        if (oldY < -352886 && !resim)     // (0.25 Planet_Gravity * SecondsPerTick)
                        {
                            // A destroyed mech that lands hard is knocked over. The return skips
                            // the snap and the position write for this tick.
                            if (PowerState == 4)
                            {
                                KnockMechOver();
                                return;
                            }
                            PlayMechLanding(oldY);
                        }
                        // damage = FixedDiv16(oldY + 1058658, -2117316) * 50. With the 16
                        // fractional bits described on FixedDiv16, oldY = -3175974 gives a ratio
                        // of 1.0 (65536), so each leg takes 3276800. Under network rules the
                        // damage goes to this mech's player index; otherwise it goes to the local
                        // player id.
                        if (oldY < -1058658 && Combat.Difficulty.CollisionDamage && !resim)    // (0.75 Planet_Gravity * SecondsPerTick)
                        {
                            // Penalty for ground/high speed crash (impact damage).
                            int damage = (FixedDiv16(oldY + 1058658, -2117316) * 50);
                            int targetPlayer = Combat.NetRules ? player.Index : Combat.LocalPlayerId;
                            ApplyDamage(targetPlayer, damage, 8);  // damage left leg
                            ApplyDamage(targetPlayer, damage, 7);  // damage right leg
                        }

                        // Vertical speed is cleared and the mech is placed exactly on the terrain.
                        velY = oldY = 0;
                        y = GroundHeight + height;
                    }
                }
            }
            // Slide down steep ground.
            if (groundNormal.x != 0 || groundNormal.z != 0)
            {
                if (onGround)
                {
                    int upDot = FixedMul16(cosHeading, groundNormal.z) + FixedMul16(sinHeading, groundNormal.x);
                    int limit = world.Settings.SlideSlope;
                    // Beyond ±SlideSlope, gravity times upDot times time is added straight to
                    // speed.Value, not to its target. The effect therefore persists until the
                    // smoothing pulls the value back.
                    if (upDot > limit || upDot < -limit)
                        speed.Value += FixedMul16(FixedMul16(gravity, upDot), time);
                }
            }

            // Keep mechs separated by one unit, or bounce if not an embedded resim pass.
            SeparateFromMechs(time, ref x, y, ref z);
            posX = x;
            // MWGhostBears: mech origin sits above its feet, so Y is
            // clamped to Height.
            if (MechWarriorGames.IsGhostBearsLegacy && Type == 2)
                y = height;
            posY = y;
            posZ = z;

            // Rotate the body in 256ths of a degree per second (0x10000 / 256).
            heading += turnRate.Value * time / 181;
            heading %= 360 << 16;
            // The velocity is committed here, including any collision doubling or landing reset.
            velX = oldX;
            velY = oldY;
            velZ = oldZ;
            Pose();
            if (IsPilot)
                UpdateAimDistance();
            // AimPitchObject sets pitchObj's local rotation to the aim pitch alone. When pitchObj
            // is the torso, PoseTorso then reapplies twist and tilt, which replaces that aim
            // pitch.
            AimPitchObject();
            if (pitchObj == torso)
                PoseTorso();
        }

        // This runs even for a down mech (PlayerFlags bit 1), so the cached sine and cosine of the
        // heading follow any heading change. The early returns above skip it.
        UpdateHeadingTrig();
    }

    /// Gets the world fractional height of the terrain at some position in world integer feet. Gets the normal of the
    /// the terrain polygon.
    private int GetTerrainHeight(int p_x, int p_y, int p_z, out Vector3Int p_normal)
    {
        // With no terrain, height 0 and a zero normal are returned. The slide step then does
        // nothing.
        if (terrain == null)
        {
            p_normal = Vector3Int.zero;
            return 0;
        }
        long tile = terrain.GetTerrainHeight(FixVec.FromUnits(p_x, p_y, p_z));
        // The normal is read from the terrain after the height query and converted to integer
        // components.
        FixVec normal = terrain.GroundNormal;
        p_normal = new Vector3Int((int)normal.X, (int)normal.Y, (int)normal.Z);
        // The 16.16 height is reduced to whole units with an arithmetic shift, which floors
        // negative heights.
        return (int)(tile >> 16);
    }

    /// Integrates position-velocity acceleration-time for one frame at a time.
    private static void IntegrateMidpoint(ref int p_position, ref int p_velocity, int p_acceleration, int p_time)
    {
        // This is a midpoint step: velocity gains a*t, and position moves by (v + a*t/2)*t >> 16.
        // a*t is computed in 64 bits and then truncated to 32.
        uint acceleration = (uint)((long) p_acceleration * p_time);
        uint velocity = (uint)p_velocity;
        int mid = ((int)acceleration >> 1) + (int)velocity;
        p_velocity = (int)(velocity + acceleration);
        // The ulong shift keeps the low 32 bits equal to an arithmetic shift, so backward steps
        // stay negative. For example, mid*t = -65536 gives -1, and v = 65536 with a = 0 and t = 1
        // moves +1.
        p_position += (int)(uint)((ulong)((long) mid * p_time) >> 16);
    }

    /// This is `(p_a * p_b) / p_c` rounded down. The original code always used 64-bit multiply.
    private static int MulDiv64(long p_a, long p_b, long p_c)
    {
        // A zero divisor yields 0 instead of throwing. C# long division truncates toward zero, so
        // 7*1/2 gives 3 and -7*1/2 gives -3.
        return p_c != 0 ? (int)((p_a * p_b) / p_c) : 0;
    }

    /// MW3 MechClass fixed-point divide with 16 fractional bits of the result.
    private static int FixedDiv16(long p_a, long p_b) => Fixed.Div16(p_a, p_b);

    /// Apply position and heading to the mech transform, and call the torso pose routine too.
    private void Pose(bool p_snap = false)
    {
        // Suppress interpolation when snapping.
        renderSnap |= p_snap;
        // Both the model and the torso are notified before the pose changes, with the snap flag
        // passed along. renderSnap is OR-ed in, so one snap request is not cleared by a later
        // non-snap call.
        SimInterpolation.Touch(player.Model.transform, p_snap);
        SimInterpolation.Touch(torso, p_snap);
        // The stored Y is posY minus height, so the model origin is placed at foot level.
        player.Position = new Vector3Int((int)posX, (int)(posY - height), (int)posZ);

        // Heading in SceneModel's own clockwise storage convention.
        player.Heading = heading;
        // The same position and heading are passed in both the long[] rotation form and the Fixed
        // form, so both representations stay in step.
        SimNodes.Of(player.Model.transform).SetWorldPose(
            FixVec.FromUnits(posX, posY - height, posZ),
            SimRotation.Euler(0, heading, 0),
            Fixed.Rotation(0, heading, 0));
        PoseTorso();
    }

    /// Pose rotation of the torso by torsoTwist and torsoPitch.
    private void PoseTorso()
    {
        if (torso == null)
            return;

        // Torso pitch is applied only when Flags bit 8192 is set, and then at half value. The
        // arithmetic shift rounds toward minus infinity, so -5 gives -3.
        int pitch = (Flags & 8192) != 0 ? torsoPitch.Value >> 1 : 0;
        long[] tilt = SimRotation.Euler(pitch, 0, 0);
        long[] twist = SimRotation.Euler(0, torsoTwist.Value, 0);
        // Only the multiply order changes between the two branches. Each branch uses the same
        // order for the SimRotation product and the Fixed product.
        if (TwistBeforeTilt)
            SimNodes.Of(torso).SetLocalRotation(
                SimRotation.Multiply(twist, tilt),
                Fixed.Rotation(0, torsoTwist.Value, 0) * Fixed.Rotation(pitch, 0, 0));
        else
            SimNodes.Of(torso).SetLocalRotation(
                SimRotation.Multiply(tilt, twist),
                Fixed.Rotation(pitch, 0, 0) * Fixed.Rotation(0, torsoTwist.Value, 0));
    }

    /// Chassis names starting with TAR twist about local Y before
    /// applying pitch.
    private bool TwistBeforeTilt =>
        player.Chassis != null && player.Chassis.StartsWith("TAR", StringComparison.OrdinalIgnoreCase);

    /// Aim the pitch object at the point AimRange feet along the aim ray.
    private void AimPitchObject()
    {
        if (pitchObj == null)
            return;

        CollisionRay ray = BuildAimRay();
        // AimRange is in whole feet, and the shift turns it into the ray's 16.16 length.
        ray.SetLength((long) AimRange << 16);
        FixVec offset = ray.End - FxUnitsOf(pitchObj);

        // The gun should be level with the aim point, less half the torso pitch.
        long offsetLength = offset.ApproxLength;
        // offset.Y / length is the sine of the elevation, clamped to ±1.0 (0x10000) before Asin. A
        // zero length gives pitch 0. For example, Y equal to half the length gives Asin(0x8000),
        // and half the torso pitch is then subtracted.
        int pitch = -Fixed.Asin(offsetLength > 0
            ? Math.Max(-0x10000L, Math.Min(0x10000L, Fixed.Div16L(offset.Y, offsetLength)))
            : 0)
            - (torsoPitch.Value >> 1);
        SimNodes.Of(pitchObj).SetLocalRotation(
            SimRotation.Euler(pitch, 0, 0), Fixed.Rotation(pitch, 0, 0));
    }
    public void LateUpdateMech()
    {
        // Types 3 and 7 use their own late updates. Every other type takes the mech path.
        switch (Type)
        {
            case 3:     // Artillery site.
                LateUpdateArtillery();
                break;
            case 7:     // Artillery door.
                LateUpdateDoor();
                break;
            default:
                LateUpdateMechClass();
                break;
        }
    }

    private void LateUpdateMechClass()
    {
        // Once TargetPlayer is set (the destroyed branch below sets it after the smoke timer), all
        // later late updates stop here.
        if ((Flags & TargetPlayer) != 0)
            return; // Ordnance.

        bool local = IsLocal;
        bool pilot = (PlayerFlags & 1) == 0;
        MotionPlayer motors = Motion;
        bool jumping = false;

        // Mech Class runs the weapons.
        if (PowerState == 2)
        {
            UpdateWeaponFireState();
            // On Titanium, holding cycle group together with fire group cycles here instead of in
            // UpdateLocalMech, which skips that combination.
            if (WeaponDef.Titanium && Steering.Pressed("weapon_cycle_group") && IsPilot && Steering.Pressed("weapon_fire_group"))
            {
                CycleLocalWeaponGroup();
                Steering["weapon_cycle_group"] = 0;
            }
        }

        // AI runs whatever the power state is. Weapons, targeting, autopilot and throttle input
        // need power state 2.
        UpdateAI();

        if (PowerState == 2)
        {
            if (Steering.Pressed("self_destruct"))
            {
                // Self-destruct starts the ejecting state with a timer. The state-7 case below
                // ejects once SimClock passes it.
                stateTime = SimClock.Current + RespawnGraceTicks;
                PowerState = 7;   // Ejecting.
                if (local)
                    MissionSpeech.PlayCockpitSound(4, -1);
                Steering["self_destruct"] = 0;
            }

            int targetBefore = Target.Id;
            bool keyChanged = RunTargetKeys();

            // Automatic target updates are skipped while the target id has bit 4096 set.
            if ((Target.Id & 4096) == 0 )
                Targeting.UpdateTarget(this);

            // Targeting beep when the keys picked a new target.
            if (keyChanged && local && (Target.Id != targetBefore) && (Target.Id & 4096) == 0)
                CockpitSound.PlaySoundEffect(SoundIds.OfName("MECHUDON"), 100, 64, 5, 80);

            UpdateWeaponLock();

            // Legs-pan input or a pending recenter writes 1 to the autopilot key while autopilot
            // is engaged.
            if (Steering["legs_pan_delta"] != 0 || feetToTorso)
                if (Autopilot != 0)
                    Steering["autopilot"] = 1;
            if (Steering.Pressed("autopilot"))
            {
                if (Autopilot == 0)
                {
                    Autopilot = 1;
                    if (local)
                        MissionSpeech.PlayCockpitSound(29, 1);
                }
                else
                {
                    Autopilot = 0;
                    if (local)
                        MissionSpeech.PlayCockpitSound(29, 2);
                }
            }
            // The key is cleared every powered tick, so a toggle is consumed once.
            Steering["autopilot"] = 0;
            // Human players (Ai 0) without autopilot turn directly from the legs-pan delta.
            if (player.Ai == 0 && Autopilot == 0)
                Steering["turn"] = Steering["legs_pan_delta"];
            if (player.Ai == 0)
                RunAutopilot();
            // 0x400 is neutral throttle. Everything later uses throttle minus 0x400 as the
            // effective throttle.
            throttle.Target = FixedMul16(Steering["throttle"], Mobility) + 0x400;
            // An idle non-Ai-2 mech that is turning or recentering gets a target of 1152, which is
            // 128 above neutral, so it has some forward throttle while it turns.
            if (player.Ai != 2 && throttle.Target == 0x400)
                if (Steering["turn"] != 0 || feetToTorso)
                    throttle.Target = 1152;
        }

        // Calculate speed and twist targets.
        if (motors != null)
        {
            motors.Throttle = throttle.Value;
            motors.Reverse = Steering["reverse"] != 0;
            GPAnim.UpdateMotion(motors);
        }

        // Debug key that grants jump jets to a mech without any.
        if (JumpFuel == -2 && Steering.Pressed("grant_jump_jets"))
        {
            JumpFuel = 1810;
            JumpJets = 3;
            JumpThrust = gravity * 3;
        }

        // Negative fuel disables fuel handling completely.
        if (JumpFuel >= 0)
        {
            if (Steering["jumpjet_enabled"] != 0 && PowerState == 2)
            {
                jumping = true;
                // Fuel drains by the tick delta unless infinite fuel applies, which it does only
                // for this player's own mech outside network rules.
                if (!InfiniteJumpFuel || !IsPilot || Combat.NetRules)
                    JumpFuel -= SimClock.Delta;
                if (JumpFuel <= 0)
                    JumpFuel = 0;
            }
            else if (JumpFuel < 1810)
            {
                // Replenish fuel, carrying the remainder of 4 ticks between updates.
                jumpFuelRefillTicks += SimClock.Delta;
                // For example, a delta of 6 adds 1 fuel and keeps 2, and the next delta of 6 makes
                // 8, which adds 2 and keeps 0. A refill can pass 1810 by a little; the next tick
                // clamps it back.
                JumpFuel += jumpFuelRefillTicks / 4;
                jumpFuelRefillTicks %= 4;
            }
            else
                JumpFuel = 1810;
        }

        int turnTarget, turnRadians, modulus;
        if (jumping)
        {
            turnTarget = 0;
            if (JumpFuel > 0)
            {
                FireJumpJetEffects();
                // Jet heat is jets × delta × 384 per tick, added before CalculateHeat runs below.
                DeltaHeat += JumpJets * SimClock.Delta * 384;
                if (motors != null)
                    motors.AnimFlags &= ~5u;
                // The integer division comes before the scale, so |turn| below 1024 gives 0 and
                // 2048 gives 180. The turn rate target is double that.
                turnTarget = Steering["turn"] / 1024 * 90;
            }
            turnRate.Target = turnTarget * 2;
        }
        // Do not control direction while MechClass::Fly is in progress.
        else if ((motors == null || (motors.AnimFlags & 4u) == 0) && pilot)
        {
            // Only control throttle on ground. Speed in terms of feet/sec over 0x10000.
            modulus = (speed.Value / 10000);
            // speed.Value / 10000 truncates toward zero. A standing mech can still turn if it is
            // this player's mech and Mobility is positive.
            if (modulus != 0 || (IsPilot && Mobility > 0))
            {
                // Cap the turn modulator at 80.
                if (modulus > 80)
                    modulus = 80;
                turnRadians = Steering["turn"] / 1024 * 90;
                // The turn target is scaled by Fixed.Cos(modulus << 16) / 0x10000. modulus is
                // clamped at 80 above, but negative speeds are not clamped.
                turnRate.Target = (int)((long)turnRadians * Fixed.Cos(modulus << 16) / 0x10000L);
            }
            else
                turnRate.Target = 0;
        }
        else if (Autopilot == 0)
            turnRate.Target = 0;

        // Torso reset, MW3 CheckTorsoOnFeet.
        if (IsPilot)
            if (feetToTorso)
                FeetToTorso();

        if (pilot)
        {
            // Set speed and twist target.
            modulus = throttle.Value - 0x400;
            // Any effective throttle below 32, including reverse throttle, gives a speed target of
            // 0.
            if (modulus < 32)
                modulus = 0;
            speed.Target = topSpeed * modulus;

            // Walking backwards at half speed.
            if (speed.Target != 0 && motors != null && motors.MotionState == 2)
                speed.Target = -(speed.Target >> 1);

            // Animation bit 2 on the ground sets speed smoothing to 90, and adds a half-speed MASC
            // boost: 1000 becomes 1500.
            if (!jumping && motors != null && (motors.AnimFlags & 2u) != 0)
            {
                // While MASC is engaged, periodically check for a malfunction.
                if (mascEngaged && IsPilot && (SimClock.Current - lastMascRoll) > 181)
                {
                    lastMascRoll = SimClock.Current;
                    if (SimRandom.RandomIntBelow(60) == 12 && !Combat.Difficulty.Invulnerable && PowerState == 2)
                    {
                        if (IsLocal)
                        {
                            TimedOverlays.ShowInGameMessage("MASC malfunction.", 1, RespawnGraceTicks, 50);
                            CockpitSound.PlaySoundEffect(SoundIds.Of(201), 100, 64, 5, 80);
                        }
                        // MASC malfunction heat penalty.
                        Heat += WeaponDef.Titanium && !WeaponDef.Mercs ? ((Heat) >> 1) : ((Heat) >> 2);
                        mascEngaged = false;
                    }
                }
                speed.Duration = 90;
                if (mascEngaged && IsPilot)
                    speed.Target += speed.Target >> 1;
            }
            // While any mech is recentering, the torso pan input does not overwrite the twist
            // target.
            if (!Combat.AnyFeetToTorso)
                torsoTwist.Target = Steering["torso_pan"];
            if (local)
                InputMap.FreeTorsoPan = FreeTorsoTwist;
            // With free twist, the Value is placed at the wrapped distance behind the target.
            // Otherwise the target is clamped to ±maxTorsoTwist, and the clamp is written back to
            // steering with torso_pan_set raised.
            if (FreeTorsoTwist)
                torsoTwist.Value =
                    torsoTwist.Target - WrapTwist(torsoTwist.Target - torsoTwist.Value);
            else if (torsoTwist.Target > maxTorsoTwist)
            {
                torsoTwist.Target = maxTorsoTwist;
                Steering["torso_pan"] = maxTorsoTwist;
                Steering["torso_pan_set"] = 1;
            }
            else if (torsoTwist.Target < -maxTorsoTwist)
            {
                torsoTwist.Target = -maxTorsoTwist;
                Steering["torso_pan"] = -maxTorsoTwist;
                Steering["torso_pan_set"] = 1;
            }
            torsoPitch.Target = Steering["torso_tilt"];
            // Start gaining heat with increased speed.
            DeltaHeat +=
                (int)(((long)(throttle.Value - 0x400) * (long)Cooling) / 10240);
        }

        // An unpowered mech has its animation stopped, its targets zeroed, its throttle input
        // cleared and the listed keys released, so nothing carries over to power-up.
        if (PowerState != 2)
        {
            // No control when the mech is not powered, so just drop to no motion, 0 throttle and don't update.
            if (motors != null)
                GPAnim.StopMotion(motors);
            throttle.Target = TargetThing;
            torsoPitch.Target = torsoTwist.Target = turnRate.Target = speed.Target = modulus = 0;
            Steering["throttle"] = 0;
            Steering["throttle_set"] = 1;
            string[] pressed = new string[] { "jumpjet_enabled", "jumpjet_fire_left", "jumpjet_fire_right",
                "jumpjet_fire_forward", "jumpjet_fire_backward", "weapon_fire", "weapon_cycle", "legs_pan_minus",
                "legs_pan_plus", "reverse", "advance_nav", "autopilot" };
            for (modulus = 0; modulus < pressed.Length; modulus++)
                Steering[pressed[modulus]] = 0;
            if (IsPilot)
                ReleaseWeaponTriggers();
        }

        // This runs after every DeltaHeat addition for the tick.
        CalculateHeat();

        switch (PowerState)
        {
            case 7:     // Ejecting.
                if (stateTime < SimClock.Current)
                    EjectPlayer(false);
                break;

            case 0:     // Power-up requested: start the restart timer.
                // The restart delay is a random 0 to RespawnGraceTicks−1 ticks plus 1086. The
                // sound depends on whether this mech is on side 1 and the local player's flag 8192
                // is set.
                stateTime = SimClock.Current + SimRandom.RandomIntBelow(RespawnGraceTicks) + 1086;
                PowerState = 1;
                PlayerFlags &= ~8192;
                if (world.PlayerSide(player.Index) == 1)
                {
                    SceneModel.Player playerRef = Combat.PlayerOf(Combat.LocalPlayerId);
                    if (playerRef != null && (playerRef.Flags & 8192) != 0)
                        EffectSound.PlaySoundAt(EyeOffset(), SoundIds.Of(260), CockpitCamera.InCockpitView, false);
                }
                else
                {
                    EffectSound.PlaySoundAt(EyeOffset(), SoundIds.Of(247), !CockpitCamera.InCockpitView, false);
                }
                break;

            case 1:     // Powering up.
                // Power-up completes only after the timer and when AwaitHostPowerUp is false. The
                // wake speech then fires once through the wokeFromShutdown latch.
                if (stateTime < SimClock.Current && !AwaitHostPowerUp)
                {
                    PowerState = 2;
                    PlayerFlags |= 8192;
                    Combat.MechPoweredUp = true;
                    if (wokeFromShutdown)
                    {
                        wokeFromShutdown = false;
                        SceneModel.Player playerRef = Combat.PlayerOf(Combat.LocalPlayerId);
                        if (world.PlayerSide(player.Index) == 1 && playerRef != null && (playerRef.Flags & 8192) != 0)
                            MissionSpeech.PlayCockpitSound(26, -1);
                    }
                }
                break;

            case 2:     // Powered on.
                // Bit 16 is set on every shut-down tick, so the first powered tick after a
                // shutdown clears it and plays the speech.
                if ((PlayerFlags & 16) != 0)
                {
                    PlayerFlags &= ~16;
                    PlayerFlags |= 8192;
                    SceneModel.Player playerRef = Combat.PlayerOf(Combat.LocalPlayerId);
                    if (world.PlayerSide(player.Index) == 1 && playerRef != null && (playerRef.Flags & 8192) != 0)
                        MissionSpeech.PlayCockpitSound(26, -1);
                }
                break;

            case 3:     // Shut down.
                PlayerFlags |= 16;

                // On Titanium without Mercs, Narced is cleared after more than 5 ×
                // RespawnGraceTicks since stateTime.
                if (WeaponDef.Titanium && !WeaponDef.Mercs && SimClock.Current - stateTime > RespawnGraceTicks * 5 && Narced)
                    Narced = false;
                break;

            case 4:     // Destroyed.
                PlayerFlags &= ~8192;
                // A stateTime of 0 starts the wreck timer. When it expires, TargetPlayer is set,
                // which ends future late updates at the early return.
                if (stateTime == 0)
                {
                    EmitWreckSmoke();
                    stateTime = SimClock.Current + RespawnGraceTicks * 5;
                }
                if (stateTime > SimClock.Current)
                {
                    EmitWreckSmoke();
                }
                else
                    Flags |= TargetPlayer;
                break;
        }

        // Play twist/tilt GamePlayerMech CFX JnTwistLoop.
        if (local)
            if (torsoTwist.Value + 131072 < torsoTwist.Target
                || torsoTwist.Value - 131072 > torsoTwist.Target)
                if (CockpitCamera.InCockpitView)
                    EffectSound.PlaySoundAt(EyeOffset(), SoundIds.Of(316), CockpitCamera.InCockpitView);

        // Bit 1 of PlayerFlags, which freezes movement in UpdateMechClass, is cleared on every
        // late update except for this player's own mech.
        if (!IsPilot)
            PlayerFlags &= ~1;
    }

    /// Run the per-frame target keys.
    private bool RunTargetKeys()
    {
        PlayerSteering player = Steering;
        bool changed = false;
        // Each action key is consumed by writing 0. Direction 1 is next, -1 is previous and 0 is
        // reset.
        if (player.Pressed("advance_nav"))
        {
            changed = true;
            Targeting.CycleNavTarget(this, 1, false);
            player["advance_nav"] = 0;
        }
        if (player.Pressed("previous_nav"))
        {
            changed = true;
            Targeting.CycleNavTarget(this, -1, false);
            player["previous_nav"] = 0;
        }
        if (player.Pressed("reset_nav"))
        {
            changed = true;
            Targeting.CycleNavTarget(this, 0, false);
            player["reset_nav"] = 0;
        }
        if (player.Pressed("advance_target"))
        {
            changed = true;
            Targeting.CycleTarget(this, 1, 8);
            player["advance_target"] = 0;
        }
        if (player.Pressed("previous_target"))
        {
            changed = true;
            Targeting.CycleTarget(this, -1, 8);
            player["previous_target"] = 0;
        }
        if (player.Pressed("reset_target"))
        {
            changed = true;
            Targeting.CycleTarget(this, 0, 8);
            // The reset actions also clear the matching "previous" key, so a held previous does
            // not cycle right after a reset.
            player["previous_target"] = 0;
            player["reset_target"] = 0;
        }
        if (player.Pressed("nearest_enemy"))
        {
            changed = true;
            Targeting.TargetNearestEnemy(this);
            player["nearest_enemy"] = 0;
        }
        if (player.Pressed("target_friendly")) // Cycle
        {
            changed = true;
            Targeting.CycleFriendlyTarget(this, 1);
            player["target_friendly"] = 0;
        }
        // This key is only consumed. It does not set changed or retarget.
        if (player.Pressed("target_last_shot"))
            player["target_last_shot"] = 0;
        if (player.Pressed("next_objective")) // Cycle
        {
            changed = true;
            Targeting.CycleTarget(this, 1, 65544);
            player["next_objective"] = 0;
        }
        if (player.Pressed("advance_gamething"))   // NavObject cycle
        {
            changed = true;
            Targeting.CycleGameThingTarget(this, 1);
            player["advance_gamething"] = 0;
        }
        if (player.Pressed("previous_gamething"))
        {
            changed = true;
            Targeting.CycleGameThingTarget(this, -1);
            player["previous_gamething"] = 0;
        }
        if (player.Pressed("reset_gamething"))
        {
            changed = true;
            Targeting.CycleGameThingTarget(this, 0);
            player["previous_gamething"] = 0;
            player["reset_gamething"] = 0;
        }
        if (player.Pressed("advance_gamepiece"))   // Vehicle pieces on carriers
        {
            changed = true;
            Targeting.CycleGamePieceTarget(this, 1);
            player["advance_gamepiece"] = 0;
        }
        if (player.Pressed("previous_gamepiece"))
        {
            changed = true;
            Targeting.CycleGamePieceTarget(this, -1);
            player["previous_gamepiece"] = 0;
        }
        if (player.Pressed("reset_gamepiece"))
        {
            changed = true;
            Targeting.CycleGamePieceTarget(this, 0);
            player["previous_gamepiece"] = 0;
            player["reset_gamepiece"] = 0;
        }
        if (player.Pressed("target_reticle"))
        {
            changed = true;
            Targeting.TargetAtReticle(this);
            player["target_reticle"] = 0;
        }
        return changed;
    }

    /// Turn the legs toward the torso until the torso twist is back near center.
    private void FeetToTorso()
    {
        // Both headings are wrapped, and one is shifted by 360 when they lie on opposite sides of
        // ±180. For example, last 170 and now -175 becomes 185, so the change is 15.
        int h = Wrap(heading);
        int h0 = Wrap(recenterLastHeading);
        if ((h >> 16) > 90 && (h0 >> 16) < -90)
            h = -((360 << 16) - h);
        else if ((h0 >> 16) > 90 && (h >> 16) < -90)
            h += (360 << 16);
        int change = h - h0;
        // Within ±4 degrees of twist, recentering finishes: turning and twist are zeroed, the
        // reset key is raised and the latch is cleared.
        if (torsoTwist.Value > -(4 << 16) && torsoTwist.Value < (4 << 16))
        {
            turnRate.Value = turnRate.Target = 0;
            torsoTwist.Value = torsoTwist.Target = 0;
            Steering["torso_pan_reset"] = 1;
            Steering["torso_pan"] = 0;
            feetToTorso = false;
        }
        else
        {
            // The legs turn at 55 degrees toward the twist side, and the twist is reduced by how
            // far the legs turned, so the torso keeps its world direction.
            turnRate.Target = torsoTwist.Value > 0 ? (55 << 16) : -(55 << 16);
            if (change != 0)
                torsoTwist.Value = torsoTwist.Target = torsoTwist.Value - change;
        }
        recenterLastHeading = heading;
    }

    /// Wrap heading to the -180 to +180 range.
    private static int Wrap(int p_angle)
    {
        // One 360 shift is applied, so the result is in range only for inputs within ±540 degrees.
        // For example, 200 gives -160. The >> floors, so 180.5 degrees is left as it is.
        if ((p_angle >> 16) > 180)
            return -((360 << 16) - p_angle);
        if ((p_angle >> 16) < -180)
            return p_angle + (360 << 16);
        return p_angle;
    }

    
    // UpdatePlayerClass MechClass - extra keys / updates.
    public void UpdateLocalMech()
    {
        // Artillery sites and doors have no pilot requests.
        if (Type == 3 || Type == 7)
            return;

        bool local = IsLocal;
        switch (PowerState)
        {
            case 5:
                // Ejected. Eject smoke and stand there.
                if (!ejectStarted)
                {
                    // The eject sequence lasts 905 ticks in cockpit view and then marks the local
                    // mech lost. The return skips all power requests while ejected.
                    stateTime = SimClock.Current + 905;
                    ejectStarted = true;
                    if (local)
                        Combat.EjectStarted = true;
                }
                else if (stateTime > SimClock.Current)
                {
                    if (local)
                        CockpitCamera.SetViewMode(CockpitViewMode.CockpitView);
                }
                else
                {
                    if (local)
                        Debris.LocalMechLost = true;
                }
                return;

            case 4:
                // Once destroyed run the HUD death events once.
                if (!destroyedSeen)
                {
                    destroyedSeen = true;
                    if (local)
                    {
                        Combat.LocalMechDestroyed = true;
                        ScreenFlash.FlashZappedPalette();
                        Debris.LocalMechLost = true;
                        CockpitCamera.SetViewMode(CockpitViewMode.PreviewView);
                    }
                }
                return;

            case 2:
                if (Steering.Pressed("weapon_cycle"))   // Cycle
                {
                    if (local)
                        CockpitSound.PlaySoundEffect(SoundIds.Of(253), 50, 64, 5, 50);
                    // The flag is raised only for the duration of SelectNextWeapon.
                    s_manualWeaponCycle = true;
                    SelectNextWeapon();
                    s_manualWeaponCycle = false;
                    Steering["weapon_cycle"] = 0;
                }
                if (Steering.Pressed("weapon_cycle_group")) // GroupCycle
                {
                    // In Titanium, group plus fire is handled in LateUpdateMechClass.
                    if (!WeaponDef.Titanium || !Steering.Pressed("weapon_fire_group"))
                    {
                        CycleLocalWeaponGroup();
                        Steering["weapon_cycle_group"] = 0;
                    }
                }
                if (jettisonRequested)
                {
                    jettisonRequested = false;
                    JettisonAmmo();
                }
                if (toggleMascRequested)
                {
                    toggleMascRequested = false;
                    // MASC can only be toggled when Flags bit 16 is set. Otherwise the local
                    // player gets a message.
                    if ((Flags & 16) != 0)
                    {
                        mascEngaged = !mascEngaged;   // MASC toggle request.
                        if (local)
                        {
                            CockpitSound.PlaySoundEffect(SoundIds.Of(mascEngaged ? 203 : 202), 100, 64, 5, 80);
                            MissionSpeech.PlayCockpitSound(31, mascEngaged ? 1 : 0);
                        }
                    }
                    else if (local)
                        TimedOverlays.ShowInGameMessage("Not equipped with MASC.", 1, RespawnGraceTicks, 50);
                }
                if (punchInRequested)
                {
                    punchInRequested = false;
                    PunchInAutoHeading();
                }
                break;
        }

        // Shutdown override request.
        if (overrideShutdownRequested)
        {
            overrideShutdownRequested = false;
            // An override sets Flags bit 8 when the mech is not shut down and bit 4 is set. A
            // power-up request then needs bit 4 clear or bit 8 set.
            if (PowerState != 3 && (Flags & 4) != 0 && (Flags & 8) == 0)
            {
                if (local)
                {
                    CockpitSound.PlaySoundEffect(SoundIds.Of(205), 100, 64, 5, 50);
                    MissionSpeech.PlayCockpitSound(2, -1);
                }
                Flags |= 8;
            }
        }

        switch (powerRequest)
        {
            case -1:    // Shut down.
                // The request is cleared only when it actually changes the state. If the mech is
                // already shut down it stays -1.
                if (PowerState != 3)
                {
                    if (local)
                    {
                        MissionSpeech.PlayCockpitSound(13, -1);
                        EffectSound.PlaySoundAt(EyeOffset(), SoundIds.Of(242), CockpitCamera.InCockpitView);
                    }
                    PowerState = 3;
                    powerRequest = 0;
                }
                break;

            case 1:     // Power up.
                if ((Flags & 4) == 0 || (Flags & 8) != 0)
                {
                    // The request is consumed only from shutdown without a position lock.
                    // Otherwise it stays 1 and is retried each tick. State 0 hands off to the
                    // timed power-up in LateUpdateMechClass.
                    if (PowerState == 3 &&   // Still shut down.
                        !SoccerMatch.PowerLocked)    // Position lock.
                    {
                        if (local)
                            TimedOverlays.ShowInGameMessage("Powering up...", 1, 362, 50);
                        PowerState = 0;
                        PlayerFlags &= ~16;
                        powerRequest = 0;
                    }
                }
                break;
        }
    }

    /// Soccer mode power down freeze.
    public void SoccerPowerDown()
    {
        // A destroyed or ejected mech, or one with PlayerFlags bit 2 or 4 set, is left alone.
        if (PowerState == 4 || PowerState == 5 || (PlayerFlags & 6) != 0)
            return;
        // Using the same states as UpdateLocalMech, no concurrent modifications.
        PowerState = 3;
        // Any pending request is cleared so that UpdateLocalMech does not undo the forced
        // shutdown.
        powerRequest = 0;
    }

    /// <summary>
    /// The request is set only from shutdown. UpdateLocalMech then applies its equipment and lock
    /// checks.
    /// </summary>
    public void SoccerPowerUp()
    {
        // Request a power up, only if in shutdown state.
        if (PowerState == 3)
            powerRequest = 1;
    }
}
