/*
 * Picks point-light settings for projectiles and effects and drives one Unity point light per shot
 * slot. FxLights loads FxLight assets from two Resources folders on first use. Weapon lights are
 * keyed by their Weapon name and effect lights by their EffectType index. Each LateUpdate,
 * ProjectileLightRenderer walks every shot slot and asks FxLights for that shot's weapon light. It
 * then enables, places and tunes the slot's light, or disables it. Ensure creates the single
 * renderer object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public static class FxLights
{
	static Dictionary<string, FxLight> s_weapons;
	static FxLight[] s_effects;
	static readonly Dictionary<string, string> s_aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{ "LLASER", "LLAS" },
		{ "MLASER", "MLAS" },
		{ "SLASER", "SLAS" },
		{ "xAC2", "AC2" },
		{ "xAC5", "AC5" },
		{ "xAC10", "AC10" },
		{ "xAC20", "AC20" },
		{ "InfSRM", "inSRM" },
		{ "Inf SRM", "inSRM" },
		{ "InfSSRM", "inSSRM" },
		{ "Torpedo", "Torp" }
	};

	static void Load()
	{
		// s_weapons doubles as the loaded flag, so both tables are built only once.
		if (s_weapons != null) return;
		s_weapons = new Dictionary<string, FxLight>(StringComparer.OrdinalIgnoreCase);
		foreach (FxLight l_light in Resources.LoadAll<FxLight>("ProjectileLights"))
			if (!string.IsNullOrEmpty(l_light.Weapon)) s_weapons[l_light.Weapon] = l_light;
		s_effects = new FxLight[32];
		foreach (FxLight l_light in Resources.LoadAll<FxLight>("EffectLights"))
		{
			int l_type = (int)l_light.EffectType;
			// Effect types outside 0 to 31 are dropped. A later asset overwrites a slot unless the
			// slot already holds one named exactly GeneratedName for that index, so a light with
			// the generated name wins whatever its load order.
			if (l_type >= 0 && l_type < s_effects.Length)
				if (s_effects[l_type] == null || s_effects[l_type].name != GeneratedName(l_type)) s_effects[l_type] = l_light;
		}
	}

	public static Dictionary<string, FxLight> Weapons { get { Load(); return s_weapons; } }

	public static string GeneratedName(int p_type)
	{
		return string.Format("Effect{0:X2} {1}", p_type, (EffectType)p_type);
	}

	public static FxLight ForWeapon(int p_weaponType)
	{
		Load();
		FxLight l_light = WeaponFx.LightOf(p_weaponType);
		// A light found for the weapon decides the result even when it is disabled; only a weapon
		// with no light falls back to the enabled "Default" entry.
		if (l_light != null) return l_light.Enabled ? l_light : null;
		return s_weapons.TryGetValue("Default", out FxLight l_default) && l_default.Enabled ? l_default : null;
	}

	public static FxLight ForFlight(int p_weaponType)
	{
		Load();
		FxLight l_light = WeaponFx.LightOf(p_weaponType);
		// Unlike ForWeapon, this checks InFlight rather than Enabled and has no default fallback.
		return l_light != null && l_light.InFlight ? l_light : null;
	}

	public static string WeaponName(string p_name, Func<string, bool> p_has)
	{
		if (string.IsNullOrEmpty(p_name)) return null;
		// At most two passes. The second runs only when the name is longer than one character and
		// begins with 'c', retrying without that letter. Example: "cLLASER" fails as it is and has
		// no alias, then "LLASER" maps to "LLAS", which is returned if p_has accepts it.
		for (int l_pass = 0; l_pass < 2; l_pass++)
		{
			if (p_has(p_name)) return p_name;
			if (s_aliases.TryGetValue(p_name, out string l_alias) && p_has(l_alias)) return l_alias;
			if (l_pass != 0 || p_name.Length <= 1 || p_name[0] != 'c') break;
			p_name = p_name.Substring(1);
		}
		return null;
	}

	public static FxLight ForEffect(int p_type)
	{
		Load();
		FxLight l_light = p_type >= 0 && p_type < s_effects.Length ? s_effects[p_type] : null;
		return l_light != null && l_light.Enabled ? l_light : null;
	}
}

public sealed class ProjectileLightRenderer : MonoBehaviour
{
	static ProjectileLightRenderer s_instance;
	Light[] lights = new Light[0];

	public static void Ensure()
	{
		if (s_instance == null) s_instance = new GameObject("ProjectileLights").AddComponent<ProjectileLightRenderer>();
	}

	void LateUpdate()
	{
		if (lights.Length < Shots.SlotCount) Array.Resize(ref lights, Shots.SlotCount);
		for (int l_slot = 0; l_slot < Shots.SlotCount; l_slot++)
		{
			Shot l_shot = Shots.g_shots[l_slot];
			FxLight l_config = null;
			if (l_shot != null && l_shot.Flags != 0 && l_shot.Object != null && l_shot.Object.Shown)
			{
				// With NativeMercs set, only shots flagged VolleyLight get a light.
				if (!WeaponDef.NativeMercs || l_shot.VolleyLight) l_config = FxLights.ForWeapon(l_shot.Weapon);
			}
			if (l_config == null)
			{
				// Lights are disabled, not destroyed, so the slot's object is reused when a lit
				// shot appears again.
				if (lights[l_slot] != null && lights[l_slot].enabled) lights[l_slot].enabled = false;
				continue;
			}
			Light l_light = lights[l_slot] != null ? lights[l_slot] : Create(l_slot);
			float l_age = l_shot.Age / 181f;
			float l_life = l_shot.Lifetime / 181f;
			Transform l_parent = l_shot.Object.Transform;
			if (l_parent != null)
			{
				if (l_light.transform.parent != l_parent)
				{
					l_light.transform.SetParent(l_parent, false);
					l_light.transform.localPosition = Vector3.zero;
				}
			}
			else l_light.transform.position = EffectSound.ToWorld(l_shot.Object.Position);
			l_light.color = l_config.Color;
			l_light.intensity = l_config.IntensityAt(l_age, l_life, l_age + l_life, l_slot * 0.37f);
			l_light.range = l_config.RangeFor(l_shot.Object.Radius, false);
			LightShadows l_shadows = l_config.Shadows ? LightShadows.Hard : LightShadows.None;
			if (l_light.shadows != l_shadows) l_light.shadows = l_shadows;
			l_light.enabled = true;
		}
	}

	Light Create(int p_slot)
	{
		GameObject l_object = new GameObject("Shot light " + p_slot);
		l_object.transform.SetParent(transform, false);
		Light l_light = l_object.AddComponent<Light>();
		l_object.AddComponent<HDAdditionalLightData>();
		l_light.type = LightType.Point;
		l_light.lightUnit = UnityEngine.Rendering.LightUnit.Lumen;
		l_light.shadows = LightShadows.None;
		l_light.enabled = false;
		lights[p_slot] = l_light;
		return l_light;
	}

	void OnDestroy()
	{
		if (s_instance == this) s_instance = null;
	}
}
