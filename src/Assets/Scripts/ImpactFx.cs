using UnityEngine;
using System.Collections.Generic;

// ImpactFx
// The lightning *hitting a surface* -- the bright core of a bolt where it
// lands, and the crack-then-flicker that is the impact going out. An asset per
// weapon, keyed to the weapon (its bright tag) and not its type number, so
// rebalancing does not orphan it. The load walks Resources.
[CreateAssetMenu(menuName = "MekEngine/Impact FX", fileName = "ImpactFx")]
public sealed class ImpactFx : ScriptableObject
{
    public bool  Enabled;
    public string Weapon       = "";   // the bright tag, without brightTag:
    public bool  ReplaceShape  = true; // the spike replaces the shape's core

    [Header("Arcs")]
    public float  Scale        = 3.0f; // the spike's length
    public float  Seconds      = 0.6f;
    public int    ArcCount     = 6;
    public int    Segments     = 8;
    public float  ArcLength    = 1.5f; // metres, measured along each arc
    public float  Jitter       = 0.25f; // of the arc's own length
    public float  Width        = 0.04f;
    [ColorUsage(false, true)]
    public Color  Color        = new Color(0.55f, 0.6f, 4f); // cool blue, white-hot core
    public float  RegenHz      = 20f;   // a new spike and crack
    [Range(0f, 1f)] public float Dropout      = 0.3f;
    public float  FadeExponent = 1.0f;
    public float  Spread       = 1.0f;

    // How far a spike's arcs sit off the surface they hit.
    public float  SurfaceOffset = 0.05f;

    // A sparse tree on the arc at the struck point. BranchChance is the fraction
    // of points that branch; BranchDepth limits how deep side forks go.
    [Header("Branching")]
    [Range(0f, 1f)] public float BranchChance = 0.25f;
    public int    BranchDepth  = 2;
    [Range(0f, 1f)] public float BranchLength = 0.5f;
    public float  BranchAngle  = 35f;
    // Down the main from the struck end, so a branch sits tight against where the
    // bolt stops and the tree works back along its length.
    [Range(0f, 1f)] public float BendTaper   = 0.85f;
    [Range(0f, 1f)] public float BranchTaper = 0.6f;

    [Header("Reaching bolts")]
    public int    MaxBolts     = 3;
    public float  Reach        = 8f;     // m
    public float  LatchesPerSecond = 8f; // the cap on a continuous gun's relatching
    // Which kinds of surface a bolt may reach.
    public bool   ReachGround  = true;
    public bool   ReachMechs   = true;  // mechs and vehicles
    public bool   ReachObjects = true;  // barrels, crates, the walls: what is struck, not thrown

    [Header("Light")]
    public bool   Light        = true;
    public Color LightColor    = new Color(0.45f, 0.55f, 1f);
    public float  Intensity    = 4e5f;
    public float  Range        = 565f;
    [Range(0f, 1f)] public float Flicker = 0.7f;
    public bool   Shadows;
    public float  MaxBoltSeconds;
    public float  FlickerHz;
}

public static class ImpactFxs
{
    static Dictionary<string, ImpactFx> s_assets;

    public static Dictionary<string, ImpactFx> ByName
    {
        get
        {
            // Built once and cached. Assets added to Resources after the first call are never
            // picked up.
            if (s_assets != null) return s_assets;
            // Keys ignore case, so a tag must differ by more than case to get its own asset.
            s_assets = new Dictionary<string, ImpactFx>(System.StringComparer.OrdinalIgnoreCase);
            ImpactFx[] all = Resources.LoadAll<ImpactFx>("ImpactFx");
            for (int a = 0; a < all.Length; a++)
            {
                // An asset with no Weapon tag is skipped. When two assets share a tag, the later
                // one in LoadAll order wins.
                if (!string.IsNullOrEmpty(all[a].Weapon)) s_assets[all[a].Weapon] = all[a];
            }
            return s_assets;
        }
    }

    public static ImpactFx For(int p_weaponType)
    {
        ImpactFx f = WeaponFx.ImpactOf(p_weaponType);
        // A disabled asset counts as none, so callers only need to check for null.
        return f != null && f.Enabled ? f : null;
    }
}

// One FxLight and one ImpactFx per weapon *type*, resolved once by name and
// rebuilt when the weapon definitions change. Null for a weapon that has none.
public static class WeaponFx
{
    static WeaponDef[] s_defs;
    /// <summary>
    /// These start empty, not null. If WeaponDef.Defs is null, Load never runs and every lookup
    /// returns null instead of throwing.
    /// </summary>
    static FxLight[] s_lights = new FxLight[0];
    static ImpactFx[] s_impacts = new ImpactFx[0];

    public static void Load()
    {
        WeaponDef[] defs = WeaponDef.Defs;
        Dictionary<string, FxLight> weapons = FxLights.Weapons;
        Dictionary<string, ImpactFx> byName = ImpactFxs.ByName;
        // Indexed by weapon type, so entry w matches defs[w].
        s_lights = new FxLight[defs.Length];
        s_impacts = new ImpactFx[defs.Length];
        for (int w = 0; w < defs.Length; w++)
        {
            string asset = FxLights.WeaponName(defs[w].Name, weapons.ContainsKey);
            if (asset != null) s_lights[w] = weapons[asset];
            string impact = FxLights.WeaponName(defs[w].Name, byName.ContainsKey);
            if (impact != null) s_impacts[w] = byName[impact];
        }

        // Set last, so a Load that throws midway runs again on the next lookup.
        s_defs = defs;
    }

    public static FxLight LightOf(int p_weaponType)
    {
        // This is a reference check. A new Defs array triggers a rebuild, but editing the same
        // array in place does not.
        if (s_defs != WeaponDef.Defs) Load();
        // A type outside 0..Length-1, including a negative one, gives null.
        return p_weaponType >= 0 && p_weaponType < s_lights.Length ? s_lights[p_weaponType] : null;
    }

    public static ImpactFx ImpactOf(int p_weaponType)
    {
        if (s_defs != WeaponDef.Defs) Load();
        return p_weaponType >= 0 && p_weaponType < s_impacts.Length ? s_impacts[p_weaponType] : null;
    }
}
