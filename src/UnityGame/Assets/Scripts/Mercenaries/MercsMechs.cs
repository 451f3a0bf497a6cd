using System;
using System.Collections.Generic;

/// <summary>
/// Loading, naming, numbering and saving the unit's .mek variants.
/// </summary>
public static class MercsMechs
{
    /// <summary>
    /// Loads a .mek variant through the mech lab, copies it with its weapon
    /// and location flags, and restores the lab's own variant.
    /// </summary>
    public static MercsMech Load(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        MekVariant saved = MechLab.Variant;
        MechLab.LoadMekFile(name);
        // The load counts as failed when the lab's Variant reference is unchanged.
        if (ReferenceEquals(MechLab.Variant, saved)) return null;

        MercsMech m = new MercsMech
        {
            Variant = DeepCopy(MechLab.Variant),
            File = name,
            Chassis = name.Length >= 3 ? name.Substring(0, 3) : name,
        };
        for (int i = 0; i < m.WeaponFlags.Length; i++) m.WeaponFlags[i] = MechLab.LoadedWeaponFlag(i);
        for (int i = 0; i < 8; i++) m.LocationFlags[i] = MechLab.LoadedLocationFlag(i);
        // The mech lab was switched to this variant without going through
        // OpenMech, so leave it where it was rather than strand the editor.
        MechLab.Variant = saved;

        // The id is drawn only once the load has succeeded. It is 0 when there is no current game.
        m.Id = NextId();

        int c = MercsData.FindChassis(m.Chassis);
        // A chassis not in the table counts as Repairable 1.
        m.Repairable = c >= 0 ? MercsData.Chassis[c].Type : 1;
        return m;
    }

    /// <summary>
    /// The name's first five letters (padded with '0') plus "MER.MEK".
    /// </summary>
    public static string MerName(string name)
    {
        // "ab" becomes "ab000MER.MEK", and "abcdefg" becomes "abcdeMER.MEK".
        string stem = name.Length >= 5 ? name.Substring(0, 5) : name.PadRight(5, '0');
        return stem + "MER.MEK";
    }

    /// <summary>
    /// Gives a landed mech the lowest two-digit ordinal no other mech's
    /// file name uses.
    /// </summary>
    public static void Renumber(MercsMech mech, List<MercsMech> mechs)
    {
        // The ordinal is read from characters 3 and 4 of each file name. Names shorter than five
        // characters, or not numeric there, never block an ordinal. With 00 and 01 taken, the
        // result is 02.
        int ordinal = 0;
        while (true)
        {
            bool taken = false;
            foreach (MercsMech m in mechs)
            {
                int n;
                if (m.File.Length >= 5 && int.TryParse(m.File.Substring(3, 2), out n) && n == ordinal)
                {
                    taken = true;
                    break;
                }
            }
            if (!taken) break;
            ordinal++;
        }
        // Keeps the first three characters and everything after the fifth, so "ABCDEMER.MEK" with
        // ordinal 2 becomes "ABC02MER.MEK". An ordinal of 100 or more prints three digits.
        string stem = mech.File.Length >= 3 ? mech.File.Substring(0, 3) : mech.File;
        string tail = mech.File.Length > 5 ? mech.File.Substring(5) : "";
        mech.File = string.Format("{0}{1:00}{2}", stem, ordinal, tail);
    }

    public static int NextId()
    {
        MercsGame game = MercsGame.Current;
        // Ids start at 1 in a new game, since NextMechId begins at 0.
        return game != null ? ++game.NextMechId : 0;
    }

    public static MercsMech Find(List<MercsMech> mechs, int id)
    {
        foreach (MercsMech m in mechs) if (m.Id == id) return m;
        return null;
    }

    /// <summary>
    /// Saves a mech's variant through the mech lab with its weapon and
    /// location flags, then restores the lab's own variant.
    /// </summary>
    public static bool Write(MercsMech mech)
    {
        MekVariant saved = MechLab.Variant;
        MechLab.Variant = mech.Variant;
        MechLab.WeaponFlags = mech.WeaponFlags;
        ushort[] loc = new ushort[8];
        for (int i = 0; i < 8; i++)
            loc[i] = (ushort)(mech.LocationFlags[i] | (mech.Repairable == 0 ? 0x100 : 0));
        MechLab.LocationFlags = loc;
        bool saved_ok = MechLab.SaveMekFile(mech.File);
        // The lab's flags are cleared and its variant restored whether or not the save succeeded.
        MechLab.WeaponFlags = null;
        MechLab.LocationFlags = null;
        MechLab.Variant = saved;
        if (saved_ok) mech.Written = true;
        return saved_ok;
    }

    /// <summary>
    /// A field-by-field deep copy. The variant is plain data — fixed
    /// arrays, strings, primitive scalars — so reflection is exact.
    /// </summary>
    public static MekVariant DeepCopy(MekVariant source)
    {
        MekVariant copy = new MekVariant();
        const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance;
        foreach (System.Reflection.FieldInfo f in typeof(MekVariant).GetFields(Flags))
        {
            object value = f.GetValue(source);
            MekVariant.ArmorLocation[] armor = value as MekVariant.ArmorLocation[];
            if (armor != null)
            {
                // Armor entries are rebuilt one by one so the copy shares none of them with the
                // source.
                MekVariant.ArmorLocation[] dst = (MekVariant.ArmorLocation[])f.GetValue(copy);
                for (int i = 0; i < armor.Length; i++)
                    dst[i] = new MekVariant.ArmorLocation
                    { Internal = armor[i].Internal, MaxArmor = armor[i].MaxArmor,
                      Front = armor[i].Front, Rear = armor[i].Rear };
            }
            else if (value is Array arr)
            {
                // Copies into the array the new variant already holds, so that array must be at
                // least as long as the source's.
                Array dst = (Array)f.GetValue(copy);
                Array.Copy(arr, dst, arr.Length);
            }
            else f.SetValue(copy, value);
        }
        return copy;
    }
}
