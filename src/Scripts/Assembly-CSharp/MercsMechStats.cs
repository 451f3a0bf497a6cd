/*
 * Builds text descriptions of a mech for display. It produces a name, and a block of lines
 * covering mass, speeds, jump jets, heat sinks, armor and a condensed weapon and ammo list read
 * from the variant's 8×12 critical-slot grid.
 */
using System.Collections.Generic;

public static class MercsMechStats {
    /// <summary>
    /// Uses the variant's own name, then the name of the chassis found from the file name, then the
    /// file name itself.
    /// </summary>
    public static string Name(MercsMech mech) {
        if (mech.Variant.VariantName.Length > 0) return mech.Variant.VariantName;
        int chassis = MercsData.FindChassis(mech.File);
        return chassis >= 0 ? MercsData.Chassis[chassis].Name : mech.File;
    }

    /// <summary>
    /// Formats hundredths of a ton with two decimals: 4550 gives 45.50, and 75 gives 0.75.
    /// </summary>
    private static string Tons(int value) {
        return string.Format("{0}.{1}{2}", value / 100, (value / 10) % 10, value % 10);
    }

    public static List<string> Lines(MercsMech mech) {
        List<string> result = new List<string>();
        MekVariant v = mech.Variant;
        result.Add(Name(mech) + " " + Tons(v.UsedMass) + "/" + Tons(v.MaxMass) + " T");
        // Speeds are multiplied by 10.8 to give kph, so a walking speed of 5 shows 54.0.
        result.Add("walk: " + (v.WalkingSpeed * 10.8).ToString("0.0") +
            " kph run: " + (v.RunningSpeed * 10.8).ToString("0.0") + " kph");
        int jump = 0;
        int single = 0;
        // Counts slots, not items. Ids 8500–8549 count as jump jets, 8000–8049 as single heat
        // sinks, and ids of 10000 and above are ignored.
        for (int loc = 0; loc < 8; loc++)
            for (int slot = 0; slot < 12; slot++) {
                int id = v.Criticals[loc, slot];
                if (id >= 10000) continue;
                if (id / 50 == 170) jump++;
                if (id / 50 == 160) single++;
            }
        result.Add(jump < 1 ? "No Jump Jets" : string.Format("Equipped w/{0} Jump Jets", jump));
        result.Add(single > 0 ? string.Format("Equipped w/{0} single heat sinks", single) : "No heat sinks");
        result.Add("Armor: " + Tons(v.ArmorMass) + " T");
        result.AddRange(Weapons(mech));
        return result;
    }

    /// <summary>
    /// Lists each distinct weapon or ammo item once with a count, skipping empty slots (negative
    /// ids) and kinds 2 and 3, and stops at 16 lines.
    /// </summary>
    private static List<string> Weapons(MercsMech mech) {
        List<string> result = new List<string>();
        MekVariant v = mech.Variant;
        bool[,] seen = new bool[8, 12];
        for (int loc = 0; loc < 8; loc++)
            for (int slot = 0; slot < 12; slot++) {
                if (seen[loc, slot]) continue;
                seen[loc, slot] = true;
                int id = v.Criticals[loc, slot];
                if (id < 0) continue;
                int kind = MercsItems.KindOf(id);
                if (kind == 3 || kind == 2) continue;
                int itemId = MercsItems.IdOf(kind, id);
                // Mark hides later slots that hold the same critical id, so an item spanning
                // several slots counts once. The inner scan then counts other critical ids that
                // map to the same kind and item, so two separate mounts of one weapon give 2.
                Mark(v, seen, loc, slot, id);
                int count = 1;
                for (int l2 = loc; l2 < 8; l2++)
                    for (int s2 = 0; s2 < 12; s2++) {
                        if (seen[l2, s2]) continue;
                        int other = v.Criticals[l2, s2];
                        if (other < 0) continue;
                        int otherKind = MercsItems.KindOf(other);
                        if (otherKind != kind || MercsItems.IdOf(otherKind, other) != itemId) continue;
                        count++;
                        seen[l2, s2] = true;
                        Mark(v, seen, l2, s2, other);
                    }
                string name = itemId >= 0 && itemId < MercsData.Weapons.Length
                    ? MercsData.Weapons[itemId].Name : "";
                // Kind 0 lines are weapons, and every other kept kind is reported as tons of ammo,
                // one ton per counted id.
                if (kind == 0) result.Add(count + " " + name);
                else result.Add(count == 1
                    ? count + " ton " + name + " Ammo"
                    : count + " tons " + name + " Ammo");
                if (result.Count >= 16) return result;
            }
        return result;
    }

    /// <summary>
    /// Marks every slot after (location, slot), in row order, whose critical id equals id.
    /// </summary>
    private static void Mark(MekVariant v, bool[,] seen, int location, int slot, int id) {
        for (int loc = location; loc < 8; loc++)
            for (int s = loc == location ? slot + 1 : 0; s < 12; s++)
                if (v.Criticals[loc, s] == id) seen[loc, s] = true;
    }
}
