/*
 * Copies the mercenary unit into the player's star record used for a mission. WriteUnitStar
 * selects the star and clears every mech slot. It writes each piloted mech's file and places it in
 * the lance, with the player in slot 0 and other pilots from slot 1. It then adds assigned
 * aircraft into remaining slots below 4, recounts the filled slots and saves the player star file.
 * Chassis builds a chassis table from the merc chassis data on first read and returns the same
 * cached array afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Writes the merc unit's mechs and assigned aircraft to the player's star file
/// before a mission.
/// </summary>
public static class MercsStars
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
    /// <summary>
    /// Writes the unit's lance into the player's star file.
    /// </summary>
    public static void WriteUnitStar(MercsGame game)
    {
        StarState.SelectStar(0, -1, 3, 0, -1);
        CustomStar star = StarState.PlayerStar;
        for (int i = 0; i < star.Mechs.Length; i++)
        {
            // Empty slots carry chassis -1, which the count below treats as unfilled.
            star.Mechs[i] = new StarMech(-1, "", "");
        }
        // Slot 0 is reserved for the player's mech; if the player has none it stays empty.
        int slot = 1;
        foreach (MercsPilot pilot in game.Pilots)
        {
            if (pilot.Mech == -1)
            {
                continue;
            }
            MercsMech mech = MercsMechs.Find(game.Mechs, pilot.Mech);
            if (mech == null)
            {
                continue;
            }
            MercsMechs.Write(mech);
            SetMech(star, pilot.IsPlayer ? 0 : slot++, Stem(mech.File),
                Truncate(pilot.Name, 21));
        }
        foreach (MercsAeroPilot pilot in game.AeroPilots)
        {
            // Aircraft only fill the slots left after all piloted mechs, up to slot 3; once slot
            // reaches 4 the rest are skipped.
            if (!pilot.Assigned || slot >= 4)
            {
                continue;
            }
            MercsMech ship = MercsMechs.Load(pilot.Aircraft);
            if (ship == null)
            {
                continue;
            }
            // The aircraft is renamed before writing, so the lance entry takes its stem from the
            // written copy's name.
            ship.File = MercsMechs.MerName(ship.File);
            MercsMechs.Write(ship);
            SetMech(star, slot++, Stem(ship.File),
                Truncate(pilot.Name, 21));
        }
        star.Count = 0;
        // Count includes only slots within the star's size that hold a chassis, so skipped pilots
        // leave gaps that are not counted.
        for (int i = 0; i < star.Size && i < star.Mechs.Length; i++)
        {
            if (star.Mechs[i].Chassis >= 0)
            {
                star.Count++;
            }
        }
        MercsStarFiles.WritePlayer();
    }
    // record one mission lance mech
    private static void SetMech(CustomStar star, int slot, string variant, string pilot)
    {
        // Slots beyond the mech array are dropped without error.
        if (slot >= star.Mechs.Length)
        {
            return;
        }
        int chassis = MercsData.FindChassis(variant);
        star.Mechs[slot] = new StarMech(chassis, variant, pilot);
    }
    private static string Stem(string file)
    {
        // Keeps the name before the first dot, capped at eight characters; for example
        // "LONGNAMEX.MEC" gives "LONGNAME".
        int dot = file.IndexOf('.');
        string stem = dot < 0 ? file : file.Substring(0, dot);
        return stem.Length <= 8 ? stem : stem.Substring(0, 8);
    }
    private static string Truncate(string text, int length)
    {
        return text.Length <= length ? text : text.Substring(0, length);
    }
}
