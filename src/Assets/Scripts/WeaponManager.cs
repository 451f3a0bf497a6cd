using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mech's weapons as its MEK lists them, the hard points (POFO transforms) per body part they
/// fire from, which one is selected, and whether it is firing and at what.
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
    }

    public WeaponProps[] weapons = new WeaponProps[0];
    public int weaponIndex;
    public Transform target;
    public bool isAI = true;
    public Dictionary<PofoParams.BodyPart, Dictionary<int, Transform>> pofos;

    /// <summary>Fires the selected weapon at <paramref name="p_target"/>.</summary>
    public void Fire(Transform p_target)
    {
        target = p_target;
        Fire();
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
            weapon.firing = false;
    }

    /// <summary>Selects the next weapon, the first after the last.</summary>
    public void NextWeapon()
    {
        Stop();
        weaponIndex = weapons.Length == 0 ? 0 : (weaponIndex + 1) % weapons.Length;
    }
}
