using UnityEngine;

/// <summary>
/// Fires and stops a mech's weapons by group for what drives them (PlayerWeapons, from the mouse): group N is the
/// Nth weapon the mech's WeaponManager holds, as its MEK lists them.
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
        if (weapons != null && p_group >= 0 && p_group < weapons.weapons.Length)
            weapons.weapons[p_group].firing = p_firing;
    }
}
