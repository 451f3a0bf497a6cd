/*
 * Prices mechs and a unit's holdings for scoring and for the game-over check. Mech starts from the
 * chassis value scaled by an age factor looked up from the current game year and the mech's tech
 * year. It then adds armor, internal structure, equipment and weapon or ammo prices read from the
 * variant's eight locations of twelve critical slots. Assets sums Mech over every owned mech plus
 * the prices of stored weapons and ammo. CanContinue, for a unit with no mechs, compares funds
 * plus assets against the cheapest mech for sale.
 */
using System;

/// <summary>
/// Mech replacement costs:
///   cost = chassis value, adjusted for the mech's age
///        + armor             * 625 per point of front or rear armor
///        + internal          * 200
///        + equipment         at its price
///        + weapons           every unique item counted once, at its price
/// </summary>
public static class MercsValue
{
    private static readonly int[] Years = {3025, 3039, 3050, 3055, 3058};
    /// <summary>
    /// The first index is the game year's position in Years and the second is the tech year's;
    /// AgeFactor returns 0 when either year is missing from Years.
    /// </summary>
    private static readonly double[,] AgeFactors = {
        {0,     0.5,   0.75,  0,     0},
        {-0.1,  0,     0.5,   0.75,  0},
        {-0.25, -0.1,  0,     0.5,   0.75},
        {-0.5,  -0.25, -0.1,  0 ,    0.5},
        {0,     -0.5,  -0.25, -0.1,  0}
    };
    /// <summary>
    /// Cost to replace the mech outright.
    /// </summary>
    public static int Mech(MercsMech mech)
    {
        MercsGame game = MercsGame.Current;
        int chassis = MercsData.FindChassis(mech.Chassis);
        int weight = chassis >= 0 ? MercsData.Chassis[chassis].Value : 0;
        // Example: a chassis value of 5,000,000 with game year 3050 and tech year 3025 gives
        // factor -0.25 and 3,750,000; with no current game the year is 0 and the chassis value is
        // used unchanged.
        int value = (int)(weight * AgeFactor(
            game != null ? game.Year : 0, mech.TechYear) + weight);
        MekVariant variant = mech.Variant;
        for (int slot = 0; slot < 8; slot++)
        {
            MekVariant.ArmorLocation armor = variant.Armor[slot];
            if (armor == null)
            {
                continue;
            }
            // Negative armor values are skipped rather than subtracted.
            if (armor.Front >= 0)
            {
                value += armor.Front * 625;
            }
            if (armor.Rear >= 0)
            {
                value += armor.Rear * 625;
            }
            if (armor.Internal > 0)
            {
                value += armor.Internal * 200;
            }
            for (int index = 0; index < 12; index++)
            {
                int item = variant.Criticals[slot, index];
                // Equipment (kind 2) is priced on every critical slot it occupies, unlike weapons
                // and ammo below.
                if (MercsItems.KindOf(item) == 2)
                {
                    int equipment = MercsItems.IdOf(2, item);
                    if (equipment >= 0)
                    {
                        value += MercsData.Equipment[equipment].Item3;
                    }
                }
            }
        }
        // each unique weapon and ammo bin is priced once
        bool[,] counted = new bool[8, 12];
        for (int slot = 0; slot < 8; slot++)
        {
            for (int index = 0; index < 12; index++)
            {
                if (counted[slot, index])
                {
                    continue;
                }
                counted[slot, index] = true;
                int item = variant.Criticals[slot, index];
                if (item < 0)
                {
                    continue;
                }
                int kind = MercsItems.KindOf(item);
                // Kind 2 was already priced above, and kind 3 items are not priced.
                if (kind == 3 || kind == 2)
                {
                    continue;
                }
                int id = MercsItems.IdOf(kind, item);
                // Marks every later slot holding the same item value as counted, so an item spread
                // over several criticals, or repeated with an identical value, is priced once.
                for (int other = slot; other < 8; other++)
                {
                    for (int next = other == slot ? index + 1 : 0; next < 12; next++)
                    {
                        if (variant.Criticals[other, next] == item)
                        {
                            counted[other, next] = true;
                        }
                    }
                }
                if (id >= 0 && id < MercsData.Weapons.Length)
                {
                    // Kind 0 uses the weapon price; any other kind uses the ammo price of the same
                    // weapon entry.
                    value += kind == 0
                        ? MercsData.Weapons[id].Price : MercsData.Weapons[id].AmmoPrice;
                }
            }
        }
        return value;
    }
    /// <summary>
    /// The unit's total assets: its mechs, weapons and ammo.
    /// </summary>
    public static int Assets(MercsGame game)
    {
        int assets = 0;
        foreach (MercsMech mech in game.Mechs)
        {
            assets += Mech(mech);
        }
        foreach (MercsItem weapon in game.Weapons)
        {
            assets += weapon.Price;
        }
        foreach (MercsItem ammo in game.Ammo)
        {
            assets += ammo.Price;
        }
        return assets;
    }
    /// <summary>
    /// Whether the unit can play on.
    /// </summary>
    public static bool CanContinue(MercsGame game)
    {
        if (game.Mechs.Count != 0)
        {
            return true;
        }
        // at least the cheapest mech for sale plus ten percent
        int cheapest = 100000000;
        int assets = Assets(game);
        // cheapest starts at 100,000,000, so with nothing for sale funds plus assets must reach
        // that amount. Otherwise it is the lowest sale price plus ten percent; for example, a
        // 2,000,000 mech needs 2,200,000. With no mechs, assets come only from stored weapons and
        // ammo.
        foreach (MercsMech mech in game.MechsForSale)
        {
            int price = Mech(mech);
            if (price * 1.1d < cheapest)
            {
                cheapest = (int)(price * 1.1d);
            }
        }
        return game.Funds + assets >= cheapest;
    }
    private static double AgeFactor(int year, int techYear)
    {
        int column = Array.IndexOf(Years, year);
        int row = Array.IndexOf(Years, techYear);
        return column >= 0 && row >= 0 ? AgeFactors[column, row] : 0;
    }
}
