using System;
using UnityEngine;

/// <summary>
/// Weapon handling of a mech pilot: fire dispatch, volleys, ammunition, weapon groups and anti-missile systems.
/// </summary>
public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
	/// <summary>Applies a fire event received from the network: bits 0-7 hold the slot, bits 24-31 the weapon type and bits 8-19 the target. When the slot does not carry that type, a matching slot is chosen, preferring a ready one.</summary>
	public void NetFire(int p_arg, int p_age, bool p_validate = false)
	{
		if (Config == null)
		{
			return;
		}

		int slot = p_arg & 0xFF;
		int wantedType = (p_arg >> 24) & 0xFF;
		WeaponSlot[] weapons = Config.Weapons;
		int weaponSlots = Math.Min(weapons.Length, MechConfig.SlotCount);
		if (slot >= weaponSlots || weapons[slot].Type != wantedType)
		{
			slot = -1;
			for (int i = 0; i < weaponSlots; i++)
			{
				// Takes the first matching slot and replaces it only with a ready one while the
				// held slot is not ready. So the first ready match wins, and failing that the
				// first match stays.
				if (weapons[i].Type == wantedType && (slot < 0 || weapons[slot].State != 1 && weapons[i].State == 1))
				{
					slot = i;
				}
			}
		}

		if (slot < 0)
		{
			Debug.LogWarning($"MechPilot.NetFire: {Player.Name} has no weapon of type {wantedType}");
			return;
		}

		// When validating, the second search takes the first slot of the type that passes
		// CanNetFire, without the ready preference above.
		if (p_validate && !CanNetFire(weapons[slot], p_age))
		{
			slot = -1;
			for (int i = 0; i < weaponSlots && slot < 0; i++)
			{
				if (weapons[i].Type == wantedType && CanNetFire(weapons[i], p_age))
				{
					slot = i;
				}
			}

			if (slot < 0)
			{
				Debug.LogWarning($"MechPilot.NetFire: {Player.Name}'s weapon type {wantedType} fired before it was ready; refused");
				return;
			}
		}

		WeaponSlot weapon = weapons[slot];

		// Must run before the packed target is read: StartVolleyHere resets the target from this
		// mech's own lock, and the event's target overwrites it below.
		StartVolleyHere(weapon, WeaponDef.Of(weapon.Type));

		// Target id and kind packed above the slot byte.
		weapon.Target = (p_arg >> 8) & 0xFF;
		// The kind keeps its bits in place, matching the Target.Id & 0xF00 layout. Example: p_arg
		// 0x1F0A2503 gives slot 3, type 0x1F, target 0x25 and kind 0xA00.
		weapon.TargetKind = (p_arg >> 8) & 0xF00;
		if (weapon.TargetKind == TargetPlayer)
		{
			weapon.Target = NetMatchDriver.PlayerOfNetTarget(weapon.Target);
			if (weapon.Target < 0)
			{
				weapon.Target = weapon.TargetKind = 0;
			}
		}

		// The event's age is replayed as catch-up in the volley loop, so shots owed since the
		// event was sent spawn on the next weapon update.
		weapon.CatchUp = p_age;
		NetMatchDriver.Fired(this, slot, weapon.Target, weapon.TargetKind, p_age);
	}

	/// <summary>Whether a slot may fire a network volley of the given age: it is ready, or it is recharging with no more than the age plus the slack left.</summary>
	private static bool CanNetFire(WeaponSlot p_slot, int p_age)
	{
		if (p_slot.State == 1)
		{
			return true;
		}

		// Only states 0 and 3 hold a recharge clock stamp in Time; every other state is refused.
		if (p_slot.State != 0 && p_slot.State != 3)
		{
			return false;
		}

		// Remaining recharge is measured against the allowance. Example: Recycle 100 with 70 ticks
		// elapsed leaves 30; with age 20 and slack 10 the volley is accepted.
		return WeaponDef.Of(p_slot.Type).Recycle - (SimClock.Current - p_slot.Time) <= p_age + FireSlackTicks;
	}

	/// <summary>Puts a slot into the firing state with a fresh volley.</summary>
	private void StartVolleyHere(WeaponSlot p_slot, WeaponDef p_def)
	{
		p_slot.State = 2;
		p_slot.Volley = p_def.Volley;
		// In the firing state Time counts ticks towards the next shot rather than holding a clock
		// stamp, so it restarts at zero.
		p_slot.Time = 0;
		DodgeShot(p_slot);

		// Guided weapons take the current target when the lock flag is set.
		if (p_def.Guided != 0 && (Flags & 0x80) != 0)
		{
			p_slot.Target = Target.Id & 0xFF;
			p_slot.TargetKind = Target.Id & 0xF00;
		}
		else
		{
			p_slot.Target = p_slot.TargetKind = 0;
		}
	}

	/// <summary>Per-frame weapon update: fire controls, recharge and the volley loop of every slot.</summary>
	private void UpdateWeaponFireState()
	{
		if (PowerState != 2 || Config == null)
		{
			return;
		}

		bool soundControl = false;
		WeaponSlot[] weapons = Config.Weapons;

		// Recorded before any selection change this frame.
		lastSelectedWeapon = SelectedWeapon;
		if (Steering.Pressed("toggle_group_fire"))
		{
			// Cleared on use, so a held control flips the mode only once.
			Steering["toggle_group_fire"] = 0;
			singleWeaponFire = !singleWeaponFire;
			if (IsLocal)
			{
				MissionSpeech.PlayCockpitSound(singleWeaponFire ? 6 : 7, 1);
			}
		}

		if ((Flags & 0x4000) != 0)
		{
			AddNextWeaponToGroup();
		}
		else if (SelectedWeapon != -1)
		{
			WeaponSlot currentWeapon = weapons[SelectedWeapon];
			WeaponDef currentDef = WeaponDef.Of(currentWeapon.Type);

			// Moving the press onto the group control makes the chain below take the group branch.
			// With Titanium weapons, holding weapon_cycle_group keeps single fire.
			if (!singleWeaponFire && IsPilot && (!TitaniumWeapons || !Steering.Pressed("weapon_cycle_group")))
			{
				// In group fire mode the plain fire control fires the group.
				Steering["weapon_fire_group"] = Steering["weapon_fire"];
				Steering["weapon_fire"] = 0;
			}

			// Bit 0 of Flags latches one fire action per press. It is released below only when no
			// fire control is held.
			if (Steering.Pressed("weapon_fire_group"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					if (TitaniumWeapons)
					{
						FireOwnWeaponGroup();
					}
					else
					{
						FireWeaponGroup(this);
					}
				}
			}
			else if (Steering.Pressed("weapon_fire_all"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					FireAllWeapons();
				}

				// This control is cleared once acted on; the other fire controls stay set until
				// released.
				Steering["weapon_fire_all"] = 0;
			}
			else if (Steering.Pressed("weapon_fire_group_1"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					if (SelectWeaponGroup(0))
					{
						FireGroup();
					}
				}
			}
			else if (Steering.Pressed("weapon_fire_group_2"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					if (SelectWeaponGroup(1))
					{
						FireGroup();
					}
				}
			}
			else if (Steering.Pressed("weapon_fire_group_3"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					if (SelectWeaponGroup(2))
					{
						FireGroup();
					}
				}
			}
			else if (Steering.Pressed("weapon_fire_group_4"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					if (SelectWeaponGroup(3))
					{
						FireGroup();
					}
				}
			}
			else if (Steering.Pressed("weapon_fire_group_5"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					if (SelectWeaponGroup(4))
					{
						FireGroup();
					}
				}
			}
			else if (Steering.Pressed("weapon_fire"))
			{
				if ((Flags & 1) == 0)
				{
					Flags |= 1;
					if (currentWeapon.State == 1)
					{
						StartVolley(currentWeapon, currentDef);
					}
					else if (IsLocal)
					{
						CockpitSound.PlaySoundEffect(SoundIds.Of(329), 100, 64, 5, 50);
					}
				}
			}
			else if ((Flags & 1) != 0)
			{
				// Releasing every fire control re-arms the latch and moves the selection to the
				// next member of the group, so repeated single-fire presses step through the
				// group.
				Flags &= ~1;
				SelectNextWeaponInGroup(false);
			}
		}

		// Per-slot weapon state machine.
		for (int i = 0; i < MechConfig.SlotCount && i < weapons.Length; ++i)
		{
			WeaponSlot weapon = weapons[i];
			if (weapon.Type < 0)
			{
				continue;
			}

			WeaponDef def = WeaponDef.Of(weapon.Type);

			// Anti-missile updates run before the state switch, so a state they set is acted on in
			// the same frame.
			if (TitaniumWeapons && WeaponDef.IsAms(weapon.Type))
			{
				AmsUpdate(weapon, def);
			}
			else if (GblWeapons && weapon.Type == 0x1D)
			{
				AmsUpdateGbl(weapon, def);
			}

			switch (weapon.State)
			{
				case 0: // switch-on recharge
					if (SimClock.Current - weapon.Time >= def.Recycle)
					{
						weapon.State = 1;
						weapon.Time = 0;
					}

					continue;
				case 3: // per-volley recharge
					if (SimClock.Current - weapon.Time < def.Recycle)
					{
						continue;
					}

					// When the match driver fires by event, the slot only returns to ready instead
					// of refiring itself. Otherwise a held trigger refires at once and reports the
					// volley with age 0.
					if (!NetMatchDriver.FiresByEvent(this))
					{
						// Refire while this slot is still selected or a group trigger is held.
						bool triggerStillHeld = SelectedWeapon >= 0 && ReferenceEquals(weapons[SelectedWeapon], weapon)
							|| Steering.Pressed("weapon_fire_group")
							|| Steering.Pressed("weapon_fire_group_1")
							|| Steering.Pressed("weapon_fire_group_2")
							|| Steering.Pressed("weapon_fire_group_3")
							|| Steering.Pressed("weapon_fire_group_4")
							|| Steering.Pressed("weapon_fire_group_5");
						if (triggerStillHeld)
						{
							weapon.State = 2;
							NetMatchDriver.Fired(this, i, weapon.Target, weapon.TargetKind, 0);
							weapon.Time = 0;
							continue;
						}
					}

					weapon.State = 1;
					weapon.Time = 0;
					continue;
				case 2: // firing volley with intra-volley catch-up
					break;
				default:
					continue;
			}

			// An exhausted volley starts the recharge. Time becomes the clock stamp that case 0
			// measures from, and Volley is clamped at zero in case it went below.
			if (weapon.Volley <= 0)
			{
				weapon.Time = SimClock.Current;
				weapon.State = 0;
				weapon.Volley = 0;
				continue;
			}

			// Volley equals the full count only before the volley's first shot, which is when the
			// once-per-volley sound is allowed.
			if (weapon.Volley == def.Volley)
			{
				soundControl = true;
			}

			// The catch-up is consumed once. The gap is the leftover from the last shot plus this
			// frame plus the catch-up. Example: Interval 4, leftover 1, Delta 3 and catch-up 6
			// give 10, so two shots fire and 2 ticks carry over in Time.
			int catchUp = weapon.CatchUp;
			weapon.CatchUp = 0;
			int volleyGap = weapon.Time + SimClock.Delta + catchUp;
			while (def.Interval <= volleyGap && weapon.Volley > 0)
			{
				firingObj = weapon.Hardpoint >= 0 && weapon.Hardpoint < 8 ? objects[weapon.Hardpoint] : null;

				// Shots spawned while catching up are captured, then advanced by the owed ticks,
				// never by more than the catch-up itself.
				if (catchUp > 0)
				{
					Shots.BeginCapture();
				}

				// Marks whether this shot opens the volley.
				volleyFirstShot = soundControl;
				int shotsFired = TitaniumWeapons
					? (WeaponDef.IsAms(weapon.Type) ? AmsSpawn(weapon, def) : SpawnShotTitanium(weapon, def))
					: GblWeapons && weapon.Type == 0x1D ? AmsSpawnGbl(weapon, def) : SpawnShot(weapon) ? 1 : 0;
				if (shotsFired != 0)
				{
					Effects.SpawnLaunchEffect(def.LaunchEffect, firingObj);
					Effects.SpawnLaunchEffect(def.LaunchEffect2, firingObj);

					weapon.Volley -= shotsFired;
					volleyGap -= def.Interval;
					weapon.Time = volleyGap;

					if (catchUp > 0)
					{
						Shots.CatchUpCaptured(Math.Min(volleyGap, catchUp));
					}

					DeltaHeat += def.HeatFx;

					if (TitaniumWeapons)
					{
						// Native Titanium flamer cue, then the launch sound once per volley or per shot.
						if (weapon.Type == 30 && WeaponDef.NativeTitanium)
						{
							MissionSpeech.PlayCockpitSound(35, -1);
						}

						// Definition flag 1 plays the sound on the volley's first shot, and flag 2
						// plays it on every shot.
						if (((def.Flags & 1) != 0 && soundControl) || (def.Flags & 2) != 0)
						{
							soundControl = false;
							if (MercsWeapons && IsLocal && weapon.Index >= 0 && weapon.Index < NetWeaponFired.Length)
							{
								NetWeaponFired[weapon.Index] = true;
							}

							if (WeaponDef.Local(weapon.Type).Sound > 0)
							{
								PlayLaunchSound(weapon);
							}
						}
					}
					else if (soundControl)
					{
						soundControl = false;
						if (WeaponDef.Local(weapon.Type).Sound > 0)
						{
							PlayLaunchSound(weapon);
						}
					}

					// The loop keeps firing unless this shot ended an auto-repeat volley with a
					// fire control still held. In that case the slot refills its volley and waits
					// in state 3 for the recharge.
					if (weapon.Volley != 0 || def.AutoRepeat == 0 || !AnyFireHeld())
					{
						continue;
					}

					weapon.Time = SimClock.Current;
					weapon.State = 3;
					weapon.Volley = def.Volley;
					break;
				}

				// A spawn that fired nothing ends the volley and releases the fire latch. The next
				// frame sends the slot to recharge, or leaves it alone if the spawn switched it to
				// -1.
				Flags &= ~1;
				weapon.Volley = 0;
			}

			// State 3 keeps the clock stamp taken above for its recharge timing. Otherwise Time
			// holds the ticks left over towards the next shot.
			if (weapon.State != 3)
			{
				weapon.Time = volleyGap;
			}
		}
	}

	/// <summary>Plays a weapon's launch sound: panned by hardpoint in the cockpit view, otherwise positioned in the world.</summary>
	private void PlayLaunchSound(WeaponSlot p_slot)
	{
		int sfx = WeaponDef.Local(p_slot.Type).SoundId;
		if (IsLocal && CockpitCamera.InCockpitView)
		{
			int pan;
			switch (p_slot.Hardpoint)
			{
				case 2: // left
				case 5: // left external
					pan = 79;
					break;
				case 4: // right
				case 6: // right external
					pan = 47;
					break;
				default:
					pan = 64;
					break;
			}

			CockpitSound.PlaySoundEffect(sfx, 50, pan, 5, 50);
		}
		else
		{
			Vector3 fromEye = EffectSound.EyeUnits - (Vector3)ObjectPosition;
			EffectSound.PlaySoundAt(fromEye, sfx, CockpitCamera.InCockpitView, false);
		}
	}

	/// <summary>Fires one shot of a base weapon: spends ammunition from the slot's bins and launches the projectile. Returns false when the weapon can fire no more.</summary>
	private bool SpawnShot(WeaponSlot p_slot)
	{
		WeaponDef def = WeaponDef.Of(p_slot.Type);
		bool canFireMore = true;

		if (firingObj == null)
		{
			return false;
		}

		if (p_slot.Ammo == 0)
		{
			return false;
		}

		SceneModel.Player local = Combat.PlayerOf(Combat.LocalPlayerId);
		if (IsLocal)
		{
			Combat.Career.ShotsFired++;
		}

		if (local != null && player.Team == local.Team)
		{
			Combat.Career.TeamShotsFired++;
		}

		// Ammo -1 never runs down. Unlimited ammunition spares only the pilot's mech; all others
		// still spend.
		if (p_slot.Ammo != -1 && (!Combat.Difficulty.UnlimitedAmmo || !IsPilot))
		{
			p_slot.Ammo--;
			AmmoBin bin = p_slot.Bin >= 0 && p_slot.Bin < Config.AmmoBins.Length ? Config.AmmoBins[p_slot.Bin] : null;
			// A shot comes from the current bin. When that bin is missing or empty, the slot steps
			// to its next bin without drawing, and it stays on the last one. Bin and BinIndex
			// advance together, so a slot's bins are taken as consecutive AmmoBins entries.
			if (bin != null && bin.Shots != 0)
			{
				bin.Shots--;
			}
			else
			{
				p_slot.BinIndex++;
				if (p_slot.BinCount == p_slot.BinIndex)
				{
					p_slot.BinIndex--;
				}
				else
				{
					p_slot.Bin++;
				}
			}

			// The last round still launches below, but returning false ends the volley.
			if (p_slot.Ammo == 0)
			{
				p_slot.State = -1;
				canFireMore = false;
			}
		}

		if (def.LaunchesShot != 0)
		{
			int index = Shots.FindFree(def.ShotType, -1);
			if (index >= 0)
			{
				Shot shot = Shots.g_shots[index];
				if (!IsPilot)
				{
					UpdateAimDistance();
				}

				// The shot starts already aged by the slot's leftover ticks, and its lifetime is
				// shortened by the same amount, so age plus lifetime stays def.Lifetime.
				shot.Age = p_slot.Time;
				shot.Lifetime = def.Lifetime - p_slot.Time;
				shot.Impact = def.Impact;
				shot.Damage = def.DamageFx;
				shot.Heat = def.ShotHeatFx;
				shot.Flags = 1;
				shot.Unk0x3c = 0;
				shot.Target = p_slot.Target;
				shot.TargetKind = p_slot.TargetKind;
				shot.Shooter = player.Index;
				shot.Weapon = p_slot.Type;

				// GBL shots carry the definition flags; weapons with animated textures restart their animation.
				if (GblWeapons)
				{
					shot.DefFlags = def.Flags;
					if ((def.Flags & 0x20) != 0)
					{
						for (int anim = 0; anim < 8; ++anim)
						{
							AnimatedTextures.SetAnimFrame(def.AnimSlot + anim, 0);
							AnimatedTextures.SetAnimMode(def.AnimSlot + anim, 1);
						}
					}
				}

				FixVec aim = GetMechAimDirection().NormalizeGuarded();
				shot.Velocity = new FixVec(aim.X * def.Speed, aim.Y * def.Speed, aim.Z * def.Speed);
				shot.Steering = new FixVec(0, -def.Gravity * Debris.GravityFx, 0);
				bool missile = GblWeapons ? Shots.IsMissile(shot.Type) : (shot.Type == 3 || shot.Type == 4);
				shot.Position = SpawnLaunchFx(shot.Object, Shots.LaunchRadius(shot), aim, missile, false);
				shot.Object.Show(true);
				if (IsLocal)
				{
					Shots.LastLocalMissile = missile ? index : -1;
				}
			}
		}

		return canFireMore;
	}

	/// <summary>Selects the next usable weapon in the selected weapon's group, optionally moving on to the next group when there is none.</summary>
	private void SelectNextWeaponInGroup(bool p_wrap)
	{
		if (Config == null || Config.WeaponCount <= 0 || SelectedWeapon < 0)
		{
			return;
		}

		WeaponSlot[] weapons = Config.Weapons;
		int start = SelectedWeapon;
		int group = weapons[start].Group;
		int cursor = start;
		bool found = false;
		// Visits every other slot once, starting after the current one; with no candidate the
		// selection stays put. Weapons must hold at least SlotCount entries.
		for (int maxSteps = MechConfig.SlotCount, step = 1; step < maxSteps; step++)
		{
			cursor = (cursor + 1) % maxSteps;
			WeaponSlot slot = weapons[cursor];
			if (slot.Type < 0 || slot.Status == -1 || slot.Group != group || slot.State == -1 || cursor == start)
			{
				continue;
			}

			if (WeaponDef.Of(slot.Type).Selectable)
			{
				found = true;
				SelectedWeapon = cursor;
				break;
			}
		}

		if (!found && p_wrap)
		{
			SelectNextWeaponGroup();
		}
	}

	/// <summary>Advances to the next present, usable and selectable weapon slot, wrapping to slot 0, bounded by one round of slots.</summary>
	private void SelectNextWeapon()
	{
		if (Config == null || Config.WeaponCount <= 0)
		{
			return;
		}

		WeaponSlot[] weapons = Config.Weapons;
		int guard = 0;
		int slots = MechConfig.SlotCount;
		while (true)
		{
			SelectedWeapon = (SelectedWeapon + 1) % slots;
			int type = weapons[SelectedWeapon].Type;
			if (type >= 0)
			{
				// With manual cycling the pilot's mech stops on any present slot, ready or not.
				if (s_manualWeaponCycle && IsPilot)
				{
					return;
				}

				if (weapons[SelectedWeapon].Status == -1)
				{
					SelectedWeapon = 0;
				}

				if (weapons[SelectedWeapon].State != -1 && WeaponDef.Of(type).Selectable)
				{
					break;
				}

				if (++guard == slots)
				{
					break;
				}
			}
		}
	}

	/// <summary>Scans forward from the current group for the next group with a usable, selectable member and selects its first such slot.</summary>
	private void SelectNextWeaponGroup()
	{
		if (Config == null || Config.WeaponCount <= 0 || SelectedWeapon < 0)
		{
			return;
		}

		WeaponSlot[] weapons = Config.Weapons;
		int startGroup = weapons[SelectedWeapon].Group;
		int slots = MechConfig.SlotCount;
		// Group numbers wrap at SlotCount. Each other group is tried once in turn, and its first
		// qualifying slot in slot order is selected. The selection stays put when none qualifies.
		int group = (startGroup + 1) % slots;
		bool found = false;
		while (group != startGroup && !found)
		{
			for (int i = 0; i < slots && !found; i++)
			{
				if (weapons[i].Type >= 0
					&& weapons[i].Status != -1
					&& weapons[i].Group == group
					&& weapons[i].State != -1
					&& WeaponDef.Of(weapons[i].Type).Selectable)
				{
					found = true;
					SelectedWeapon = i;
					break;
				}
			}

			group = (group + 1) % slots;
		}
	}

	/// <summary>Selects a member of the given group (0-4). Returns whether the group has a usable member; the current selection counts when it is already in the group.</summary>
	private bool SelectWeaponGroup(int p_group)
	{
		if (p_group < 0 || p_group >= 5)
		{
			return false;
		}

		if (Config == null || Config.WeaponCount <= 0 || SelectedWeapon < 0)
		{
			return false;
		}

		WeaponSlot[] weapons = Config.Weapons;
		// The current selection counts even when it is not usable; only a switch to another slot
		// applies the filters.
		if (weapons[SelectedWeapon].Group == p_group)
		{
			return true;
		}

		for (int i = 0; i < MechConfig.SlotCount; i++)
		{
			if (weapons[i].Type >= 0
				&& weapons[i].Status != -1
				&& weapons[i].Group == p_group
				&& weapons[i].State != -1
				&& WeaponDef.Of(weapons[i].Type).Selectable)
			{
				SelectedWeapon = i;
				return true;
			}
		}

		return false;
	}

	/// <summary>-1 with nothing selected, 1 when the selected slot is ready, else 0.</summary>
	public int IsSelectedWeaponReady()
	{
		if (SelectedWeapon == -1 || Config == null)
		{
			return -1;
		}

		return Config.Weapons[SelectedWeapon].State == 1 ? 1 : 0;
	}

	/// <summary>Empties the selected weapon's ammunition so the weapon stops firing.</summary>
	private bool JettisonAmmo()
	{
		if (SelectedWeapon == -1 || Config == null)
		{
			return false;
		}

		// Titanium weapons draw from shared pools, which are jettisoned whole.
		if (TitaniumWeapons)
		{
			return JettisonPool();
		}

		WeaponSlot weapon = Config.Weapons[SelectedWeapon];
		// Unlimited (-1) and empty ammunition are both refused by the <= 0 test.
		if (WeaponDef.Of(weapon.Type).Volley <= 0 || weapon.Ammo <= 0)
		{
			return false;
		}

		if (IsLocal)
		{
			CockpitSound.PlaySoundEffect(SoundIds.Of(179), 100, 64, 5, 80);
		}

		if (IsLocal)
		{
			TimedOverlays.ShowInGameMessage("Ammo for current weapon jettisonned.", 1, RespawnGraceTicks, 50);
		}

		if (IsLocal)
		{
			CockpitSound.PlaySoundEffect(SoundIds.Of(179), 100, 64, 5, 50);
		}

		weapon.Ammo = 0;
		// State -1 drops the slot from firing and from every selection scan.
		weapon.State = -1;
		return true;
	}

	/// <summary>Bounds-checked group assignment of a slot.</summary>
	private void SetWeaponGroup(int p_index, int p_group)
	{
		if (p_group < 0 || p_group >= 5)
		{
			return;
		}

		if (p_index < 0 || p_index >= MechConfig.SlotCount)
		{
			return;
		}

		Config.Weapons[p_index].Group = p_group;
	}

	/// <summary>Gives each weapon family present its own group, when the local pilot has auto grouping on and no weapon is grouped yet.</summary>
	private void AutoGroupWeapons()
	{
		if (!IsLocal || !GameplayOptions.AutoWeaponGroups || Config == null)
		{
			return;
		}

		WeaponSlot[] weapons = Config.Weapons;
		// Grouping happens only when at least one weapon is present and every present weapon is
		// still in group 0.
		bool empty = false;
		foreach (WeaponSlot slot in weapons)
		{
			if (slot.Type >= 0)
			{
				if (slot.Group != 0)
				{
					return;
				}

				empty = true;
			}
		}

		if (!empty)
		{
			return;
		}

		const int familyCount = 7;
		bool[] present = new bool[familyCount];
		foreach (WeaponSlot slot in weapons)
		{
			if (slot.Type >= 0)
			{
				present[WeaponFamily(WeaponDef.Of(slot.Type).Name)] = true;
			}
		}

		int[] remap = new int[familyCount];
		int group = 0;
		for (int i = 0; i < remap.Length; i++)
		{
			// Present families get consecutive groups in family order. Example: families 2, 3 and
			// 5 present give groups 0, 1 and 2.
			remap[i] = !present[i] ? 0 : group++;
		}

		foreach (WeaponSlot slot in weapons)
		{
			if (slot.Type >= 0)
			{
				slot.Group = remap[WeaponFamily(WeaponDef.Of(slot.Type).Name)];
			}
		}
	}

	/// <summary>Classifies a weapon by its name into one of seven families.</summary>
	private static int WeaponFamily(string p_name)
	{
		string name = (p_name ?? "").ToUpperInvariant();
		// The first match wins, so a name holding several keys takes the earliest test. A null or
		// unmatched name falls to family 6.
		if (name.Contains("LAS"))
		{
			return 2;
		}

		if (name.Contains("PPC"))
		{
			return 5;
		}

		if (name.Contains("LRM") || name.Contains("TORPEDO"))
		{
			return 3;
		}

		if (name.Contains("SRM"))
		{
			return 4;
		}

		if (name.Contains("MGUN"))
		{
			return 1;
		}

		return name.Contains("AC") || name.Contains("GAUSS") ? 0 : 6;
	}

	/// <summary>Sets the group of the mech's selected weapon.</summary>
	public static void SetSelectedWeaponGroup(MechPilot mech, int p_group)
	{
		if (mech == null || mech.Config == null || mech.SelectedWeapon < 0)
		{
			return;
		}

		mech.Config.Weapons[mech.SelectedWeapon].Group = p_group;
	}

	/// <summary>Advances to the next weapon group.</summary>
	private void CycleLocalWeaponGroup()
	{
		SelectNextWeaponGroup();
	}

	// Fires every ready weapon of the selected group. Under network rules the firer's own mech
	// is used, otherwise the local mech; the selection is restored afterwards.
	private static void FireWeaponGroup(MechPilot p_firer)
	{
		MechPilot mech = Combat.NetRules ? p_firer : Combat.LocalMech;
		if (mech == null || mech.Config == null || mech.SelectedWeapon < 0)
		{
			return;
		}

		int origin = mech.SelectedWeapon;
		// Starting from the next member makes the loop end once every member has been visited.
		// With a lone member the selection does not move, so only that slot fires.
		mech.SelectNextWeaponInGroup(false);
		int cycle = mech.SelectedWeapon;
		do
		{
			WeaponSlot weapon = mech.Config.Weapons[mech.SelectedWeapon];
			WeaponDef def = WeaponDef.Of(weapon.Type);
			if (weapon.State == 1)
			{
				mech.StartVolley(weapon, def);
			}

			mech.SelectNextWeaponInGroup(false);
		}
		while (mech.SelectedWeapon != cycle);

		mech.SelectedWeapon = origin;
	}

	/// <summary>Toggles the add-to-group flag and puts the slot after the selected one (or slot 0) into the selected slot's group.</summary>
	private void AddNextWeaponToGroup()
	{
		// When called with bit 0x4000 set, the toggle clears it, so each request adds one slot.
		Flags ^= 0x4000;
		if (SelectedWeapon < 0)
		{
			return;
		}

		int cursor = SelectedWeapon;
		int group = Config.Weapons[cursor].Group;
		cursor++;
		// Past the last slot, or onto a slot with Status -1, it wraps to slot 0.
		if (cursor >= MechConfig.SlotCount || Config.Weapons[cursor].Status == -1)
		{
			cursor = 0;
		}

		SetWeaponGroup(cursor, group);
	}

	private void FireGroup()
	{
		if (TitaniumWeapons)
		{
			FireOwnWeaponGroup();
			return;
		}

		FireWeaponGroup(this);
	}

	/// <summary>Fires every ready weapon of the selected group from this mech's own slots, then restores the selection.</summary>
	private void FireOwnWeaponGroup()
	{
		if (Config == null || SelectedWeapon < 0)
		{
			return;
		}

		int origin = SelectedWeapon;
		SelectNextWeaponInGroup(false);
		int cycle = SelectedWeapon;
		do
		{
			WeaponSlot weapon = Config.Weapons[SelectedWeapon];
			if (weapon.State == 1)
			{
				StartVolley(weapon, WeaponDef.Of(weapon.Type));
			}

			SelectNextWeaponInGroup(false);
		}
		while (SelectedWeapon != cycle);

		SelectedWeapon = origin;
	}

	/// <summary>Fires every carried weapon that is ready, regardless of groups.</summary>
	private void FireAllWeapons()
	{
		if (Config == null)
		{
			return;
		}

		int count = Config.WeaponCount;
		// Bounded by WeaponCount and the array length, not by SlotCount.
		for (int i = 0; i < count && i < Config.Weapons.Length; ++i)
		{
			WeaponSlot weapon = Config.Weapons[i];
			if (weapon.State == 1)
			{
				StartVolley(weapon, WeaponDef.Of(weapon.Type));
			}
		}
	}

	/// <summary>Switches every anti-missile slot between ready and off, announcing the new state in the cockpit.</summary>
	public static void ToggleAms(MechPilot mech)
	{
		if (mech?.Config == null)
		{
			return;
		}

		int state = -1;
		foreach (WeaponSlot slot in mech.Config.Weapons)
		{
			if (slot.Type < 0 || (WeaponDef.Mercs ? slot.Type != 29 : !WeaponDef.IsAms(slot.Type)))
			{
				continue;
			}

			// Only ready (1) and off (4) slots toggle; slots recharging or firing keep their
			// state. The cue reports the state of the last slot toggled.
			if (slot.State == 4)
			{
				slot.State = 1;
				state = 1;
			}
			else if (slot.State == 1)
			{
				slot.State = 4;
				state = 2;
			}
		}

		if (state != -1 && mech.IsLocal)
		{
			MissionSpeech.PlayCockpitSound(10, state);
		}
	}

	/// <summary>Empties the selected weapon's ammunition pool and switches off every slot of that pool class. Returns false when the weapon has no pool or the pool is empty.</summary>
	private bool JettisonPool()
	{
		WeaponSlot weapon = Config.Weapons[SelectedWeapon];
		AmmoPool pool = weapon.Pool >= 0 && weapon.Pool < Config.PoolCount ? Config.Pools[weapon.Pool] : null;
		// A pool with -1 shots is refused by the < 1 test, the same as an empty one.
		if (pool == null || WeaponDef.Of(weapon.Type).Volley < 1 || pool.Shots < 1)
		{
			return false;
		}

		if (IsLocal)
		{
			CockpitSound.PlaySoundEffect(SoundIds.Of(179), 100, 64, 5, 80);
		}

		if (IsLocal)
		{
			CockpitSound.PlaySoundEffect(SoundIds.Of(179), 100, 64, 5, 50);
		}

		if (IsLocal)
		{
			MissionSpeech.PlayCockpitSound(34, -1);
		}

		// All fittings of that pool class switch off.
		foreach (WeaponSlot slot in Config.Weapons)
		{
			// The pool class is the hundreds of SlotId, so SlotId 305 belongs to class 3.
			if (slot.SlotId / 100 == pool.Class)
			{
				slot.State = -1;
			}
		}

		for (int i = 0; i < pool.ItemCount; i++)
		{
			Config.AmmoBins[pool.Items[i]].Shots = 0;
		}

		pool.Shots = 0;
		return true;
	}

	/// <summary>Draws shots from a pool and its current bin, stepping to the next bin when one runs dry. Returns whether shots remain.</summary>
	private bool DrawFromPool(AmmoPool p_pool, int p_count)
	{
		AmmoBin PoolCurrentBin() => p_pool.Current >= 0 && p_pool.Current < Config.AmmoBins.Length
			? Config.AmmoBins[p_pool.Current]
			: null;

		p_pool.Shots -= p_count;
		AmmoBin bin = PoolCurrentBin();
		// An emptied pool also empties its current bin, so the step below moves on.
		if (p_pool.Shots < 1)
		{
			p_pool.Shots = 0;
			if (bin != null)
			{
				bin.Shots = 0;
			}
		}

		// A bin emptied on an earlier draw is replaced here, and this draw comes from the next
		// bin; on the last bin the index stays and nothing is drawn. Example: pool 3 with bin 1
		// becomes pool 2 with bin 0, and the next call gives pool 1 drawn from the next bin.
		if (bin != null && bin.Shots < 1)
		{
			// The bin is empty: step to the next bin of the pool and draw from it.
			bin.Shots = 0;
			p_pool.ItemIndex++;
			if (p_pool.ItemIndex == p_pool.ItemCount)
			{
				p_pool.ItemIndex--;
			}
			else
			{
				p_pool.Current = p_pool.Items[p_pool.ItemIndex];
				bin = PoolCurrentBin();
				if (bin != null)
				{
					bin.Shots -= (short)p_count;
				}
			}
		}
		else if (bin != null)
		{
			bin.Shots -= (short)p_count;
		}

		return p_pool.Shots >= 1;
	}

	/// <summary>Fires one shot of a Titanium weapon: pool-fed weapons draw from their shared pool and switch off the whole pool class when it empties, then the projectile is launched.</summary>
	private int SpawnShotTitanium(WeaponSlot p_slot, WeaponDef p_def)
	{
		if (firingObj == null)
		{
			return 0;
		}

		AmmoPool pool = p_slot.Pool >= 0 && p_slot.Pool < Config.PoolCount ? Config.Pools[p_slot.Pool] : null;
		bool unlimited = Combat.Difficulty.UnlimitedAmmo;
		// Unlimited difficulty lets an empty pool fire for every mech, but only the pilot's mech
		// skips the draw.
		if (pool != null && pool.Shots == 0 && !unlimited)
		{
			return 0;
		}

		int result = 1;
		SceneModel.Player local = Combat.PlayerOf(Combat.LocalPlayerId);
		if (IsLocal)
		{
			Combat.Career.ShotsFired++;
		}

		if (local != null && player.Team == local.Team)
		{
			Combat.Career.TeamShotsFired++;
		}

		// The shot that empties the pool still launches below; returning 0 ends the volley.
		if (pool != null && pool.Shots != -1 && (!unlimited || !IsPilot)
			&& (MercsWeapons ? !DrawFromPoolMercs(pool, 1, false) : !DrawFromPool(pool, 1)))
		{
			// Pool empty: every fitting of that ammo class switches off.
			foreach (WeaponSlot candidate in Config.Weapons)
			{
				if (candidate.SlotId / 100 == pool.Class)
				{
					candidate.State = -1;
				}
			}

			result = 0;
		}

		if (p_def.LaunchesShot == 0)
		{
			return result;
		}

		int shot = Shots.FindFree(p_def.ShotType, WeaponDef.Local(p_slot.Type).ShotType);
		if (shot < 0)
		{
			return result;
		}

		Shot s = Shots.g_shots[shot];
		if (!IsPilot)
		{
			UpdateAimDistance();
		}

		s.DefFlags = p_def.Flags;
		s.Age = p_slot.Time;
		s.Lifetime = p_def.Lifetime - p_slot.Time;
		s.Impact = p_def.Impact;
		s.Damage = p_def.DamageFx;
		s.Heat = p_def.ShotHeatFx;
		s.Flags = 1;
		s.Unk0x3c = 0;
		s.Target = p_slot.Target;
		s.TargetKind = p_slot.TargetKind;
		s.Shooter = player.Index;
		s.Weapon = p_slot.Type;

		// Weapons with animated textures restart their animation.
		WeaponDef localDef = WeaponDef.Local(p_slot.Type);
		if ((localDef.Flags & 0x20) != 0)
		{
			for (int anim = 0; anim < 8; ++anim)
			{
				AnimatedTextures.SetAnimFrame(localDef.AnimSlot + anim, 0);
				AnimatedTextures.SetAnimMode(localDef.AnimSlot + anim, 1);
			}
		}

		FixVec titaniumAim = GetMechAimDirection().NormalizeGuarded();
		s.Velocity = new FixVec(titaniumAim.X * p_def.Speed, titaniumAim.Y * p_def.Speed, titaniumAim.Z * p_def.Speed);
		s.Steering = new FixVec(0, -p_def.Gravity * Debris.GravityFx, 0);
		bool missile = Shots.IsMissile(s.Type);
		s.Position = SpawnLaunchFx(s.Object, Shots.LaunchRadius(s), titaniumAim, missile, (p_def.Flags & 0x40) != 0);

		// Native Mercs: machine-gun shots get tracers, and the volley's first shot is flagged for the launch light.
		if (WeaponDef.NativeMercs)
		{
			if (s.Type == 5)
			{
				BulletTracers.Spawn(s.Position.ToFloat(), s.Velocity.ToFloat());
			}

			s.VolleyLight = volleyFirstShot;
		}

		s.Object.Show(true);
		if (IsLocal)
		{
			Shots.LastLocalMissile = missile ? shot : -1;
		}

		return result;
	}

	/// <summary>Mercs pool draw: takes shots from the pool (optionally clamped at zero) and one shot from its current bin, stepping the bin index when the bin is empty. Returns whether shots remain.</summary>
	private bool DrawFromPoolMercs(AmmoPool p_pool, int p_count, bool p_clamp)
	{
		p_pool.Shots -= p_count;
		if (p_clamp && p_pool.Shots < 0)
		{
			p_pool.Shots = 0;
		}

		AmmoBin bin = p_pool.Current >= 0 && p_pool.Current < Config.AmmoBins.Length
			? Config.AmmoBins[p_pool.Current]
			: null;
		// Unlike DrawFromPool, the next bin is Current + 1 rather than read from Items, and the
		// bin loses one shot whatever p_count is.
		if (bin != null && bin.Shots == 0)
		{
			p_pool.ItemIndex++;
			if (p_pool.ItemIndex == p_pool.ItemCount)
			{
				p_pool.ItemIndex--;
			}
			else
			{
				p_pool.Current++;
			}
		}
		else if (bin != null)
		{
			bin.Shots = (short)(bin.Shots - 1);
		}

		// Without clamping, a count below zero still counts as shots remaining.
		return p_pool.Shots != 0;
	}

	/// <summary>GBL anti-missile arming: while the slot is ready, any live enemy missile close to this mech and closing in starts an anti-missile volley.</summary>
	private void AmsUpdateGbl(WeaponSlot p_slot, WeaponDef p_def)
	{
		if (p_slot.State != 1 || Shots.g_shots[0] == null)
		{
			return;
		}

		int side = Combat.PlayerSide(player.Index);
		foreach (Shot shot in Shots.g_shots)
		{
			if (shot == null || shot.Flags == 0 || shot.Object == null || !Shots.IsMissile(shot.Type)
				|| Combat.SameSide(player.Index, shot.Shooter, side))
			{
				continue;
			}

			FixVec toSelf = FixVec.FromUnits(ObjectPosition) - shot.Position;
			if (toSelf.ApproxLength >= 3276865536L)
			{
				continue;
			}

			// A positive dot product means the missile is moving toward this mech; passing or
			// receding missiles are ignored.
			if (FixVec.Dot(shot.Velocity, toSelf) <= 0)
			{
				continue;
			}

			p_slot.State = 2;
			p_slot.Volley = p_def.Volley;
			p_slot.Time = 0;
			p_slot.Target = p_slot.TargetKind = 0;
			DodgeShot(p_slot);
		}
	}

	/// <summary>GBL anti-missile shot: spends 1-5 rounds of ammunition (2 without ammo use), switches the slot off when it runs dry and tries to intercept nearby missiles. Returns the rounds fired.</summary>
	private int AmsSpawnGbl(WeaponSlot p_slot, WeaponDef p_def)
	{
		if (firingObj == null || p_slot.Ammo == 0)
		{
			return 0;
		}

		// Two rounds count against the volley when no ammunition is spent.
		int fired = 2;
		SceneModel.Player local = Combat.PlayerOf(Combat.LocalPlayerId);
		if (IsLocal)
		{
			Combat.Career.ShotsFired++;
		}

		if (local != null && player.Team == local.Team)
		{
			Combat.Career.TeamShotsFired++;
		}

		if (p_slot.Ammo != -1 && (!Combat.Difficulty.UnlimitedAmmo || !IsPilot))
		{
			// Rounds are rolled from 1 to 5 and capped at what the volley still needs, so volley 3
			// with a roll of 5 fires 3. Only one bin shot is spent whatever the roll.
			fired = SimRandom.RandomIntBelow(5) + 1;
			if (p_slot.Volley - fired < 0)
			{
				fired = p_slot.Volley;
			}

			p_slot.Ammo -= fired;
			if (p_slot.Ammo < 0)
			{
				p_slot.Ammo = 0;
			}

			AmmoBin bin = p_slot.Bin >= 0 && p_slot.Bin < Config.AmmoBins.Length ? Config.AmmoBins[p_slot.Bin] : null;
			if (bin != null && bin.Shots != 0)
			{
				bin.Shots--;
			}
			else
			{
				p_slot.BinIndex++;
				if (p_slot.BinCount == p_slot.BinIndex)
				{
					p_slot.BinIndex--;
				}
				else
				{
					p_slot.Bin++;
				}
			}

			if (p_slot.Ammo == 0)
			{
				p_slot.State = -1;
				MissionSpeech.PlayCockpitSound(10, 0);
				// Running dry returns 0 and ends the volley, yet the intercept below still runs.
				fired = 0;
			}
		}

		AmsInterceptGbl();
		return fired;
	}

	/// <summary>Rolls an intercept distance for every live enemy missile near this mech and flags those within it as intercepted.</summary>
	private void AmsInterceptGbl()
	{
		int side = Combat.PlayerSide(player.Index);
		foreach (Shot shot in Shots.g_shots)
		{
			if (shot == null || shot.Flags == 0 || shot.Object == null || !Shots.IsMissile(shot.Type)
				|| Combat.SameSide(player.Index, shot.Shooter, side))
			{
				continue;
			}

			FixVec toSelf = FixVec.FromUnits(ObjectPosition) - shot.Position;
			long distance = toSelf.ApproxLength;
			if (distance >= 3276865536L)
			{
				continue;
			}

			RollAmsDistance(shot, toSelf, distance);
			// AmsDistance is shifted by 16 to the length's fixed-point scale. A zero roll never
			// intercepts.
			if (shot.AmsDistance > 0 && distance <= (long)shot.AmsDistance << 16)
			{
				shot.Flags |= 0x8000;
			}
		}
	}
}
