using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Writes the merc unit's mechs and assigned aircraft to the player's star file
/// before a mission.
/// </summary>
public static partial class MercsStars
{
    private static StarState.Chassis[] chassis;
    public static StarState.Chassis[] Chassis
    {
        get
        {
            if (chassis != null)
            {
                return chassis;
            }
            List<StarState.Chassis> all = new List<StarState.Chassis>();
            foreach (MercsChassis item in MercsData.Chassis)
            {
                all.Add(new StarState.Chassis(item.Code, item.Code, item.File,
                    item.Name, item.Tons, -1));
            }
            return chassis = all.ToArray();
        }
    }
}
