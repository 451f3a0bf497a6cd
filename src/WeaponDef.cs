using System;
using UnityEngine;

/// <summary>
/// A weapon type as the simulation fires it: flight, damage, heat, volley and recycle figures, the shot and effect
/// types it uses, and its ranges. Types are numbered as in the .mek files and MercsData.Weapons: 0-34 Clan,
/// 35-65 Inner Sphere (Mercenaries only). Mass, heat, damage, ranges and ammunition come from MechLab.Weapons;
/// the figures those rows lack come from the weapon's kind.
/// </summary>
public struct WeaponDef
{
	public string Name;

	/// <summary>Muzzle speed in units (centimetres) a tick.</summary>
	public int Speed;

	/// <summary>Ticks a shot flies before it burns out.</summary>
	public int Lifetime;

	/// <summary>Damage of one shot; DamageFx is the same in 16.16 fixed point.</summary>
	public float Damage;
	public int DamageFx;

	/// <summary>Heat a volley puts on the firing mech; HeatFx is one shot's share in 16.16 fixed point.</summary>
	public float Heat;
	public int HeatFx;

	/// <summary>Heat one shot puts on the mech it hits; ShotHeatFx the same in 16.16 fixed point.</summary>
	public float ShotHeat;
	public int ShotHeatFx;

	/// <summary>Shots a trigger pull fires.</summary>
	public int Volley;

	/// <summary>Volleys a bin (a ton) of ammunition holds; -1 for a weapon that needs none.</summary>
	public int VolleysPerBin;

	/// <summary>Ticks between volleys, and between the shots of a volley.</summary>
	public int Recycle;
	public int Interval;

	/// <summary>Non-zero for a weapon that locks on and steers to its target.</summary>
	public int Guided;

	/// <summary>How much of the world's gravity pulls the shot down.</summary>
	public int Gravity;

	/// <summary>The shot shape the weapon launches, and whether it launches one at all.</summary>
	public int ShotType;
	public int LaunchesShot;

	/// <summary>Non-zero when a held trigger fires the next volley as soon as the weapon has recycled.</summary>
	public int AutoRepeat;

	/// <summary>1: the launch sound plays once a volley, 2: once a shot; 16: the shot steers gradually;
	/// 0x20: the shot's textures animate from AnimSlot; 0x40: the shot leaves at the muzzle; 128: NARC beacon.</summary>
	public int Flags;
	public int AnimSlot;

	/// <summary>Ranges in units (centimetres): the minimum range and the long range. A lock holds, and the AI fires,
	/// between the two.</summary>
	public int ShortRange;
	public int LongRange;

	/// <summary>The effect type a shot spawns where it hits.</summary>
	public int Impact;

	/// <summary>The effect types spawned at the hardpoint as a shot leaves; -1 for none.</summary>
	public int LaunchEffect;
	public int LaunchEffect2;

	/// <summary>The launch sound, as a DOS sound id; 0 for none.</summary>
	public int Sound;

	/// <summary>Whether the weapon can be selected to fire (the anti-missile system fires by itself).</summary>
	public bool Selectable;

	/// <summary>The launch sound's id in the running install.</summary>
	public int SoundId
	{
		get { return SoundIds.Of(Sound); }
	}

	/// <summary>A hex of the table's ranges, in units.</summary>
	private const int Hex = 3000;

	private const int ClanTypes = 35;

	private const int AmsType = 29;

	private const int InnerSphereAmsType = 62;

	private static WeaponDef[] s_classic;
	private static WeaponDef[] s_extended;
	private static WeaponDef[] s_mercs;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		s_classic = s_extended = s_mercs = null;
	}

	/// <summary>The installed game is Mercenaries.</summary>
	public static bool NativeMercs
	{
		get { return MechWarriorGames.Current == MechWarriorGame.Mercenaries; }
	}

	/// <summary>The installed game fires by the Titanium rules: a Titanium edition, or Mercenaries.</summary>
	public static bool NativeTitanium
	{
		get { return GameEditions.IsTitanium(GameFiles.Edition) || NativeMercs; }
	}

	/// <summary>The Titanium rules are in force: natively, or because a network match plays by them.</summary>
	public static bool Titanium
	{
		get { return NativeTitanium || Combat.NetRules; }
	}

	/// <summary>The Mercenaries rules are in force.</summary>
	public static bool Mercs
	{
		get { return NativeMercs; }
	}

	/// <summary>The definitions of the rules in force, by weapon type: the installed game's, or the Titanium ones
	/// a network match plays by.</summary>
	public static WeaponDef[] Defs
	{
		get { return NativeTitanium || !Titanium ? LocalDefs : Extended; }
	}

	/// <summary>The definitions of the installed game, whatever rules are in force.</summary>
	private static WeaponDef[] LocalDefs
	{
		get
		{
			if (NativeMercs)
			{
				return Catalog;
			}

			if (NativeTitanium || MechWarriorGames.IsGhostBearsLegacy)
			{
				return Extended;
			}

			return s_classic ??= Build(ClanTypes, false);
		}
	}

	/// <summary>The Titanium and Ghost Bear's Legacy definitions: the Clan types, with the impacts their effect
	/// tables add.</summary>
	private static WeaponDef[] Extended
	{
		get { return s_extended ??= Build(ClanTypes, true); }
	}

	/// <summary>Every weapon type of the table, Inner Sphere ones too, whatever game is installed.</summary>
	public static WeaponDef[] Catalog
	{
		get { return s_mercs ??= Build(Kinds.Length, true); }
	}

	/// <summary>The definition a weapon type fires by; an empty one for a type the rules do not know.</summary>
	public static WeaponDef Of(int p_type)
	{
		return At(Defs, p_type);
	}

	/// <summary>The installed game's own definition of a weapon type: its sounds, shot shapes and animations.</summary>
	public static WeaponDef Local(int p_type)
	{
		return At(LocalDefs, p_type);
	}

	public static bool IsAms(int p_type)
	{
		return p_type == AmsType || p_type == InnerSphereAmsType;
	}

	/// <summary>A type's definition in a table; an empty one for a type the table does not hold.</summary>
	internal static WeaponDef At(WeaponDef[] p_defs, int p_type)
	{
		return p_type >= 0 && p_type < p_defs.Length ? p_defs[p_type] : default;
	}

	private enum Kind
	{
		SmallLaser, MediumLaser, LargeLaser, SmallPulse, MediumPulse, LargePulse, Ppc,
		MachineGun, Autocannon, Ultra, Gauss, Lrm, Srm, Streak, Inferno, Flamer, Narc, Ams, Nuke, Torpedo, Arrow
	}

	// The kind of each weapon type, in MercsData.Weapons' order.
	private static readonly Kind[] Kinds =
	{
		Kind.Lrm, Kind.Lrm, Kind.Lrm, Kind.Lrm, Kind.Srm, Kind.Srm, Kind.Srm, Kind.Streak, Kind.Streak, Kind.Streak,
		Kind.MachineGun, Kind.Gauss, Kind.Autocannon, Kind.Autocannon, Kind.Autocannon, Kind.Autocannon,
		Kind.Ultra, Kind.Ultra, Kind.Ultra, Kind.Ultra, Kind.Flamer, Kind.Ppc,
		Kind.LargeLaser, Kind.MediumLaser, Kind.SmallLaser, Kind.LargePulse, Kind.MediumPulse, Kind.SmallPulse,
		Kind.Narc, Kind.Ams, Kind.Nuke, Kind.Inferno, Kind.Torpedo, Kind.Inferno, Kind.Arrow,
		Kind.Lrm, Kind.Lrm, Kind.Lrm, Kind.Lrm, Kind.Srm, Kind.Srm, Kind.Srm, Kind.Streak,
		Kind.MachineGun, Kind.Gauss, Kind.Autocannon, Kind.Autocannon, Kind.Autocannon, Kind.Autocannon,
		Kind.Ultra, Kind.Autocannon, Kind.Flamer, Kind.Ppc, Kind.Ppc,
		Kind.LargeLaser, Kind.LargeLaser, Kind.MediumLaser, Kind.SmallLaser, Kind.LargePulse, Kind.MediumPulse, Kind.SmallPulse,
		Kind.Narc, Kind.Ams, Kind.Inferno, Kind.Inferno, Kind.Arrow
	};

	private static WeaponDef[] Build(int p_count, bool p_extendedEffects)
	{
		WeaponDef[] defs = new WeaponDef[p_count];
		for (int type = 0; type < p_count; type++)
		{
			defs[type] = Make(type, p_extendedEffects);
		}

		return defs;
	}

	// A type's definition: its row of the mech lab's table, the figures of its kind, and for the Titanium,
	// Ghost Bear's Legacy and Mercenaries effect tables the burning and artillery impacts they add.
	private static WeaponDef Make(int p_type, bool p_extendedEffects)
	{
		MechLab.Weapon row = MechLab.Weapons[p_type];
		Kind kind = Kinds[p_type];
		WeaponDef def = new WeaponDef();
		def.Name = ShortName(MercsData.Weapons[p_type].Name);
		def.Volley = VolleyOf(kind, def.Name);

		// Negative damage is per missile; otherwise the row gives the volley's damage.
		def.Damage = row.Damage < 0 ? -row.Damage : (float)row.Damage / def.Volley;
		def.Heat = row.Heat;
		def.ShotHeat = kind == Kind.Flamer || kind == Kind.Inferno ? def.Damage : 0f;
		def.DamageFx = (int)(def.Damage * 65536f);
		def.HeatFx = (int)(def.Heat / def.Volley * 65536f);
		def.ShotHeatFx = (int)(def.ShotHeat * 65536f);
		def.VolleysPerBin = row.AmmoPerTon > 0 ? row.AmmoPerTon : -1;
		def.ShortRange = Math.Max(row.MinimumRange, 0) * Hex;
		def.LongRange = Math.Max(row.Range, 0) * Hex;
		def.Selectable = kind != Kind.Ams;
		def.LaunchesShot = kind == Kind.Ams ? 0 : 1;
		def.LaunchEffect = def.LaunchEffect2 = -1;

		float metresPerSecond;
		float recycleSeconds;
		switch (kind)
		{
			case Kind.SmallLaser:
			case Kind.MediumLaser:
			case Kind.LargeLaser:
			case Kind.SmallPulse:
			case Kind.MediumPulse:
			case Kind.LargePulse:
				// Pulse lasers fire green, large lasers blue, the rest red.
				def.ShotType = def.Impact = kind >= Kind.SmallPulse ? 1 : kind == Kind.LargeLaser ? 0 : 2;
				def.Sound = kind >= Kind.SmallPulse ? (kind == Kind.LargePulse ? 277 : 278)
					: kind == Kind.LargeLaser ? 199 : kind == Kind.MediumLaser ? 228 : 243;
				def.Flags = 1;
				metresPerSecond = 2000f;
				recycleSeconds = kind == Kind.SmallLaser || kind == Kind.SmallPulse ? 1f
					: kind == Kind.MediumLaser || kind == Kind.MediumPulse ? 2f : 3f;
				if (kind >= Kind.SmallPulse)
				{
					recycleSeconds *= 0.75f;
				}

				break;
			case Kind.Ppc:
				def.ShotType = 6;
				def.Impact = 6;
				def.Sound = 235;
				def.Flags = 1;
				def.LaunchEffect = 26;
				metresPerSecond = 900f;
				recycleSeconds = 4f;
				break;
			case Kind.MachineGun:
				def.ShotType = 5;
				def.Impact = 5;
				def.Sound = 226;
				def.Flags = 2;
				def.AutoRepeat = 1;
				def.LaunchEffect = 24;
				metresPerSecond = 900f;
				recycleSeconds = 0.25f;
				break;
			case Kind.Autocannon:
			case Kind.Ultra:
				def.ShotType = 5;
				def.Impact = 5;
				def.Sound = 187;
				def.Flags = 2;
				def.LaunchEffect = 23;
				metresPerSecond = 800f;
				recycleSeconds = 1f + row.Damage * 0.15f;
				break;
			case Kind.Gauss:
				def.ShotType = 5;
				def.Impact = 5;
				def.Sound = 218;
				def.Flags = 1;
				def.LaunchEffect = 27;
				metresPerSecond = 1200f;
				recycleSeconds = 4f;
				break;
			case Kind.Lrm:
			case Kind.Torpedo:
				def.ShotType = 3;
				def.Impact = 3;
				def.Guided = 1;
				def.Sound = 258;
				def.Flags = 1 | 16;
				def.LaunchEffect = 25;
				metresPerSecond = kind == Kind.Torpedo ? 60f : 160f;
				recycleSeconds = 5f;
				break;
			case Kind.Streak:
				def.ShotType = 4;
				def.Impact = 4;
				def.Guided = 1;
				def.Sound = 258;
				def.Flags = 1 | 16;
				def.LaunchEffect = 25;
				metresPerSecond = 200f;
				recycleSeconds = 3f;
				break;
			case Kind.Srm:
			case Kind.Inferno:
				def.ShotType = 4;
				def.Impact = kind == Kind.Inferno && p_extendedEffects ? 10 : 4;
				def.Sound = 258;
				def.Flags = 1;
				def.LaunchEffect = 25;
				metresPerSecond = 200f;
				recycleSeconds = 3f;
				break;
			case Kind.Flamer:
				def.ShotType = 8;
				def.Impact = p_extendedEffects ? 10 : 5;
				def.Sound = 212;
				def.Flags = 2 | 0x40;
				def.AutoRepeat = 1;
				def.LaunchEffect = 28;
				metresPerSecond = 100f;
				recycleSeconds = 1f;
				break;
			case Kind.Narc:
				def.ShotType = 7;
				def.Impact = 5;
				def.Sound = 257;
				def.Flags = 1 | 128;
				metresPerSecond = 150f;
				recycleSeconds = 5f;
				break;
			case Kind.Ams:
				// Bursts of rounds, re-armed at once while missiles still close in.
				def.Sound = 226;
				def.Flags = 2;
				metresPerSecond = 0f;
				recycleSeconds = 0.25f;
				break;
			case Kind.Nuke:
				def.ShotType = 3;
				def.Impact = 22;
				def.Sound = 345;
				def.Flags = 1;
				def.LaunchEffect = 25;
				metresPerSecond = 120f;
				recycleSeconds = 30f;
				break;
			default: // Arrow IV artillery: a falling shell that blasts wide
				def.ShotType = 3;
				def.Impact = p_extendedEffects ? 35 : 3;
				def.Guided = 1;
				def.Gravity = 1;
				def.Sound = 345;
				def.Flags = 1 | 16;
				def.LaunchEffect = 25;
				metresPerSecond = 250f;
				recycleSeconds = 10f;
				break;
		}

		def.Speed = (int)(metresPerSecond * 100f / SimClock.TicksPerSecond);
		def.Recycle = (int)(recycleSeconds * SimClock.TicksPerSecond);
		def.Interval = def.Volley > 1 ? 9 : 0;

		// A shot lives long enough to cross the weapon's long range, or a second for one with none.
		def.Lifetime = def.Speed > 0 && def.LongRange > 0 ? def.LongRange / def.Speed + 1 : SimClock.TicksPerSecond;
		return def;
	}

	// Missiles fire one shot each, Ultra autocannons two, anti-missile systems bursts of ten; the rest one.
	private static int VolleyOf(Kind p_kind, string p_name)
	{
		switch (p_kind)
		{
			case Kind.Lrm:
			case Kind.Srm:
			case Kind.Streak:
			case Kind.Inferno:
			case Kind.Torpedo:
				int count = 0;
				foreach (char c in p_name)
				{
					if (c >= '0' && c <= '9')
					{
						count = count * 10 + (c - '0');
					}
				}

				return Math.Max(count, 1);
			case Kind.Ultra:
				return 2;
			case Kind.Ams:
				return 10;
			default:
				return 1;
		}
	}

	// "LRM 20 (C)" -> "LRM 20": the table's name without its technology.
	private static string ShortName(string p_name)
	{
		int tech = p_name.IndexOf(" (", StringComparison.Ordinal);
		return tech > 0 ? p_name.Substring(0, tech) : p_name;
	}
}
