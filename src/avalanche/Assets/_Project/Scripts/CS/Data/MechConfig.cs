/*
 * Turns a mech configuration blob into a MechConfig holding eight armor sections, weapon slots,
 * ammo bins and pools, speed, cooling and jump values, mostly in 16.16 fixed point. Read fetches
 * the bytes from a .mek file in the mek folder or from the archive, and Load sends them to
 * ParseNet, ParseMercs, ParseTitanium or Parse depending on network rules and the Mercs and
 * Titanium flags. Every parser uses the same layout: six header ints at offsets 0 to 20, eight
 * 40-byte sections from 24, 8-byte weapon records from 344, then 8-byte bin records. Each parser
 * also rewrites the static armor-per-level fields, so ArmorPerLevel reflects the most recent
 * parse. Enemy skill comes from byte 5 of mw2dif.cfg.
 */
using System;
using System.IO;
using System.Text;
using MWImporter;
using UnityEngine;

public sealed class MechConfig
{
	/// <summary>
	/// Header int at offset 0; GetMechValue also uses it as the per-ton multiplier.
	/// </summary>
	public int Tons;
	/// <summary>
	/// Header kph scaled by KphSpeed and shifted back to 16.16.
	/// </summary>
	public int TopSpeed;
	public int Kph;
	/// <summary>
	/// Header int at offset 12 times the parser's temperature and skill scale.
	/// </summary>
	public int Cooling;
	/// <summary>
	/// -2 when the header jet count is 0, -1 when it is negative, otherwise 1810.
	/// </summary>
	public int JumpFuel;
	public int JumpJets;
	public int JumpThrust;
	/// <summary>
	/// Bit 16 is set when any section slot falls in the first 50 ids of the equipment range
	/// (5000–5049, or 7000–7049 for Mercs and Titanium data).
	/// </summary>
	public int Flags;
	public int WeaponCount;
	/// <summary>
	/// Raw bin count from header offset 20; it is not clamped to the 25 entries of AmmoBins.
	/// </summary>
	public int AmmoBinCount;
	public int Value;
	/// <summary>
	/// Sized by SlotCount when constructed, so its length follows the game state at that moment.
	/// </summary>
	public readonly WeaponSlot[] Weapons;
	/// <summary>
	/// Number of leading Pools entries in use; only ParseTitanium and ParseMercs fill pools.
	/// </summary>
	public int PoolCount;
	/// <summary>
	/// Int at trailer offset 34, read only by ParseTitanium and only when the trailer fits in the
	/// data.
	/// </summary>
	public int HeatSinkType;
	public bool DamperRemoved;

	public const ushort DamperRemovedFlag = 0x4000;

	// A MEK's speed is in kph. The simulation's speed for each of the throttle's 1082 steps: a tick's way at
	// 1 kph in universe units (cm, 16.16) over 1082. The jump jets' thrust is per walking MP, which the mech
	// lab writes as 16.2 kph (162 tenths).
	public const long KphSpeed = 609188L;
	private const int WalkingKph = 162;

	/// <summary>
	/// Offset 62 is the flags word of section 0 (24 + 38). Null or data shorter than 64 bytes gives
	/// false.
	/// </summary>
	private static bool DamperRemovedIn(byte[] p_data)
	{
		return p_data != null && p_data.Length >= 64
			&& (BitConverter.ToUInt16(p_data, 62) & DamperRemovedFlag) != 0;
	}

	/// <summary>
	/// Set only by ParseMercs, and only when the bytes came from a file.
	/// </summary>
	public string ConfigName;
	public bool FromFile;
	/// <summary>
	/// Up to 30 ASCII bytes after the bin records, stopping at the first zero; filled by
	/// ParseMercs.
	/// </summary>
	public string TrailerName;
	public readonly MechSection[] Sections = new MechSection[8];
	/// <summary>
	/// Capacity of 25 matches the `bin &lt; 25` bound in every parser loop.
	/// </summary>
	public readonly AmmoBin[] AmmoBins = new AmmoBin[25];
	public readonly AmmoPool[] Pools = new AmmoPool[25];
	/// <summary>
	/// When true, ParseMercs leaves each weapon's Group at its constructed value instead of taking
	/// it from the weapon record.
	/// </summary>
	public static bool NetRespawnKeepsGroups;
	/// <summary>
	/// Five ints starting 30 bytes into the Mercs trailer; entries that would run past the data
	/// stay 0.
	/// </summary>
	public readonly int[] TrailerValues = new int[5];
	/// <summary>
	/// Copy of the six header ints at offsets 0–20, filled by ParseMercs.
	/// </summary>
	public readonly int[] HeaderValues = new int[6];
	/// <summary>
	/// Allocates every section, slot, bin and pool up front so the parsers can write fields without
	/// null checks.
	/// </summary>
	private MechConfig()
	{
		for (int i = 0; i < 8; i++)
		{
			Sections[i] = new MechSection();
		}
		Weapons = new WeaponSlot[SlotCount];
		for (int i = 0; i < Weapons.Length; i++)
		{
			Weapons[i] = new WeaponSlot();
		}
		for (int i = 0; i < 25; i++)
		{
			AmmoBins[i] = new AmmoBin();
		}
		for (int i = 0; i < 25; i++)
		{
			Pools[i] = new AmmoPool();
		}
	}
	/// <summary>
	/// True for any Titanium edition and for BattlePack.
	/// </summary>
	private static bool Titanium => GameEditions.IsTitanium(GameFiles.Edition) || GameFiles.Edition == GameEdition.BattlePack;
	private static bool Mercs => MechWarriorGames.Current == MechWarriorGame.Mercenaries;
	/// <summary>
	/// Reads WeaponDef.Titanium, not the private Titanium property, together with the Ghost Bears
	/// flag.
	/// </summary>
	public static int SlotCount
	{
		get
		{
			if (!WeaponDef.Titanium && !MechWarriorGames.IsGhostBearsLegacy)
			{
				return 10;
			}
			return 14;
		}
	}
	/// <summary>
	/// Outside Titanium the slot carries its own count. Otherwise the shots come from the slot's
	/// pool, and an index outside 0..PoolCount-1, such as the 9999 "no pool" marker, gives -1.
	/// </summary>
	public int AmmoOf(WeaponSlot p_slot)
	{
		if (!WeaponDef.Titanium)
		{
			return p_slot.Ammo;
		}
		if (p_slot.Pool < 0 || p_slot.Pool >= PoolCount)
		{
			return -1;
		}
		return Pools[p_slot.Pool].Shots;
	}
	/// <summary>
	/// True when the slot's pool has shots, or when the type is 20–27 or 51–60 regardless of pool;
	/// type 25 with Pool 9999, for example, returns true.
	/// </summary>
	public bool TitaniumHasAmmo(WeaponSlot p_slot)
	{
		if (p_slot.Pool >= 0 && p_slot.Pool < PoolCount && Pools[p_slot.Pool].Shots != 0)
		{
			return true;
		}
		if (p_slot.Type > 19 && p_slot.Type < 28)
		{
			return true;
		}
		if (p_slot.Type > 50 && p_slot.Type < 61)
		{
			return true;
		}
		return false;
	}
	/// <summary>
	/// Network rules override both static fields with 4.
	/// </summary>
	public static int ArmorPerLevel(bool p_local)
	{
		return Combat.NetRules ? NetArmorPerLevel : (p_local ? LocalArmorPerLevel : OtherArmorPerLevel);
	}
	/// <summary>
	/// Cleared by ParseMercs for a USR-tagged config; nothing in this class sets it back to true.
	/// </summary>
	public static bool SaveConfigsAtEnd = true;
	/// <summary>
	/// Starts at 4 but every parser rewrites it from the enemy skill.
	/// </summary>
	public static int LocalArmorPerLevel = NetArmorPerLevel;
	public static int OtherArmorPerLevel = 3;
	public const int NetArmorPerLevel = 4;
	/// <summary>
	/// Returns null when no bytes are found or the data is too short; the warning names the config
	/// and chassis.
	/// </summary>
	public static MechConfig Load(SceneModel.Player p_player, bool p_local, int p_side, int p_temperature = 25)
	{
		// Network games fix skill at 1 and never read the difficulty file.
		int enemySkill = Combat.NetRules ? 1 : DifficultyEnemySkill();
		// Under network rules every mech is parsed as non-local, so cooling uses the non-local
		// temperature branch.
		if (Combat.NetRules)
		{
			p_local = false;
		}
		bool fromFile;
		// Read runs even in network games because its bytes are the fallback when the lobby slot
		// carries none.
		var bytes = Read(p_player, out fromFile);
		if (Combat.NetRules)
		{
			// A lobby slot's bytes take priority, judged by the game and edition recorded with
			// that slot, and are always read with integer armor.
			var s = NetSlotOf(p_player);
			var p = s?.Config != null
				? ParseNet(s.Config, IsTitaniumMek((MechWarriorGame)s.ConfigGame, (GameEdition)s.ConfigEdition), false, p_local, p_side, enemySkill, p_temperature)
				: ParseNet(bytes, IsTitaniumMek(MechWarriorGames.Current, GameFiles.Edition),
					Titanium && ConfigTag(p_player.Config, "PLR"), p_local, p_side, enemySkill, p_temperature);
			if (p == null) Debug.LogWarning("MechConfig: no " + p_player.Config + " for " + p_player.Chassis);
			else p.DamperRemoved = DamperRemovedIn(s?.Config ?? bytes);
			return p;
		}
		// Mercs takes precedence over Titanium; Parse handles every other game.
		var m = Mercs
			? ParseMercs(bytes, p_local, p_side, enemySkill, p_temperature, p_player.Config, fromFile, Titanium && ConfigTag(p_player.Config, "PLR"))
			: (Titanium ? ParseTitanium(bytes, p_local, p_side, enemySkill, p_temperature, ConfigTag(p_player.Config, "PLR")) : Parse(bytes, p_local, p_side, enemySkill, p_temperature));
		if (m == null) Debug.LogWarning("MechConfig: no " + p_player.Config + " for " + p_player.Chassis);
		else m.DamperRemoved = DamperRemovedIn(bytes);
		return m;
	}
	/// <summary>
	/// Titanium-format data goes straight to ParseTitanium. Other data has its equipment ids moved
	/// into the Titanium ranges and is then parsed the same way, after which explicit hardpoints
	/// from the weapon records are laid back over the ones found by the section search.
	/// </summary>
	private static MechConfig ParseNet(byte[] p_data, bool p_titaniumMek, bool p_playerFloats, bool p_local, int p_side,
		int p_enemySkill, int p_temperature)
	{
		if (p_titaniumMek)
		{
			return ParseTitanium(p_data, p_local, p_side, p_enemySkill, p_temperature, p_playerFloats);
		}
		// 344 bytes cover the 24-byte header plus eight 40-byte sections.
		if (p_data == null || p_data.Length < 344)
		{
			return null;
		}
		// Works on a copy so the caller's bytes, possibly a lobby slot's config, stay unchanged.
		var c = (byte[])p_data.Clone();
		for (int s = 0; s < 8; ++s)
		{
			for (int i = 0; i < 12; ++i)
			{
				// Slot i of section s; for s = 1 and i = 3 this is 24 + 40 + 12 + 6 = 82.
				int at = 24 + s * 40 + 12 + i * 2;
				int id = TitaniumEquipmentId(BitConverter.ToUInt16(p_data, at));
				c[at] = (byte)id;
				c[at + 1] = (byte)(id >> 8);
			}
		}
		var m = ParseTitanium(c, p_local, p_side, p_enemySkill, p_temperature, false);
		if (m == null)
		{
			return null;
		}
		int cfg = 344;
		// Also stops at the end of the data, so truncated weapon records keep the hardpoints found
		// by the search.
		for (int w = 0; w < m.WeaponCount && cfg + w * 8 + 8 <= c.Length; ++w)
		{
			// The hardpoint int sits 4 bytes into each weapon record; values below 0 keep the
			// searched hardpoint.
			int d = BitConverter.ToInt32(c, cfg + w * 8 + 4);
			if (d > -1)
			{
				m.Weapons[w].Hardpoint = d;
			}
		}
		return m;
	}
	private static bool IsTitaniumMek(MechWarriorGame p_game, GameEdition p_edition)
	{
		return p_game == MechWarriorGame.Mercenaries || GameEditions.IsTitanium(p_edition)
			|| p_edition == GameEdition.BattlePack;
	}
	/// <summary>
	/// Returns the first match entry whose name, cut to 21 characters and trimmed, equals the
	/// trimmed player name by ordinal comparison. Null when there is no lobby, no match list or no
	/// player name.
	/// </summary>
	private static NetLobby.MatchSlot NetSlotOf(SceneModel.Player p_player)
	{
		var lobby = NetLobby.Current;
		if (lobby == null)
		{
			return null;
		}
		var match = lobby.Match;
		if (match == null || string.IsNullOrEmpty(p_player.Name))
		{
			return null;
		}
		foreach (var v in match)
		{
			string n = v.Name.Length > 21 ? v.Name.Substring(0, 21) : v.Name;
			if (string.Equals(n.Trim(), p_player.Name.Trim(), StringComparison.Ordinal))
			{
				return v;
			}
		}
		return null;
	}
	/// <summary>
	/// Shifts ids into the Titanium ranges: 5000–6999 add 2000, 7000–7999 add 1500, 8000–8999 add
	/// 1000, 9000–9999 add 500. 5050 becomes 7050 and 7200 becomes 8700; anything outside 5000–9999
	/// is returned as is. These targets line up with the bounds in GetMechValueTitanium's kinds
	/// table.
	/// </summary>
	private static int TitaniumEquipmentId(int p_id)
	{
		if (p_id < 5000 || p_id >= 10000)
		{
			return p_id;
		}
		if (p_id < 7000)
		{
			return p_id + 2000;
		}
		if (p_id < 8000)
		{
			return p_id + 1500;
		}
		if (p_id < 9000)
		{
			return p_id + 1000;
		}
		return p_id + 500;
	}
	public static MechConfig Parse(byte[] p_data, bool p_local, int p_side, int p_enemySkill, int p_temperature = 25)
	{
		// Armor multiplier for non-local mechs on side 0. A skill outside 0–2 leaves the static
		// fields as they were and this at 3.
		int side = 3;
		switch (p_enemySkill)
		{
			case 0:
				OtherArmorPerLevel = 1;
				side = 3;
				LocalArmorPerLevel = 4;
				break;
			case 1:
				OtherArmorPerLevel = 3;
				side = 3;
				LocalArmorPerLevel = 4;
				break;
			case 2:
				OtherArmorPerLevel = 4;
				side = 4;
				LocalArmorPerLevel = 4;
				break;
		}
		byte[] data = p_data;
		if (data == null || data.Length < 344)
		{
			return null;
		}
		MechConfig mechConfig = new MechConfig();
		bool mercs = Mercs;
		// Capped at 14 for Ghost Bears or Mercs, otherwise 10, and also by the Weapons length and
		// by how many 8-byte records fit after offset 344.
		int weaponCount = WeaponCountIn(data, Math.Min((MechWarriorGames.IsGhostBearsLegacy || mercs) ? 14 : 10, mechConfig.Weapons.Length));
		int binCount = BitConverter.ToInt32(data, 20);
		int sectionStart = 24;
		int weaponStart = sectionStart + 320;
		// Bin records follow the weapon records directly, so their start depends on the clamped
		// weapon count.
		int binStart = weaponStart + weaponCount * 8;
		mechConfig.Value = GetMechValue(data, weaponCount);
		for (int i = 0; i < 8; i++)
		{
			int sectionAt = sectionStart + i * 40;
			MechSection mechSection = mechConfig.Sections[i];
			mechSection.Armor[0] = BitConverter.ToInt32(data, sectionAt);
			mechSection.Armor[1] = BitConverter.ToInt32(data, sectionAt + 4);
			mechSection.Internal = BitConverter.ToInt32(data, sectionAt + 8);
			for (int j = 0; j < 12; j++)
			{
				int slot = BitConverter.ToUInt16(data, sectionAt + 12 + j * 2);
				mechSection.Slots[j] = slot;
				if (mercs ? (slot >= 7000 && slot < 7050) : (slot >= 5000 && slot < 5050))
				{
					mechConfig.Flags |= 16;
				}
			}
			mechSection.SlotCount = BitConverter.ToInt16(data, sectionAt + 36);
			int sectionFlags = BitConverter.ToInt16(data, sectionAt + 38);
			// The low byte is rebuilt as two damage-level nibbles: front in bits 0–3 and rear in
			// bits 4–7, each (armor + internal) / 5 clamped to 0–15. Front 40 with internal 20
			// gives 12, and 90 with 10 gives 20, clamped to 15. Mercs data that already has bit
			// 0x800 keeps its stored levels, and Mercs then gets 0x800 set here.
			if (!mercs || (sectionFlags & 0x800) == 0)
			{
				sectionFlags &= 0xFF00;
				int level = (mechSection.Armor[0] + mechSection.Internal) / 5;
				if (level > 15)
				{
					level = 15;
				}
				else if (level < 1)
				{
					level = 0;
				}
				sectionFlags |= level;
				level = (mechSection.Armor[1] + mechSection.Internal) / 5;
				if (level > 15)
				{
					level = 15;
				}
				else if (level < 1)
				{
					level = 0;
				}
				sectionFlags |= level << 4;
				if (mercs)
				{
					sectionFlags |= 0x800;
				}
			}
			mechSection.Flags = (short)sectionFlags;
			// Network rules, then local player, then side decide the multiplier; side 0 uses the
			// skill-based side value.
			int armorPerLevel = (Combat.NetRules ? NetArmorPerLevel : (p_local ? LocalArmorPerLevel : ((p_side != 0) ? OtherArmorPerLevel : side)));
			// Multiplication binds before the shift, so front 20 at 3 per level becomes 60 << 16 =
			// 3932160. Internal is only shifted.
			mechSection.Armor[0] = mechSection.Armor[0] * armorPerLevel << 16;
			mechSection.Armor[1] = mechSection.Armor[1] * armorPerLevel << 16;
			mechSection.Internal <<= 16;
		}
		// Shared across weapons, so bins are numbered in weapon order and each weapon's bins are
		// consecutive.
		int bin = 0;
		for (int k = 0; k < weaponCount; k++)
		{
			int slotId = BitConverter.ToInt32(data, weaponStart + k * 8);
			int hardpoint = BitConverter.ToInt32(data, weaponStart + k * 8 + 4);
			int type = slotId / 100;
			WeaponSlot weaponSlot = mechConfig.Weapons[k];
			weaponSlot.Status = 1;
			weaponSlot.Type = type;
			weaponSlot.State = 1;
			weaponSlot.Time = 0;
			weaponSlot.Group = 0;
			weaponSlot.SlotId = slotId;
			weaponSlot.BinCount = 0;
			weaponSlot.BinIndex = 0;
			weaponSlot.Bin = bin;
			// Weapons whose definition has VolleysPerBin -1 start at -1; others start at 0 and
			// gain each matched bin's shots.
			weaponSlot.Ammo = ((WeaponDef.Of(type).VolleysPerBin == -1) ? (-1) : 0);
			int found = 0;
			// Every bin record is scanned for each weapon, and a record matches when its weapon
			// field equals this slot id. Bins stops recording after 10 indices while BinCount
			// keeps counting, and the total across weapons is capped at 25.
			for (int l = 0; l < binCount && bin < 25; l++)
			{
				int binAt = binStart + l * 8;
				if (binAt + 8 > data.Length)
				{
					break;
				}
				int binId = BitConverter.ToInt32(data, binAt);
				int binWeapon = BitConverter.ToInt32(data, binAt + 4);
				if (binWeapon == slotId)
				{
					AmmoBin ammoBin = mechConfig.AmmoBins[bin];
					ammoBin.Type = binWeapon / 100;
					ammoBin.Shots = (short)(WeaponDef.Of(ammoBin.Type).Volley * WeaponDef.Of(ammoBin.Type).VolleysPerBin);
					ammoBin.Weapon = k;
					ammoBin.Id = (short)binId;
					ammoBin.Damage = WeaponDef.Of(ammoBin.Type).Damage;
					ammoBin.DamageFx = WeaponDef.Of(ammoBin.Type).DamageFx;
					ammoBin.Heat = WeaponDef.Of(ammoBin.Type).Heat;
					ammoBin.ShotHeat = WeaponDef.Of(ammoBin.Type).ShotHeat;
					weaponSlot.Ammo += ammoBin.Shots;
					if (found < 10)
					{
						weaponSlot.Bins[found] = bin;
					}
					found++;
					weaponSlot.BinCount++;
					bin++;
				}
			}
			// Mercs weapon records carry the fire group in bits 8–11; groups above 4 become 0, and
			// the hardpoint is always found by the section search.
			if (mercs)
			{
				int group = (hardpoint & 0xF00) >> 8;
				weaponSlot.Group = ((group > 4) ? 0 : group);
				hardpoint = -1;
			}
			// A non-negative hardpoint from the record is used directly and skips the search.
			if (hardpoint > -1)
			{
				weaponSlot.Hardpoint = hardpoint;
				continue;
			}
			// The last matching slot wins; section 7 maps to hardpoint 3 and section 6 to 1, while
			// other sections keep their own index. With no match, Hardpoint stays at its
			// constructed value.
			for (int m = 0; m < 8; m++)
			{
				for (int n = 0; n < 12; n++)
				{
					if (BitConverter.ToUInt16(data, sectionStart + m * 40 + 12 + n * 2) == slotId)
					{
						weaponSlot.Hardpoint = ((m == 7) ? 3 : ((m == 6) ? 1 : m));
					}
				}
			}
		}
		int kph = BitConverter.ToInt32(data, 4);
		mechConfig.Kph = kph;
		// Kph 64 gives 64 × 609188 = 38988032, and shifting right by 16 gives 594.
		mechConfig.TopSpeed = (int)(((long)kph * KphSpeed) >> 16);
		mechConfig.Tons = BitConverter.ToInt32(data, 0);
		mechConfig.WeaponCount = weaponCount;
		mechConfig.AmmoBinCount = binCount;
		// The base of 50 is scaled by skill and temperature for the local mech and by temperature
		// alone for others. Local skill 2 at 60 degrees gives 50 × 0.9 × 0.8 = 36, so 10 heat
		// sinks give Cooling 360.
		double coolingScale = 50.0;
		// The ×5 cold case applies only to Ghost Bears below -99; other games use the ×2 case
		// below -30.
		bool ghostBearsCold = MechWarriorGames.IsGhostBearsLegacy && p_temperature < -99;
		if (p_local)
		{
			switch (p_enemySkill)
			{
				case 0:
					coolingScale *= 1.4;
					if (ghostBearsCold)
					{
						coolingScale *= 5.0;
					}
					else if (p_temperature < -30)
					{
						coolingScale *= 2.0;
					}
					break;
				case 1:
					if (ghostBearsCold)
					{
						coolingScale *= 5.0;
					}
					else if (p_temperature < -30)
					{
						coolingScale *= 2.0;
					}
					else if (p_temperature > 50)
					{
						coolingScale *= 0.9;
					}
					break;
				case 2:
					coolingScale *= 0.9;
					if (ghostBearsCold)
					{
						coolingScale *= 5.0;
					}
					else if (p_temperature < -30)
					{
						coolingScale *= 1.5;
					}
					else if (p_temperature > 50)
					{
						coolingScale *= 0.8;
					}
					break;
			}
		}
		else if (ghostBearsCold)
		{
			coolingScale *= 5.0;
		}
		else if (p_temperature < -30)
		{
			coolingScale *= 2.0;
		}
		else if (p_temperature > 50)
		{
			coolingScale *= 0.9;
		}
		mechConfig.Cooling = (int)((double)BitConverter.ToInt32(data, 12) * coolingScale);
		int jets = BitConverter.ToInt32(data, 8);
		if (jets == 0)
		{
			mechConfig.JumpFuel = -2;
		}
		else if (jets < 0)
		{
			mechConfig.JumpFuel = -1;
		}
		else
		{
			mechConfig.JumpFuel = 1810;
			mechConfig.JumpJets = jets;
			// Jets × 16.2 / kph as a 16.16 ratio, then scaled by 7760. With 4 jets at kph 65: (648
			// << 16) / 650 = 65334, and 7760 × 65334 >> 16 = 7736. Kph 0 gives thrust 0.
			int ratio = ((kph != 0) ? ((int)(((long)jets * WalkingKph << 16) / (kph * 10L))) : 0);
			mechConfig.JumpThrust = (int)(7760L * ratio >> 16);
		}
		return mechConfig;
	}
	public static MechConfig ParseTitanium(byte[] p_data, bool p_local, int p_side, int p_enemySkill, int p_temperature, bool p_playerMek)
	{
		// Skill 1 leaves localLevel at its initial 4. The static fields are written before the
		// length check, so they change even when null is returned.
		float otherLevel = 4.0f;
		float localLevel = 4.0f;
		int sideLevel = 3;
		switch (p_enemySkill)
		{
			case 0:
				otherLevel = 1.0f;
				sideLevel = 3;
				localLevel = 4.0f;
				break;
			case 1:
				otherLevel = 3.0f;
				sideLevel = 3;
				break;
			case 2:
				otherLevel = 4.0f;
				sideLevel = 4;
				localLevel = 4.0f;
				break;
		}
		LocalArmorPerLevel = (int)localLevel;
		OtherArmorPerLevel = (int)otherLevel;
		byte[] data = p_data;
		if (data == null || data.Length < 344)
		{
			return null;
		}
		MechConfig mechConfig = new MechConfig();
		int weaponCount = WeaponCountIn(data, Math.Min(14, mechConfig.Weapons.Length));
		int binCount = BitConverter.ToInt32(data, 20);
		int sectionStart = 24;
		int weaponStart = sectionStart + 320;
		int binStart = weaponStart + weaponCount * 8;
		// Computed in long so a large header bin count cannot overflow; HeatSinkType is read only
		// when the trailer's first 38 bytes fit.
		long trailerStart = binStart + (long)binCount * 8;
		if (trailerStart >= 0 && trailerStart + 38 <= data.Length)
		{
			mechConfig.HeatSinkType = BitConverter.ToInt32(data, (int)trailerStart + 34);
		}
		mechConfig.Value = GetMechValueTitanium(data, weaponCount);
		for (int i = 0; i < 8; i++)
		{
			int sectionAt = sectionStart + i * 40;
			MechSection mechSection = mechConfig.Sections[i];
			float front;
			float rear;
			float internalArmor;
			// Player meks store armor as floats; others store unsigned ints that are converted to
			// float here.
			if (p_playerMek)
			{
				front = BitConverter.ToSingle(data, sectionAt);
				rear = BitConverter.ToSingle(data, sectionAt + 4);
				internalArmor = BitConverter.ToSingle(data, sectionAt + 8);
			}
			else
			{
				front = BitConverter.ToUInt32(data, sectionAt);
				rear = BitConverter.ToUInt32(data, sectionAt + 4);
				internalArmor = BitConverter.ToUInt32(data, sectionAt + 8);
			}
			for (int j = 0; j < 12; j++)
			{
				int slot = BitConverter.ToUInt16(data, sectionAt + 12 + j * 2);
				mechSection.Slots[j] = slot;
				if (slot > 6999 && slot < 7050)
				{
					mechConfig.Flags |= 16;
				}
			}
			mechSection.SlotCount = BitConverter.ToInt16(data, sectionAt + 36);
			int sectionFlags = BitConverter.ToInt16(data, sectionAt + 38);
			// Recomputed only when bit 0x800 is clear, and 0x800 is always set afterwards, so
			// already-marked data keeps its stored levels.
			if ((sectionFlags & 0x800) == 0)
			{
				sectionFlags = (sectionFlags & 0xFF00) | 2048;
				int level = (int)((front + internalArmor) / 5f);
				if (level > 15)
				{
					level = 15;
				}
				else if (level < 1)
				{
					level = 0;
				}
				sectionFlags |= level;
				level = (int)((rear + internalArmor) / 5f);
				if (level > 15)
				{
					level = 15;
				}
				else if (level < 1)
				{
					level = 0;
				}
				sectionFlags |= level << 4;
			}
			mechSection.Flags = (short)sectionFlags;
			float armorPerLevel = (Combat.NetRules ? NetArmorPerLevel : (p_local ? localLevel : ((p_side != 0) ? otherLevel : sideLevel)));
			// Scaled to 16.16 and truncated toward zero.
			mechSection.Armor[0] = (int)(front * armorPerLevel * 65536f);
			mechSection.Armor[1] = (int)(rear * armorPerLevel * 65536f);
			mechSection.Internal = (int)(internalArmor * 65536f);
		}
		int bin = 0;
		// Bin and record index advance together. Bins are grouped into one pool per ammo type, the
		// first bin of a type becomes the pool's Current, and pool shots add up. Types 21, 21, 30
		// give pool 0 with bins 0 and 1 and pool 1 with bin 2.
		for (int k = 0; k < binCount && bin < 25; k++, bin++)
		{
			int binAt = binStart + k * 8;
			if (binAt + 8 > data.Length)
			{
				break;
			}
			AmmoBin ammoBin = mechConfig.AmmoBins[bin];
			ammoBin.Type = (ushort)(BitConverter.ToInt32(data, binAt + 4) / 100);
			WeaponDef weaponDef = WeaponDef.Of(ammoBin.Type);
			ammoBin.Shots = (short)(weaponDef.VolleysPerBin * weaponDef.Volley);
			ammoBin.Id = (short)BitConverter.ToInt32(data, binAt);
			ammoBin.Damage = weaponDef.Damage;
			ammoBin.DamageFx = weaponDef.DamageFx;
			ammoBin.Heat = weaponDef.Heat;
			ammoBin.ShotHeat = weaponDef.ShotHeat;
			int pool = -1;
			for (int l = 0; l < mechConfig.PoolCount; l++)
			{
				if (mechConfig.Pools[l].Class == ammoBin.Type)
				{
					pool = l;
					break;
				}
			}
			if (pool < 0)
			{
				pool = mechConfig.PoolCount++;
				AmmoPool ammoPool = mechConfig.Pools[pool];
				ammoPool.Class = ammoBin.Type;
				ammoPool.Shots = 0;
				ammoPool.ItemCount = 0;
				ammoPool.ItemIndex = 0;
				ammoPool.Current = bin;
			}
			AmmoPool binPool = mechConfig.Pools[pool];
			ammoBin.Pool = pool;
			binPool.Shots += ammoBin.Shots;
			binPool.Items[binPool.ItemCount++] = bin;
		}
		mechConfig.AmmoBinCount = binCount;
		for (int m = 0; m < weaponCount; m++)
		{
			int weaponAt = weaponStart + m * 8;
			int slotId = BitConverter.ToInt32(data, weaponAt);
			int type = slotId / 100;
			WeaponSlot weaponSlot = mechConfig.Weapons[m];
			weaponSlot.Status = 1;
			weaponSlot.Type = type;
			weaponSlot.State = 1;
			weaponSlot.SlotId = slotId;
			weaponSlot.Destroyed = false;
			weaponSlot.Time = 0;
			weaponSlot.Group = 0;
			// 9999 marks a weapon with no pool, and AmmoOf returns -1 for it. Ammo weapons
			// (VolleysPerBin > 0) left without a pool get State -1.
			weaponSlot.Pool = 9999;
			for (int n = 0; n < mechConfig.PoolCount; n++)
			{
				if (mechConfig.Pools[n].Class == type)
				{
					weaponSlot.Pool = n;
					break;
				}
			}
			if (weaponSlot.Pool == 9999 && WeaponDef.Of(type).VolleysPerBin > 0)
			{
				weaponSlot.State = -1;
			}
			// Fire group in bits 8–11 of the record's second int; the rest of that int is ignored,
			// and the hardpoint always comes from the section search.
			int group = (BitConverter.ToInt32(data, weaponAt + 4) & 0xF00) >> 8;
			if (group > 4)
			{
				group = 0;
			}
			weaponSlot.Group = group;
			for (int s = 0; s < 8; s++)
			{
				for (int t = 0; t < 12; t++)
				{
					if (BitConverter.ToUInt16(data, sectionStart + s * 40 + 12 + t * 2) == slotId)
					{
						weaponSlot.Hardpoint = ((s == 7) ? 3 : ((s == 6) ? 1 : s));
					}
				}
			}
		}
		int kph = BitConverter.ToInt32(data, 4);
		mechConfig.Kph = kph;
		mechConfig.TopSpeed = (int)(((long)kph * KphSpeed) >> 16);
		mechConfig.Tons = BitConverter.ToInt32(data, 0);
		mechConfig.WeaponCount = weaponCount;
		// Unlike Parse, this is a pure multiplier and the ×50 comes later; the absolute values in
		// skill 1 equal multiplying from 1.0.
		double coolingScale = 1.0;
		if (p_local)
		{
			switch (p_enemySkill)
			{
				case 0:
					coolingScale = 1.4;
					if (p_temperature < -99)
					{
						coolingScale *= 5.0;
					}
					else if (p_temperature < -30)
					{
						coolingScale *= 2.0;
					}
					break;
				case 1:
					if (p_temperature < -99)
					{
						coolingScale = 5.0;
					}
					else if (p_temperature < -30)
					{
						coolingScale = 2.0;
					}
					else if (p_temperature > 50)
					{
						coolingScale = 0.9;
					}
					break;
				case 2:
					coolingScale = 0.9;
					if (p_temperature < -99)
					{
						coolingScale *= 5.0;
					}
					else if (p_temperature < -30)
					{
						coolingScale *= 1.5;
					}
					else if (p_temperature > 50)
					{
						coolingScale *= 0.8;
					}
					break;
			}
		}
		else if (p_temperature < -99)
		{
			coolingScale = 5.0;
		}
		else if (p_temperature < -30)
		{
			coolingScale = 2.0;
		}
		else if (p_temperature > 50)
		{
			coolingScale = 0.9;
		}
		double cooling = (double)BitConverter.ToInt32(data, 12) * coolingScale * 50.0;
		// Heat sink type 1 or 2 multiplies cooling by that number; 0, including a missing trailer,
		// and any other value leave it unchanged.
		if (mechConfig.HeatSinkType > 0 && mechConfig.HeatSinkType < 3)
		{
			cooling *= (double)mechConfig.HeatSinkType;
		}
		mechConfig.Cooling = (int)cooling;
		int jets = BitConverter.ToInt32(data, 8);
		if (jets == 0)
		{
			mechConfig.JumpFuel = -2;
		}
		else if (jets < 0)
		{
			mechConfig.JumpFuel = -1;
		}
		else
		{
			mechConfig.JumpFuel = 1810;
			mechConfig.JumpJets = jets;
			// Float form of the integer thrust formula; 0.1184 × 65536 ≈ 7759.5, close to the 7760
			// used by the other parsers.
			mechConfig.JumpThrust = (int)(0.1184f * ((float)jets * WalkingKph / (kph * 10f)) * 65536f);
		}
		return mechConfig;
	}
	/// <summary>
	/// Indexed by weapon type (slot id / 100) in GetMechValue; types past the end add nothing.
	/// </summary>
	private static readonly int[] WeaponValues = new int[30]
	{
		183, 137, 91, 46, 51, 34, 17, 74, 49, 25,
		2, 228, 42, 82, 123, 157, 74, 144, 247, 329,
		4, 228, 166, 51, 21, 177, 74, 16, 50, 40
	};
	/// <summary>
	/// Default table for GetMechValueTitanium when no table is passed.
	/// </summary>
	private static readonly int[] TitaniumWeaponValues = new int[66]
	{
		183, 137, 91, 46, 51, 34, 17, 74, 49, 25,
		2, 228, 42, 82, 123, 157, 74, 144, 247, 329,
		4, 228, 166, 51, 21, 177, 74, 16, 50, 40,
		0, 0, 29545, 98, 28514, 31076, 29281, 29293, 0, 0,
		24898, 29812, 25964, 21280, 26997, 116, 28520, 114, 28520, 28274,
		29797, 0, 28488, 28274, 29797, 0, 28003, 0, 28003, 100,
		28515, 28013, 28257, 28516, 0, 0
	};
	/// <summary>
	/// Passed by ParseMercs to GetMechValueTitanium in place of the default table.
	/// </summary>
	private static readonly int[] MercsWeaponValues = new int[66]
	{
		183, 137, 91, 46, 51, 34, 17, 74, 49, 25,
		2, 228, 42, 82, 123, 157, 74, 144, 247, 329,
		4, 228, 166, 51, 21, 177, 74, 16, 50, 40,
		0, 0, 25965, 23659, 0, 0, 29477, 18720, 8260, 25637,
		0, 0, 29477, 18720, 8260, 25637, 0, 0, 2570, 25376,
		24936, 29555, 29545, 8250, 29477, 8224, 28515, 26222, 26473, 8250,
		29477, 8224, 0, 0, 8202, 29728
	};
	public static MechConfig ParseMercs(byte[] p_data, bool p_local, int p_side, int p_enemySkill, int p_temperature, string p_configName, bool p_fromFile, bool p_playerFloats)
	{
		int otherLevel = 3;
		int sideLevel = 3;
		int localLevel = 4;
		switch (p_enemySkill)
		{
			case 0:
				otherLevel = 1;
				sideLevel = 3;
				localLevel = 4;
				break;
			case 1:
				otherLevel = 3;
				sideLevel = 3;
				localLevel = 4;
				break;
			case 2:
				otherLevel = 4;
				sideLevel = 4;
				localLevel = 4;
				break;
		}
		LocalArmorPerLevel = localLevel;
		OtherArmorPerLevel = otherLevel;
		byte[] data = p_data;
		if (data == null || data.Length < 344)
		{
			return null;
		}
		MechConfig mechConfig = new MechConfig();
		// A USR tag switches off saving configs at the end for every later mech too.
		if (ConfigTag(p_configName, "USR"))
			SaveConfigsAtEnd = false;
		mechConfig.FromFile = p_fromFile;
		if (p_fromFile)
		{
			mechConfig.ConfigName = p_configName;
		}
		int weaponCount = WeaponCountIn(data, Math.Min(14, mechConfig.Weapons.Length));
		int binCount = BitConverter.ToInt32(data, 20);
		int sectionStart = 24;
		int weaponStart = sectionStart + 320;
		int binStart = weaponStart + weaponCount * 8;
		// Negative bin counts count as 0, and the start is clamped to the data length, so an empty
		// trailer skips the name and values.
		int trailerStart = (int)Math.Min(binStart + (long)Math.Max(binCount, 0) * 8, data.Length);
		if (trailerStart < data.Length)
		{
			int nameEnd = trailerStart;
			while (nameEnd < data.Length && nameEnd < trailerStart + 30 && data[nameEnd] != 0)
			{
				nameEnd++;
			}
			mechConfig.TrailerName = Encoding.ASCII.GetString(data, trailerStart, nameEnd - trailerStart);
			for (int v = 0; v < 5 && trailerStart + 30 + v * 4 + 4 <= data.Length; v++)
			{
				mechConfig.TrailerValues[v] = BitConverter.ToInt32(data, trailerStart + 30 + v * 4);
			}
		}
		for (int h = 0; h < 6; h++)
		{
			mechConfig.HeaderValues[h] = BitConverter.ToInt32(data, h * 4);
		}
		mechConfig.Value = GetMechValueTitanium(data, weaponCount, MercsWeaponValues);
		for (int i = 0; i < 8; i++)
		{
			int sectionAt = sectionStart + i * 40;
			MechSection mechSection = mechConfig.Sections[i];
			int front, rear, internalArmor;
			// Float armor is truncated to int before the level and fixed-point math, which then
			// match Parse.
			if (p_playerFloats)
			{
				front = (int)BitConverter.ToSingle(data, sectionAt);
				rear = (int)BitConverter.ToSingle(data, sectionAt + 4);
				internalArmor = (int)BitConverter.ToSingle(data, sectionAt + 8);
			}
			else
			{
				front = BitConverter.ToInt32(data, sectionAt);
				rear = BitConverter.ToInt32(data, sectionAt + 4);
				internalArmor = BitConverter.ToInt32(data, sectionAt + 8);
			}
			for (int j = 0; j < 12; j++)
			{
				int slot = BitConverter.ToUInt16(data, sectionAt + 12 + j * 2);
				mechSection.Slots[j] = slot;
				if (slot >= 7000 && slot < 7050)
				{
					mechConfig.Flags |= 16;
				}
			}
			mechSection.SlotCount = BitConverter.ToInt16(data, sectionAt + 36);
			int sectionFlags = BitConverter.ToInt16(data, sectionAt + 38);
			if ((sectionFlags & 0x800) == 0)
			{
				sectionFlags = (sectionFlags & 0xFF00) | 2048;
				int level = (front + internalArmor) / 5;
				if (level > 15)
				{
					level = 15;
				}
				else if (level < 1)
				{
					level = 0;
				}
				sectionFlags |= level;
				level = (rear + internalArmor) / 5;
				if (level > 15)
				{
					level = 15;
				}
				else if (level < 1)
				{
					level = 0;
				}
				sectionFlags |= level << 4;
			}
			mechSection.Flags = (short)sectionFlags;
			int armorPerLevel = (Combat.NetRules ? NetArmorPerLevel : (p_local ? localLevel : ((p_side != 0) ? otherLevel : sideLevel)));
			mechSection.Armor[0] = front * armorPerLevel << 16;
			mechSection.Armor[1] = rear * armorPerLevel << 16;
			mechSection.Internal = internalArmor << 16;
		}
		int bin = 0;
		for (int k = 0; k < binCount && bin < 25; k++, bin++)
		{
			int binAt = binStart + k * 8;
			if (binAt + 8 > data.Length)
			{
				break;
			}
			AmmoBin ammoBin = mechConfig.AmmoBins[bin];
			ammoBin.Type = (ushort)(BitConverter.ToInt32(data, binAt + 4) / 100);
			WeaponDef weaponDef = WeaponDef.Of(ammoBin.Type);
			ammoBin.Shots = (short)(weaponDef.Volley * weaponDef.VolleysPerBin);
			ammoBin.Id = (short)BitConverter.ToInt32(data, binAt);
			ammoBin.Damage = weaponDef.Damage;
			ammoBin.DamageFx = weaponDef.DamageFx;
			ammoBin.Heat = weaponDef.Heat;
			ammoBin.ShotHeat = weaponDef.ShotHeat;
			ammoBin.Pool = 0;
			int pool = -1;
			for (int l = 0; l < mechConfig.PoolCount; l++)
			{
				if (mechConfig.Pools[l].Class == ammoBin.Type)
				{
					pool = l;
					break;
				}
			}
			if (pool < 0)
			{
				pool = mechConfig.PoolCount++;
				AmmoPool ammoPool = mechConfig.Pools[pool];
				ammoPool.Class = ammoBin.Type;
				ammoPool.Shots = 0;
				ammoPool.ItemCount = 0;
				ammoPool.ItemIndex = 0;
				ammoPool.Current = bin;
			}
			AmmoPool binPool = mechConfig.Pools[pool];
			binPool.Shots += ammoBin.Shots;
			binPool.Items[binPool.ItemCount++] = bin;
		}
		mechConfig.AmmoBinCount = binCount;
		for (int m = 0; m < weaponCount; m++)
		{
			int weaponAt = weaponStart + m * 8;
			int slotId = BitConverter.ToInt32(data, weaponAt);
			int type = slotId / 100;
			WeaponSlot weaponSlot = mechConfig.Weapons[m];
			weaponSlot.Status = 1;
			weaponSlot.Type = type;
			weaponSlot.State = 1;
			weaponSlot.SlotId = slotId;
			weaponSlot.Destroyed = false;
			weaponSlot.Time = 0;
			weaponSlot.Volley = 0;
			// With the flag set, Group keeps the value the constructor gave it.
			if (!NetRespawnKeepsGroups) weaponSlot.Group = 0;
			weaponSlot.Pool = 9999;
			for (int n = 0; n < mechConfig.PoolCount; n++)
			{
				if (mechConfig.Pools[n].Class == type)
				{
					weaponSlot.Pool = n;
					break;
				}
			}
			if (weaponSlot.Pool == 9999 && WeaponDef.Of(type).VolleysPerBin > 0)
			{
				weaponSlot.State = -1;
			}
			int group = (BitConverter.ToInt32(data, weaponAt + 4) & 0xF00) >> 8;
			if (group > 4)
			{
				group = 0;
			}
			if (!NetRespawnKeepsGroups) weaponSlot.Group = group;
			for (int s = 0; s < 8; s++)
			{
				for (int t = 0; t < 12; t++)
				{
					if (BitConverter.ToUInt16(data, sectionStart + s * 40 + 12 + t * 2) == slotId)
					{
						weaponSlot.Hardpoint = ((s == 7) ? 3 : ((s == 6) ? 1 : s));
					}
				}
			}
		}
		int kph = BitConverter.ToInt32(data, 4);
		mechConfig.Kph = kph;
		mechConfig.TopSpeed = (int)(((long)kph * KphSpeed) >> 16);
		mechConfig.Tons = BitConverter.ToInt32(data, 0);
		mechConfig.WeaponCount = weaponCount;
		// Integer forms of Parse's factors: 70 = 50 × 1.4, 250 = 50 × 5, 100 = 50 × 2, 45 = 50 ×
		// 0.9. Skill 2 gives 45 × 1.5 = 67 when cold and 45 × 0.8 = 36 when hot.
		int coolingScale = 50;
		if (p_local)
		{
			switch (p_enemySkill)
			{
				case 0:
					coolingScale = 70;
					if (p_temperature < -99)
					{
						coolingScale *= 5;
					}
					else if (p_temperature < -30)
					{
						coolingScale *= 2;
					}
					break;
				case 1:
					if (p_temperature < -99)
					{
						coolingScale = 250;
					}
					else if (p_temperature < -30)
					{
						coolingScale = 100;
					}
					else if (p_temperature > 50)
					{
						coolingScale = 45;
					}
					break;
				case 2:
					coolingScale = 45;
					if (p_temperature < -99)
					{
						coolingScale *= 5;
					}
					else if (p_temperature < -30)
					{
						coolingScale = (int)((double)coolingScale * 1.5);
					}
					else if (p_temperature > 50)
					{
						coolingScale = (int)((double)coolingScale * 0.8);
					}
					break;
			}
		}
		else if (p_temperature < -99)
		{
			coolingScale = 250;
		}
		else if (p_temperature < -30)
		{
			coolingScale = 100;
		}
		else if (p_temperature > 50)
		{
			coolingScale = 45;
		}
		// Heat sinks times the integer scale, with no heat sink type factor.
		mechConfig.Cooling = BitConverter.ToInt32(data, 12) * coolingScale;
		int jets = BitConverter.ToInt32(data, 8);
		if (jets == 0)
		{
			mechConfig.JumpFuel = -2;
		}
		else if (jets < 0)
		{
			mechConfig.JumpFuel = -1;
		}
		else
		{
			mechConfig.JumpFuel = 1810;
			mechConfig.JumpJets = jets;
			int ratio = ((kph != 0) ? ((int)(((long)jets * WalkingKph << 16) / (kph * 10L))) : 0);
			mechConfig.JumpThrust = (int)(7760L * ratio >> 16);
		}
		return mechConfig;
	}
	/// <summary>
	/// The header count at offset 16 is clamped to p_max, then to the records that fit after 344,
	/// then to at least 0. Count 12 with max 10 in 400 bytes gives (400 - 344) / 8 = 7.
	/// </summary>
	private static int WeaponCountIn(byte[] p_data, int p_max)
	{
		int count = Math.Min(BitConverter.ToInt32(p_data, 16), p_max);
		return Math.Max(0, Math.Min(count, (p_data.Length - 344) / 8));
	}
	/// <summary>
	/// Compares characters 5–7 ignoring case, so "ABCDESTD" carries the STD tag. Null or shorter
	/// names never match.
	/// </summary>
	private static bool ConfigTag(string p_config, string p_tag)
	{
		return p_config != null && p_config.Length >= 8 && string.Equals(p_config.Substring(5, 3), p_tag, StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Each row holds a slot-id lower bound, a weight and a counter that GetMechValue fills.
	/// </summary>
	private static int GetMechValue(byte[] p_data, int p_weaponCount)
	{
		int[,] kinds = new int[23, 3]
		{
			{ 5000, 1, 0 },
			{ 5050, 1, 0 },
			{ 5100, -60, 0 },
			{ 5150, -60, 0 },
			{ 5200, -50, 0 },
			{ 5250, 1, 0 },
			{ 5300, 1, 0 },
			{ 5350, 1, 0 },
			{ 5400, 1, 0 },
			{ 5450, 1, 0 },
			{ 5500, 1, 0 },
			{ 5550, 1, 0 },
			{ 5600, 1, 0 },
			{ 5650, 1, 0 },
			{ 5700, 2, 0 },
			{ 5750, 0, 0 },
			{ 5800, 2, 0 },
			{ 5850, 3, 0 },
			{ 5900, 2, 0 },
			{ 6000, 1, 0 },
			{ 7000, 1, 0 },
			{ 8000, 0, 0 },
			{ 9000, 0, 0 }
		};
		return GetMechValue(p_data, p_weaponCount, kinds, WeaponValues, 10);
	}
	private static int GetMechValueTitanium(byte[] p_data, int p_weaponCount, int[] p_values = null)
	{
		int[,] kinds = new int[23, 3]
		{
			{ 7000, 1, 0 },
			{ 7050, 1, 0 },
			{ 7100, -60, 0 },
			{ 7150, -60, 0 },
			{ 7200, -50, 0 },
			{ 7250, 1, 0 },
			{ 7300, 1, 0 },
			{ 7350, 1, 0 },
			{ 7400, 1, 0 },
			{ 7450, 1, 0 },
			{ 7500, 1, 0 },
			{ 7550, 1, 0 },
			{ 7600, 1, 0 },
			{ 7650, 1, 0 },
			{ 7700, 2, 0 },
			{ 7750, 0, 0 },
			{ 7800, 2, 0 },
			{ 7850, 3, 0 },
			{ 7900, 2, 0 },
			{ 8000, 1, 0 },
			{ 8500, 1, 0 },
			{ 9000, 0, 0 },
			{ 9500, 0, 0 }
		};
		return GetMechValue(p_data, p_weaponCount, kinds, p_values ?? TitaniumWeaponValues, 14);
	}
	/// <summary>
	/// Sums in a ushort, so the total wraps at 65536. For every filled slot the section's front and
	/// rear armor are added to armorTotal, and the slot is counted under the highest bound strictly
	/// below it; 5120 counts under 5100, and 5000 or below is not counted. Counters, itemCount and
	/// armorTotal are never reset, so each section adds the running totals again.
	/// </summary>
	private static int GetMechValue(byte[] p_data, int p_weaponCount, int[,] kinds, int[] p_weaponValues, int p_maxWeapons)
	{
		int tons = BitConverter.ToInt32(p_data, 0);
		ushort value = (ushort)tons;
		int itemCount = 0;
		int armorTotal = 0;
		for (int i = 0; i < 8; i++)
		{
			int sectionAt = 24 + i * 40;
			int slotCount = BitConverter.ToInt16(p_data, sectionAt + 36);
			for (int j = 0; j < slotCount; j++)
			{
				armorTotal += BitConverter.ToInt32(p_data, sectionAt) + BitConverter.ToInt32(p_data, sectionAt + 4);
				int slot = ((j < 12) ? BitConverter.ToUInt16(p_data, sectionAt + 12 + j * 2) : 0);
				for (int kind = 22; kind >= 0; kind--)
				{
					if (slot > kinds[kind, 0])
					{
						kinds[kind, 2]++;
						itemCount++;
						break;
					}
				}
			}
			// Negative weights add their magnitude per item; others add weight × items × tons.
			// Rows 21 and 22 are skipped here.
			for (int k = 20; k >= 0; k--)
			{
				if (kinds[k, 2] != 0)
				{
					if (kinds[k, 1] < 0)
					{
						value += (ushort)(-(kinds[k, 1] * kinds[k, 2]));
					}
					else
					{
						value += (ushort)(kinds[k, 1] * kinds[k, 2] * tons);
					}
				}
			}
			// Items count double once any slot has landed in row 21.
			value += (ushort)((kinds[21, 2] != 0) ? (itemCount * 2) : itemCount);
			value += (ushort)armorTotal;
			value += (ushort)BitConverter.ToInt32(p_data, sectionAt + 8);
		}
		int weaponStart = 344;
		for (int m = 0; m < p_weaponCount && m < p_maxWeapons; m++)
		{
			int type = BitConverter.ToInt32(p_data, weaponStart + m * 8) / 100;
			if (type >= 0 && type < p_weaponValues.Length)
			{
				value += (ushort)p_weaponValues[type];
			}
		}
		return value;
	}
	/// <summary>
	/// The file name is the first 8 characters of Config with ".mek" added when it has no dot.
	/// STD-tagged configs under Titanium or Mercs skip the file and go straight to the archive. IO
	/// and access errors fall through to the archive too.
	/// </summary>
	private static byte[] Read(SceneModel.Player p_player, out bool p_fromFile)
	{
		p_fromFile = false;
		string fileName = ((p_player.Config.Length > 8) ? p_player.Config.Substring(0, 8) : p_player.Config);
		if (fileName.IndexOf('.') < 0)
		{
			fileName += ".mek";
		}
		bool standard = ConfigTag(p_player.Config, "STD");
		if (!((Titanium || Mercs) & standard))
		{
			try
			{
				string fullPath = Path.Combine(GameFiles.MekFolder, fileName);
				if (GameFs.FileExists(fullPath))
				{
					p_fromFile = true;
					return GameFs.ReadAllBytes(fullPath);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
			}
		}
		int mekId = p_player.MekId;
		// Mercs players without a mek id look up a type-6 resource by the same 8-character name.
		if (Mercs && mekId == -1 && MWArchive.Instance.Prj != null)
		{
			mekId = MWArchive.Instance.Prj.FindResourceIdByName(6, (p_player.Config.Length > 8) ? p_player.Config.Substring(0, 8) : p_player.Config);
		}
		// Ids of 0 or below mean nothing is found, and Load then returns null.
		if (mekId <= 0)
		{
			return null;
		}
		return PrjCache.Resource(MWArchive.Instance.Prj, "MEK", mekId);
	}
	/// <summary>
	/// Byte 5 of the difficulty file, or 0 when the file is missing or has 5 bytes or fewer.
	/// </summary>
	public static int DifficultyEnemySkill()
	{
		byte[] cfg = DifficultyCfg();
		if (cfg == null || cfg.Length <= 5)
		{
			return 0;
		}
		return cfg[5];
	}
	public static DifficultyCfg LoadDifficulty()
	{
		// A missing file becomes 23 zero bytes, so every option is off and skill is 0; offsets
		// past a short file also read as 0. Radar is always on.
		byte[] cfg = DifficultyCfg() ?? new byte[23];
		int At(int p_at) => p_at < cfg.Length ? cfg[p_at] : 0;
		return new DifficultyCfg
		{
			UnlimitedAmmo = At(0) != 0,
			Invulnerable = At(1) != 0,
			SplashDamage = At(2) != 0,
			CollisionDamage = At(3) != 0,
			HeatTracking = At(4) != 0,
			EnemySkill = At(5),
			Radar = true,
		};
	}
	private static byte[] DifficultyCfg()
	{
		// The sim path is tried before the located path, and the first one that exists and reads
		// wins; null when neither does.
		string[] paths = { GameFiles.SimFile("mw2dif.cfg"), GameFiles.Locate("mw2dif.cfg") };
		foreach (string p in paths)
		{
			try { if (GameFs.FileExists(p)) return GameFs.ReadAllBytes(p); }
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
		}
		return null;
	}
}
