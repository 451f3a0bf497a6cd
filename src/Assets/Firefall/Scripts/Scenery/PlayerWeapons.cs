/*
 * Fires weapon slot 0 when the left mouse button goes down and stops it on release.
 */
using UnityEngine;

public class PlayerWeapons : WeaponController
{
    void Awake()
    {
    }

    private void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Fire(0);
        }
        else if (Input.GetMouseButtonUp(0))
        {
            Stop(0);    
        }
    }
}
