/*
 * Resolves a mech's movement against other mechs and against static collision shapes. A hit pushes
 * the candidate position out to the touching distance and replaces the velocity with a push along
 * the contact normal. That normal is kept in the shared static s_segmentNormal, and
 * ApplyCollisionDamage reads it later to choose the damaged section, so damage must follow the
 * collision call that set it. The rest holds the mech's public state and render interpolation from
 * the snapshot BeginStep takes. It also covers a local torso ramp advanced from live input between
 * ticks, and the setup that reads chassis records into parts, geometry and config.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MWImporter;
  public sealed partial class MechPilot : MonoBehaviour, ICockpitMech {
    /// <summary>
    /// Tests the candidate position against each other player's mech and handles only the first one
    /// that counts. Mechs flagged TargetNav or with player flag 0x4000 are skipped. It returns true
    /// only when a mech blocked the move, with p_hit and the adjusted position set.
    /// </summary>
    bool CollideWithMechs(ref int p_x, ref int p_y, ref int p_z, ref MechPilot p_hit) {
      int pilotIndex = player.Index;
      bool result = false;
      IReadOnlyList<MechPilot> mechs = Combat.Mechs;
      for (int index = 0; index < Combat.PlayerCount; index++) {
        MechPilot other = index < mechs.Count ? mechs[index] : null;
        if (other == null || other.player.Index == pilotIndex
          || (other.Flags & TargetNav) != 0 || (other.PlayerFlags & 0x4000) != 0)
          continue;
        // A lower-indexed mech that has already recorded this pilot as its collision partner
        // forces contact even at or beyond the touching distance.
        bool otherCollides = other.CollidedWith == pilotIndex && index < pilotIndex;
        int dx = p_x - (int)other.posX;
        int dy = p_y - (int)other.posY;
        int dz = p_z - (int)other.posZ;
        int radius = other.Radius + Radius;
        int length = ApproximateVectorLength(dx, dy, dz);
        // Contact is ignored when either mech is still separating after a respawn, so overlapping
        // mechs can drift apart instead of being bounced.
        if ((!otherCollides && length >= radius)
            || separating || other.separating)
          continue;
        // A mech in power state 4 is knocked over instead of blocking, and the loop ends with no
        // hit reported.
        if (other.PowerState == 4) {
          other.KnockMechOver();
          break;
        }
        result = true;
        p_hit = other;
        // Coincident centres have no direction, so the unit normal falls back to 0x10000 on z (1.0
        // in 16.16).
        if (length == 0) s_segmentNormal = new Vector3Int(0, 0, 0x10000);
        else s_segmentNormal = new Vector3Int(
            FixedDiv16(dx, length), FixedDiv16(dy, length), FixedDiv16(dz, length));
        // Places the pilot exactly the combined radius from the other mech's centre along the
        // normal, so the spheres just touch.
        p_x = (int)other.posX + FixedMul16(s_segmentNormal.x, radius);
        p_y = (int)other.posY + FixedMul16(s_segmentNormal.y, radius);
        p_z = (int)other.posZ + FixedMul16(s_segmentNormal.z, radius);
        int velocity = ApproximateVectorLength(
            newVelX - other.newVelX,
            newVelY - other.newVelY,
            newVelZ - other.newVelZ);
        // Halves a relative speed above 2.0 and uses 1.0 otherwise: 0x60000 becomes 0x30000 and
        // 0x18000 becomes 0x10000. The result is the push-away speed along the normal.
        if (velocity > 0x20000) velocity >>= 1;
        else velocity = 0x10000;
        velX = FixedMul16(s_segmentNormal.x, velocity);
        velY = FixedMul16(s_segmentNormal.y, velocity);
        velZ = FixedMul16(s_segmentNormal.z, velocity);
        break;
      }
      return result;
    }
    // Shapes carry their collision center and radius at a 16.16 fixed scale, while the
    // pilot position is in world units, so both are shifted down before the test.
    bool CollideWithBuildings(ref int p_x, ref int p_y, ref int p_z, out CollisionShape p_hit) {
      // Only shapes of collision type 6 without the TargetNav kind bit are tested, and the first
      // overlapping one decides the result.
      p_hit = null;
      IReadOnlyList<CollisionShape> shapes = ShapeCollision.Colliders;
      for (int index = 0; index < shapes.Count; index++) {
        CollisionShape shape = shapes[index];
        if (shape.CollisionType != 6 || (shape.Kind & TargetNav) != 0)
          continue;
        var center = shape.FxCenter;
        int shapeX = (int)(center.X / 0x10000);
        int shapeY = (int)(center.Y / 0x10000);
        int shapeZ = (int)(center.Z / 0x10000);
        int dx = p_x - shapeX;
        int dy = p_y - shapeY;
        int dz = p_z - shapeZ;
        int radius = Radius + (int)(shape.FxRadius / 0x10000);
        int length = ApproximateVectorLength(dx, dy, dz);
        if (length >= radius)
          continue;
        if ((shape.Kind & 0xf0) == 0x50) {
          // A smashable building shatters on contact: its debris flies off the mech
          // as it walks through, instead of turning it back.
          SimShapeObject debris = Debris.FindPieceObject(shape.Mesh)
              ?? new SimShapeObject(shape.Mesh, shape.ModelCenter, shape.Radius);
          if (ApproximateVectorLength(velX, velY, velZ) > 0) {
            int piece = Debris.AddDebrisPiece(debris, 1);
            if (piece >= 0) {
              Debris.PushDebrisPiece(
                  piece, new FixVec(velX * 2L, velY * 2L, velZ * 2L));
              EffectSound.PlaySoundAt(EffectSound.EyeUnits - debris.Position,
                  SoundIds.Of(181), CockpitCamera.InCockpitView);
            }
          }
          // Passing through a smashable shape reports no hit and ends the scan, so shapes later in
          // the list are not tested in this call.
          return false;
        }
        if (length == 0) s_segmentNormal = new Vector3Int(0, 0, 0x10000);
        else s_segmentNormal = new Vector3Int(
            FixedDiv16(dx, length), FixedDiv16(dy, length), FixedDiv16(dz, length));
        p_x = shapeX + FixedMul16(s_segmentNormal.x, radius);
        p_y = shapeY + FixedMul16(s_segmentNormal.y, radius);
        p_z = shapeZ + FixedMul16(s_segmentNormal.z, radius);
        // Takes a quarter of the mech's own speed. Above 8 it is negated and halved, otherwise it
        // is -4: speed 400 gives 100 and then -50. The negative magnitude makes the velocity point
        // against the outward normal.
        int reverseVelocity = ApproximateVectorLength(newVelX, newVelY, newVelZ) >> 2;
        if (reverseVelocity > 8) reverseVelocity = -reverseVelocity >> 1;
        else reverseVelocity = -4;
        velX = FixedMul16(s_segmentNormal.x, reverseVelocity);
        velY = FixedMul16(s_segmentNormal.y, reverseVelocity);
        velZ = FixedMul16(s_segmentNormal.z, reverseVelocity);
        p_hit = shape;
        return true;
      }
      return false;
    }
    /// <summary>
    /// Marks the mech as separating, which CollideWithMechs ignores, and opens a damage grace
    /// window checked by DamageMechsInCollision.
    /// </summary>
    public void StartRespawnSeparation() {
      separating = true;
      collisionGraceUntil = SimClock.Current + RespawnGraceTicks;
    }
    /// <summary>
    /// Pushes this mech horizontally out of any mech it overlaps while either of the pair is
    /// separating. It reads p_y only to test the overlap, and it corrects every overlapping mech in
    /// turn rather than stopping at the first.
    /// </summary>
    void SeparateFromMechs(int p_dt, ref int p_x, int p_y, ref int p_z) {
      int pilotIndex = player.Index;
      bool separated = false;
      IReadOnlyList<MechPilot> mechs = Combat.Mechs;
      for (int index = 0; index < Combat.PlayerCount; index++) {
        MechPilot other = index < mechs.Count ? mechs[index] : null;
        if (other == null || other.player.Index == pilotIndex
            || (!separating && !other.separating)
            || (other.Flags & TargetNav) != 0 || (other.PlayerFlags & 0x4000) != 0
            || other.PowerState == 4)
          continue;
        int dx = p_x - (int)other.posX;
        int dz = p_z - (int)other.posZ;
        int radius = other.Radius + Radius;
        if (ApproximateVectorLength(dx, p_y - (int)other.posY, dz) >= radius)
          continue;
        separated = true;
        // The push is the combined radius scaled by p_dt over 181, with at least 1 unit. A radius
        // of 362 at p_dt 1 gives 2.
        int correction = MulDiv64(radius, p_dt, 181);
        if (correction < 1) correction = 1;
        int distance = ApproximateVectorLength(dx, 0, dz);
        // With no horizontal offset the tie is broken by player index: the higher index moves
        // toward +z and the lower toward -z, so two coincident mechs part in opposite directions.
        if (distance == 0) p_z = p_z + (pilotIndex > other.player.Index ? correction : -correction);
        else {
          // Moves along the horizontal direction away from the other mech by the correction
          // distance.
          p_x = p_x + MulDiv64(dx, correction, distance);
          p_z = p_z + MulDiv64(dz, correction, distance);
        }
      }
      // The separating state ends only after a pass finds no overlap left.
      if (separating && !separated) separating = false;
    }
    /// <summary>
    /// Damage needs the difficulty's collision-damage setting and both mechs past their grace time.
    /// It applies only above a relative speed of 0x30d40.
    /// </summary>
    void DamageMechsInCollision(MechPilot p_other) {
      if (!Combat.Difficulty.CollisionDamage) return;
      if (SimClock.Current < collisionGraceUntil || SimClock.Current < p_other.collisionGraceUntil) return;
      int velocity = ApproximateVectorLength(
          newVelX - p_other.newVelX, newVelY - p_other.newVelY, newVelZ - p_other.newVelZ);
      // Damage is three times the excess speed as a 16.16 fraction of 0x13d620. A speed of 0x30d40
      // + 650000 gives half of 0x10000, so 0x8000 * 3 = 0x18000.
      if (velocity > 0x30d40) ApplyCollisionDamage(p_other, FixedDiv16(velocity - 0x30d40, 0x13d620) * 3);
    }
    void ApplyCollisionDamage(MechPilot p_other, int p_damage) {
      // A missing other mech is recorded as source -2.
      int source = p_other != null ? p_other.player.Index : -2;
      // A normal.y below -56756 (about -0.866 in 16.16) means the contact comes from almost
      // straight above. That case puts all damage on section 1.
      if (s_segmentNormal.y < -56756) {
        int damage;
        if (p_other == null) damage = p_damage;
        else {
          int ownTons = Config != null ? Config.Tons : 0;
          int otherTons = p_other.Config != null ? p_other.Config.Tons : 0;
          // Scales by four times the other mech's tons over this mech's tons. p_damage 0x10000
          // with 80 tons against 40 gives 0x80000, and a lighter attacker never lowers damage
          // below p_damage.
          damage = MulDiv64((long)p_damage << 2, otherTons, ownTons > 0 ? ownTons : 1);
          if (damage < p_damage) damage = p_damage;
        }
        ApplyDamage(source, damage, 1);
        return;
      }
      // A normal.y above 46341 (about 0.707) means this mech came down on the contact. Half the
      // damage then goes to each of sections 7 and 8.
      if (s_segmentNormal.y > 46341) {
        p_damage >>= 1;
        ApplyDamage(source, p_damage, 7);
        ApplyDamage(source, p_damage, 8);
        return;
      }
      // Gets the heading toward the contact relative to where the torso faces, in degrees times
      // 65536. It is wrapped into ±180° (11796480) by adding or subtracting 360° (23592960).
      int direction = Fixed.Heading(-s_segmentNormal.x, -s_segmentNormal.z) - heading - torsoTwist.Value;
      if (direction < -11796480) direction += 23592960;
      else if (direction > 11796480) direction -= 23592960;
      // On the positive side, within 45° (2949120) or beyond 135° (8847360) hits section 2 and the
      // band between hits section 5. The negative side uses sections 4 and 6 the same way.
      if (direction > 0) {
        if (direction < 2949120 || direction > 8847360) ApplyDamage(source, p_damage, 2);
        else ApplyDamage(source, p_damage, 5);
      } else {
        if (direction > -2949120 || direction < -8847360) ApplyDamage(source, p_damage, 4);
        else ApplyDamage(source, p_damage, 6);
      }
    }
    /// <summary>
    /// Uses the mech's own speed against the same threshold and formula as mech collisions.
    /// </summary>
    void DamageMechHittingShape(CollisionShape p_shape) {
      int velocity = ApproximateVectorLength(newVelX, newVelY, newVelZ);
      if (velocity <= 0x30d40) return;
      int damage = FixedDiv16(velocity - 0x30d40, 0x13d620) * 3;
      if (Combat.Difficulty.CollisionDamage) ApplyCollisionDamage(null, damage);
      // A shape with the TargetPlayer kind bit is damaged whatever the difficulty setting. The `>>
      // 16 << 16` drops the fraction, so 0x18000 becomes 0x10000.
      if (p_shape != null && (p_shape.Kind & TargetPlayer) != 0)
        world.DamageGameThing(player.Index, p_shape, damage >> 16 << 16, p_shape.FxCenter);
    }
    public Transform EyeObj { get; private set; }
    public PlayerSteering Steering { get; private set; }
    public Transform RootObj { get; private set; }
    Transform PartTree => player.Model.transform;
    /// <summary>
    /// Falls back to the first part shape when the root transform has no shape of its own.
    /// </summary>
    public CollisionShape RootShape {
      get {
        CollisionShape shape = PartOf(RootObj);
        if (shape == null && partShapes.Count > 0) shape = partShapes[0];
        return shape;
      }
    }
    public int Type { get; private set; }
    public int CockpitHeight { get; private set; }
    public int Radius { get; private set; }
    public int CollisionTicks { get; set; }
    public int PowerState {
      get => powerState;
      // During an active net match, a player with flag bit 2 or 4 set is forced into state 4 for
      // any value other than 4 or 5. Setting 2 then stores 4.
      private set => powerState = NetMatch.Active
          && (PlayerFlags & 6) != 0 && value != 4 && value != 5
          ? 4 : value;
    }
    public int Flags { get; set; }
    public int PlayerFlags { get => player.Flags; private set => player.Flags = value; }
    public int Heat { get; set; }
    public int DeltaHeat { get; set; }
    public int Cooling { get; set; }
    public int Autopilot { get; set; }
    public int SelectedWeapon { get; set; }
    public bool Narced { get; set; }
    public MechConfig Config { get; private set; }
    public int DebugTopSpeed => topSpeed;
    public int JumpFuel { get; set; }
    public int JumpJets { get; set; }
    public int JumpThrust { get; set; }
    public int SpeedValue => speed == null ? 0 : speed.Value;
    public int VelocityLength => ApproximateVectorLength(velX, velY, velZ);
    public Vector3Int Velocity => new Vector3Int(velX, velY, velZ);
    public int Height => height;
    public int GroundHeight { get; private set; }
    /// <summary>
    /// Position is the feet point, height below the stored object point that ObjectPosition
    /// returns.
    /// </summary>
    public Vector3Int Position => new Vector3Int((int)posX, (int)(posY - height), (int)posZ);
    public int ObjectY => (int)posY;
    public Vector3Int ObjectPosition => new Vector3Int((int)posX, (int)posY, (int)posZ);
    public int TorsoTwist => torsoTwist == null ? 0 : torsoTwist.Value;
    public int TorsoPitch => torsoPitch == null ? 0 : torsoPitch.Value;
    public int HeadingFixed => heading;
    public SceneModel.Player Player => player;
    public bool IsLocal => player.Index == Combat.LocalPlayerId;
    public bool IsPilot => Combat.IsPilot(player.Index);
    public bool FeetToTorsoActive => feetToTorso;
    public int MaxTorsoTwist => maxTorsoTwist;
    /// <summary>
    /// Only players with Ai 0 whose chassis name starts with "TAR" (in any case) get an unclamped
    /// torso twist.
    /// </summary>
    public bool FreeTorsoTwist => player.Ai == 0 && player.Chassis != null
        && player.Chassis.StartsWith("TAR", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Brings an angle in degrees times 65536 into ±180° by whole turns: 200° (13107200) becomes
    /// -160°.
    /// </summary>
    static int WrapTwist(int p_delta) {
      for (; p_delta > 11796480; p_delta -= 23592960) ;
      for (; p_delta < -11796480; p_delta += 23592960) ;
      return p_delta;
    }
    public void ForceSelfDestruct() {
      // Does nothing in state 4 or while player flag bit 2 or 4 is set. Otherwise state 7 begins
      // and lasts until the grace time ends.
      if (PowerState == 4 || (PlayerFlags & 6) != 0) return;
      stateTime = SimClock.Current + RespawnGraceTicks;
      PowerState = 7;
    }
    public void AfterSnapshot() {
      UpdateHeadingTrig();
      // Types 3 and 7 use the artillery and door paths in First and UpdateMech, so they skip the
      // mech pose.
      if (Type != 3 && Type != 7 && player.Model != null) Pose(true);
    }
    public float HeadingDegrees => (float)heading / 65536f;
    public float TorsoTwistDegrees => torsoTwist == null ? 0f : torsoTwist.Value / 65536f;
    /// <summary>
    /// Pitch is stored at twice the angle scale, so it is halved before conversion, as the torso
    /// tilt also does.
    /// </summary>
    public float TorsoPitchDegrees => torsoPitch == null ? 0f : (torsoPitch.Value >> 1) / 65536f;
    /// <summary>
    /// Stores the start values for render interpolation. It must run before a simulation step
    /// changes them, because the Render* properties blend from these toward the current values.
    /// </summary>
    public void BeginStep() {
      prevHeading = heading;
      prevTwist = TorsoTwist; prevPitch = TorsoPitch;
      prevHeat = Heat;
      prevJumpFuel = JumpFuel;
      prevSpeed = SpeedValue; prevThrottle = Throttle; prevAimRange = AimRange;
      prevGround = GroundHeight;
      prevObject = ObjectPosition;
      prevVelocity = Velocity;
      prevTargetId = Target.Id; prevTarget.CopyPlace(Target);
      prevRouteId = Route.Id; prevRoute.CopyPlace(Route);
      renderPrevValid = true;
      renderSnap = false;
    }
    /// <summary>
    /// Interpolation runs only with a valid snapshot, no forced snap, and an object move shorter
    /// than SnapUnits. Longer jumps show the current value at once.
    /// </summary>
    bool RenderLive => renderPrevValid && !renderSnap
        && ((Vector3)ObjectPosition - prevObject).sqrMagnitude
            < SimRenderLerp.SnapUnits * SimRenderLerp.SnapUnits;
    public float RenderTorsoTwistDegrees => RenderTorsoTwist / 65536f;
    public float RenderTorsoPitchDegrees => (RenderTorsoPitch >> 1) / 65536f;
    public int RenderHeadingFixed =>
        RenderLive ? SimRenderLerp.FixedAngle(prevHeading, heading) : heading;
    /// <summary>
    /// While the live torso is synced to this tick, rendering uses the live ramp rather than
    /// interpolated simulation values.
    /// </summary>
    public int RenderTorsoTwist => LiveTorsoSynced
        ? liveTwist
        : (RenderLive ? SimRenderLerp.FixedAngle(prevTwist, TorsoTwist) : TorsoTwist);
    public int RenderTorsoPitch => LiveTorsoSynced
        ? livePitch
        : (RenderLive ? SimRenderLerp.FixedAngle(prevPitch, TorsoPitch) : TorsoPitch);
    /// <summary>
    /// The live ramp is used only for the running (state 2), locally controlled mech outside replay
    /// and autopilot, without player flag bit 1 or TargetNav, and with both torso ramps present.
    /// </summary>
    private bool LiveTorso => IsLocal && Lockstep.Current != Lockstep.Mode.Replay
        && Autopilot == 0 && PowerState == 2 && (PlayerFlags & 1) == 0
        && (Flags & TargetNav) == 0 && torsoTwist != null && torsoPitch != null;
    private bool LiveTorsoSynced => LiveTorso && liveSyncClock == SimClock.Current;
    void AdvanceLiveTorso(int p_tick) {
      // Feet-to-torso mode follows the ramp's own target. Free twist takes the raw pan input, and
      // every other mech clamps that input to ±maxTorsoTwist.
      int twistTarget = feetToTorso ? torsoTwist.Target
          : FreeTorsoTwist ? InputMap.Peek("torso_pan")
              : Math.Max(-maxTorsoTwist, Math.Min(maxTorsoTwist, InputMap.Peek("torso_pan")));
      // Re-expresses the target relative to the current twist so the ramp turns the short way. At
      // 170° with input -170°, the -340° difference wraps to +20° and the target becomes 190°.
      if (FreeTorsoTwist) twistTarget = liveTwist + WrapTwist(twistTarget - liveTwist);
      int pitchTarget = InputMap.Peek("torso_tilt");
      // Steps once per missed tick, so the result matches how many ticks elapsed rather than how
      // many frames ran.
      while (liveTick < p_tick) {
        liveTwist = RampTick(liveTwist, twistTarget, torsoTwist.Duration);
        livePitch = RampTick(livePitch, pitchTarget, torsoPitch.Duration);
        liveTick++;
      }
    }
    /// <summary>
    /// Moves one tick's share of the remaining distance, delta divided by the duration. It returns
    /// the target outright when that step would overshoot. From 0 toward 1000 with duration 4 it
    /// gives 250, then 437.
    /// </summary>
    static int RampTick(int p_value, int p_target, int p_duration) {
      int delta = p_target - p_value;
      if (delta == 0) return p_value;
      int step = (int)(delta / p_duration);
      if ((delta >= 0 && step <= delta) || (delta <= 0 && step >= delta))
        return p_value + step;
      return p_target;
    }
    public void UpdateRenderTorso() {
      // Keeps advancing the local torso ramp toward the live input between
      // simulation ticks and applies the result to the torso.
      if (!LiveTorso) { liveRunning = false; return; }
      // Under lockstep the live values restart from the simulated ramps when not running, when
      // ahead of the render clock, or when more than 18 ticks behind. Without lockstep they
      // restart once per new simulation tick.
      if (Lockstep.Active) {
        if (!liveRunning || liveTick > SimClock.RenderClock || liveTick < SimClock.Current - 18) {
          liveTwist = torsoTwist.Value; livePitch = torsoPitch.Value; liveTick = SimClock.Current;
        }
        liveSyncClock = SimClock.Current;
      } else if (liveSyncClock != SimClock.Current) {
        liveTwist = torsoTwist.Value; livePitch = torsoPitch.Value;
        liveTick = liveSyncClock = SimClock.Current;
      }
      liveRunning = true;
      // Advances toward the render clock but never more than 18 ticks past the current simulation
      // tick.
      AdvanceLiveTorso(Math.Min(SimClock.RenderClock, SimClock.Current + 18));
      if (torso == null) return;
      // Tilt applies only while Flags bit 0x2000, set by FirstMech, is on.
      Quaternion tilt = Quaternion.Euler((Flags & 0x2000) != 0 ? (livePitch >> 1) / 65536f : 0f, 0, 0);
      Quaternion pan = Quaternion.Euler(0, liveTwist / 65536f, 0);
      // TwistBeforeTilt chooses the order in which pan and tilt are composed.
      torso.localRotation = TwistBeforeTilt ? pan * tilt : tilt * pan;
    }
    // When render frames already advanced the live ramp during the previous
    // tick, the simulation continues from that ramp so both stay in step.
    bool TakeLiveTorso() {
      // Applies only outside lockstep and resimulation, and only when the live ramp was synced on
      // the previous tick. It returns true only after writing the live values and the current time
      // into both torso ramps.
      if (!LiveTorso || Lockstep.Active || Resimulating || liveSyncClock != SimClock.Current - SimClock.Delta) return false;
      AdvanceLiveTorso(SimClock.Current);
      torsoTwist.Value = liveTwist;
      torsoPitch.Value = livePitch;
      torsoTwist.Time = torsoPitch.Time = SimClock.Current;
      return true;
    }
    public int RenderHeat => RenderLive ? SimRenderLerp.Fixed(prevHeat, Heat) : Heat;
    public int RenderJumpFuel => RenderLive ? SimRenderLerp.Fixed(prevJumpFuel, JumpFuel) : JumpFuel;
    public int RenderSpeedValue => RenderLive ? SimRenderLerp.Fixed(prevSpeed, SpeedValue) : SpeedValue;
    public int RenderThrottle => RenderLive ? SimRenderLerp.Fixed(prevThrottle, Throttle) : Throttle;
    public int RenderAimRange => RenderLive ? SimRenderLerp.Fixed(prevAimRange, AimRange) : AimRange;
    public int RenderGroundHeight => RenderLive ? SimRenderLerp.Fixed(prevGround, GroundHeight) : GroundHeight;
    public Vector3Int RenderVelocity => RenderLive ? SimRenderLerp.VectorInt(prevVelocity, Velocity) : Velocity;
    public Vector3 RenderObjectPosition => RenderLive ? SimRenderLerp.Vector(prevObject, ObjectPosition) : (Vector3)ObjectPosition;
    public int RenderObjectY => (int)RenderObjectPosition.y;
    public Vector3Int RenderPosition { get {
      Vector3 op = RenderObjectPosition; return new Vector3Int((int)op.x, (int)op.y - height, (int)op.z); } }
    public TargetInfo RenderTarget => LerpTarget(renderTarget, Target, prevTarget, prevTargetId);
    public TargetInfo RenderRoute => LerpTarget(renderRoute, Route, prevRoute, prevRouteId);
    /// <summary>
    /// Fills the reusable p_out, always with the current target. Values blend only when the id
    /// matches the previous step, and position blends only if it moved less than SnapUnits.
    /// </summary>
    TargetInfo LerpTarget(TargetInfo p_out, TargetInfo p_cur, TargetInfo p_prev, int p_prevId) {
      p_out.Id = p_cur.Id;
      p_out.CopyPlace(p_cur);
      if (!RenderLive || p_prevId != p_cur.Id) return p_out;
      p_out.Distance = (int)SimRenderLerp.Float(p_prev.Distance, p_cur.Distance);
      p_out.Range = (int)SimRenderLerp.Float(p_prev.Range, p_cur.Range);
      p_out.Heading = SimRenderLerp.FixedAngle(p_prev.Heading, p_cur.Heading);
      p_out.Pitch = SimRenderLerp.FixedAngle(p_prev.Pitch, p_cur.Pitch);
      if ((p_cur.Position - p_prev.Position).sqrMagnitude < SimRenderLerp.SnapUnits * SimRenderLerp.SnapUnits)
        p_out.Position = Vector3Int.RoundToInt(SimRenderLerp.Vector(p_prev.Position, p_cur.Position));
      return p_out;
    }
    public bool Running => PowerState == 2;
    static bool ShutdownStopsJets => Combat.NetRules || GameplayOptions.MoonBunnyEdition;
    // Shut-down players stay hidden, except those whose voice is transmitting.
    public static bool HiddenShutDown(SceneModel.Player p_player) {
      return (p_player.Flags & 16) != 0
          && (p_player.Mech == null || !p_player.Mech.VoiceTransmitting);
    }
    public int InspectedBy { get; set; }
    static bool TitaniumRoute => GameEditions.IsTitanium(GameFiles.Edition);
    MotionPlayer Motion => animation != null ? animation.Player : null;
    /// <summary>
    /// Wires the mech to its player before registering it and running First. The local player
    /// outside lockstep reuses one shared PlayerSteering, created on first use, and every other
    /// player gets its own.
    /// </summary>
    public static MechPilot Attach(SceneModel p_world, SceneModel.Player p_player, TerrainHeight p_terrain) {
      MechPilot mech = p_player.Model.AddComponent<MechPilot>();
      mech.world = p_world;
      mech.player = p_player;
      mech.terrain = p_terrain;
      mech.animation = p_player.Model.GetComponent<LegacyMechAnimation>();
      mech.Steering = p_player.Index == Combat.LocalPlayerId && !Lockstep.Active
          ? (PlayerSteering.Local ?? (PlayerSteering.Local = new PlayerSteering(true)))
          : new PlayerSteering(false);
      p_player.Mech = mech;
      Combat.AddMech(mech);
      mech.First();
      return mech;
    }
    void First() {
      PrjFile prj = MWArchive.Instance.Prj;
      int thngRecord = MechModel.FindBwd(prj, player.Chassis);
      // couralId counts THNG records: the first gives the torso part, the second the pitch part,
      // and later ones are ignored.
      int torsoId = -1, pitchId = -1, eyeId = -1, groupId = -1, couralId = 0;
      List<(int ThingId, int Section)> targetPoints = new List<(int, int)>();
      Dictionary<int, int> transitPoints = new Dictionary<int, int>();
      List<(int Id, int PrimaryPathIndex, int SecondColor)> objectRenderInfo =
          new List<(int, int, int)>();
      if (thngRecord >= 0) {
        foreach (BwdRecord record in BwdStream.Read(prj, thngRecord)) {
          switch (record.Tag) {
            case "THNG":
              if (couralId == 0) torsoId = record.S16(8);
              else if (couralId == 1) pitchId = record.S16(8);
              couralId++;
              break;
            case "EYEO":
              eyeId = record.S16(8);
              break;
            case "POFO":
              targetPoints.Add((record.S16(8), record.S16(10)));
              break;
            case "OBJL":
              // OBJL records with -1 in the second field are skipped.
              if (record.S16(10) == -1) break;
              transitPoints[record.S16(8)] = record.S16(10);
              break;
            case "OBJ":
              objectRenderInfo.Add((record.S16(8), record.S32(52), record.S16(56)));
              break;
            case "GP":
              groupId = record.S16(8);
              // The GP record also sets Type, which later selects the artillery, door or mech
              // setup and update.
              Type = record.S16(10);
              break;
            case "MGDF":
              byte[] geometry = PrjCache.Resource(prj, "MGEO", record.Ref(8).Resolve(prj, PrjTable.Mgeo));
              // Geometry shorter than 28 bytes is ignored, and height, cockpit height, twist limit
              // and radius keep their prior values.
              if (geometry != null && geometry.Length >= 28) {
                height = BitConverter.ToInt32(geometry, 0);
                CockpitHeight = BitConverter.ToInt32(geometry, 4);
                maxTorsoTwist = BitConverter.ToInt32(geometry, 20);
                Radius = BitConverter.ToInt32(geometry, 24);
              }
              break;
          }
        }
      }
      RootObj = FindPart(groupId) ?? player.Model.transform;
      // Top-level parts (parentID 0) are raised by the mech height, matching the object point
      // stored in posY.
      foreach (Transform child in player.Model.transform) {
        ObjectParams parameters;
        if (child.TryGetComponent(out parameters) && parameters.parentID == 0)
          SimNodes.Of(child).SetLocalPosition(FixVec.FromUnits(0, height, 0));
      }
      torso = FindPart(torsoId);
      pitchObj = FindPart(pitchId);
      EyeObj = FindPart(eyeId) ?? player.Model.transform;
      // POFO records bind a part to one of the eight target-point slots.
      foreach ((int thingId, int section) in targetPoints) {
        Transform part = FindPart(thingId);
        if (part != null && section >= 0 && section < 8) objects[section] = part;
      }

      BuildPartShapes(prj, transitPoints, objectRenderInfo);
      // Without a loaded config, speeds, jets, cooling and flags default to 0 and jump fuel to -2.
      Config = MechConfig.Load(player, IsLocal, world.PlayerSide(player.Index), world.Settings.Temperature);
      AutoGroupWeapons();
      Narced = false;
      topSpeed = Config != null ? Config.TopSpeed : 0;
      JumpFuel = Config != null ? Config.JumpFuel : -2;
      JumpJets = Config != null ? Config.JumpJets : 0;
      JumpThrust = Config != null ? Config.JumpThrust : 0;
      Cooling = Config != null ? Config.Cooling : 0;
      Flags = Config != null ? Config.Flags : 0;
      AiValue = Config != null ? Config.Value : 0;
      int gravityScore = world.Settings.Gravity;
      // A nonzero gravity score is scaled by 1940 / 65536. A zero score leaves the gravity field
      // as it was.
      if (gravityScore != 0)
        gravity = (int)((long)gravityScore * 1940 >> 16);
      aimRange = new Ramp(50000, 0.2);
      aimDistance = new Ramp(50000, 20);
      Target.Reset();
      Route.Reset();

      posX = player.Position.x;
      posY = player.Position.y + height;
      posZ = player.Position.z;
      heading = player.Heading;
      // Runs after posY and gravity are set, since FirstMech scales top speed by gravity.
      switch (Type) {
        case  3: FirstArtillery(); break;
        case 7: FirstDoor(); break;
        default: FirstMech(); break;
      }
      if (Motion != null) Motion.Driven = true;
    }
    void FirstMech() {
      torsoTwist = new Ramp(0, IsPilot ? 0.2 : 0.6);
      speed = new Ramp(0, 0.2);
      turnRate = new Ramp(0, 0.3);
      torsoPitch = new Ramp(0, 0.2);
      throttle = new Ramp(0x400, 0.2);
      SelectedWeapon = 0;
      lastSelectedWeapon = 0;
      Heat = DeltaHeat = 0;
      CollisionTicks = 0;
      Flags |= 0x2000;
      PowerState = 0;
      stateTime = 0;
      Autopilot = 0;
      velX = velY = velZ = 0;
      newVelX = newVelY = newVelZ = 0;
      Mobility = 0x10000;
      powerRequest = 0;
      jettisonRequested = toggleMascRequested = punchInRequested = overrideShutdownRequested = feetToTorso = false;
      mascEngaged = false;
      UpdateHeadingTrig();
      Pose(true);
      Steering["autopilot"] = 0;
      Steering["throttle"] = 0;
      Steering["advance_nav"] = 0;
      InitializeAI();
      // Divides top speed by gravity as a ratio to 0x784. At gravity 0xF08 the ratio is 2.0, so
      // top speed halves.
      topSpeed = FixedDiv16(topSpeed, FixedDiv16(gravity, 0x784));
    }
    Transform FindPart(int p_id) {
      // A negative id means the part was absent from the records. The search includes inactive
      // children, excludes the model root, and returns the first match.
      if (p_id < 0) return null;
      foreach (ObjectParams parameters in player.Model.GetComponentsInChildren<ObjectParams>(true)) {
        if (parameters.transform != player.Model.transform && parameters.objID == p_id)
          return parameters.transform;
      }
      return null;
    }

    // Approximates the vector length: the largest axis counts fully, the other two at a quarter.
    public static int ApproximateVectorLength(int p_x, int p_y, int p_z) {
      int big = Math.Abs(p_x), middle = Math.Abs(p_y), small = Math.Abs(p_z);
      if (big < middle) { int swap = middle; middle = big; big = swap; }
      if (big < small) { int swap = small; small = big; big = swap; }
      // For (3, 4, 0): big 4 and middle 3 give (16 + 3 + 0) >> 2 = 4.
      return (big * 4 + middle + small) >> 2;
    }
    /// <summary>
    /// Offset from the mech's feet to the listener eye position.
    /// </summary>
    Vector3 EyeOffset() => EffectSound.EyeUnits - new Vector3(posX, posY - height, posZ);
    static int FixedMul16(long p_a, long p_b) => Fixed.Mul16(p_a, p_b);
    void UpdateHeadingTrig() {
      sinHeading = Fixed.Sin(heading);
      cosHeading = Fixed.Cos(heading);
    }
    public void UpdateMech() {
      switch (Type) {
        case 3: UpdateArtillery(); return;
        case 7: UpdateDoor(); return;
        default: UpdateMechClass(); return;
      }
    }
  }
