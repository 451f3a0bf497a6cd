using System;
using UnityEngine;

public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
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

        LeaveAIState();

        if (p_state == 5 && p_target == TargetMyLeader)
        {
            if (world.TeamLeader(player.Team) == player.Index)
            {
                p_state = 0;
                p_target = 0;
            }
        }

        AiTarget = (ushort)ResolveTarget((short)p_target);
        AiGoal = AiTarget;
        EnterAIState(p_state);
        CollectAIRules();
    }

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

    private void PlacePatrolNavs()
    {
        int range = GetTargetRange((short)AiTarget);
        int objectId = AiTarget & 0xFF;
        int x;
        int y;
        int z;

        switch (AiTarget & 0xF00)
        {
            case 512:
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
            case 256:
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

        world.AddNavPoint(player.Index, x - range, y, z);
        world.AddNavPoint(player.Index, x, y, z - range);
        world.AddNavPoint(player.Index, x + range, y, z);
        world.AddNavPoint(player.Index, x, y, z + range);
        AdvanceNavTarget(TargetNav);
    }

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

    public void ReleaseAnchorNav()
    {
        if ((Nav & 4096) != 0)
        {
            return;
        }

        world.RemoveNavPoint(player.Index, Nav);
        Nav = 4096;
    }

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
        pilot.AiState = 3;
    }

    public void PostAIMessage(int p_message, int p_target, int p_arg)
    {
        if (PostedMessage != 0)
        {
            return;
        }

        PostedMessage = p_message;
        PostedTarget = (ushort)p_target;
    }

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

            if (pilot.AiState == 12 || !pilot.HasAIState(p_state))
            {
                orderCount++;
                continue;
            }

            if (p_state == 3)
            {
                pilot.EngageAtWill = pilot.EngageAtWill == 0 ? 1 : 0;
                pilot.AiFlags = (short)(pilot.AiFlags & ~0x3);
            }
            else
            {
                pilot.AiFlags = 0;
                pilot.SetAIState(p_state, p_target, p_state != 7);

                if (p_state == 2)
                {
                    pilot.AiFlags |= 17;
                }
                else
                {
                    if (p_state == 5)
                    {
                        pilot.EngageAtWill = 0;
                    }

                    pilot.AiFlags |= 18;
                }
            }
        }

        return orderCount;
    }

    private void SweepTorso()
    {
        int num = Steering["throttle"] != 0 ? 32 : 64;

        if (Type != 1)
        {
            return;
        }

        if (maneuverEnd > num + SimClock.Current)
        {
            maneuverEnd = num + SimClock.Current;
        }

        if (maneuverEnd > SimClock.Current)
        {
            return;
        }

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

        maneuverEnd = num + SimClock.Current;
    }

    private bool RunAIWeapons(int p_heading)
    {
        if (WeaponDef.Mercs && mercsLeadAim)
        {
            return RunAIWeaponsLeading(p_heading);
        }

        bool firing = false;
        int num = 0;

        if (nextFireTime <= SimClock.Current)
        {
            num = SimRandom.RandomIntBelow(gunnery);
            nextFireTime = (num * 22) + SimClock.Current;

            int num2 = p_heading - TorsoTwist;
            int num3 = (TorsoPitch + Target.Pitch) % 23592960;
            bool flag = !WeaponDef.Mercs || (num3 < 655360 && num3 > -655360);

            if ((num2 < 655360 && num2 > -655360) && flag)
            {
                if (Combat.IsPilot(AiGoal & 0xFF) || SimRandom.RandomIntBelow(3) == 0)
                {
                    SetTarget((short)AiGoal);

                    if (WeaponDef.Titanium)
                    {
                        bool flag3 = false;

                        if (num == 0)
                        {
                            if (((aiGroupMode != 0) ? ChooseAIWeaponGroup(out flag3) : ChooseAIWeaponTitanium(out flag3)) && CanSeeTarget(true))
                            {
                                Steering[(aiGroupMode != 0) ? "weapon_fire_group" : "weapon_fire"] = 1;
                                firing = true;

                                if (flag3)
                                {
                                    TryAILock();
                                }
                            }
                        }
                    }
                    else if (num == 0 && DecideAIFire())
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
            num = 0;
        }

        Steering["torso_pan"] = AimTorsoPan(p_heading, num) * 11520;
        Steering["torso_tilt"] = -(AimTorsoTilt(num) * 3840);
        return firing;
    }

    private bool RunAIWeaponsLeading(int p_heading)
    {
        int num = p_heading;
        int pitch = Target.Pitch;
        ComputeLeadPoint(ref num, ref pitch);
        int num2 = num - TorsoTwist;
        int num3 = (TorsoPitch + pitch) % 23592960;
        bool result = false;
        bool flag = false;
        int num4 = 0;

        if (nextFireTime <= SimClock.Current)
        {
            num4 = SimRandom.RandomIntBelow(gunnery);
            nextFireTime = (num4 * 22) + SimClock.Current;

            if ((num2 < 65536 && num2 > -65536) && (num3 < 655360 && num3 > -655360) && (Combat.IsPilot(AiGoal & 0xFF) || SimRandom.RandomIntBelow(3) == 0) && num4 == 0)
            {
                if (((aiGroupMode != 0) ? ChooseAIWeaponGroup(out flag) : ChooseAIWeaponTitanium(out flag)) && CanSeeTarget(true))
                {
                    Steering[(aiGroupMode != 0) ? "weapon_fire_group" : "weapon_fire"] = 1;
                    result = true;
                }
            }
        }

        if (flag && result)
        {
            TryAILock();
        }

        if (((AiGoal >> 8) & 0xF) == 2)
        {
            MechPilot mechPilot = MechAt(AiGoal & 0xFF);

            if (!ReferenceEquals(mechPilot, null) && mechPilot.Steering["throttle"] != 0)
            {
                num4 = 0;
            }
        }

        if (!result)
        {
            num4 = 0;
        }

        Steering["torso_pan"] = AimTorsoPan(num, num4) * 11520;
        Steering["torso_tilt"] = -(AddClamped(pitch / 3840, num4 * 2, true) * 3840);
        return result;
    }

    private void ComputeLeadPoint(ref int p_yaw, ref int p_pitch)
    {
        int num = IsPilot ? Target.Id : AiGoal;

        if (((num >> 8) & 0xF) != 2 || Config == null)
        {
            return;
        }

        MechPilot mechPilot = MechAt(num & 0xFF);

        if (mechPilot == null)
        {
            return;
        }

        WeaponDef weapon = ((SelectedWeapon >= 0 && SelectedWeapon < Config.Weapons.Length) ? WeaponDef.Of(Config.Weapons[SelectedWeapon].Type) : default(WeaponDef));
        int num2 = weapon.Speed;
        Vector3Int direction = mechPilot.ObjectPosition - ObjectPosition;
        Vector3Int velocity = mechPilot.Velocity;

        if (velocity.x == 0 && velocity.y == 0 && velocity.z == 0)
        {
            return;
        }

        long num3 = (long)direction.x * (long)velocity.x >> 16;
        num3 += (long)direction.z * (long)velocity.z >> 16;
        num3 += (long)direction.y * (long)velocity.y >> 16;
        int num4 = (int)Fixed.Sqrt((long)velocity.x * (long)velocity.x + (long)velocity.y * (long)velocity.y + (long)velocity.z * (long)velocity.z) >> 16;

        if (num3 < 0)
        {
            num4 = -num4;
        }

        int num5 = System.Math.Abs(num4) == num2 ? 2 : (num2 - num4 != 0 ? Target.Range / (num2 - num4) : 0);

        if (num5 == 0 || num5 > weapon.Lifetime || num5 <= SimClock.Delta)
        {
            return;
        }

        Vector3Int objectPosition = mechPilot.ObjectPosition;
        int x = (int)(objectPosition.x + (((long)velocity.x * (long)num5) >> 16));
        objectPosition = mechPilot.ObjectPosition;
        int y = (int)(objectPosition.y + (((long)velocity.y * (long)num5) >> 16));
        objectPosition = mechPilot.ObjectPosition;
        int z = (int)(objectPosition.z + (((long)velocity.z * (long)num5) >> 16));
        Vector3Int p_direction = new Vector3Int(x, y, z) - ObjectPosition;
        Targeting.GetBearingAndRange(p_direction, out int p_heading, out int _, out int _, out int pitch);
        int num6 = p_heading - heading;

        if (num6 > 11796480)
        {
            num6 -= 23592960;
        }
        else if (num6 < -11796480)
        {
            num6 += 23592960;
        }

        p_yaw = num6;
        p_pitch = pitch;
    }

    private bool DecideAIFire()
    {
        if (Config == null || SelectedWeapon < 0)
        {
            return false;
        }

        bool flag = false;
        int type = 0;

        for (int i = 0; i < Config.WeaponCount && !flag; i++)
        {
            flag = true;

            WeaponSlot weaponSlot = Config.Weapons[SelectedWeapon];
            type = weaponSlot.Type;
            WeaponDef weapon = WeaponDef.Of(type);
            int targetRangeBand = GetTargetRangeBand(weapon);

            if (targetRangeBand != 1 && targetRangeBand != 2)
            {
                flag = false;
            }

            if (flag)
            {
                flag = false;

                if (GblAi && gblGroupFire)
                {
                    int num2 = 0;
                    int num3 = 0;

                    for (int j = 0; j < Config.WeaponCount && j < Config.Weapons.Length; j++)
                    {
                        WeaponSlot groupSlot = Config.Weapons[j];

                        if (groupSlot.State == 1 && groupSlot.Ammo != 0)
                        {
                            num2 += groupSlot.Ammo;
                            num3 += WeaponDef.Of(groupSlot.Type).HeatFx;
                        }
                    }

                    if (num2 != 0 && (Heat + num3) >> 16 < 65 && SimRandom.RandomIntBelow((weapon.Recycle / 90) + 1) == 0)
                    {
                        flag = true;
                    }
                }
                else if (weapon.HeatFx + Heat >> 16 < 65 && IsSelectedWeaponReady() == 1 && weaponSlot.Ammo != 0 && SimRandom.RandomIntBelow((weapon.Recycle / 90) + 1) == 0)
                {
                    flag = true;
                }
            }

            if (!flag)
            {
                SelectNextWeaponInGroup(true);
            }
        }

        if (flag)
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

        return flag;
    }

    private bool ChooseAIWeaponTitanium(out bool p_guided)
    {
        p_guided = false;

        if (Config == null)
        {
            return false;
        }

        bool flag = false;
        int type = 0;
        WeaponDef weapon;
        weapon = default(WeaponDef);

        for (int i = 0; i < Config.WeaponCount && !flag; i++)
        {
            flag = false;
            WeaponSlot weaponSlot = null;

            if (SelectedWeapon != -1)
            {
                weaponSlot = Config.Weapons[SelectedWeapon];
                type = weaponSlot.Type;
                weapon = WeaponDef.Of(type);
                int targetRangeBand = GetTargetRangeBand(weapon);

                if (targetRangeBand > 0 && targetRangeBand < 3)
                {
                    flag = true;
                }
            }

            if (flag)
            {
                flag = (long)Heat + weapon.HeatFx < (long)aiHeatLimit << 16 && IsSelectedWeaponReady() == 1 && Config.TitaniumHasAmmo(weaponSlot) && SimRandom.RandomIntBelow((weapon.Recycle / 90) + 1) == 0;
            }

            if (!flag)
            {
                SelectNextWeaponInGroup(true);
            }
        }

        if (flag)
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

        return flag;
    }

    private bool ChooseAIWeaponGroup(out bool p_guided)
    {
        p_guided = false;

        if (Config == null)
        {
            return false;
        }

        bool flag = false;
        long num = 0L;
        int num2 = 0;
        int num3 = 0;

        for (int i = 0; i < Config.WeaponCount && i < Config.Weapons.Length; i++)
        {
            WeaponSlot weaponSlot = Config.Weapons[i];
            int type = (short)weaponSlot.Type;
            WeaponDef weapon = WeaponDef.Of(type);
            weaponSlot.Group = 0;
            bool flag2 = weaponSlot.Pool == 9999 || (weaponSlot.Pool < Config.PoolCount && Config.Pools[weaponSlot.Pool].Shots != 0);

            if (Target.Id != -1 && (Target.Id & 4096) == 0 && GetTargetRangeBand(weapon) == 2 && flag2 && weaponSlot.State != -1)
            {
                if (!IsPilot && (long)aiHeatLimit << 16 <= Heat + num + weapon.HeatFx)
                {
                    flag = false;
                    break;
                }

                flag = true;
                weaponSlot.Group = 1;
                num += weapon.HeatFx;

                if (num3 == 0 && weapon.Guided != 0 && weaponSlot.State == 1)
                {
                    num3 = i + 1;
                }

                if (type == 0)
                {
                    num2 = 122880;
                }

                if (type == 4)
                {
                    num2 = 245760;
                }
            }
        }

        if (!flag)
        {
            SelectNextWeaponInGroup(true);
        }
        else
        {
            Steering["torso_tilt"] += num2;

            if (num3 == 0)
            {
                SelectWeaponGroup(1);
            }
            else
            {
                SelectedWeapon = num3 - 1;
            }
        }

        if (flag && num3 != 0)
        {
            p_guided = true;
        }

        return flag;
    }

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

    private bool CanSeeTarget(bool p_ahead)
    {
        int num = (heading + TorsoTwist - Target.Heading + 23592960) % 23592960;

        if (p_ahead && num < 17694720 && num > 5898240)
        {
            return false;
        }

        return HasLineToTarget((int)posY);
    }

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

    private void RunAutopilot()
    {
        if (Autopilot == 0)
        {
            return;
        }

        TargetInfo targetInfo = TitaniumRoute ? Route : Target;

        if (Autopilot == 1)
        {
            if ((targetInfo.Id & TargetNav) == 0 || (targetInfo.Id & 4096) != 0)
            {
                Targeting.CycleNavTarget(this, 0, false);
                int num = targetInfo.Id & 0xFF;
                int num2 = num;

                while (num < world.Navs.Count && (world.Navs[num].Flags & 32) != 0)
                {
                    Targeting.CycleNavTarget(this, 1, false);
                    num = targetInfo.Id & 0xFF;

                    if (num == num2)
                    {
                        targetInfo.Id |= 4096;
                        return;
                    }
                }
            }

            if ((targetInfo.Id & TargetNav) != 0)
            {
                int num = targetInfo.Id & 0xFF;
                int num3 = num;

                if (num < world.Navs.Count && world.Navs[num].Radius > targetInfo.Distance && IsPilot)
                {
                    SceneModel.NavPoint nav = world.Navs[num];

                    if ((nav.Flags & 32) == 0)
                    {
                        nav.Flags |= 32;
                        nav.TeamsReached |= 1 << player.Team;
                        CockpitSound.PlaySoundEffect(SoundIds.Of(231), 100, 64, 5, 80);
                    }

                    Targeting.CycleNavTarget(this, 1, false);

                    if ((targetInfo.Id & 0xFF) < num3)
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

    public void PunchInAutoHeading()
    {
        if (Autopilot == 1)
        {
            return;
        }

        TargetInfo targetInfo2 = TitaniumRoute ? Route : Target;
        targetInfo2.Heading = (heading + 23592960 + torsoTwist.Value) % 23592960;
    }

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

    private void UpdateArtillery()
    {
        DeltaHeat = 0;
        torsoTwist.Update();
        torsoPitch.Update();
        int num = torsoPitch.Value;
        int num2 = torsoTwist.Value;

        if (pitchObj != null)
        {
            SimNodes.Of(pitchObj).SetLocalRotation(SimRotation.Euler(num, 0L, 0L), Fixed.Rotation(num, 0L, 0L));
        }

        if (torso != null)
        {
            SimNodes.Of(torso).SetLocalRotation(SimRotation.Euler(0L, num2, 0L), Fixed.Rotation(0L, num2, 0L));
        }
    }

    private void LateUpdateArtillery()
    {
        UpdateAI();

        if (PowerState == 2)
        {
            UpdateWeaponFireState();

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

            int num = Steering["torso_pan"];

            if (maxTorsoTwist >= 23592960)
            {
                int num2 = num - torsoTwist.Value;

                while (num2 > 11796480)
                {
                    num2 -= 23592960;
                }

                while (num2 < -11796480)
                {
                    num2 += 23592960;
                }

                torsoTwist.Target = num;
                torsoTwist.Value = num - num2;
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
        player.Position = new Vector3Int((int)posX, (int)(posY - height), (int)posZ);
        player.Heading = heading;
        SimNodes.Of(player.Model.transform).SetWorldPose(FixVec.FromUnits(posX, posY - height, posZ), SimRotation.Euler(0L, heading, 0L), Fixed.Rotation(0L, heading, 0L));
    }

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
                int num = missionObjective.Targets[0] & 0xFF;

                if (num < world.Navs.Count)
                {
                    Vector3Int position = world.Navs[num].Position;
                    int num2 = (int)posX;
                    int num3 = (int)posY;
                    int num4 = (int)posZ;
                    int xExtent = position.x - num2;
                    int yExtent = position.y - num3;
                    int zExtent = position.z - num4;
                    int r = FixedDiv16((long)topSpeed * (long)SimClock.Delta, MechConfig.KphSpeed);

                    if (!IsWithinRadius(xExtent, yExtent, zExtent, r))
                    {
                        NormalizeVectorGuarded(ref xExtent, ref yExtent, ref zExtent);
                        xExtent = num2 + FixedMul16(xExtent, r);
                        yExtent = num3 + FixedMul16(yExtent, r);
                        zExtent = num4 + FixedMul16(zExtent, r);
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

    private static bool IsWithinRadius(int p_x, int p_y, int p_z, int p_radius)
    {
        ulong num = ((ulong)p_x * (ulong)p_x) + ((ulong)p_y * (ulong)p_y) + ((ulong)p_z * (ulong)p_z);
        ulong num2 = (ulong)p_radius * (ulong)p_radius;
        return num < num2 || ((int)(num - num2) == 0);
    }

    private static void NormalizeVectorGuarded(ref int p_x, ref int p_y, ref int p_z)
    {
        int num = ApproximateVectorLength(p_x, p_y, p_z);

        if (num <= 0)
        {
            return;
        }

        p_x = FixedDiv16(p_x, num);
        p_y = FixedDiv16(p_y, num);
        p_z = FixedDiv16(p_z, num);
    }

    private int MoveMechWithCollisions(ref CollisionShape p_hit, ref MechPilot p_hitPlayer, int p_dx, int p_dy, int p_dz, ref int p_x, ref int p_y, ref int p_z)
    {
        int num = (int)posX;
        int num2 = (int)posY;
        int num3 = (int)posZ;
        int num4 = p_dx + num;
        int num5 = p_dy + num2;
        int num6 = p_dz + num3;
        p_x = num4;
        p_y = num5;
        p_z = num6;
        bool flag = false;
        bool flag2 = PowerState == 0 || PowerState == 1 || PowerState == 3;

        if (PowerState != 2 && PowerState != 4 && (!ShutdownStopsJets || !flag2))
        {
            CollisionTicks = 0;
            return 0;
        }

        if (CollideWithMechs(ref p_x, ref p_y, ref p_z, ref p_hitPlayer))
        {
            CollidedWith = p_hitPlayer.player.Index;
            flag = true;
            CollisionTicks++;
            p_hit = null;
        }
        else
        {
            if (CollideWithBuildings(ref p_x, ref p_y, ref p_z, out CollisionShape hit))
            {
                flag = true;
                CollisionTicks++;
                p_hit = hit;
            }
            else
            {
                if (p_dx == 0 && p_dy == 0 && p_dz == 0)
                {
                    if (CollisionTicks != 0)
                    {
                        CollisionTicks++;
                        return CollisionTicks;
                    }

                    return 0;
                }

                CollisionRay collisionRay = CollisionRay.FromSegment(FixVec.FromUnits(num, num2, num3), FixVec.FromUnits(num4, num5, num6));
                long length = collisionRay.GetLength();
                int num7 = (int)collisionRay.DirY;

                if (num7 < 0)
                {
                    num7 = -num7;
                }

                num7 = FixedMul16(Radius, 65536 - num7) + FixedMul16(height, num7);
                collisionRay.SetLength(length + ((long)num7 << 16));

                if (ShapeCollision.TestSceneryCollision(ref collisionRay, out CollisionShape hit2))
                {
                    flag = true;
                    CollisionTicks++;
                    p_hit = hit2;
                    s_segmentNormal = ToFixed(ShapeCollision.SegmentNormal);

                    if (s_segmentNormal == Vector3Int.zero && hit2 != null)
                    {
                        CollisionRay collisionRay2 = CollisionRay.FromSegment(hit2.FxCenter, collisionRay.End);
                        collisionRay2.BuildFixed();
                        s_segmentNormal = ToFixed(collisionRay2.Direction);
                    }

                    int num8 = (int)collisionRay.DirX;
                    int num9 = (int)collisionRay.DirY;
                    int num10 = (int)collisionRay.DirZ;
                    int num11 = FixedMul16(s_segmentNormal.x * 2, num8) + FixedMul16(s_segmentNormal.y * 2, num9) + FixedMul16(s_segmentNormal.z * 2, num10);
                    int num12 = num8 - FixedMul16(num11, s_segmentNormal.x);
                    int num13 = num9 - FixedMul16(num11, s_segmentNormal.y);
                    int num14 = num10 - FixedMul16(num11, s_segmentNormal.z);
                    int num15 = -ApproximateVectorLength(newVelX, newVelY, newVelZ) >> 2;
                    velX = FixedMul16(num12, num15);
                    velY = FixedMul16(num13, num15);
                    velZ = FixedMul16(num14, num15);
                    collisionRay.SetLength(collisionRay.GetLength() - ((long)num7 << 16));
                    int num16 = (int)((length - collisionRay.GetLength()) / 65536L);

                    if (num16 > 0)
                    {
                        num12 = FixedMul16(num12, num16) >> 2;
                        num13 = FixedMul16(num13, num16) >> 2;
                        num14 = FixedMul16(num14, num16) >> 2;
                        p_x = (int)(collisionRay.X1 / 65536L) + num12;
                        p_y = (int)(collisionRay.Y1 / 65536L) + num13;
                        p_z = (int)(collisionRay.Z1 / 65536L) + num14;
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

        if (!flag)
        {
            CollisionTicks = 0;
            p_hit = null;
        }

        return CollisionTicks;
    }

    private static Vector3Int ToFixed(FixVec p_v)
    {
        return new Vector3Int((int)p_v.X, (int)p_v.Y, (int)p_v.Z);
    }
}
