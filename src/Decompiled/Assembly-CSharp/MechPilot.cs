/*
 * Runs the damage and part model of one mech and takes pilot commands for it. Most commands only
 * set request fields; a few act at once. BuildPartShapes builds one collision shape per model part
 * and fills partByTransform, which every part lookup reads. Part lookups find nothing until it has
 * run. Damage flows from ApplyDamage to ApplyDamageHere, which spends armor, then internal
 * structure. It then rolls critical hits through DestroyCriticalSlot or its Titanium variant and
 * escalates to DestroySection, which cascades to dependent sections. It blows model parts off
 * through Debris and records them in releasedParts so later searches skip them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class MechPilot : MonoBehaviour, ICockpitMech
{
	/// <summary>
	/// Without network rules the global Combat.AutoEject setting decides. With them, only a mech
	/// flown by the pilot can auto-eject, using its own per-mech flag.
	/// </summary>
	private bool AutoEjects
	{
		get
		{
			if (!Combat.NetRules)
			{
				return Combat.AutoEject;
			}
			return IsPilot && autoEject;
		}
	}

	public static bool MascEngaged
	{
		// False when there is no local mech.
		get
		{
			if (Combat.LocalMech != null)
			{
				return Combat.LocalMech.mascEngaged;
			}
			return false;
		}
	}

	/// <summary>
	/// PowerUp through FeetToTorso only record a request in a field. Eject, ResetTargeting,
	/// SetWeaponGroup, ToggleAms, AutoEject and StarOrder act immediately. p_arg is read only by
	/// the last three that take an argument.
	/// </summary>
	public void RunCommand(PilotCommand p_command, int p_arg)
	{
		switch (p_command)
		{
		case PilotCommand.PowerUp:
			powerRequest = 1;
			break;
		case PilotCommand.PowerDown:
			powerRequest = -1;
			break;
		case PilotCommand.Jettison:
			jettisonRequested = true;
			break;
		case PilotCommand.ToggleMasc:
			toggleMascRequested = true;
			break;
		case PilotCommand.PunchInAutoHeading:
			punchInRequested = true;
			break;
		case PilotCommand.OverrideShutdown:
			overrideShutdownRequested = true;
			break;
		case PilotCommand.FeetToTorso:
			feetToTorso = true;
			break;
		case PilotCommand.Eject:
			EjectPlayer(true);
			break;
		case PilotCommand.ResetTargeting:
			// ORs in bit 4096 and keeps the other bits of the id.
			Target.Id |= 4096;
			break;
		case PilotCommand.SetWeaponGroup:
			SetSelectedWeaponGroup(this, p_arg);
			break;
		case PilotCommand.ToggleAms:
			ToggleAms(this);
			break;
		case PilotCommand.AutoEject:
			// Under network rules the choice is stored on this mech, where AutoEjects reads it
			// back. Otherwise it changes the global setting. Any nonzero p_arg means on.
			if (Combat.NetRules)
			{
				autoEject = p_arg != 0;
			}
			else
			{
				Combat.AutoEject = p_arg != 0;
			}
			break;
		case PilotCommand.StarOrder:
			// p_arg packs two values: the low 8 bits, and bits 8-15 read as a signed byte.
			// Example: 0xFE03 gives 3 and (sbyte)0xFE = -2.
			StarOrders.RunOrderFor(this, p_arg & 0xFF, (sbyte)(p_arg >> 8));
			break;
		}
	}

	private void FireJumpJetEffects()
	{
		// Objects 6 and 7 each get a launch effect. firingObj and jetObj end up on the last one
		// present, and no sound plays when both are missing.
		Transform jetObj = null;
		for (int j = 6; j <= 7; j++)
		{
			if (!(objects[j] == null))
			{
				jetObj = objects[j];
				firingObj = jetObj;
				Effects.SpawnLaunchEffect(25, firingObj);
			}
		}
		if (!(jetObj == null))
		{
			// For the local mech, the cockpit sound plays only on the tick where JumpFuel crosses
			// 452 when advanced by SimClock.Delta. For example, fuel 450 with delta 5 plays it,
			// while fuel 452 does not. Every other case plays a positional sound relative to the
			// eye.
			if (IsLocal && JumpFuel < 452 && JumpFuel + SimClock.Delta > 452)
			{
				CockpitSound.PlaySoundEffect(SoundIds.Of(222), 100, 64, 5, 80);
			}
			else
			{
				EffectSound.PlaySoundAt(EffectSound.EyeUnits - UnitsOf(jetObj), SoundIds.Of(223), CockpitCamera.InCockpitView, false);
			}
		}
	}

	private static Vector3 UnitsOf(Transform p_transform)
	{
		// Same position as FxUnitsOf, converted to a float vector.
		return SimNodes.Units(p_transform).ToFloat();
	}

	private static FixVec FxUnitsOf(Transform p_transform)
	{
		return SimNodes.Units(p_transform);
	}

	/// <summary>
	/// For each ObjectParams under the model, except the model root, it first looks for a record
	/// with the same objID whose POLY resource name matches the object's base name. The match
	/// ignores case and drops the extension. That record supplies the flags and polygon id. Without
	/// a match it falls back to a lookup by name. A polygon id of 0 or less leaves the shape null.
	/// </summary>
	private void BuildPartShapes(MWImporter.PrjFile p_prj, Dictionary<int, int> p_partIds, List<(int objId, int flags, int poly)> p_records)
	{
		bool is3Dfx = MWImporter.MWArchive.Instance.Version == MWImporter.MWArchive.ArchiveVersion.MW_3DFX;
		foreach (ObjectParams objectParams in player.Model.GetComponentsInChildren<ObjectParams>(includeInactive: true))
		{
			if (!(objectParams.transform == player.Model.transform))
			{
				string baseName = StripExtension(objectParams.gameObject.name);
				int recordFlags = 0;
				int polyId = -1;
				foreach (var record in p_records)
				{
					if (record.objId == objectParams.objID && record.poly > 0)
					{
						string resourceName = p_prj.GetResourceName("POLY", record.poly);
						if (resourceName != null && string.Equals(StripExtension(resourceName), baseName, StringComparison.OrdinalIgnoreCase))
						{
							recordFlags = record.flags;
							polyId = record.poly;
							break;
						}
					}
				}
				if (polyId < 0)
				{
					polyId = PrjCache.FindResourceIdByName(p_prj, 1, baseName);
				}
				WtbShape shape = ((polyId > 0) ? WtbShape.Read(PrjCache.Resource(p_prj, "POLY", polyId), is3Dfx) : null);
				// Kind combines the flag bits 0xF0 of the matched record with TargetNav. PartId is
				// 0 when objID has no entry in p_partIds, and unmatched objects get recordFlags 0.
				CollisionShape collisionShape = new CollisionShape(objectParams.transform, shape, true)
				{
					Kind = ((recordFlags & 0xF0) | TargetNav),
					Owner = player.Index,
					PartId = (p_partIds.TryGetValue(objectParams.objID, out var partId) ? partId : 0),
					CollisionType = 6
				};
				// A 0xA0 flag nibble replaces Kind outright with 416, dropping TargetNav.
				if ((recordFlags & 0xF0) == 160)
				{
					collisionShape.Kind = 416;
				}
				// Only shapes with a nonzero PartId and a nibble other than 0x70 ask
				// ShapeCollision for home updates.
				bool needsHomeUpdates = (recordFlags & 0xF0) != 112 && collisionShape.PartId != 0;
				ShapeCollision.Add(collisionShape, needsHomeUpdates);
				partShapes.Add(collisionShape);
				// PartOf, and through it every damage and blow-off search, finds shapes only
				// through this map.
				partByTransform[objectParams.transform] = collisionShape;
			}
		}
	}

	/// <summary>
	/// Cuts at the first '.' or space: "arm.wtb" gives "arm" and "leg 2" gives "leg". A name with
	/// neither is returned unchanged.
	/// </summary>
	private static string StripExtension(string p_name)
	{
		int nameEnd = p_name.IndexOfAny(new char[2] { '.', ' ' });
		if (nameEnd >= 0)
		{
			return p_name.Substring(0, nameEnd);
		}
		return p_name;
	}

	private CollisionShape PartOf(Transform p_transform)
	{
		// Null or unregistered transforms give null.
		if (!(p_transform != null) || !partByTransform.TryGetValue(p_transform, out var value))
		{
			return null;
		}
		return value;
	}

	private IEnumerable<Transform> ChildParts(Transform p_obj)
	{
		List<Transform> parts = new List<Transform>();
		CollectChildParts(p_obj, parts);
		return parts;
	}

	/// <summary>
	/// Collects the nearest descendants that carry ObjectParams. It does not descend below such a
	/// child, so parts nested under a part are reached only by recursing on that part.
	/// </summary>
	private static void CollectChildParts(Transform p_obj, List<Transform> p_found)
	{
		foreach (Transform child in p_obj)
		{
			if (child.GetComponent<ObjectParams>() != null)
			{
				p_found.Add(child);
			}
			else
			{
				CollectChildParts(child, p_found);
			}
		}
	}

	/// <summary>
	/// Depth-first search that tests the object before its child parts. Returns the first part with
	/// the id whose shape has not been released, or null.
	/// </summary>
	private Transform FindObjByPart(Transform p_obj, int p_partId)
	{
		CollisionShape collisionShape = PartOf(p_obj);
		if (collisionShape != null && collisionShape.PartId == p_partId && !releasedParts.Contains(collisionShape))
		{
			return p_obj;
		}
		foreach (Transform child in ChildParts(p_obj))
		{
			Transform found = FindObjByPart(child, p_partId);
			if (found != null)
			{
				return found;
			}
		}
		return null;
	}

	/// <summary>
	/// The current level is bits 4-7 of the shape's Flags, and a missing shape counts as 0. Levels
	/// only rise: p_level must be in 1-15 and above this object's current level, or neither this
	/// object nor anything below it is visited. Only shapes whose PartId equals p_partId are
	/// changed.
	/// </summary>
	private void RaisePartDamageLevel(Transform p_obj, int p_level, int p_partId)
	{
		CollisionShape collisionShape = PartOf(p_obj);
		int currentLevel = ((collisionShape != null) ? ((collisionShape.Flags & 0xF0) >> 4) : 0);
		if (p_level > 0 && p_level < 16 && p_level > currentLevel)
		{
			if (collisionShape != null && collisionShape.PartId == p_partId)
			{
				// -32497 is ~0x7EF0, so the old level and bits 9-14 are cleared before the new
				// level and bit 0x8000 are set. Example: Flags 0x0013 at level 5 becomes 0x8053.
				collisionShape.Flags = (collisionShape.Flags & -32497) | (p_level << 4) | 0x8000;
				ShadeDamagedPart(collisionShape, p_level);
			}
			foreach (Transform child in ChildParts(p_obj))
			{
				RaisePartDamageLevel(child, p_level, p_partId);
			}
		}
	}

	private void ShadeDamagedPart(CollisionShape p_shape, int p_level)
	{
		if (!(p_shape.Mesh == null))
		{
			if (s_block == null)
			{
				s_block = new MaterialPropertyBlock();
			}
			// Brightening scales by 1 + level/30; otherwise the part darkens by (16 - level)/16.
			// Level 8 gives about 1.27 or 0.5. Alpha is left unchanged.
			float scale = (world.Settings.BrightenDamage ? (1f + (float)p_level / 30f) : ((float)(16 - p_level) / 16f));
			foreach (Renderer partRenderer in PartRenderers(p_shape.Mesh))
			{
				Material[] sharedMaterials = partRenderer.sharedMaterials;
				for (int i = 0; i < sharedMaterials.Length; i++)
				{
					Material material = sharedMaterials[i];
					if (!(material == null) && material.HasProperty(s_baseColor))
					{
						Color baseColor = material.GetColor(s_baseColor);
						Color shaded = new Color(baseColor.r * scale, baseColor.g * scale, baseColor.b * scale, baseColor.a);
						// The shared static block is read back per material index before the color
						// is set. This keeps values already stored for that slot, and the change
						// lands in a property block instead of the shared material.
						partRenderer.GetPropertyBlock(s_block, i);
						s_block.SetColor(s_baseColor, shaded);
						partRenderer.SetPropertyBlock(s_block, i);
					}
				}
			}
		}
	}

	/// <summary>
	/// Yields the renderer on the part itself and on its direct children, skipping children that
	/// carry UseMesh. Evaluation is lazy.
	/// </summary>
	private static IEnumerable<Renderer> PartRenderers(Transform p_part)
	{
		if (p_part.TryGetComponent<Renderer>(out var result))
		{
			yield return result;
		}
		foreach (Transform child in p_part)
		{
			if (!(child.GetComponent<UseMesh>() != null) && child.TryGetComponent<Renderer>(out result))
			{
				yield return result;
			}
		}
	}

	/// <summary>
	/// Finds the topmost unreleased parts with the id. For each, it blows off every child tree
	/// deepest-first and then the part itself.
	/// </summary>
	private void BlowOffPart(Transform p_obj, int p_partId)
	{
		if (!(p_obj == null))
		{
			List<Transform> matches = new List<Transform>();
			CollectPart(p_obj, p_partId, matches);
			foreach (Transform part in matches)
			{
				foreach (Transform child in new List<Transform>(ChildParts(part)))
				{
					BlowOffObjTree(child, p_partId);
				}
				BlowOffChunk(part, p_partId);
			}
		}
	}

	/// <summary>
	/// Matching stops at the first hit on each branch, so parts nested inside a match are not
	/// listed separately; BlowOffPart reaches them through the match's children.
	/// </summary>
	private void CollectPart(Transform p_obj, int p_partId, List<Transform> p_matches)
	{
		CollisionShape collisionShape = PartOf(p_obj);
		if (collisionShape != null && collisionShape.PartId == p_partId && !releasedParts.Contains(collisionShape))
		{
			p_matches.Add(p_obj);
			return;
		}
		foreach (Transform child in ChildParts(p_obj))
		{
			CollectPart(child, p_partId, p_matches);
		}
	}

	private void BlowOffObjTree(Transform p_obj, int p_partId)
	{
		foreach (Transform child in new List<Transform>(ChildParts(p_obj)))
		{
			BlowOffObjTree(child, p_partId);
		}
		BlowOffChunk(p_obj, p_partId);
	}

	/// <summary>
	/// Unregistered or already released shapes are skipped. A chunk shatters when its KindType is
	/// 112, or when a specific part is being removed and the chunk has no part id of its own.
	/// </summary>
	private void BlowOffChunk(Transform p_obj, int p_partId)
	{
		CollisionShape collisionShape = PartOf(p_obj);
		if (!(collisionShape == null) && !releasedParts.Contains(collisionShape))
		{
			bool shatter = collisionShape.KindType == 112 || (p_partId != 0 && collisionShape.PartId == 0);
			Debris.BlowOffChunk(new SimShapeObject(p_obj, collisionShape.ModelCenter, collisionShape.Radius), ReleaseObjShape, shatter);
		}
	}

	/// <summary>
	/// Callback handed to Debris. It adds the shape to releasedParts, so FindObjByPart, CollectPart
	/// and BlowOffChunk ignore it from then on, and it disables its collision.
	/// </summary>
	private void ReleaseObjShape(SimShapeObject p_obj)
	{
		CollisionShape collisionShape = ((p_obj != null) ? PartOf(p_obj.Transform) : null);
		if (!(collisionShape == null))
		{
			releasedParts.Add(collisionShape);
			ShapeCollision.Disable(collisionShape);
		}
	}

	private void KnockMechOver()
	{
		// Passing the nonzero id 999 makes every chunk without a part id shatter.
		foreach (Transform child in new List<Transform>(ChildParts(PartTree)))
		{
			BlowOffObjTree(child, 999);
		}
		Flags |= TargetNav;
		EffectSound.PlaySoundAt(EyeOffset(), SoundIds.Of(181), CockpitCamera.InCockpitView, true);
	}

	private void PlayMechLanding(int p_speed)
	{
		if (IsLocal)
		{
			// The speed is negated and divided by 65536 for the shake. Speeds below -1058658
			// choose clip 229, others clip 230.
			CameraShake.PlayPlayerHitFeedback(new Vector3(0f, (float)(-p_speed) / 65536f, 0f));
		}
		int clip = ((p_speed < -1058658) ? 229 : 230);
		EffectSound.PlaySoundAt(EyeOffset(), SoundIds.Of(clip), CockpitCamera.InCockpitView, false);
	}

	private void EmitWreckSmoke()
	{
		Effects.EmitWreckSmoke(Killer, ObjectPosition, stateTime, ReactorKelvin);
	}

	/// <summary>
	/// Scales with tons times kph, and Mathf.Lerp clamps the fraction to 0-1. Example: 50 tons at
	/// 64.8 kph gives 200, so (200-100)/300 = 0.333 and 3000 K. A null Config gives 3500.
	/// </summary>
	private float ReactorKelvin
	{
		get
		{
			if (Config == null)
			{
				return 3500f;
			}
			return Mathf.Lerp(2500f, 4000f, ((float)Config.Tons * Config.Kph / 16.2f - 100f) / 300f);
		}
	}

	/// <summary>
	/// Does nothing unless damage is resolved on this machine and the mech is not spawn protected.
	/// MechDamaged is reported only when BeginDamage returns true. The finally block runs EndDamage
	/// whatever BeginDamage returned, even if applying the damage throws.
	/// </summary>
	public void ApplyDamage(int p_attacker, int p_damage, int p_section)
	{
		if (!NetMatchDriver.DamagesHere)
		{
			return;
		}
		if (NetMatchDriver.SpawnProtected(this))
		{
			return;
		}
		if (NetMatchDriver.BeginDamage())
		{
			NetMatchDriver.MechDamaged(this, p_attacker, p_damage, p_section);
		}
		try
		{
			ApplyDamageHere(p_attacker, p_damage, p_section);
		}
		finally
		{
			NetMatchDriver.EndDamage();
		}
	}

	private void ApplyDamageHere(int p_attacker, int p_damage, int p_section)
	{
		// Hits on an invulnerable pilot, while the mech is not powered up, with damage of 0 or
		// less, or without a Config are dropped.
		if ((IsPilot && Combat.Difficulty.Invulnerable) || !Combat.MechPoweredUp || p_damage <= 0 || Config == null)
		{
			return;
		}
		bool rear = false;
		int face = 0;
		// Bit 0x8000 of p_section marks a rear hit, and -32769 clears it. For example, 0x8003
		// becomes a rear hit on section 3. Sections outside 1-8 are then ignored.
		if ((p_section & 0x8000) != 0)
		{
			rear = true;
			p_section &= -32769;
		}
		if (p_section < 1 || p_section > 8)
		{
			return;
		}
		// A hit on section 3 is spread with equal odds over sections 2, 3 and 4.
		if (p_section == 3)
		{
			switch (SimRandom.RandomIntBelow(3))
			{
			case 0:
				p_section = 2;
				break;
			case 1:
				p_section = 3;
				break;
			default:
				p_section = 4;
				break;
			}
		}
		MechSection mechSection = Config.Sections[p_section - 1];
		int levelScale;
		// Only sections 2-4 have rear armor (face 1), scaled by the high flag nibble. Every other
		// hit uses face 0 and the low nibble.
		if (rear && (p_section == 2 || p_section == 3 || p_section == 4))
		{
			face = 1;
			levelScale = (mechSection.Flags & 0xF0) >> 4;
		}
		else
		{
			levelScale = mechSection.Flags & 0xF;
		}
		mechSection.Armor[face] -= p_damage;
		mechSection.Flags |= 32768;
		// Overflow damage carries into the internal structure. Example: armor 10 hit for 25 leaves
		// -15, Internal drops by 15, and armor is set to 0.
		if (mechSection.Armor[face] <= 0)
		{
			// Bit 0x4000 marks the armor as breached, so this sound plays only on the first
			// breach.
			if ((mechSection.Flags & 0x4000) == 0 && IsLocal && PowerState == 2)
			{
				CockpitSound.PlaySoundEffect(SoundIds.Of(236), 100, 64, 5, 80);
			}
			mechSection.Flags |= 16384;
			mechSection.Internal += mechSection.Armor[face];
			mechSection.Armor[face] = 0;
			if (IsLocal && (p_section == 1 || p_section == 3) && PowerState != 4 && p_damage > 131072)
			{
				Combat.HitFadePending = true;
			}
			if (mechSection.Internal <= 0)
			{
				DestroySection(p_attacker, p_section);
				return;
			}
			// The loop bound is rerolled on every check, so the number of critical rolls is not
			// one fixed draw. A roll under 20 in a section with slots hits a random slot, and a
			// roll of exactly 12 destroys the whole section instead.
			for (int i = 0; i < SimRandom.RandomIntBelow(5); i++)
			{
				int roll = SimRandom.RandomIntBelow(100);
				if (roll < 20 && mechSection.SlotCount > 0)
				{
					if (roll == 12)
					{
						DestroySection(p_attacker, p_section);
						return;
					}
					DestroyCriticalSlot(p_attacker, p_section, SimRandom.RandomIntBelow(mechSection.SlotCount), p_recursing: false);
				}
			}
		}
		int damageLevel = 0;
		if (levelScale != 0)
		{
			// Armor is divided by ArmorPerLevel and added to Internal, then scaled by 3 over
			// levelScale << 16. Example: Internal 131072, armor 0 and scale 1 give 6, so level 9.
			// The section number doubles as the part id for shading.
			damageLevel = 15 - (int)(((long)mechSection.Internal + (long)mechSection.Armor[face] / (long)MechConfig.ArmorPerLevel(IsLocal)) * 3 / ((long)levelScale << 16));
		}
		RaisePartDamageLevel(PartTree, damageLevel, p_section);
	}

	/// <summary>
	/// Each call destroys slot 0 because DestroyCriticalSlot shifts the remaining slots down. The
	/// count is read once beforehand, and recursing suppresses alarms and chained explosions.
	/// </summary>
	private void DestroySectionSlots(int p_attacker, int p_section)
	{
		int slotCount = Config.Sections[p_section - 1].SlotCount;
		for (int i = 0; i < slotCount; i++)
		{
			DestroyCriticalSlot(p_attacker, p_section, 0, p_recursing: true);
		}
	}

	private void DestroySection(int p_attacker, int p_section)
	{
		if (p_section == 0)
		{
			return;
		}
		MechSection mechSection = Config.Sections[p_section - 1];
		// Bit 0x2000 marks a section already being destroyed, which stops repeats and cycles in
		// the cascades below.
		if ((mechSection.Flags & 0x2000) != 0)
		{
			return;
		}
		mechSection.Internal = 0;
		mechSection.Flags |= 8192;
		DestroySectionSlots(p_attacker, p_section);
		switch (p_section)
		{
		// Sections 2 and 4 take sections 5 and 6 down with them, then clear their own 0x2000 bit.
		// They return without blowing off their own part and without killing the mech.
		case 2:
			DestroySection(p_attacker, 5);
			mechSection.Flags &= -8193;
			return;
		case 4:
			DestroySection(p_attacker, 6);
			mechSection.Flags &= -8193;
			return;
		case 7:
		case 8:
			// The first leg lost blows off that leg, sets Mobility to 0 and sets flag 0x20. A
			// second leg loss destroys sections 1 and 3 and falls through to the kill.
			if ((Flags & 0x20) == 0)
			{
				BlowOffPart(PartTree, p_section);
				Mobility = 0;
				Flags |= 32;
				return;
			}
			DestroySection(p_attacker, 1);
			DestroySection(p_attacker, 3);
			break;
		case 3:
			// Losing section 3 destroys 5, 2, 4, 6 and 1, then kills the mech.
			DestroySection(p_attacker, 5);
			DestroySection(p_attacker, 2);
			DestroySection(p_attacker, 4);
			DestroySection(p_attacker, 6);
			DestroySection(p_attacker, 1);
			break;
		case 5:
		case 6:
			// Sections 5 and 6 only lose their part.
			BlowOffPart(PartTree, p_section);
			return;
		}
		BlowOffPart(PartTree, p_section);
		// Power states 4 and 5 skip the kill.
		if (PowerState != 4 && PowerState != 5)
		{
			KillMech(p_attacker);
		}
	}

	public bool SensorsDamaged { get; private set; }

	/// <summary>
	/// The sensor slot group differs between the two critical tables: 5700 in the default table and
	/// 7300 in the Titanium table.
	/// </summary>
	private static int SensorGroup
	{
		get
		{
			if (!WeaponDef.Titanium)
			{
				return 5700;
			}
			return 7300;
		}
	}

	private bool HasSensorSlot()
	{
		if (Config == null)
		{
			return false;
		}
		MechSection[] sections = Config.Sections;
		foreach (MechSection mechSection in sections)
		{
			for (int j = 0; j < mechSection.SlotCount && j < mechSection.Slots.Length; j++)
			{
				// Slot ids are rounded down to tens, so 7304 counts as 7300.
				if (mechSection.Slots[j] / 10 * 10 == SensorGroup)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// slotId / 100 picks the kind of slot. Below 50 is a weapon, above 100 an ammo bin, and
	/// anything else equipment matched by tens. After handling, the slot is removed from the
	/// section unless the code returned early.
	/// </summary>
	private void DestroyCriticalSlot(int p_attacker, int p_section, int p_slot, bool p_recursing)
	{
		if (WeaponDef.Titanium)
		{
			DestroyCriticalSlotTitanium(p_attacker, p_section, p_slot, p_recursing);
			return;
		}
		MechSection mechSection = Config.Sections[p_section - 1];
		if (p_slot >= mechSection.SlotCount || p_slot < 0)
		{
			return;
		}
		int slotId = mechSection.Slots[p_slot];
		int group = slotId / 100;
		// Only the first live weapon with this SlotId is disabled.
		if (group < 50)
		{
			foreach (WeaponSlot weapon in Config.Weapons)
			{
				if (weapon.Type < 0 || weapon.SlotId != slotId)
				{
					continue;
				}
				if (!p_recursing && IsLocal && weapon.Status != 0)
				{
					int partIndex = CriticalWeaponPart(group);
					if (partIndex >= 0)
					{
						SayCriticalHit(partIndex);
					}
					if (PowerState == 2)
					{
						CockpitSound.PlaySoundEffect(SoundIds.Of(208), 100, 64, 5, 80);
					}
					SayCriticalHit(0);
				}
				weapon.Status = 0;
				weapon.State = -1;
				break;
			}
		}
		else if (group > 100)
		{
			for (int j = 0; j < Config.AmmoBinCount && j < Config.AmmoBins.Length; j++)
			{
				AmmoBin ammoBin = Config.AmmoBins[j];
				if (ammoBin.Id != (short)slotId)
				{
					continue;
				}
				// Valid weapon indexes run below 14 for Ghost Bears Legacy and below 10 otherwise.
				// A bad index or an empty weapon ends the bin scan.
				WeaponSlot weaponSlot = ((ammoBin.Weapon >= 0 && ammoBin.Weapon < (MechWarriorGames.IsGhostBearsLegacy ? 14 : 10)) ? Config.Weapons[ammoBin.Weapon] : null);
				if (weaponSlot == null || weaponSlot.Ammo < 1)
				{
					break;
				}
				weaponSlot.Ammo -= ammoBin.Shots;
				if (weaponSlot.Ammo == 0)
				{
					weaponSlot.Status = 0;
					weaponSlot.State = -1;
				}
				if (!p_recursing && ammoBin.Shots != 0)
				{
					if (IsLocal)
					{
						if (PowerState == 2)
						{
							CockpitSound.PlaySoundEffect(SoundIds.Of(208), 100, 64, 5, 80);
						}
						Combat.HitFadePending = true;
						EffectSound.PlaySoundAt(EffectSound.EyeUnits - ObjectPosition, SoundIds.Of(188), CockpitCamera.InCockpitView, false);
						SayCriticalHit(1);
					}
					// The explosion is shown at this section's part, or at section 3's part when
					// that one is already gone.
					Transform part = FindObjByPart(PartTree, p_section) ?? FindObjByPart(PartTree, 3);
					CollisionShape collisionShape = PartOf(part);
					if (collisionShape != null)
					{
						Effects.SpawnExplosion(p_attacker, 7, collisionShape.FxCenter, collisionShape.FxCenter, null);
					}
					// When the blast overdraws Internal, it is clamped to 0 and the slot cleared
					// before the section is destroyed.
					int damage = ammoBin.Shots * ammoBin.DamageFx;
					mechSection.Internal -= damage;
					if (mechSection.Internal < 0)
					{
						mechSection.Internal = 0;
						mechSection.Slots[p_slot] = 0;
						DestroySection(p_attacker, p_section);
					}
					if (AutoEjects)
					{
						PowerState = 5;
						KillMech(p_attacker);
					}
				}
				// The bin is emptied after a hit, so a second hit on it finds no shots and causes
				// no second explosion.
				ammoBin.Shots = 0;
			}
		}
		else
		{
			switch (slotId / 10 * 10)
			{
			// Only for a non-recursive hit, the damage moves to a random slot of the same section;
			// the return keeps this slot in place. The recursive call stops further redirection.
			case 8000:
			case 9000:
				if (!p_recursing)
				{
					DestroyCriticalSlot(p_attacker, p_section, SimRandom.RandomIntBelow(mechSection.SlotCount), p_recursing: true);
					return;
				}
				break;
			case 7000:
				if (!p_recursing && IsLocal && JumpFuel != 2)
				{
					CriticalSound(4);
				}
				if (JumpJets > 0)
				{
					// Thrust drops by one jet's share. Example: 4 jets and thrust 400 become 3
					// jets and thrust 300. Losing the last jet sets JumpFuel to -2.
					JumpThrust -= JumpThrust / JumpJets;
				}
				else
				{
					JumpThrust = 0;
				}
				if (JumpJets > 0)
				{
					JumpJets--;
				}
				if (JumpJets == 0)
				{
					JumpFuel = -2;
				}
				break;
			case 6000:
				if (!p_recursing && IsLocal && Cooling != 0)
				{
					CriticalSound(5);
				}
				Cooling = ((Cooling > 0) ? (Cooling - 50) : 0);
				break;
			case 5900:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(6);
				}
				if (world.Settings.HostileAtmosphere)
				{
					KillMech(p_attacker);
				}
				break;
			case 5850:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(7);
				}
				Mobility -= 6554;
				if (Mobility < 0)
				{
					Mobility = 0;
				}
				break;
			case 5800:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(8);
				}
				Mobility -= 6554;
				if (Mobility < 0)
				{
					Mobility = 0;
				}
				JumpFuel = -2;
				JumpThrust = 0;
				JumpJets = 0;
				break;
			case 5750:
				KillMech(p_attacker);
				break;
			case 5700:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(9);
				}
				DamageCockpitPanels(true);
				SensorsDamaged = true;
				break;
			case 5600:
			case 5650:
			case 5550:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(10);
				}
				Mobility -= 6554;
				if (Mobility < 0)
				{
					Mobility = 0;
				}
				break;
			case 5500:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(11);
				}
				Mobility -= 6554;
				if (Mobility < 0)
				{
					Mobility = 0;
				}
				break;
			case 5400:
			case 5350:
			case 5450:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(12);
				}
				DamageCockpitPanels(false);
				break;
			case 5300:
				if (!p_recursing && IsLocal)
				{
					CriticalSound(9);
				}
				DamageCockpitPanels(false);
				break;
			}
			// Any nonzero Mobility is raised back to at least 26214. For example, 30000 - 6554 =
			// 23446 becomes 26214, so equipment hits never reach 0 on their own.
			if (Mobility != 0 && Mobility < 26214)
			{
				Mobility = 26214;
			}
		}
		int slot;
		// Shifts later slots left over the removed one, then zeroes the freed last entry when it
		// lies within 12 slots.
		for (slot = p_slot; slot < mechSection.SlotCount - 1; slot++)
		{
			mechSection.Slots[slot] = mechSection.Slots[slot + 1];
		}
		if (slot >= 0 && slot < 12)
		{
			mechSection.Slots[slot] = 0;
		}
		mechSection.SlotCount--;
	}

	/// <summary>
	/// Titanium table: groups below 66 are weapons. Groups up to 99 (100 under Mercs) are
	/// equipment, and higher groups are ammo bins drawing on shared pools.
	/// </summary>
	private void DestroyCriticalSlotTitanium(int p_attacker, int p_section, int p_slot, bool p_recursing)
	{
		if (p_section < 1 || p_section > 8)
		{
			return;
		}
		MechSection mechSection = Config.Sections[p_section - 1];
		if (p_slot >= mechSection.SlotCount || p_slot < 0)
		{
			return;
		}
		int slotId = mechSection.Slots[p_slot];
		int group = slotId / 100;
		// Alarms play only for the local mech on a non-recursive hit.
		bool alarm = !p_recursing && IsLocal;
		void Alarm(int p_part)
		{
			if (alarm)
			{
				if (PowerState == 2)
				{
					CockpitSound.PlaySoundEffect(SoundIds.Of(208), 100, 64, 5, 80);
				}
				SayCriticalHit(p_part);
			}
		}
		void Slow()
		{
			Mobility -= 6554;
			if (Mobility < 0)
			{
				Mobility = 0;
			}
		}
		bool mercs = WeaponDef.Mercs;
		if (group < 66)
		{
			WeaponSlot[] weapons = Config.Weapons;
			// A destroyed weapon is also marked Destroyed. Every slot in every section with its id
			// is removed, and the return skips the final single-slot removal.
			foreach (WeaponSlot weaponSlot in weapons)
			{
				if (weaponSlot.Type >= 0 && weaponSlot.SlotId == slotId)
				{
					if (alarm && weaponSlot.Status != 0)
					{
						int partIndex = CriticalWeaponPartTitanium(group);
						if (partIndex >= 0)
						{
							SayCriticalHit(partIndex);
						}
						if (PowerState == 2)
						{
							CockpitSound.PlaySoundEffect(SoundIds.Of(208), 100, 64, 5, 80);
						}
						SayCriticalHit(0);
					}
					weaponSlot.Status = 0;
					weaponSlot.State = -1;
					weaponSlot.Destroyed = true;
					MechSection[] sections = Config.Sections;
					foreach (MechSection section in sections)
					{
						int j = 0;
						// j is not advanced after a removal, so the entry shifted into place is
						// checked too.
						while (j < section.SlotCount)
						{
							if (section.Slots[j] != slotId)
							{
								j++;
								continue;
							}
							int k;
							for (k = j; k < section.SlotCount - 1; k++)
							{
								// The k < 11 guard keeps k + 1 within a 12-slot array.
								if (k < 11)
								{
									section.Slots[k] = section.Slots[k + 1];
								}
							}
							if (k >= 0 && k < 12)
							{
								section.Slots[k] = 0;
							}
							section.SlotCount--;
						}
					}
					return;
				}
			}
		}
		else if ((!mercs) ? (group <= 99) : (group <= 100))
		{
			int slotGroup = slotId / 10 * 10;
			switch (slotGroup)
			{
			case 7300:
				Alarm(9);
				DamageCockpitPanels(false);
				SensorsDamaged = true;
				break;
			case 7350:
			case 7400:
			case 7450:
				Alarm(12);
				DamageCockpitPanels(false);
				break;
			case 7500:
			case 7550:
			case 7650:
				// Under Mercs, 7550 and 7650 use alarm 10 and 7500 uses 11; otherwise all three
				// use 11.
				Alarm((mercs && slotGroup != 7500) ? 10 : 11);
				Slow();
				break;
			case 7600:
				Alarm(10);
				Slow();
				break;
			case 7700:
				Alarm(9);
				DamageCockpitPanels(true);
				break;
			case 7750:
				KillMech(p_attacker);
				break;
			case 7800:
				Alarm(8);
				Slow();
				JumpFuel = -2;
				JumpThrust = 0;
				JumpJets = 0;
				break;
			case 7850:
				Alarm(7);
				Slow();
				break;
			case 7900:
				Alarm(6);
				if (world.Settings.HostileAtmosphere)
				{
					KillMech(p_attacker);
				}
				break;
			case 8000:
				if (Cooling != 0)
				{
					Alarm(5);
				}
				Cooling = ((Cooling > 0) ? (Cooling - 50) : 0);
				break;
			case 8500:
				if (JumpFuel != 2)
				{
					Alarm(4);
				}
				JumpThrust = ((JumpJets < 1) ? 0 : (JumpThrust - JumpThrust / JumpJets));
				if (JumpJets > 0)
				{
					JumpJets--;
				}
				if (JumpJets == 0)
				{
					JumpFuel = -2;
				}
				break;
			case 9000:
			case 9500:
				// Same one-step redirection to a random slot as in the default table.
				if (!p_recursing)
				{
					DestroyCriticalSlotTitanium(p_attacker, p_section, SimRandom.RandomIntBelow(mechSection.SlotCount), p_recursing: true);
					return;
				}
				break;
			}
			if (Mobility != 0 && Mobility < 26214)
			{
				Mobility = 26214;
			}
			// Outside Mercs, a heat-sink hit also strips other entries with the same id from this
			// section. k-- rechecks the entry shifted into place.
			if (slotGroup == 8000 && !mercs)
			{
				for (int k = 0; k < mechSection.SlotCount - 1; k++)
				{
					if (mechSection.Slots[k] == slotId)
					{
						int m;
						for (m = k; m < mechSection.SlotCount - 1; m++)
						{
							mechSection.Slots[m] = mechSection.Slots[m + 1];
						}
						mechSection.Slots[m] = 0;
						mechSection.SlotCount--;
						k--;
					}
				}
			}
		}
		else
		{
			for (int l = 0; l < Config.AmmoBinCount && l < Config.AmmoBins.Length; l++)
			{
				AmmoBin ammoBin = Config.AmmoBins[l];
				if (ammoBin.Id != (short)slotId)
				{
					continue;
				}
				// Under Mercs every bin feeds pool 0; otherwise the bin's own pool is used. An
				// out-of-range pool or an empty bin ends the scan.
				int poolIndex = ((!mercs) ? ammoBin.Pool : 0);
				if (poolIndex < 0 || poolIndex >= Config.PoolCount || ammoBin.Shots < 1)
				{
					break;
				}
				AmmoPool ammoPool = Config.Pools[poolIndex];
				if (mercs)
				{
					if (ammoPool.Shots < 1)
					{
						break;
					}
					ammoPool.Shots -= ammoBin.Shots;
					if (ammoPool.Shots == 0)
					{
						WeaponSlot[] weapons = Config.Weapons;
						foreach (WeaponSlot weaponSlot in weapons)
						{
							if (weaponSlot.Type >= 0 && weaponSlot.Pool == poolIndex)
							{
								weaponSlot.Status = 0;
								weaponSlot.State = -1;
							}
						}
					}
				}
				else
				{
					ammoPool.Shots -= ammoBin.Shots;
					// Outside Mercs, the pool is clamped to 0 once it drops below 1, and every
					// weapon on that pool is disabled.
					if (ammoPool.Shots < 1)
					{
						ammoPool.Shots = 0;
						WeaponSlot[] weapons = Config.Weapons;
						foreach (WeaponSlot weaponSlot in weapons)
						{
							if (weaponSlot.Type >= 0 && weaponSlot.Pool == ammoBin.Pool)
							{
								weaponSlot.Status = 0;
								weaponSlot.State = -1;
							}
						}
					}
				}
				if (!p_recursing && ammoBin.Shots != 0)
				{
					if (IsLocal)
					{
						if (PowerState == 2)
						{
							CockpitSound.PlaySoundEffect(SoundIds.Of(208), 100, 64, 5, 80);
						}
						Combat.HitFadePending = true;
						EffectSound.PlaySoundAt(EffectSound.EyeUnits - ObjectPosition, SoundIds.Of(188), CockpitCamera.InCockpitView, false);
						SayCriticalHit(1);
					}
					Transform part = FindObjByPart(PartTree, p_section) ?? FindObjByPart(PartTree, 3);
					CollisionShape collisionShape = PartOf(part);
					if (collisionShape != null)
					{
						Effects.SpawnExplosion(p_attacker, 7, collisionShape.FxCenter, collisionShape.FxCenter, null);
					}
					mechSection.Internal -= ammoBin.Shots * ammoBin.DamageFx;
					if (mechSection.Internal < 0)
					{
						// Both armor faces are zeroed along with Internal before the section goes.
						mechSection.Armor[0] = 0;
						mechSection.Armor[1] = 0;
						mechSection.Internal = 0;
						mechSection.Slots[p_slot] = 0;
						DestroySection(p_attacker, p_section);
						// When the section's flags carry none of the TargetNav bits, the explosion
						// spreads to a neighbour. Sections 2 and 4 spread to 3, 5 and 7 to 2, and
						// 6 and 8 to 4. A random neighbour slot is hit non-recursively, so its
						// alarms and chains apply. A neighbour with no slots gets slot 0, which
						// returns at once.
						if ((mechSection.Flags & TargetNav) == 0)
						{
							int adjacent;
							switch (p_section)
							{
							case 2:
								adjacent = 3;
								break;
							case 4:
								adjacent = 3;
								break;
							case 5:
								adjacent = 2;
								break;
							case 6:
								adjacent = 4;
								break;
							case 7:
								adjacent = 2;
								break;
							case 8:
								adjacent = 4;
								break;
							default:
								adjacent = 0;
								break;
							}
							if (adjacent != 0)
							{
								MechSection adjacentSection = Config.Sections[adjacent - 1];
								int adjacentSlot = ((adjacentSection.SlotCount > 0) ? SimRandom.RandomIntBelow(adjacentSection.SlotCount) : 0);
								DestroyCriticalSlotTitanium(p_attacker, adjacent, adjacentSlot, p_recursing: false);
							}
						}
					}
					if (AutoEjects)
					{
						PowerState = 5;
						KillMech(p_attacker);
					}
				}
				// Emptying the bin stops it exploding again.
				ammoBin.Shots = 0;
			}
		}
		int i;
		for (i = p_slot; i < mechSection.SlotCount - 1; i++)
		{
			mechSection.Slots[i] = mechSection.Slots[i + 1];
		}
		if (i >= 0 && i < 12)
		{
			mechSection.Slots[i] = 0;
		}
		mechSection.SlotCount--;
	}
}
