using UnityEngine;

/// <summary>
/// Fires and stops a mech's weapons by group for what drives them (PlayerWeapons, from the mouse): the mech's
/// WeaponManager has no groups, so a group is its selected weapon.
/// </summary>
public class WeaponController : MonoBehaviour
{
    public void Fire(int p_group)
    {
        SetFiring(p_group, true);
    }

    public void Stop(int p_group)
    {
        SetFiring(p_group, false);
    }

    private void SetFiring(int p_group, bool p_firing)
    {
        WeaponManager weapons = GetComponent<WeaponManager>();
        if (weapons != null && weapons.weapons.Length > 0)
            weapons.weapons[weapons.weaponIndex].firing = p_firing;
    }
}
