using System;
using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>
/// A mech's weapons as its MEK lists them, the hard points (POFO transforms) per body part they
/// fire from, which one is selected, and whether it is firing and at what. A firing weapon fires a
/// volley each time it has recycled.
/// </summary>
public class WeaponManager : MonoBehaviour
{
    [System.Serializable]
    public class WeaponProps
    {
        public string weaponName;
        public int hardPointIndex;
        public bool locking;
        public bool firing;
        /// <summary>What it fires at once locked on; straight ahead without.</summary>
        public Transform lockedOn;
        /// <summary>Seconds until it has recycled.</summary>
        public float recycling;
    }

    public WeaponProps[] weapons = new WeaponProps[0];
    public int weaponIndex;
    public Transform target;
    public bool isAI = true;
    public Dictionary<PofoParams.BodyPart, Dictionary<int, Transform>> pofos;

    private static readonly RaycastHit[] s_hits = new RaycastHit[64];

    /// <summary>Fires the selected weapon at <paramref name="p_target"/>.</summary>
    public void Fire(Transform p_target)
    {
        target = p_target;
        Fire();
        if (weapons.Length > 0)
            weapons[weaponIndex].lockedOn = p_target;
    }

    /// <summary>Fires the selected weapon until Stop.</summary>
    public void Fire()
    {
        if (weapons.Length > 0)
            weapons[weaponIndex].firing = true;
    }

    public void Stop()
    {
        foreach (WeaponProps weapon in weapons)
        {
            weapon.firing = false;
            weapon.lockedOn = null;
        }
    }

    /// <summary>Selects the next weapon, the first after the last.</summary>
    public void NextWeapon()
    {
        Stop();
        weaponIndex = weapons.Length == 0 ? 0 : (weaponIndex + 1) % weapons.Length;
    }

    /// <summary>The definition a weapon fires by: its type's row of the mech lab's table (damage, range) and the
    /// recycle and guidance of its kind. Its name is the MEK's critical id, whose hundreds number the types.</summary>
    private static WeaponDef Def(WeaponProps p_weapon) =>
        WeaponDef.At(WeaponDef.Catalog, (int)Enum.Parse<MWMEKFile.CriticalID31cc>(p_weapon.weaponName) / 100);

    private void Start()
    {
        foreach (WeaponProps weapon in weapons)
            weapon.locking = Def(weapon).Guided != 0;
    }

    private void Update()
    {
        foreach (WeaponProps weapon in weapons)
        {
            weapon.recycling -= Time.deltaTime;
            if (weapon.firing && weapon.recycling <= 0f)
                Shoot(weapon, Def(weapon));
        }
    }

    /// <summary>A volley from the weapon's hard point (else the torso), at what it is locked on or straight ahead of
    /// the torso: the nearest thing within its range, other than this mech, takes the volley's damage through its
    /// DamageTracker.</summary>
    private void Shoot(WeaponProps p_weapon, WeaponDef p_def)
    {
        p_weapon.recycling = (float)p_def.Recycle / SimClock.TicksPerSecond;
        WalkCycleTarget walker = GetComponent<WalkCycleTarget>();
        Transform ahead = walker != null && walker.torso != null ? walker.torso : transform;
        Transform from = pofos != null && pofos.TryGetValue((PofoParams.BodyPart)p_weapon.hardPointIndex, out Dictionary<int, Transform> points)
            && points.Count > 0 ? points[0] : ahead;
        Vector3 aim = p_weapon.lockedOn != null ? p_weapon.lockedOn.position - from.position : ahead.forward;
        int count = Physics.RaycastNonAlloc(from.position, aim.normalized, s_hits, p_def.LongRange / 100f, ~0, QueryTriggerInteraction.Ignore);
        RaycastHit hit = default;
        for (int i = 0; i < count; i++)
            if (!s_hits[i].collider.transform.IsChildOf(transform) && (hit.collider == null || s_hits[i].distance < hit.distance))
                hit = s_hits[i];
        DamageTracker tracker = hit.collider != null ? hit.collider.GetComponentInParent<DamageTracker>() : null;
        if (tracker != null)
            tracker.Damage(p_def.Damage * p_def.Volley, hit.point, hit.collider.transform, transform);
    }
}
