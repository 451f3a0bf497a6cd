/*
 * Drives the AI side of a mech pilot: it picks and queues AI states from rule scripts, places and
 * renumbers nav points, decides when and with which weapons to fire and where to aim the torso,
 * and steers the autopilot between navs. It also runs the per-tick routines of artillery and door
 * objects and moves mechs against other mechs, buildings and scenery. Ids such as AiTarget,
 * AiGoal, Target.Id and Nav keep a kind flag in the bits above the low byte and an index in the
 * low byte. Bit 4096 marks an id that the routines below skip as holding no usable target. AI
 * routines write Steering channels such as torso_pan, torso_tilt and throttle, which later code
 * reads back, and angles wrap at 23592960.
 */
using System;
using UnityEngine;

public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
    /// <summary>
    /// With nothing queued, the state runs at once. When stackCount is 1, the request is stored in
    /// slot 1 of stackStates and stackTargets and the count rises to 2. At 2 or more, the request
    /// is dropped. SetAIState with p_push false also resets stackCount to zero.
    /// </summary>
    public void QueueAIState(int p_state, int p_target)
    {
        if (stackCount == 0)
        {
            SetAIState(p_state, (short)p_target, false);
            return;
        }

        if (stackCount < 2)
        {
            stackStates[stackCount] = p_state;
            stackTargets[stackCount] = (ushort)p_target;
            stackCount++;
        }
    }

    /// <summary>
    /// Scans the three rule scripts in ruleSets and skips null ones. Word 0 of a script is a rule
    /// count, and each rule takes two words with its state at word 2j+1. So words {2, 5, a, 7, b}
    /// list states 5 and 7. Returns true on the first match.
    /// </summary>
    public bool HasAIState(int p_state)
    {
        for (int i = 0; i < 3; i++)
        {
            AiScripts.Script rules = ruleSets[i];

            if (rules == null)
            {
                continue;
            }

            int ruleCount = rules.Word(0);

            for (int j = 0; j < ruleCount; j++)
            {
                if (rules.Word((j * 2) + 1) == p_state)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects -1 and any state that no rule script lists before touching the queue, so a rejected
    /// request leaves the current state and queue as they were. With p_push the current state goes
    /// through AiTransitionPush; otherwise the queue is emptied.
    /// </summary>
    public void SetAIState(int p_state, int p_target, bool p_push)
    {
        if (p_state == -1 || !HasAIState(p_state))
        {
            return;
        }

        if (p_push)
        {
            AiTransitionPush();
        }
        else
        {
            stackCount = 0;
        }

        // The old state is left before the target is rewritten and the new state is entered, so
        // LeaveAIState runs while AiTarget still holds the previous target.
        LeaveAIState();

        // A follow-my-leader request given to the team's own leader is turned into Idle with
        // target 0.
        if (p_state == AiFollow && p_target == TargetMyLeader)
        {
            if (world.TeamLeader(player.Team) == player.Index)
            {
                p_state = AiIdle;
                p_target = 0;
            }
        }

        // ResolveTarget maps the requested id to the stored one, and AiGoal starts equal to
        // AiTarget. The rules for the new state are collected only after EnterAIState has run.
        AiTarget = (ushort)ResolveTarget((short)p_target);
        AiGoal = AiTarget;
        EnterAIState(p_state);
        CollectAIRules();
    }

    /// <summary>
    /// Renumbers nav references as if the nav at p_index were taken out. Every nav-kind id whose
    /// low-byte index is above p_index drops by one; ids at or below it stay. For example,
    /// TargetNav|5 with p_index 3 becomes TargetNav|4. The index is at least 1 when it is
    /// decremented, so the kind bits are never touched. Target.Id is adjusted only when p_target is
    /// true.
    /// </summary>
    public void ShiftNavIds(int p_index, bool p_target)
    {
        if ((AiTarget & TargetNav) != 0 && (AiTarget & 0xFF) > p_index)
        {
            AiTarget--;
        }

        if ((AiGoal & TargetNav) != 0 && (AiGoal & 0xFF) > p_index)
        {
            AiGoal--;
        }

        if (p_target && (Target.Id & TargetNav) != 0 && (Target.Id & 0xFF) > p_index)
        {
            Target.Id--;
        }

        if ((Nav & TargetNav) != 0 && (Nav & 0xFF) > p_index)
        {
            Nav--;
        }
    }

    /// <summary>
    /// Removes nav points that carry flag bit 1 and whose Owner is this player's index tagged with
    /// TargetPlayer, the same marks PlaceFormationNav puts on its nav. When Nav carries bit 4096,
    /// every such nav goes; otherwise the one at Nav's low-byte index is kept.
    /// </summary>
    private void ReleaseNavPoints()
    {
        for (int i = 0; i < world.Navs.Count; i++)
        {
            SceneModel.NavPoint nav = world.Navs[i];

            if ((nav.Flags & 1) == 0 ||
                nav.Owner != (player.Index | TargetPlayer))
            {
                continue;
            }

            if ((Nav & 4096) == 0)
            {
                if (i != (Nav & 0xFF))
                {
                    world.RemoveNavPoint(player.Index, i | TargetNav);
                }
            }
            else
            {
                world.RemoveNavPoint(player.Index, i | TargetNav);
            }
        }
    }

    /// <summary>
    /// Builds a patrol of four navs around the AI target. A player target uses its mech position
    /// and GetTargetRange, a nav uses its stored position and GetTargetRange, and a thing uses
    /// ThingPosition with a fixed range of 25000. Any other kind, a missing mech or an out-of-range
    /// nav index places nothing.
    /// </summary>
    private void PlacePatrolNavs()
    {
        int range = GetTargetRange((short)AiTarget);
        int objectId = AiTarget & 0xFF;
        int x;
        int y;
        int z;

        switch (AiTarget & 0xF00)
        {
            case TargetPlayer:
            {
                MechPilot pilot = MechAt(objectId);

                if (pilot == null)
                {
                    return;
                }

                x = (int)pilot.posX;
                y = (int)pilot.posY;
                z = (int)pilot.posZ;
                break;
            }
            case TargetNav:
            {
                if (objectId >= world.Navs.Count)
                {
                    return;
                }

                Vector3Int position = world.Navs[objectId].Position;

                x = position.x;
                y = position.y;
                z = position.z;
                break;
            }
            default:
            {
                if ((AiTarget & 0xF00) != TargetThing)
                {
                    return;
                }

                Vector3Int position = world.ThingPosition(objectId);

                x = position.x;
                y = position.y;
                z = position.z;
                range = 25000;
                break;
            }
        }

        // The four points lie range away along -x, -z, +x and +z, at the centre's height. For
        // centre (1000, 0, 2000) and range 500 they are (500,0,2000), (1000,0,1500), (1500,0,2000)
        // and (1000,0,2500). AdvanceNavTarget then aims AiTarget at the next nav.
        world.AddNavPoint(player.Index, x - range, y, z);
        world.AddNavPoint(player.Index, x, y, z - range);
        world.AddNavPoint(player.Index, x + range, y, z);
        world.AddNavPoint(player.Index, x, y, z + range);
        AdvanceNavTarget(TargetNav);
    }

    /// <summary>
    /// Seeds Target.Id with p_target and cycles the nav target forward once. If that lands on the
    /// nav held in Nav, it cycles a second time, so a single landing on Nav is skipped. The result
    /// is copied into AiTarget.
    /// </summary>
    private void AdvanceNavTarget(int p_target)
    {
        Target.Id = (short)p_target;
        Targeting.CycleNavTarget(this, 1, true);

        if (Nav == Target.Id)
        {
            Targeting.CycleNavTarget(this, 1, true);
        }

        AiTarget = (ushort)Target.Id;
    }

    /// <summary>
    /// Replaces any earlier formation nav with one at this player's team slot position; the out
    /// parameters come back in x, z, y order. The new nav gets flag bit 1 and this player as owner,
    /// which ReleaseNavPoints matches later. If GetTeamSlotPosition fails or AddNavPoint returns
    /// -1, AiTarget is left unchanged.
    /// </summary>
    private void PlaceFormationNav()
    {
        ReleaseNavPoints();

        if (world.GetTeamSlotPosition(player.Index, out int x, out int z, out int y))
        {
            int index = world.AddNavPoint(player.Index, x, y, z);

            if (index != -1)
            {
                world.Navs[index].Flags |= 1;
                world.Navs[index].Owner = player.Index | TargetPlayer;
                AiTarget = index | TargetNav;
            }
        }
    }

    /// <summary>
    /// Removes the nav held in Nav unless Nav already carries bit 4096. It then stores 4096, so a
    /// second call does nothing.
    /// </summary>
    public void ReleaseAnchorNav()
    {
        if ((Nav & 4096) != 0)
        {
            return;
        }

        world.RemoveNavPoint(player.Index, Nav);
        Nav = 4096;
    }

    /// <summary>
    /// Points a pilot's AI at whoever attacked it. For a valid pilot index that has a mech, it sets
    /// AiGoal to the attacker as a player id and writes AiState directly, without LeaveAIState,
    /// EnterAIState or CollectAIRules.
    /// </summary>
    public static void RecordAttack(int p_index, int p_target)
    {
        if (!Combat.IsPilot(p_index))
        {
            return;
        }

        MechPilot pilot = MechAt(p_index);

        if (pilot == null)
        {
            return;
        }

        pilot.AiGoal = (ushort)(p_target | TargetPlayer);
        pilot.AiState = AiAttack;
    }

    /// <summary>
    /// Keeps one pending message at a time. While PostedMessage is nonzero, every new post is
    /// dropped, so the first message and its target win.
    /// </summary>
    public void PostAIMessage(int p_message, int p_target, int p_arg)
    {
        if (PostedMessage != 0)
        {
            return;
        }

        PostedMessage = p_message;
        PostedTarget = (ushort)p_target;
    }

    /// <summary>
    /// Walks every id that NextTarget yields, starting from -1, and orders the player ids among
    /// them. Non-player ids, missing mechs and human-piloted mechs are skipped and not counted. The
    /// count rises for the order's own target id and for mechs that are dead or whose rules lack
    /// p_state; mechs that actually receive the order are not counted.
    /// </summary>
    public int OrderPlayers(int p_targets, int p_state, int p_target)
    {
        int orderCount = 0;
        int selected = -1;

        while ((selected = NextTarget(p_targets, selected)) != -1)
        {
            if ((selected & TargetPlayer) == 0)
            {
                continue;
            }

            if ((short)p_target == selected)
            {
                orderCount++;
                continue;
            }

            MechPilot pilot = MechAt(selected & 0xFF);

            if (pilot == null || pilot.IsPilot)
            {
                continue;
            }

            if (pilot.AiState == AiDead || !pilot.HasAIState(p_state))
            {
                orderCount++;
                continue;
            }

            // An attack order does not change the state. It flips EngageAtWill between 0 and 1 and
            // clears the two low AiFlags bits.
            if (p_state == AiAttack)
            {
                pilot.EngageAtWill = pilot.EngageAtWill == 0 ? 1 : 0;
                pilot.AiFlags = (short)(pilot.AiFlags & ~0x3);
            }
            else
            {
                // AiFlags is cleared before SetAIState, and the mode bits are ORed in afterwards:
                // 17 for the target state and 18 for every other state. Patrol replaces the
                // current state, while other orders push it. Follow also turns EngageAtWill off.
                pilot.AiFlags = 0;
                pilot.SetAIState(p_state, p_target, p_state != AiPatrol);

                if (p_state == AiTargetState)
                {
                    pilot.AiFlags |= 17;
                }
                else
                {
                    if (p_state == AiFollow)
                    {
                        pilot.EngageAtWill = 0;
                    }

                    pilot.AiFlags |= 18;
                }
            }
        }

        return orderCount;
    }

    /// <summary>
    /// Swings the torso back and forth, but only for Type 1. One step happens every 32 SimClock
    /// units while throttle is nonzero, or every 64 while stopped. A pending wait longer than the
    /// current delay is cut down first, so a throttle change takes effect at once.
    /// </summary>
    private void SweepTorso()
    {
        int sweepDelay = Steering["throttle"] != 0 ? 32 : 64;

        if (Type != 1)
        {
            return;
        }

        if (maneuverEnd > sweepDelay + SimClock.Current)
        {
            maneuverEnd = sweepDelay + SimClock.Current;
        }

        if (maneuverEnd > SimClock.Current)
        {
            return;
        }

        // maneuverParam holds the sweep direction here; RunAutopilot also stores throttle in it.
        // Each step moves torso_pan by 327680, and once its magnitude passes 2949120 the direction
        // flips. Starting from 0, the tenth step reaches 3276800 and turns back.
        if (maneuverParam != 0)
        {
            Steering["torso_pan"] += 327680;
        }
        else
        {
            Steering["torso_pan"] -= 327680;
        }

        if (System.Math.Abs(Steering["torso_pan"]) > 2949120)
        {
            maneuverParam = maneuverParam != 0 ? 0 : 1;
        }

        maneuverEnd = sweepDelay + SimClock.Current;
    }

    /// <summary>
    /// Mercs with lead aiming go to RunAIWeaponsLeading. Otherwise a shot is considered only once
    /// nextFireTime has passed. aimError is drawn from gunnery and also sets the next wait at 22
    /// per unit, so aimError 3 means a 66-unit wait, and only a draw of 0 can fire.
    /// </summary>
    private bool RunAIWeapons(int p_heading)
    {
        if (WeaponDef.Mercs && mercsLeadAim)
        {
            return RunAIWeaponsLeading(p_heading);
        }

        bool firing = false;
        int aimError = 0;

        if (nextFireTime <= SimClock.Current)
        {
            aimError = SimRandom.RandomIntBelow(gunnery);
            nextFireTime = (aimError * 22) + SimClock.Current;

            // The target must lie within ±655360 of the torso's yaw, and for Mercs also of its
            // pitch. A goal that is not a pilot is fired at only when RandomIntBelow(3) returns 0.
            // The goal becomes the current target before any weapon is chosen.
            int yawOffset = p_heading - TorsoTwist;
            int pitchOffset = (TorsoPitch + Target.Pitch) % 23592960;
            bool pitchInRange = !WeaponDef.Mercs || (pitchOffset < 655360 && pitchOffset > -655360);

            if ((yawOffset < 655360 && yawOffset > -655360) && pitchInRange)
            {
                if (Combat.IsPilot(AiGoal & 0xFF) || SimRandom.RandomIntBelow(3) == 0)
                {
                    SetTarget((short)AiGoal);

                    // Titanium picks a group or a single weapon and needs line of sight, and a
                    // guided pick also tries a lock. Otherwise DecideAIFire decides, and sight is
                    // checked only when skillFlags[4] is set.
                    if (WeaponDef.Titanium)
                    {
                        bool guided = false;

                        if (aimError == 0)
                        {
                            if (((aiGroupMode != 0) ? ChooseAIWeaponGroup(out guided) : ChooseAIWeaponTitanium(out guided)) && CanSeeTarget(true))
                            {
                                Steering[(aiGroupMode != 0) ? "weapon_fire_group" : "weapon_fire"] = 1;
                                firing = true;

                                if (guided)
                                {
                                    TryAILock();
                                }
                            }
                        }
                    }
                    else if (aimError == 0 && DecideAIFire())
                    {
                        if (!skillFlags[4] || CanSeeTarget(true))
                        {
                            Steering[GblAi && gblGroupFire ? "weapon_fire_group" : "weapon_fire"] = 1;
                            firing = true;
                        }
                    }
                }
            }
        }

        if (!firing)
        {
            aimError = 0;
        }

        // Torso pan and tilt are rewritten on every call. AimTorsoPan and AimTorsoTilt results are
        // scaled into Steering units by 11520 and 3840, and tilt is negated.
        Steering["torso_pan"] = AimTorsoPan(p_heading, aimError) * 11520;
        Steering["torso_tilt"] = -(AimTorsoTilt(aimError) * 3840);
        return firing;
    }

    /// <summary>
    /// Uses the same firing rules as RunAIWeapons but aims at a lead point. Yaw and pitch start at
    /// the heading and target pitch, and ComputeLeadPoint replaces them when it finds a lead. The
    /// yaw window is tighter at ±65536, and pitch is always checked.
    /// </summary>
    private bool RunAIWeaponsLeading(int p_heading)
    {
        int yaw = p_heading;
        int pitch = Target.Pitch;
        ComputeLeadPoint(ref yaw, ref pitch);
        int yawOffset = yaw - TorsoTwist;
        int pitchOffset = (TorsoPitch + pitch) % 23592960;
        bool firing = false;
        bool guided = false;
        int aimError = 0;

        if (nextFireTime <= SimClock.Current)
        {
            aimError = SimRandom.RandomIntBelow(gunnery);
            nextFireTime = (aimError * 22) + SimClock.Current;

            if ((yawOffset < 65536 && yawOffset > -65536) && (pitchOffset < 655360 && pitchOffset > -655360) && (Combat.IsPilot(AiGoal & 0xFF) || SimRandom.RandomIntBelow(3) == 0) && aimError == 0)
            {
                if (((aiGroupMode != 0) ? ChooseAIWeaponGroup(out guided) : ChooseAIWeaponTitanium(out guided)) && CanSeeTarget(true))
                {
                    Steering[(aiGroupMode != 0) ? "weapon_fire_group" : "weapon_fire"] = 1;
                    firing = true;
                }
            }
        }

        // A lock is tried only after a shot is fired with a guided weapon.
        if (guided && firing)
        {
            TryAILock();
        }

        // When the goal id's kind field (bits 8 to 11) is 2 and that mech's throttle is nonzero,
        // aimError is zeroed.
        if (((AiGoal >> 8) & 0xF) == 2)
        {
            MechPilot goalMech = MechAt(AiGoal & 0xFF);

            if (!ReferenceEquals(goalMech, null) && goalMech.Steering["throttle"] != 0)
            {
                aimError = 0;
            }
        }

        if (!firing)
        {
            aimError = 0;
        }

        Steering["torso_pan"] = AimTorsoPan(yaw, aimError) * 11520;
        // Tilt passes through AddClamped in units of 3840 and is then scaled back, so the aimed
        // pitch stays within whatever range AddClamped allows.
        Steering["torso_tilt"] = -(AddClamped(pitch / 3840, aimError * 2, true) * 3840);
        return firing;
    }

    /// <summary>
    /// Replaces p_yaw and p_pitch with the bearing to where the target will be when a shot arrives.
    /// Human pilots use Target.Id and the AI uses AiGoal. It works only for an id of kind 2 with a
    /// Config and a mech behind it; a stationary target leaves both values alone.
    /// </summary>
    private void ComputeLeadPoint(ref int p_yaw, ref int p_pitch)
    {
        int targetId = IsPilot ? Target.Id : AiGoal;

        if (((targetId >> 8) & 0xF) != 2 || Config == null)
        {
            return;
        }

        MechPilot targetMech = MechAt(targetId & 0xFF);

        if (targetMech == null)
        {
            return;
        }

        // An out-of-range SelectedWeapon falls back to a default WeaponDef, whose Speed and
        // Lifetime then drive the estimate.
        WeaponDef weapon = ((SelectedWeapon >= 0 && SelectedWeapon < Config.Weapons.Length) ? WeaponDef.Of(Config.Weapons[SelectedWeapon].Type) : default(WeaponDef));
        int shotSpeed = weapon.Speed;
        Vector3Int direction = targetMech.ObjectPosition - ObjectPosition;
        Vector3Int velocity = targetMech.Velocity;

        if (velocity.x == 0 && velocity.y == 0 && velocity.z == 0)
        {
            return;
        }

        // The dot product of the offset to the target with its velocity sets the sign: a target
        // moving away gets a positive speed, and a closing one gets a negative speed. Values are
        // 16.16, hence the shifts.
        long awayComponent = (long)direction.x * (long)velocity.x >> 16;
        awayComponent += (long)direction.z * (long)velocity.z >> 16;
        awayComponent += (long)direction.y * (long)velocity.y >> 16;
        int targetSpeed = (int)Fixed.Sqrt((long)velocity.x * (long)velocity.x + (long)velocity.y * (long)velocity.y + (long)velocity.z * (long)velocity.z) >> 16;

        if (awayComponent < 0)
        {
            targetSpeed = -targetSpeed;
        }

        // leadTime is range divided by the difference between shot speed and target speed. For
        // example, range 1000, shot speed 50 and a target receding at 10 give 1000/40 = 25. When
        // the two magnitudes are equal, a fixed 2 is used.
        int leadTime = System.Math.Abs(targetSpeed) == shotSpeed ? 2 : (shotSpeed - targetSpeed != 0 ? Target.Range / (shotSpeed - targetSpeed) : 0);

        // A lead of 0, one longer than the weapon's Lifetime, or one no longer than a single
        // SimClock.Delta step is ignored.
        if (leadTime == 0 || leadTime > weapon.Lifetime || leadTime <= SimClock.Delta)
        {
            return;
        }

        Vector3Int objectPosition = targetMech.ObjectPosition;
        // The predicted point is the position plus velocity times leadTime, with the 16.16 product
        // shifted back.
        int x = (int)(objectPosition.x + (((long)velocity.x * (long)leadTime) >> 16));
        objectPosition = targetMech.ObjectPosition;
        int y = (int)(objectPosition.y + (((long)velocity.y * (long)leadTime) >> 16));
        objectPosition = targetMech.ObjectPosition;
        int z = (int)(objectPosition.z + (((long)velocity.z * (long)leadTime) >> 16));
        Vector3Int toLeadPoint = new Vector3Int(x, y, z) - ObjectPosition;
        Targeting.GetBearingAndRange(toLeadPoint, out int leadHeading, out int _, out int _, out int leadPitch);
        // The yaw is taken relative to the hull heading and wrapped into ±11796480, half of
        // 23592960, so the aim swings the short way.
        int leadYaw = leadHeading - heading;

        if (leadYaw > 11796480)
        {
            leadYaw -= 23592960;
        }
        else if (leadYaw < -11796480)
        {
            leadYaw += 23592960;
        }

        p_yaw = leadYaw;
        p_pitch = leadPitch;
    }

    /// <summary>
    /// Tries up to WeaponCount candidates. Each pass judges the currently selected weapon and moves
    /// on with SelectNextWeaponInGroup when it is rejected, so a true result leaves the chosen
    /// weapon selected.
    /// </summary>
    private bool DecideAIFire()
    {
        if (Config == null || SelectedWeapon < 0)
        {
            return false;
        }

        bool fire = false;
        int type = 0;

        for (int i = 0; i < Config.WeaponCount && !fire; i++)
        {
            fire = true;

            WeaponSlot weaponSlot = Config.Weapons[SelectedWeapon];
            type = weaponSlot.Type;
            WeaponDef weapon = WeaponDef.Of(type);
            // Only range bands 1 and 2 from GetTargetRangeBand can fire. With group fire, ammo and
            // HeatFx are summed over every slot in state 1 that has ammo; otherwise the single
            // weapon must be ready and loaded. In both cases heat after the shot must stay below
            // 65 whole units, and RandomIntBelow(Recycle/90 + 1) must return 0.
            int targetRangeBand = GetTargetRangeBand(weapon);

            if (targetRangeBand != 1 && targetRangeBand != 2)
            {
                fire = false;
            }

            if (fire)
            {
                fire = false;

                if (GblAi && gblGroupFire)
                {
                    int groupAmmo = 0;
                    int groupHeat = 0;

                    for (int j = 0; j < Config.WeaponCount && j < Config.Weapons.Length; j++)
                    {
                        WeaponSlot groupSlot = Config.Weapons[j];

                        if (groupSlot.State == 1 && groupSlot.Ammo != 0)
                        {
                            groupAmmo += groupSlot.Ammo;
                            groupHeat += WeaponDef.Of(groupSlot.Type).HeatFx;
                        }
                    }

                    if (groupAmmo != 0 && (Heat + groupHeat) >> 16 < 65 && SimRandom.RandomIntBelow((weapon.Recycle / 90) + 1) == 0)
                    {
                        fire = true;
                    }
                }
                else if (weapon.HeatFx + Heat >> 16 < 65 && IsSelectedWeaponReady() == 1 && weaponSlot.Ammo != 0 && SimRandom.RandomIntBelow((weapon.Recycle / 90) + 1) == 0)
                {
                    fire = true;
                }
            }

            if (!fire)
            {
                SelectNextWeaponInGroup(true);
            }
        }

        // Weapon types 0 and 4 add extra torso tilt of 122880 and 245760. For a guided weapon,
        // Flags bit 128 (the bit TryAILock sets) can be set only when gunnery is 4 or below, and
        // sound 111 plays when the goal is the local player.
        if (fire)
        {
            if (type == 0)
            {
                Steering["torso_tilt"] += 122880;
            }
            else if (type == 4)
            {
                Steering["torso_tilt"] += 245760;
            }

            if (WeaponDef.Of(type).Guided != 0)
            {
                if (gunnery <= 4 && SimRandom.RandomIntBelow(gunnery + 1) == 0)
                {
                    Flags |= 128;
                }

                if (AiGoal == (Combat.LocalPlayerId | TargetPlayer))
                {
                    CockpitSound.PlaySoundEffect(SoundIds.Of(111), 100, 64, 5, 50);
                }
            }
        }

        return fire;
    }

    /// <summary>
    /// Works like DecideAIFire but for Titanium. With SelectedWeapon at -1, each pass only advances
    /// the selection. The heat test compares against aiHeatLimit shifted into 16.16, ammo comes
    /// from Config.TitaniumHasAmmo, and p_guided reports whether the chosen weapon is guided.
    /// </summary>
    private bool ChooseAIWeaponTitanium(out bool p_guided)
    {
        p_guided = false;

        if (Config == null)
        {
            return false;
        }

        bool fire = false;
        int type = 0;
        WeaponDef weapon;
        weapon = default(WeaponDef);

        for (int i = 0; i < Config.WeaponCount && !fire; i++)
        {
            fire = false;
            WeaponSlot weaponSlot = null;

            if (SelectedWeapon != -1)
            {
                weaponSlot = Config.Weapons[SelectedWeapon];
                type = weaponSlot.Type;
                weapon = WeaponDef.Of(type);
                int targetRangeBand = GetTargetRangeBand(weapon);

                if (targetRangeBand > 0 && targetRangeBand < 3)
                {
                    fire = true;
                }
            }

            if (fire)
            {
                fire = (long)Heat + weapon.HeatFx < (long)aiHeatLimit << 16 && IsSelectedWeaponReady() == 1 && Config.TitaniumHasAmmo(weaponSlot) && SimRandom.RandomIntBelow((weapon.Recycle / 90) + 1) == 0;
            }

            if (!fire)
            {
                SelectNextWeaponInGroup(true);
            }
        }

        if (fire)
        {
            if (type == 0)
            {
                Steering["torso_tilt"] += 122880;
            }
            else if (type == 4)
            {
                Steering["torso_tilt"] += 245760;
            }

            if (weapon.Guided != 0)
            {
                p_guided = true;
            }
        }

        return fire;
    }

    /// <summary>
    /// Rebuilds the fire group from scratch on each call. Every slot's Group is cleared, and a slot
    /// is marked 1 when the target is set without bit 4096, the weapon is in range band 2, it has
    /// ammo and its state is not -1. Pool 9999 counts as having ammo without a pool lookup.
    /// </summary>
    private bool ChooseAIWeaponGroup(out bool p_guided)
    {
        p_guided = false;

        if (Config == null)
        {
            return false;
        }

        bool fire = false;
        long groupHeat = 0L;
        int tiltAdjust = 0;
        int guidedSlot = 0;

        for (int i = 0; i < Config.WeaponCount && i < Config.Weapons.Length; i++)
        {
            WeaponSlot weaponSlot = Config.Weapons[i];
            int type = (short)weaponSlot.Type;
            WeaponDef weapon = WeaponDef.Of(type);
            weaponSlot.Group = 0;
            bool hasAmmo = weaponSlot.Pool == 9999 || (weaponSlot.Pool < Config.PoolCount && Config.Pools[weaponSlot.Pool].Shots != 0);

            if (Target.Id != -1 && (Target.Id & 4096) == 0 && GetTargetRangeBand(weapon) == 2 && hasAmmo && weaponSlot.State != -1)
            {
                // For AI mechs, the scan stops at the first slot that would bring Heat to
                // aiHeatLimit or beyond. The call then reports no fire, although earlier slots
                // keep Group 1.
                if (!IsPilot && (long)aiHeatLimit << 16 <= Heat + groupHeat + weapon.HeatFx)
                {
                    fire = false;
                    break;
                }

                fire = true;
                weaponSlot.Group = 1;
                groupHeat += weapon.HeatFx;

                // guidedSlot stores index+1, so 0 means none; it remembers the first guided weapon
                // in state 1.
                if (guidedSlot == 0 && weapon.Guided != 0 && weaponSlot.State == 1)
                {
                    guidedSlot = i + 1;
                }

                // The tilt offset comes from the last marked slot of type 0 or 4.
                if (type == 0)
                {
                    tiltAdjust = 122880;
                }

                if (type == 4)
                {
                    tiltAdjust = 245760;
                }
            }
        }

        if (!fire)
        {
            SelectNextWeaponInGroup(true);
        }
        else
        {
            Steering["torso_tilt"] += tiltAdjust;

            // With no guided weapon, group 1 is selected as a whole. Otherwise that guided weapon
            // alone is selected, and p_guided makes RunAIWeapons try a lock.
            if (guidedSlot == 0)
            {
                SelectWeaponGroup(1);
            }
            else
            {
                SelectedWeapon = guidedSlot - 1;
            }
        }

        if (fire && guidedSlot != 0)
        {
            p_guided = true;
        }

        return fire;
    }

    /// <summary>
    /// Sets bit 128 on Flags only when RandomIntBelow(100) is below aiLockChance and LockJammed is
    /// false. Sound 111 plays if the goal is the local player.
    /// </summary>
    private void TryAILock()
    {
        if (SimRandom.RandomIntBelow(100) >= aiLockChance)
        {
            return;
        }

        if (LockJammed)
        {
            return;
        }

        Flags |= 128;

        if (AiGoal == (Combat.LocalPlayerId | TargetPlayer))
        {
            CockpitSound.PlaySoundEffect(SoundIds.Of(111), 100, 64, 5, 50);
        }
    }

    /// <summary>
    /// Maps distance to bands: below ShortRange gives 3, below LongRange gives 2, beyond LongRange
    /// gives 0, and exactly LongRange gives 1. With ShortRange 100 and LongRange 500, distances 50,
    /// 300, 500 and 600 give 3, 2, 1 and 0.
    /// </summary>
    private int GetTargetRangeBand(WeaponDef p_weapon)
    {
        if (Target.Distance < p_weapon.ShortRange)
        {
            return 3;
        }

        if (Target.Distance < p_weapon.LongRange)
        {
            return 2;
        }

        if (Target.Distance > p_weapon.LongRange)
        {
            return 0;
        }

        return 1;
    }

    /// <summary>
    /// With p_ahead, the bearing of hull plus torso against the target heading is normalised into
    /// 0..23592960. It is rejected when it falls strictly between a quarter (5898240) and three
    /// quarters (17694720) of that range. HasLineToTarget then decides.
    /// </summary>
    private bool CanSeeTarget(bool p_ahead)
    {
        int relativeBearing = (heading + TorsoTwist - Target.Heading + 23592960) % 23592960;

        if (p_ahead && relativeBearing < 17694720 && relativeBearing > 5898240)
        {
            return false;
        }

        return HasLineToTarget((int)posY);
    }

    /// <summary>
    /// Casts a segment from this mech at height p_y to Target.Position, passing this player's index
    /// to the test. No hit means a clear line. A hit still counts as clear when the shape is owned
    /// by the target's low-byte index and the kinds pair up as tested: a nav-kind shape for a
    /// player target, or a player-kind shape for a thing target.
    /// </summary>
    private bool HasLineToTarget(int p_y)
    {
        CollisionRay collisionRay = CollisionRay.FromSegment(FixVec.FromUnits((long)(int)posX, p_y, (long)(int)posZ), FixVec.FromUnits(Target.Position));
        collisionRay.BuildFixed();

        if (ShapeCollision.TestSegmentCollision(ref collisionRay, out CollisionShape hit, player.Index) && hit != null)
        {
            int kind = hit.Kind;
            int id = Target.Id;
            if ((kind & TargetNav) != 0 && (id & TargetPlayer) != 0)
            {
                return hit.Owner == (id & 0xFF);
            }
            return (kind & TargetPlayer) != 0 && (id & TargetThing) != 0 && hit.Owner == (id & 0xFF);
        }
        return true;
    }

    /// <summary>
    /// Autopilot mode 1 follows navs, and any nonzero mode then steers. The route target is Route
    /// when TitaniumRoute is set and Target otherwise.
    /// </summary>
    private void RunAutopilot()
    {
        if (Autopilot == 0)
        {
            return;
        }

        TargetInfo targetInfo = TitaniumRoute ? Route : Target;

        if (Autopilot == 1)
        {
            // Without a usable nav target, it cycles to the current nav and then past every nav
            // already flagged 32. If the cycle comes back to where it began, bit 4096 is set on
            // the id and steering stops for this tick.
            if ((targetInfo.Id & TargetNav) == 0 || (targetInfo.Id & 4096) != 0)
            {
                Targeting.CycleNavTarget(this, 0, false);
                int navIndex = targetInfo.Id & 0xFF;
                int firstNav = navIndex;

                while (navIndex < world.Navs.Count && (world.Navs[navIndex].Flags & 32) != 0)
                {
                    Targeting.CycleNavTarget(this, 1, false);
                    navIndex = targetInfo.Id & 0xFF;

                    if (navIndex == firstNav)
                    {
                        targetInfo.Id |= 4096;
                        return;
                    }
                }
            }

            if ((targetInfo.Id & TargetNav) != 0)
            {
                int navIndex = targetInfo.Id & 0xFF;
                int reachedNav = navIndex;

                // Only human pilots mark navs. Inside a nav's Radius, the nav gets flag 32 and
                // this team's bit in TeamsReached, with sound 231 the first time, and the target
                // moves on. If the index goes down, autopilot is switched off, throttle is set to
                // 0 and throttle_set is raised.
                if (navIndex < world.Navs.Count && world.Navs[navIndex].Radius > targetInfo.Distance && IsPilot)
                {
                    SceneModel.NavPoint nav = world.Navs[navIndex];

                    if ((nav.Flags & 32) == 0)
                    {
                        nav.Flags |= 32;
                        nav.TeamsReached |= 1 << player.Team;
                        CockpitSound.PlaySoundEffect(SoundIds.Of(231), 100, 64, 5, 80);
                    }

                    Targeting.CycleNavTarget(this, 1, false);

                    if ((targetInfo.Id & 0xFF) < reachedNav)
                    {
                        Autopilot = 0;
                        targetInfo.Id |= 4096;
                        Steering["throttle"] = 0;
                        Steering["throttle_set"] = 1;
                        return;
                    }
                }
            }
        }

        // While AvoidObstacles returns true, steering is skipped and maneuverFlag is set. On the
        // next steered tick, the throttle saved in maneuverParam is restored, and maneuverParam
        // takes the throttle again on every steered tick.
        if (AvoidObstacles())
        {
            maneuverFlag = 1;
            return;
        }

        SteerToTarget();

        if (maneuverFlag == 1)
        {
            Steering["throttle"] = maneuverParam;
            maneuverFlag = 0;
        }

        maneuverParam = Steering["throttle"];
    }

    /// <summary>
    /// Outside autopilot mode 1, sets the route heading to hull heading plus torso twist, wrapped
    /// into 0..23592960.
    /// </summary>
    public void PunchInAutoHeading()
    {
        if (Autopilot == 1)
        {
            return;
        }

        TargetInfo targetInfo = TitaniumRoute ? Route : Target;
        targetInfo.Heading = (heading + 23592960 + torsoTwist.Value) % 23592960;
    }

    /// <summary>
    /// Resets an artillery piece: torso ramps to 0, ten weapon slots, Flags 8192, zeroed heat,
    /// autopilot and steering, and a reinitialised AI. PowerState 0 makes LateUpdateArtillery start
    /// its power-up wait.
    /// </summary>
    private void FirstArtillery()
    {
        torsoTwist = new Ramp(0, 0.8);
        torsoPitch = new Ramp(0, 0.8);
        SelectedWeapon = 0;
        Heat = 0;
        lastSelectedWeapon = 0;

        if (Config != null)
        {
            Config.WeaponCount = 10;
        }

        CollisionTicks = 0;
        Flags = 8192;
        PowerState = 0;
        stateTime = 0;
        DeltaHeat = 0;
        Autopilot = 0;
        velY = 0;
        UpdateHeadingTrig();
        Pose(true);
        Steering["autopilot"] = 0;
        Steering["throttle"] = 0;
        Steering["advance_nav"] = 0;
        InitializeAI();
        topSpeed = 0;
    }

    /// <summary>
    /// Advances both torso ramps one step, then applies pitch about x to the pitch node and twist
    /// about y to the torso; either node may be absent.
    /// </summary>
    private void UpdateArtillery()
    {
        DeltaHeat = 0;
        torsoTwist.Update();
        torsoPitch.Update();
        int pitch = torsoPitch.Value;
        int twist = torsoTwist.Value;

        if (pitchObj != null)
        {
            SimNodes.Of(pitchObj).SetLocalRotation(SimRotation.Euler(pitch, 0L, 0L), Fixed.Rotation(pitch, 0L, 0L));
        }

        if (torso != null)
        {
            SimNodes.Of(torso).SetLocalRotation(SimRotation.Euler(0L, twist, 0L), Fixed.Rotation(0L, twist, 0L));
        }
    }

    /// <summary>
    /// UpdateAI runs first, so its Steering output is used in the same tick. Only in PowerState 2
    /// do weapons, targeting and torso follow Steering; in other states the torso returns to 0 and
    /// steering is cleared.
    /// </summary>
    private void LateUpdateArtillery()
    {
        UpdateAI();

        if (PowerState == 2)
        {
            UpdateWeaponFireState();

            // When player.Ai is 2, no target is kept; otherwise a target that fails UpdateTarget
            // is dropped.
            if (player.Ai != 2)
            {
                if (Target.Id != 0 && (Target.Id & 4096) == 0 && !Targeting.UpdateTarget(this))
                {
                    Target.Id = 0;
                }
            }
            else
            {
                Target.Id = 0;
            }

            UpdateWeaponLock();
            Autopilot = 0;
            Steering["autopilot"] = 0;

            if ((Flags & 4) != 0 && (Flags & 8) == 0)
            {
                Steering["throttle"] = 0;
            }

            int pan = Steering["torso_pan"];

            // A max twist of at least 23592960 means free rotation. The current value is shifted
            // by whole turns to within half a turn of the pan, so the ramp takes the short way.
            // For example, value 23000000 and pan 1000000 give a delta of 1592960, so the value
            // becomes -592960 and rises to 1000000. Smaller limits clamp the ramp target to
            // ±maxTorsoTwist.
            if (maxTorsoTwist >= 23592960)
            {
                int twistDelta = pan - torsoTwist.Value;

                while (twistDelta > 11796480)
                {
                    twistDelta -= 23592960;
                }

                while (twistDelta < -11796480)
                {
                    twistDelta += 23592960;
                }

                torsoTwist.Target = pan;
                torsoTwist.Value = pan - twistDelta;
            }
            else if (maxTorsoTwist < torsoTwist.Target)
            {
                torsoTwist.Target = maxTorsoTwist;
            }
            else if (-maxTorsoTwist > torsoTwist.Target)
            {
                torsoTwist.Target = -maxTorsoTwist;
            }

            torsoPitch.Target = Steering["torso_tilt"];
        }
        else
        {
            torsoTwist.Target = 0;
            torsoPitch.Target = 0;
            Steering["throttle"] = 0;
            Steering["torso_pan"] = 0;
            Steering["torso_tilt"] = 0;
        }

        CalculateHeat();

        // State 0 starts a wait of 1086 plus a random grace and moves to 1, and state 1 moves to 2
        // once that time passes. State 3 goes back to 0. State 4 smokes for 1810 units, with
        // stateTime 0 meaning the smoke clock has not started.
        switch (PowerState)
        {
            case 0:
                PowerState = 1;
                stateTime = SimClock.Current + SimRandom.RandomIntBelow(RespawnGraceTicks) + 1086;
                break;
            case 1:
                if (stateTime < SimClock.Current)
                {
                    PowerState = 2;
                }
                break;
            case 2:
                break;
            case 3:
                PowerState = 0;
                break;
            case 4:
                if (stateTime == 0)
                {
                    stateTime = SimClock.Current + 1810;
                }

                if (stateTime > SimClock.Current)
                {
                    EmitWreckSmoke();
                }
                break;
        }
    }

    /// <summary>
    /// Resets a door object. The speed, throttle and turnRate ramps are seeded with posX, posY and
    /// posZ, and UpdateDoor copies their values back into the position, so here they carry
    /// position. Heading trig is set to sin 0 and cos 65536, matching a zero heading.
    /// </summary>
    private void FirstDoor()
    {
        SelectedWeapon = 0;
        Heat = 0;
        Mobility = 65536;
        lastSelectedWeapon = 0;

        if (Config != null)
        {
            Config.WeaponCount = 0;
        }

        CollisionTicks = 0;
        Flags = 0;
        PowerState = 0;
        stateTime = 0;
        DeltaHeat = 0;
        Autopilot = 0;
        velY = 0;
        PoseDoor();
        speed = new Ramp((int)posX, 0.3);
        throttle = new Ramp((int)posY, 0.3);
        turnRate = new Ramp((int)posZ, 0.3);
        sinHeading = 0;
        cosHeading = 65536;
        InitializeAI();
    }

    /// <summary>
    /// Moves only in PowerState 2: each ramp advances toward its target, and the door is posed at
    /// the resulting position.
    /// </summary>
    private void UpdateDoor()
    {
        if (PowerState != 2)
        {
            return;
        }

        speed.Update();
        throttle.Update();
        turnRate.Update();
        posX = speed.Value;
        posY = throttle.Value;
        posZ = turnRate.Value;
        PoseDoor();
        UpdateHeadingTrig();
    }

    private void PoseDoor()
    {
        // player.Position and the model pose are both offset down from posY by height.
        player.Position = new Vector3Int((int)posX, (int)(posY - height), (int)posZ);
        player.Heading = heading;
        SimNodes.Of(player.Model.transform).SetWorldPose(FixVec.FromUnits(posX, posY - height, posZ), SimRotation.Euler(0L, heading, 0L), Fixed.Rotation(0L, heading, 0L));
    }

    /// <summary>
    /// Moves the door toward the first target of its team's current objective, when the objective
    /// and that target are nav-kind and the nav exists. step is topSpeed times SimClock.Delta
    /// divided by MechConfig.KphSpeed in 16.16.
    /// </summary>
    private void LateUpdateDoor()
    {
        UpdateAI();

        if (PowerState == 2)
        {
            SceneModel.MissionObjective missionObjective = world.CurrentObjectiveOf(player.Team);
            Target.Id = 0;
            Steering["autopilot"] = 0;

            if (missionObjective != null && missionObjective.Type == TargetNav && missionObjective.TargetCount > 0 && (missionObjective.Targets[0] & 0xFF00) == TargetNav)
            {
                int navIndex = missionObjective.Targets[0] & 0xFF;

                if (navIndex < world.Navs.Count)
                {
                    Vector3Int position = world.Navs[navIndex].Position;
                    int x = (int)posX;
                    int y = (int)posY;
                    int z = (int)posZ;
                    int xExtent = position.x - x;
                    int yExtent = position.y - y;
                    int zExtent = position.z - z;
                    int step = FixedDiv16((long)topSpeed * (long)SimClock.Delta, MechConfig.KphSpeed);

                    // When the nav is farther than one step, the direction is normalised and
                    // scaled to step, so the ramp targets advance a step at a time. Within one
                    // step they snap to the nav position.
                    if (!IsWithinRadius(xExtent, yExtent, zExtent, step))
                    {
                        NormalizeVectorGuarded(ref xExtent, ref yExtent, ref zExtent);
                        xExtent = x + FixedMul16(xExtent, step);
                        yExtent = y + FixedMul16(yExtent, step);
                        zExtent = z + FixedMul16(zExtent, step);
                    }
                    else
                    {
                        xExtent = position.x;
                        yExtent = position.y;
                        zExtent = position.z;
                    }

                    speed.Target = xExtent;
                    throttle.Target = yExtent;
                    turnRate.Target = zExtent;
                }
            }
        }

        // Doors power up at once: states 0, 1 and 3 jump to 2, and state 0 also clears stateTime.
        // State 4 smokes as artillery does.
        switch (PowerState)
        {
            case 0:
                PowerState = 2;
                stateTime = 0;
                break;
            case 1:
            case 3:
                PowerState = 2;
                break;
            case 2:
                break;
            case 4:
                if (stateTime == 0)
                {
                    stateTime = SimClock.Current + 1810;
                }

                if (stateTime > SimClock.Current)
                {
                    EmitWreckSmoke();
                }
                break;
        }
    }

    /// <summary>
    /// Compares squared lengths in unsigned 64-bit arithmetic. A negative int cast to ulong wraps,
    /// but the product modulo 2^64 still equals the true square, and three such squares fit. The
    /// second test accepts a difference whose low 32 bits are zero, which covers exact equality.
    /// </summary>
    private static bool IsWithinRadius(int p_x, int p_y, int p_z, int p_radius)
    {
        ulong lengthSquared = ((ulong)p_x * (ulong)p_x) + ((ulong)p_y * (ulong)p_y) + ((ulong)p_z * (ulong)p_z);
        ulong radiusSquared = (ulong)p_radius * (ulong)p_radius;
        return lengthSquared < radiusSquared || ((int)(lengthSquared - radiusSquared) == 0);
    }

    /// <summary>
    /// A zero or negative length leaves the vector unchanged, so a zero vector never reaches the
    /// division. Otherwise each component is divided by the length in 16.16.
    /// </summary>
    private static void NormalizeVectorGuarded(ref int p_x, ref int p_y, ref int p_z)
    {
        int length = ApproximateVectorLength(p_x, p_y, p_z);

        if (length <= 0)
        {
            return;
        }

        p_x = FixedDiv16(p_x, length);
        p_y = FixedDiv16(p_y, length);
        p_z = FixedDiv16(p_z, length);
    }

    /// <summary>
    /// Moves the mech by (p_dx, p_dy, p_dz), writing the resolved position to p_x, p_y and p_z. It
    /// returns CollisionTicks, the count of consecutive calls that collided, or 0. Mechs are tested
    /// first, then buildings, then scenery, and the first hit ends the checks.
    /// </summary>
    private int MoveMechWithCollisions(ref CollisionShape p_hit, ref MechPilot p_hitPlayer, int p_dx, int p_dy, int p_dz, ref int p_x, ref int p_y, ref int p_z)
    {
        int startX = (int)posX;
        int startY = (int)posY;
        int startZ = (int)posZ;
        int endX = p_dx + startX;
        int endY = p_dy + startY;
        int endZ = p_dz + startZ;
        p_x = endX;
        p_y = endY;
        p_z = endZ;
        bool collided = false;
        bool unpowered = PowerState == 0 || PowerState == 1 || PowerState == 3;

        // Outside states 2 and 4 the move is taken unchecked, except that with ShutdownStopsJets,
        // states 0, 1 and 3 still go through collision.
        if (PowerState != 2 && PowerState != 4 && (!ShutdownStopsJets || !unpowered))
        {
            CollisionTicks = 0;
            return 0;
        }

        // A mech hit records the other player in CollidedWith and clears p_hit.
        if (CollideWithMechs(ref p_x, ref p_y, ref p_z, ref p_hitPlayer))
        {
            CollidedWith = p_hitPlayer.player.Index;
            collided = true;
            CollisionTicks++;
            p_hit = null;
        }
        else
        {
            if (CollideWithBuildings(ref p_x, ref p_y, ref p_z, out CollisionShape buildingHit))
            {
                collided = true;
                CollisionTicks++;
                p_hit = buildingHit;
            }
            else
            {
                // A zero move with no hit keeps the count rising if the previous call collided;
                // otherwise it returns 0.
                if (p_dx == 0 && p_dy == 0 && p_dz == 0)
                {
                    if (CollisionTicks != 0)
                    {
                        CollisionTicks++;
                        return CollisionTicks;
                    }

                    return 0;
                }

                CollisionRay collisionRay = CollisionRay.FromSegment(FixVec.FromUnits(startX, startY, startZ), FixVec.FromUnits(endX, endY, endZ));
                long length = collisionRay.GetLength();
                // The ray is lengthened by a reach that blends Radius and height by the vertical
                // part of the direction. A flat move (DirY 0) reaches Radius further, and a
                // straight vertical move (DirY 65536) reaches height further.
                int reach = (int)collisionRay.DirY;

                if (reach < 0)
                {
                    reach = -reach;
                }

                reach = FixedMul16(Radius, 65536 - reach) + FixedMul16(height, reach);
                collisionRay.SetLength(length + ((long)reach << 16));

                if (ShapeCollision.TestSceneryCollision(ref collisionRay, out CollisionShape sceneryHit))
                {
                    collided = true;
                    CollisionTicks++;
                    p_hit = sceneryHit;
                    // s_segmentNormal is static, so it holds the normal from the last scenery hit
                    // of any mech. When the collision reports no normal, one is taken from the hit
                    // shape's centre toward the ray end.
                    s_segmentNormal = ToFixed(ShapeCollision.SegmentNormal);

                    if (s_segmentNormal == Vector3Int.zero && sceneryHit != null)
                    {
                        CollisionRay normalRay = CollisionRay.FromSegment(sceneryHit.FxCenter, collisionRay.End);
                        normalRay.BuildFixed();
                        s_segmentNormal = ToFixed(normalRay.Direction);
                    }

                    int dirX = (int)collisionRay.DirX;
                    int dirY = (int)collisionRay.DirY;
                    int dirZ = (int)collisionRay.DirZ;
                    // Reflects the move direction about the normal as r = d - 2(n·d)n in 16.16.
                    // The new velocity is that reflection times about minus a quarter of the
                    // approximate length of newVelX, newVelY and newVelZ.
                    int reflectScale = FixedMul16(s_segmentNormal.x * 2, dirX) + FixedMul16(s_segmentNormal.y * 2, dirY) + FixedMul16(s_segmentNormal.z * 2, dirZ);
                    int reflX = dirX - FixedMul16(reflectScale, s_segmentNormal.x);
                    int reflY = dirY - FixedMul16(reflectScale, s_segmentNormal.y);
                    int reflZ = dirZ - FixedMul16(reflectScale, s_segmentNormal.z);
                    int bounceSpeed = -ApproximateVectorLength(newVelX, newVelY, newVelZ) >> 2;
                    velX = FixedMul16(reflX, bounceSpeed);
                    velY = FixedMul16(reflY, bounceSpeed);
                    velZ = FixedMul16(reflZ, bounceSpeed);
                    // The ray is cut back by the reach again. Any distance left beyond that pushes
                    // the position along the reflection by a quarter of it; otherwise the position
                    // is the ray's X1, Y1 and Z1 converted from 16.16.
                    collisionRay.SetLength(collisionRay.GetLength() - ((long)reach << 16));
                    int remaining = (int)((length - collisionRay.GetLength()) / 65536L);

                    if (remaining > 0)
                    {
                        reflX = FixedMul16(reflX, remaining) >> 2;
                        reflY = FixedMul16(reflY, remaining) >> 2;
                        reflZ = FixedMul16(reflZ, remaining) >> 2;
                        p_x = (int)(collisionRay.X1 / 65536L) + reflX;
                        p_y = (int)(collisionRay.Y1 / 65536L) + reflY;
                        p_z = (int)(collisionRay.Z1 / 65536L) + reflZ;
                    }
                    else
                    {
                        p_x = (int)(collisionRay.X1 / 65536L);
                        p_y = (int)(collisionRay.Y1 / 65536L);
                        p_z = (int)(collisionRay.Z1 / 65536L);
                    }
                }
            }
        }

        // A call with no hit resets CollisionTicks and clears p_hit.
        if (!collided)
        {
            CollisionTicks = 0;
            p_hit = null;
        }

        return CollisionTicks;
    }

    /// <summary>
    /// Truncates each FixVec component to int with no rescaling.
    /// </summary>
    private static Vector3Int ToFixed(FixVec p_v)
    {
        return new Vector3Int((int)p_v.X, (int)p_v.Y, (int)p_v.Z);
    }
}
