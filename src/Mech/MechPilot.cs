/*
 * Runs one mech's damage, death, heat and AI maneuver logic. CalculateHeat drives the heat state:
 * it can shut the mech down (PowerState 3), let a shut-down mech restart, or end in DestroyMech or
 * KillMech. DestroyMech first looks for a loaded ammo slot to destroy through DestroyCriticalSlot
 * and calls KillMech only when none is found. KillMech records career and team statistics, sets
 * PlayerFlags bits 2 and 4 so later calls return early, and hides the mech's part-0 shapes.
 * RunManeuver either picks a maneuver (ChooseManeuver, then StartManeuver) or steps the current
 * one and calls EndManeuver; these share the maneuver, maneuverParam, maneuverFlag, maneuverTimer
 * and maneuverEnd fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
	/// <summary>
	/// Kinds 20 and 29 are mapped here directly to 0 and 3. Any other kind above 27 gives -1, and
	/// the rest go to CriticalWeaponPart. For example, kind 28 gives -1 and kind 5 gives 23.
	/// </summary>
	private static int CriticalWeaponPartTitanium(int p_kind)
	{
		if (p_kind == 20)
		{
			return 0;
		}
		if (p_kind == 29)
		{
			return 3;
		}
		if (p_kind > 27)
		{
			return -1;
		}
		return CriticalWeaponPart(p_kind);
	}

	private static int CriticalWeaponPart(int p_kind)
	{
		// Without this flag, kinds 20 and 29 reach the switch's default and give -1.
		if (MechWarriorGames.IsGhostBearsLegacy)
		{
			if (p_kind == 20)
			{
				return 0;
			}
			if (p_kind == 29)
			{
				return 3;
			}
		}
		// Kinds are grouped by range; kinds 21 to 27 map one-to-one onto 29 to 35, that is kind
		// plus 8.
		switch (p_kind)
		{
		case 0:
		case 1:
		case 2:
		case 3:
			return 22;
		case 4:
		case 5:
		case 6:
			return 23;
		case 7:
		case 8:
		case 9:
			return 24;
		case 10:
			return 25;
		case 11:
			return 26;
		case 12:
		case 13:
		case 14:
		case 15:
			return 27;
		case 16:
		case 17:
		case 18:
		case 19:
			return 28;
		case 21:
			return 29;
		case 22:
			return 30;
		case 23:
			return 31;
		case 24:
			return 32;
		case 25:
			return 33;
		case 26:
			return 34;
		case 27:
			return 35;
		default:
			return -1;
		}
	}

	private void CriticalSound(int p_part)
	{
		// The sound effect plays only in PowerState 2, but the spoken report is queued in every
		// state.
		if (PowerState == 2)
		{
			CockpitSound.PlaySoundEffect(SoundIds.Of(208), 100, 64, 5, 80);
		}
		SayCriticalHit(p_part);
	}

	private static void SayCriticalHit(int p_part)
	{
		// The bounds check means a -1 from the part mappings, or any index beyond DamageSpeech,
		// queues no speech.
		if (p_part >= 0 && p_part < DamageSpeech.Length)
		{
			MissionSpeech.QueueSpeech(54, DamageSpeech[p_part], -1, true);
		}
	}

	private void DamageCockpitPanels(bool p_heavy)
	{
		if (IsLocal)
		{
			Cockpit.Current?.DamageCockpitPanels(p_heavy);
		}
	}

	public void DestroyMech(int p_killer)
	{
		// Nothing happens before combat power-up or without a loaded Config.
		if (!Combat.MechPoweredUp || Config == null)
		{
			return;
		}
		// Titanium rule: a slot id above 10000 is matched against the ammo bins. If its bin's pool
		// still has shots, that slot is destroyed instead of the mech and the method returns. Only
		// when no loaded bin is found does the mech die.
		if (WeaponDef.Titanium)
		{
			// With PoolCount 0 the scan stops at once, so the mech goes straight to KillMech.
			for (int i = 0; i < 8 && Config.PoolCount != 0; i++)
			{
				MechSection mechSection = Config.Sections[i];
				// Sections with flag 0x2000 set are skipped, so their ammo cannot save the mech.
				if ((mechSection.Flags & 0x2000) != 0)
				{
					continue;
				}
				for (int j = 0; j < mechSection.SlotCount; j++)
				{
					if (mechSection.Slots[j] <= 10000)
					{
						continue;
					}
					for (int k = 0; k < Config.AmmoBinCount && k < Config.AmmoBins.Length; k++)
					{
						AmmoBin ammoBin = Config.AmmoBins[k];
						// Under Mercs every bin reads pool 0, so one shared pool decides for all
						// bins.
						int pool = (WeaponDef.Mercs ? 0 : ammoBin.Pool);
						if (mechSection.Slots[j] == ammoBin.Id && pool >= 0 && pool < Config.PoolCount && Config.Pools[pool].Shots > 0)
						{
							// DestroyCriticalSlot gets the section as i + 1, a one-based number,
							// and the slot index unchanged.
							DestroyCriticalSlot(p_killer, i + 1, j, false);
							return;
						}
					}
				}
			}
			if (IsLocal)
			{
				MissionSpeech.PlayCockpitSound(0, -1);
			}
			KillMech(p_killer);
			return;
		}
		// Otherwise the ammo is read from the weapon the bin feeds; weapon indices outside 0 to 9
		// count as empty.
		for (int i = 0; i < 8; i++)
		{
			MechSection mechSection = Config.Sections[i];
			if ((mechSection.Flags & 0x2000) != 0)
			{
				continue;
			}
			for (int j = 0; j < mechSection.SlotCount; j++)
			{
				if (mechSection.Slots[j] <= 10000)
				{
					continue;
				}
				for (int k = 0; k < Config.AmmoBinCount && k < Config.AmmoBins.Length; k++)
				{
					AmmoBin ammoBin = Config.AmmoBins[k];
					if (mechSection.Slots[j] != ammoBin.Id)
					{
						continue;
					}
					WeaponSlot weaponSlot = ((ammoBin.Weapon >= 0 && ammoBin.Weapon < 10) ? Config.Weapons[ammoBin.Weapon] : null);
					if (weaponSlot != null && weaponSlot.Ammo > 0)
					{
						DestroyCriticalSlot(p_killer, i + 1, j, false);
						return;
					}
				}
			}
		}
		if (IsLocal)
		{
			MissionSpeech.PlayCockpitSound(0, -1);
		}
		KillMech(p_killer);
	}

	public void KillMech(int p_killer)
	{
		// An invulnerable pilot cannot be killed, and neither can a mech already flagged 2 or 4.
		// This stops one death from being counted twice.
		if (IsPilot && Combat.Difficulty.Invulnerable)
		{
			return;
		}
		int playerFlags = PlayerFlags;
		if ((playerFlags & 2) != 0 || (playerFlags & 4) != 0)
		{
			return;
		}
		// This clears the shared aim when it points at one of this player's shapes with kind bit
		// 0x100, so nothing stays locked on a dead mech.
		if (Combat.AimedShape != null && (Combat.AimedShape.Kind & 0x100) != 0 && Combat.AimedShape.Owner == player.Index)
		{
			Combat.AimedShape = null;
		}
		Combat.ForgetAimed(256, player.Index);
		Killer = p_killer;
		CareerRecord career = Combat.Career;
		// The kill matrix is only updated when both indices are below 8.
		if (Killer >= 0 && Killer < 8 && player.Index < 8)
		{
			career.Kills[Killer, player.Index]++;
		}
		world.ChooseNetworkWinner();
		// PowerState 5 is set by EjectPlayer. In a hostile atmosphere the ejection still ends as
		// outcome 4 and the state drops to 4; otherwise the local outcome is 2.
		if (PowerState == 5)
		{
			if (world.Settings.HostileAtmosphere)
			{
				if (IsLocal)
				{
					career.Outcome = 4;
					MissionSpeech.PlayCockpitSound(32, -1);
				}
				PowerState = 4;
			}
			else if (IsLocal)
			{
				career.Outcome = 2;
				MissionSpeech.PlayCockpitSound(12, -1);
			}
		}
		int side = world.PlayerSide(player.Index);
		bool isMech = Type == 1;
		SceneModel.Player localPlayer = Combat.PlayerOf(Combat.LocalPlayerId);
		// Salvage is captured when the victim is on the local team, or when the local player
		// killed an enemy-side (side 1) mech of Type 1.
		if (localPlayer != null && localPlayer.Team == this.player.Team)
		{
			MercsSalvageCapture.Add(this.player, Config);
		}
		else if (p_killer == Combat.LocalPlayerId && isMech && side == 1)
		{
			MercsSalvageCapture.Add(this.player, Config);
		}
		if (p_killer == Combat.LocalPlayerId)
		{
			if (isMech)
			{
				// When the local player's own mech dies by its own hand (EjectPlayer passes
				// player.Index), KillCount goes down by one instead of up.
				Combat.KillCount += (IsLocal ? (-1) : 1);
				if (side == 0)
				{
					career.DirectFriendlyMechKills++;
				}
				else if (side == 1)
				{
					career.DirectMechKills++;
				}
				else if (side == 2)
				{
					career.DirectNeutralMechKills++;
				}
			}
			else if (side == 0)
			{
				career.DirectFriendlyVehicleKills++;
			}
			else if (side == 1)
			{
				career.DirectVehicleKills++;
			}
			else if (side == 2)
			{
				career.DirectNeutralVehicleKills++;
			}
		}
		// 5120 is 0x1400. When either bit is set, this kill is counted in the general counters
		// whoever the killer was.
		if ((PlayerFlags & 5120) != 0)
		{
			if (isMech)
			{
				if (side == 0)
				{
					career.FriendlyMechKills++;
				}
				else if (side == 1)
				{
					career.MechKills++;
				}
				else if (side == 2)
				{
					career.NeutralMechKills++;
				}
			}
			else if (side == 0)
			{
				career.FriendlyVehicleKills++;
			}
			else if (side == 1)
			{
				career.VehicleKills++;
			}
			else if (side == 2)
			{
				career.NeutralVehicleKills++;
			}
		}
		SceneModel.Player localTeamPlayer = Combat.PlayerOf(Combat.LocalPlayerId);
		if (localTeamPlayer != null && localTeamPlayer.Team == this.player.Team)
		{
			if (PowerState == 5)
			{
				career.WingmenEjected++;
			}
			else
			{
				career.WingmenLost++;
			}
		}
		// Only deaths on side 1 are announced, with a sound chosen by Type; other Types stay
		// silent.
		if (side == 1)
		{
			switch (Type)
			{
			case 1:
				MissionSpeech.PlayCockpitSound(21, -1);
				break;
			case 2:
			case 4:
				MissionSpeech.PlayCockpitSound(22, -1);
				break;
			case 3:
				MissionSpeech.PlayCockpitSound(25, -1);
				break;
			case 5:
			case 8:
				MissionSpeech.PlayCockpitSound(23, -1);
				break;
			}
		}
		// Setting bits 2 and 4 makes KillMech and CalculateHeat return early on later calls.
		PlayerFlags |= 6;
		stateTime = 0;
		// An ejected pilot keeps PowerState 5; every other death ends in state 4.
		if (PowerState != 5 || !IsPilot)
		{
			PowerState = 4;
		}
		ResetAI();
		// A dead team leader is replaced, and goals that pointed at the old leader are moved to
		// the new one.
		if (world.TeamLeader(this.player.Team) == this.player.Index)
		{
			int newLeader = StarOrders.ChooseTeamLeader(this.player.Team);
			StarOrders.RetargetGoals(this.player.Team, this.player.Index, newLeader);
		}
		if (!IsLocal && world.TeamLeader(this.player.Team) == Combat.LocalPlayerId)
		{
			StarOrders.SayLancemateReport(6, this.player.Slot);
		}
		foreach (CollisionShape partShape in partShapes)
		{
			// Only part-0 shapes with a mesh are hidden and taken out of collision.
			if (partShape.PartId != 0 || (UnityEngine.Object)partShape.Mesh == (UnityEngine.Object)null)
			{
				continue;
			}
			foreach (Renderer item in PartRenderers(partShape.Mesh))
			{
				item.enabled = false;
			}
			ShapeCollision.Disable(partShape);
		}
	}

	public void EjectPlayer(bool p_eject)
	{
		// Mechs already dead (4) or ejected (5) are ignored. Ejection is refused in a hostile
		// atmosphere, and the mech is killed either way with itself as the killer.
		if (PowerState != 4 && PowerState != 5)
		{
			if (p_eject && IsPilot)
			{
				if (!world.Settings.HostileAtmosphere)
				{
					PowerState = 5;
					if (IsLocal)
					{
						CockpitSound.PlaySoundEffect(SoundIds.Of(197), 100, 64, 5, 50);
					}
				}
				else if (IsLocal)
				{
					MissionSpeech.PlayCockpitSound(32, -1);
				}
			}
			KillMech(player.Index);
		}
	}

	private void CalculateHeat()
	{
		int playerFlags = PlayerFlags;
		if ((playerFlags & 2) != 0 || (playerFlags & 4) != 0)
		{
			return;
		}
		// If the difficulty turns heat tracking off, the pilot's heat is zeroed and the rest of
		// the heat logic is skipped.
		if (!Combat.Difficulty.HeatTracking && IsPilot)
		{
			Heat = 0;
			DeltaHeat = 0;
			return;
		}
		// Shutdown doubles cooling through the shift. For example, Cooling 100 and Delta 10 remove
		// 1000 per call, or 2000 while shut down.
		int coolingShift = ((PowerState == 3) ? 1 : 0);
		int cooled = Cooling * SimClock.Delta << coolingShift;
		int heatChange = DeltaHeat - cooled;
		Heat += heatChange;
		if (Heat < 0)
		{
			Heat = 0;
		}
		// Heat is fixed point with 16 fractional bits, so Heat 0x500000 gives heatLevel 80.
		int heatLevel = Heat >> 16;
		// The automatic shutdown comes more than 1086 ticks after the overheat bit 4 was set, and
		// only while bit 8 is clear.
		if ((Flags & 4) != 0 && (Flags & 8) == 0 && PowerState != 3 && SimClock.Current - stateTime > 1086)
		{
			PowerState = 3;
			stateTime = SimClock.Current;
			if (IsLocal)
			{
				MissionSpeech.PlayCockpitSound(13, -1);
			}
		}
		// Above level 100 the mech dies. With bit 8 set, each call has a random chance of
		// DestroyMech. With Delta 20 the first roll is below 3 out of 66, and the second passes
		// one time in three. Without bit 8 the mech dies once the time since stateTime passes the
		// limit.
		if (heatLevel > 100)
		{
			if (IsPilot && Combat.Difficulty.Invulnerable)
			{
				return;
			}
			if ((Flags & 8) != 0)
			{
				if (SimRandom.RandomIntBelow(4000 / (SimClock.Delta * 3)) < 3 && SimRandom.RandomIntBelow(3) == 0)
				{
					DestroyMech(player.Index);
				}
			}
			else if (SimClock.Current - stateTime > (WeaponDef.Mercs ? 3620 : 4525))
			{
				KillMech(player.Index);
			}
		}
		else if (heatLevel > 80)
		{
			// The first crossing of level 80 sets bit 4 and restarts stateTime, which starts the
			// delay toward shutdown. Bit 0x1000 makes the warning play only once per overheat.
			if ((Flags & 4) == 0)
			{
				stateTime = SimClock.Current;
				Flags |= 4;
				if ((Flags & 0x1000) == 0 && IsLocal)
				{
					Flags |= 4096;
					MissionSpeech.PlayCockpitSound(3, -1);
					CockpitSound.PlaySoundEffect(SoundIds.Of(233), 100, 64, 5, 80);
				}
			}
		}
		else if (heatLevel > 65)
		{
			// Between levels 65 and 80, a single critical-heat warning plays while heat is still
			// rising.
			if (IsLocal && !Combat.CriticalHeatWarned && heatChange > 0)
			{
				Combat.CriticalHeatWarningTime = SimClock.Current;
				Combat.CriticalHeatWarned = true;
				MissionSpeech.PlayCockpitSound(0, -1);
			}
		}
		else if ((Flags & 4) != 0)
		{
			// Below level 65 a shut-down mech restarts after 724 ticks in shutdown; a set bit 8 is
			// cleared together with bit 4.
			if (PowerState == 3 && SimClock.Current - stateTime > 724)
			{
				Flags &= -5;
				PowerState = 0;
			}
			if ((Flags & 8) != 0)
			{
				Flags &= -9;
				Flags &= -5;
			}
		}
		else
		{
			// The warning is re-armed after 724 ticks (under Mercs only below level 40), and
			// clearing bit 0x1000 lets the next overheat announce again.
			if (Combat.CriticalHeatWarned && SimClock.Current - Combat.CriticalHeatWarningTime > 724 && IsLocal && (!WeaponDef.Mercs || heatLevel < 40))
			{
				Combat.CriticalHeatWarned = false;
			}
			Flags &= -4097;
		}
	}

	/// <summary>
	/// Every mech not flagged 0x100 whose centre is within its Radius plus p_radius (both fixed
	/// point) takes rate times Delta on each section. Section 1 gets half of that, and a mech in
	/// PowerState 4 takes double. This variant uses the exact Length.
	/// </summary>
	public static void DamageMechsInRadiusTitanium(int p_owner, FixVec p_at, long p_radius, int p_rate)
	{
		IReadOnlyList<MechPilot> mechs = Combat.Mechs;
		int index = mechs.Count;
		while (index-- > 0)
		{
			MechPilot mechPilot = mechs[index];
			if (!((UnityEngine.Object)mechPilot == (UnityEngine.Object)null) && (mechPilot.Flags & 0x100) == 0 && (FixVec.FromUnits(mechPilot.ObjectPosition) - p_at).Length < ((long)mechPilot.Radius << 16) + p_radius)
			{
				long damage = (long)SimClock.Delta * (long)p_rate;
				if (mechPilot.PowerState == 4)
				{
					damage *= 2;
				}
				int sectionDamage = FloatToInt(damage);
				mechPilot.ApplyDamage(p_owner, FloatToInt(damage / 2), 1);
				for (int i = 2; i <= 8; i++)
				{
					mechPilot.ApplyDamage(p_owner, sectionDamage, i);
				}
			}
		}
	}

	/// <summary>
	/// Works like DamageMechsInRadius, but also adds p_heatRate times Delta to each hit mech's
	/// DeltaHeat.
	/// </summary>
	public static void DamageMechsInRadiusGbl(int p_owner, FixVec p_at, long p_radius, int p_rate, int p_heatRate)
	{
		IReadOnlyList<MechPilot> mechs = Combat.Mechs;
		int index = mechs.Count;
		while (index-- > 0)
		{
			MechPilot mechPilot = mechs[index];
			if (!((UnityEngine.Object)mechPilot == (UnityEngine.Object)null) && (mechPilot.Flags & 0x100) == 0 && (FixVec.FromUnits(mechPilot.ObjectPosition) - p_at).ApproxLength < ((long)mechPilot.Radius << 16) + p_radius)
			{
				long damage = (long)p_rate * (long)SimClock.Delta;
				if (mechPilot.PowerState == 4)
				{
					damage *= 2;
				}
				int sectionDamage = FloatToInt(damage);
				mechPilot.ApplyDamage(p_owner, sectionDamage >> 2, 1);
				for (int i = 2; i <= 8; i++)
				{
					mechPilot.ApplyDamage(p_owner, sectionDamage, i);
				}
				mechPilot.DeltaHeat += FloatToInt((long)p_heatRate * (long)SimClock.Delta);
			}
		}
	}

	/// <summary>
	/// The distance test uses ApproxLength, and section 1 takes a quarter of the damage
	/// (sectionDamage &gt;&gt; 2) while sections 2 to 8 take the full amount.
	/// </summary>
	public static void DamageMechsInRadius(int p_owner, FixVec p_at, long p_radius, int p_rate)
	{
		IReadOnlyList<MechPilot> mechs = Combat.Mechs;
		int index = mechs.Count;
		while (index-- > 0)
		{
			MechPilot mechPilot = mechs[index];
			if (!((UnityEngine.Object)mechPilot == (UnityEngine.Object)null) && (mechPilot.Flags & 0x100) == 0)
			{
				FixVec offset = FixVec.FromUnits(mechPilot.ObjectPosition) - p_at;
				long reach = ((long)mechPilot.Radius << 16) + p_radius;
				if (offset.ApproxLength < reach)
				{
					long damage = (long)p_rate * (long)SimClock.Delta;
					if (mechPilot.PowerState == 4)
					{
						damage *= 2;
					}
					int sectionDamage = FloatToInt(damage);
					mechPilot.ApplyDamage(p_owner, sectionDamage >> 2, 1);
					for (int i = 2; i <= 8; i++)
					{
						mechPilot.ApplyDamage(p_owner, sectionDamage, i);
					}
				}
			}
		}
	}

	/// <summary>
	/// Values in int range pass through unchanged; any value outside it, positive or negative,
	/// returns int.MinValue.
	/// </summary>
	private static int FloatToInt(long p_value)
	{
		if (p_value <= int.MaxValue && p_value >= int.MinValue)
		{
			return (int)p_value;
		}
		return int.MinValue;
	}

	private void RunManeuver(int p_target)
	{
		bool done = false;
		// While a maneuver is active, it is stepped each call. When none is active (-1), a new one
		// is chosen and started.
		if (maneuver != -1)
		{
			switch (maneuver)
			{
			case 0:
				BrakeFall();
				DoManeuverStupid(p_target);
				break;
			case 1:
				// Every 543 ticks the flank point is re-placed. The place count on the goal mech
				// (slot maneuverParam / 2) is released and then taken again, so other flankers
				// spread out. The place is chosen only once, on the first pass, because
				// StartManeuver sets maneuverFlag to -1.
				if (maneuverTimer <= SimClock.Current)
				{
					ReleaseNavPoints();
					MechPilot mechPilot = MechAt(AiGoal & 0xFF);
					if ((UnityEngine.Object)mechPilot != (UnityEngine.Object)null && maneuverParam != 0)
					{
						mechPilot.placesTaken[maneuverParam / 2]--;
					}
					maneuverTimer = SimClock.Current + 543;
					if (maneuverFlag == -1)
					{
						maneuverParam = ChooseFlankPlace();
						maneuverFlag = 0;
					}
					PlaceOffsetNav(AiGoal, maneuverParam, 15000);
					if ((UnityEngine.Object)mechPilot != (UnityEngine.Object)null)
					{
						mechPilot.placesTaken[maneuverParam / 2]++;
					}
				}
				BrakeFall();
				DoManeuverBehind(p_target);
				break;
			case 2:
				BrakeFall();
				if (DoManeuverAchick(p_target))
				{
					done = true;
				}
				break;
			case 3:
				BrakeFall();
				if (DoManeuverAchick(p_target))
				{
					done = true;
				}
				if (!AvoidObstacles())
				{
					// The weave adds a turn bias whose sign flips every 543 ticks.
					Steering["turn"] += maneuverParam * 29491200;
				}
				if (maneuverTimer <= SimClock.Current)
				{
					maneuverParam = -maneuverParam;
					maneuverTimer = SimClock.Current + 543;
				}
				break;
			case 4:
				if (DoManeuverAjmpin(p_target))
				{
					done = true;
				}
				break;
			case 11:
				if (DoManeuverSprint(p_target))
				{
					done = true;
				}
				break;
			case 5:
				if (DoManeuverAdfa(p_target) || JumpFuel <= 0)
				{
					done = true;
				}
				break;
			case 6:
				if (DoManeuverKama(p_target))
				{
					done = true;
				}
				break;
			case 7:
				BrakeFall();
				if (DoManeuverWchick(p_target))
				{
					done = true;
				}
				break;
			case 8:
				BrakeFall();
				if (DoManeuverWbackp(p_target))
				{
					done = true;
				}
				break;
			case 9:
				if (DoManeuverWpeek(p_target))
				{
					done = true;
				}
				break;
			case 10:
				DoManeuverAvoid(p_target);
				break;
			case 12:
				BrakeFall();
				if (DoManeuverCircle(p_target))
				{
					done = true;
				}
				break;
			}
			// When a moving AI is out of ammo, it queues a jump (4) with maneuverFlag 1, so
			// ChooseManeuver follows it with 5. Otherwise it queues 6, or -2 to retreat; skill
			// flag 5 is needed for 6.
			if (topSpeed != 0 && IsOutOfAmmo() && !controlsJets && maneuver != 6 && AiState != 4)
			{
				if (SimRandom.RandomIntBelow(4) != 0 && lastManeuver != 5 && CanJump(40))
				{
					nextManeuver = 4;
					maneuverFlag = 1;
				}
				else
				{
					nextManeuver = ((SimRandom.RandomIntBelow(2) != 0) ? 6 : (-2));
					if (!skillFlags[5])
					{
						nextManeuver = -2;
					}
				}
			}
			if (Type == 1 && IsStuck())
			{
				done = true;
			}
			// A maneuver ends when its end time passes, a Type 1 mech is stuck, or another
			// maneuver is queued.
			if (maneuverEnd != 0 && maneuverEnd <= SimClock.Current)
			{
				done = true;
			}
			if (nextManeuver != 0)
			{
				done = true;
			}
			if (done)
			{
				EndManeuver();
			}
		}
		else
		{
			maneuver = ChooseManeuver();
			if (maneuver != -1)
			{
				StartManeuver();
			}
		}
	}

	private void InitializeManeuvers()
	{
		maneuver = -1;
		lastManeuver = -1;
		nextManeuver = 0;
		avoidShape = null;
		avoidSide = 0;
		probeScale = 1;
		nextAvoidCheck = 0;
		Array.Clear(placesTaken, 0, placesTaken.Length);
		// Piloting is clamped to 1 through 4, and a lower value enables more skill flags. For
		// example, piloting 2 sets flags 0, 1 and 2 but not 5.
		if (piloting < 1 || piloting > 4)
		{
			piloting = 1;
		}
		skillFlags[0] = piloting <= 3;
		skillFlags[1] = piloting <= 3;
		skillFlags[2] = piloting <= 2;
		skillFlags[3] = Type == 1 && piloting <= 5;
		skillFlags[4] = piloting <= 4;
		skillFlags[5] = Type == 1 && piloting <= 1;
		skillFlags[6] = piloting <= 5;
		if (MechWarriorGames.IsGhostBearsLegacy)
		{
			if (gblManeuvers == null)
			{
				gblManeuvers = ((Type == 1) ? ((Config != null && Config.Tons == 1) ? ManeuverTables[8] : ManeuverTables[0]) : GblStupidTable);
			}
			if (gblAvoidRange == 0)
			{
				gblAvoidRange = 15000;
			}
		}
		if (WeaponDef.Mercs && mercsAvoidRange == 0)
		{
			mercsAvoidRange = 15000;
		}
	}

	private int ChooseManeuver()
	{
		int choice;
		// The table is picked by Type 1 to 8 (table 1 for any other Type). One-ton configs use
		// table 8, and a Ghost Bears Legacy override replaces both.
		ManeuverTable maneuverTable = ((Type >= 1 && Type <= 8) ? ManeuverTables[Type - 1] : ManeuverTables[1]);
		if (Config != null && Config.Tons == 1)
		{
			maneuverTable = ManeuverTables[8];
		}
		if (MechWarriorGames.IsGhostBearsLegacy && gblManeuvers != null)
		{
			maneuverTable = gblManeuvers;
		}
		do
		{
			SetTarget(S16(AiTarget));
			// A queued -2 switches to AI state 4 and returns -1, so RunManeuver starts nothing.
			// Any other queued id is returned as it is.
			if (nextManeuver != 0)
			{
				choice = -1;
				if (nextManeuver == -2)
				{
					SetAIState(4, S16(AiGoal), false);
					AiFlags = 1;
				}
				else
				{
					choice = nextManeuver;
				}
				nextManeuver = 0;
				break;
			}
			if (Type == 1)
			{
				if (IsStuck())
				{
					choice = 10;
					break;
				}
				// A goal without bit 0x200 gets maneuver 0 at once.
				if ((AiGoal & 0x200) == 0)
				{
					choice = 0;
					break;
				}
				if (CanJump(20) && skillFlags[1] && IsBelowHiddenTarget() && HasLineToTarget(Target.Position.y))
				{
					choice = ((lastManeuver == 0) ? 9 : 0);
					if (choice == 0 && SimRandom.RandomIntBelow(2) != 0)
					{
						choice = 8;
					}
					break;
				}
			}
			int row;
			if (lastManeuver == -1)
			{
				// The first maneuver is a random row, leaving out the last FollowOnly rows.
				// Afterwards, the row for the last maneuver (row 0 if missing) lists entry [1]
				// follow-ons from entry [2] on. For example, row {2, 3, 0, 4, 7} picks 0, 4 or 7.
				row = SimRandom.RandomIntBelow(maneuverTable.Count - maneuverTable.FollowOnly);
				choice = maneuverTable.Entries[row][0];
			}
			else
			{
				row = FindManeuver(maneuverTable, lastManeuver);
				if (row == -1)
				{
					row = 0;
				}
				choice = maneuverTable.Entries[row][2 + SimRandom.RandomIntBelow(maneuverTable.Entries[row][1])];
			}
			// Filters on the choice: a jump queued by the out-of-ammo path is followed by 5.
			// Maneuver 4 needs jump ability (a -1 here loops and draws again) and a bearing within
			// torso twist. Maneuver 3 needs a twist of at least 655360, and 5 cannot start on the
			// ground.
			if (lastManeuver == 4 && maneuverFlag == 1)
			{
				choice = 5;
				break;
			}
			if (choice == 4 && (!CanJump(20) || !skillFlags[1]))
			{
				choice = -1;
			}
			if (choice == 4 && GetTargetBearing() > maxTorsoTwist)
			{
				choice = 0;
			}
			if (choice == 3 && maxTorsoTwist < 655360)
			{
				choice = 2;
			}
			if (choice == 5 && onGround)
			{
				choice = 0;
			}
		}
		while (choice == -1);
		return choice;
	}

	private static int FindManeuver(ManeuverTable p_table, int p_id)
	{
		for (int i = 0; i < p_table.Count; i++)
		{
			if (p_table.Entries[i][0] == p_id)
			{
				return i;
			}
		}
		return -1;
	}

	private void StartManeuver()
	{
		AiGoal = AiTarget;
		maneuverTimer = 0;
		maneuverParam = (maneuverFlag = (lastTargetDistance = 0));
		controlsJets = false;
		// Maneuvers without their own timer last 9050 ticks.
		maneuverEnd = SimClock.Current + 9050;
		switch (maneuver)
		{
		case 0:
			// This gives 8 to 12 steps of 181 ticks, so 1448 to 2172 ticks.
			maneuverEnd = (SimRandom.RandomIntBelow(5) + 8) * 181 + SimClock.Current;
			break;
		case 1:
			maneuverEnd = SimClock.Current + 3620;
			maneuverFlag = -1;
			break;
		case 3:
			maneuverParam = ((SimRandom.RandomIntBelow(2) != 0) ? 1 : (-1));
			break;
		case 4:
			Steering["throttle"] = 0;
			Steering["turn"] = 0;
			controlsJets = true;
			SetJumpJets(on: true);
			maneuverEnd = SimClock.Current + 905;
			break;
		case 11:
			Steering["turn"] = 0;
			controlsJets = true;
			if (maneuverParam == 0 || maneuverParam == 2)
			{
				Steering["jumpjet_fire_left"] = 1;
			}
			else
			{
				Steering["jumpjet_fire_forward"] = 1;
			}
			SetJumpJets(on: true);
			maneuverEnd = SimClock.Current + 362;
			break;
		case 5:
			GetClosingRate();
			controlsJets = true;
			break;
		case 8:
			// This gives 10 to 20 steps of 181, so 1810 to 3620 ticks of reversing.
			maneuverEnd = (SimRandom.RandomIntBelow(11) + 10) * 181 + SimClock.Current;
			Steering["reverse"] = 1;
			break;
		case 7:
			if (Target.Distance < 4000)
			{
				PlaceOffsetNav(player.Index | 0x200, (SimRandom.RandomIntBelow(2) != 0) ? 4 : 12, 10000);
			}
			else
			{
				PlaceOffsetNav(player.Index | 0x200, (SimRandom.RandomIntBelow(2) != 0) ? 3 : 15, 10000);
			}
			break;
		case 9:
			maneuverParam = 0;
			Steering["turn"] = 0;
			controlsJets = true;
			break;
		case 10:
			// The first avoid, or one after a collision, reverses for 1448 ticks; a repeat avoid
			// with no collision only steers, for 724 ticks.
			if (CollisionTicks == 0 || lastManeuver != 10 || CollidedWith != -1)
			{
				Steering["reverse"] = 1;
				maneuverEnd = SimClock.Current + 1448;
			}
			else
			{
				maneuverEnd = SimClock.Current + 724;
			}
			break;
		case 12:
			maneuverEnd = SimClock.Current + 18100;
			PlacePatrolNavs();
			break;
		}
	}

	/// <summary>
	/// EndManeuver undoes what each case set up: nav points, place counts, jump jets and steering
	/// inputs. It then restores AiTarget from AiGoal so the next choice starts from the real goal.
	/// </summary>
	private void EndManeuver()
	{
		switch (maneuver)
		{
		case 1:
			ReleaseNavPoints();
			if ((AiGoal & 0x200) != 0)
			{
				MechPilot mechPilot = MechAt(AiGoal & 0xFF);
				if ((UnityEngine.Object)mechPilot != (UnityEngine.Object)null)
				{
					mechPilot.placesTaken[maneuverParam / 2]--;
				}
			}
			break;
		case 4:
			SetJumpJets(on: false);
			break;
		case 11:
			Steering["jumpjet_fire_forward"] = 0;
			Steering["jumpjet_fire_backward"] = 0;
			Steering["jumpjet_fire_left"] = 0;
			Steering["jumpjet_fire_right"] = 0;
			SetJumpJets(on: false);
			break;
		case 5:
			SetJumpJets(on: false);
			Steering["jumpjet_fire_forward"] = 0;
			Steering["jumpjet_fire_backward"] = 0;
			break;
		case 8:
		case 10:
			Steering["reverse"] = 0;
			break;
		case 7:
		case 12:
			ReleaseNavPoints();
			break;
		case 9:
			SetJumpJets(on: false);
			break;
		}
		// Jets are switched off after every maneuver, whatever case ran.
		SetJumpJets(on: false);
		lastManeuver = maneuver;
		maneuver = -1;
		maneuverTimer = (maneuverEnd = 0);
		AiTarget = AiGoal;
		maneuverFlag = (maneuverParam = 0);
		SetTarget(S16(AiGoal));
	}

	private void PlaceOffsetNav(int p_target, int p_direction, int p_distance)
	{
		GetOffsetPoint(p_target, p_direction, out var p_x, out var p_z, out var p_y, S16(p_distance));
		int navIndex = world.AddNavPoint(player.Index, p_x, p_y, p_z);
		if (navIndex != -1)
		{
			// The nav point is tagged with flag 1 and owner player.Index | 0x200, so
			// ReleaseNavPoints can find it later.
			world.Navs[navIndex].Flags |= 1;
			world.Navs[navIndex].Owner = player.Index | 0x200;
			AdvanceNavTarget(256);
		}
	}

	private void GetOffsetPoint(int p_target, int p_direction, out int p_x, out int p_z, out int p_y, int p_distance)
	{
		// The low byte of p_target is an index, and bits 0xF00 choose the kind: 512 for a mech,
		// 1024 for a thing. Any other kind leaves all outputs at 0.
		int p_index = p_target & 0xFF;
		p_x = (p_y = (p_z = 0));
		// A ProbeDirections entry divides the distance, and 0 means no offset on that axis.
		int offsetX = ((ProbeDirections[p_direction, 0] != 0) ? (p_distance / ProbeDirections[p_direction, 0]) : 0);
		int offsetZ = ((ProbeDirections[p_direction, 1] != 0) ? (p_distance / ProbeDirections[p_direction, 1]) : 0);
		FixVec point;
		switch (p_target & 0xF00)
		{
		case 512:
		{
			MechPilot mechPilot = MechAt(p_index);
			if (mechPilot == null)
			{
				return;
			}
			// p_y receives the mech's heading, and the offset is rotated by that heading.
			p_y = mechPilot.heading;
			long sin = Fixed.Sin(mechPilot.heading);
			long cos = Fixed.Cos(mechPilot.heading);
			point = FixVec.FromUnits(mechPilot.ObjectPosition) + new FixVec((long)offsetX * cos + (long)offsetZ * sin, 0L, (long)offsetZ * cos - (long)offsetX * sin);
			break;
		}
		case 1024:
		{
			Transform transform = world.ThingObject(p_index);
			if (transform == null)
			{
				// A thing without a transform uses its raw position plus an unrotated offset, and
				// its p_y is 0.
				Vector3Int vector3Int = world.ThingPosition(p_index);
				p_x = vector3Int.x;
				p_z = vector3Int.z;
				p_y = 0;
				if (ProbeDirections[p_direction, 0] != 0)
				{
					p_x += p_distance / ProbeDirections[p_direction, 0];
				}
				if (ProbeDirections[p_direction, 1] != 0)
				{
					p_z += p_distance / ProbeDirections[p_direction, 1];
				}
				return;
			}
			SimPose simPose = SimNodes.World(transform);
			point = simPose.Translation + simPose.Rotate(FixVec.FromUnits(offsetX, 0L, offsetZ));
			break;
		}
		default:
			return;
		}
		// This converts from 16.16 fixed point back to whole units.
		p_x = (int)(point.X / 65536);
		p_z = (int)(point.Z / 65536);
	}

	private bool IsSharpTurn(int p_turn)
	{
		// Turns beyond ±327680 (5.0 in 16.16) count as sharp, and a stopped mech is given throttle
		// 102 so it keeps moving as it turns.
		if (p_turn > 327680 || p_turn < -327680)
		{
			if (Steering["throttle"] == 0)
			{
				Steering["throttle"] = 102;
			}
			return true;
		}
		return false;
	}

	private void DoManeuverStupid(int p_target)
	{
		SetTarget(p_target);
		int bearing;
		if (AvoidObstacles())
		{
			bearing = GetTargetBearing();
		}
		else
		{
			Steering["throttle"] = GetApproachThrottle(WeaponDef.Mercs ? mercsAvoidRange : 15000);
			bearing = SteerToTarget();
			IsSharpTurn(bearing);
		}
		// The mech switches to avoid (10) when close. The distance is 4500, or the smaller of
		// mercsAvoidRange and 4500 under Mercs, or gblAvoidRange when Ghost Bears Legacy sets it
		// above 15000.
		if ((WeaponDef.Mercs ? Target.Distance < Math.Min(mercsAvoidRange, 4500) : (MechWarriorGames.IsGhostBearsLegacy && gblAvoidRange > 15000) ? (Target.Distance < gblAvoidRange) : (Target.Distance < 4500)))
		{
			nextManeuver = 10;
		}
		RunAIWeapons(bearing);
		JumpToTurn();
	}

	private void DoManeuverBehind(int p_target)
	{
		// Weapons aim at the goal mech while steering follows the nav target. Phase 0 approaches
		// to 4000; stopping with the goal more than 327680 off the bearing switches to phase 1,
		// which turns to face it; phase 0 resumes beyond 4500.
		SetTarget(S16(AiGoal));
		int targetBearing = GetTargetBearing();
		RunAIWeapons(targetBearing);
		if (maneuverFlag == 0)
		{
			SetTarget(S16(AiTarget));
			if (!AvoidObstacles())
			{
				SteerToTarget();
				Steering["throttle"] = GetApproachThrottle(4000);
			}
			if (Steering["throttle"] == 0 && Math.Abs(targetBearing) > 327680)
			{
				maneuverFlag = 1;
			}
			JumpToTurn();
		}
		if (maneuverFlag == 1)
		{
			targetBearing = ((!AvoidObstacles()) ? SteerToTarget() : GetTargetBearing());
			if (!IsSharpTurn(targetBearing))
			{
				Steering["throttle"] = 0;
			}
			else
			{
				JumpToTurn();
			}
			SetTarget(S16(AiTarget));
			if (Target.Distance > 4500)
			{
				maneuverFlag = 0;
			}
		}
	}

	private bool DoManeuverAchick(int p_target)
	{
		SetTarget(p_target);
		int targetBearing;
		if (!AvoidObstacles())
		{
			targetBearing = SteerToTarget();
			Steering["throttle"] = GetApproachThrottle(5500);
		}
		else
		{
			targetBearing = GetTargetBearing();
		}
		RunAIWeapons(targetBearing);
		// The closing rate is scaled against 500000 and clamped to at least 65536, or 1.0. At 1.0
		// the maneuver ends within 8000 units, and at 2.0 within 16000.
		long closing = FixedDiv16(GetClosingRate() << 16, 500000L);
		if (closing < 65536)
		{
			closing = 65536L;
		}
		bool closeEnough = ((long)Target.Distance << 16) <= closing * 8000;
		JumpToTurn();
		return closeEnough;
	}

	private bool DoManeuverKama(int p_target)
	{
		SetTarget(p_target);
		// Steering ignores avoidance when the shape being avoided is the target itself, so the ram
		// continues. Self-destruct triggers at a range of 2000 or less.
		if (!AvoidObstacles() || object.ReferenceEquals(GetTargetShape(p_target), avoidShape))
		{
			SteerToTarget();
			Steering["throttle"] = GetApproachThrottle(0);
		}
		if (Target.Range <= 2000)
		{
			Steering["self_destruct"] = 1;
			return true;
		}
		return false;
	}

	private bool DoManeuverWbackp(int p_target)
	{
		SetTarget(p_target);
		int targetBearing = SteerToTarget();
		RunAIWeapons(targetBearing);
		// This maneuver ends on any collision; throttle is held at 1024 throughout.
		bool result = CollisionTicks != 0;
		Steering["throttle"] = 1024;
		JumpToTurn();
		return result;
	}

	private bool DoManeuverWchick(int p_target)
	{
		SetTarget(S16(AiGoal));
		int targetBearing = GetTargetBearing();
		RunAIWeapons(targetBearing);
		SetTarget(S16(AiTarget));
		if (!AvoidObstacles())
		{
			Steering["throttle"] = GetApproachThrottle(3000);
			SteerToTarget();
		}
		JumpToTurn();
		// This maneuver ends once the mech is within 3000 of its nav target.
		return Target.Distance <= 3000;
	}
}
