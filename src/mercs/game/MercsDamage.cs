using System;
using System.IO;

/// <summary>Armor and internals damage after a battle, read back off the rewritten .mek files.</summary>
public static class MercsDamage
{
    /// <summary>Takes over any mech whose .mek a battle rewrote, then deletes that file.</summary>
    public static void Collect(MercsGame game)
    {
        foreach (MercsMech mech in game.Mechs)
        {
            // The flag is cleared before loading, so a file that fails to load is not retried and
            // is not deleted.
            if (!mech.Written) continue;
            mech.Written = false;
            MercsMech after = MercsMechs.Load(mech.File);
            if (after == null) continue;
            Take(mech, after);
            try
            {
                // Damage is already taken, so a failed delete is ignored and the file stays on
                // disk.
                File.Delete(Path.Combine(GameFiles.MekFolder, mech.File));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static void Take(MercsMech mech, MercsMech after)
    {
        MekVariant old = mech.Variant;
        string title = old.Title, name = old.VariantName;
        int un = old.UnassignedCount, sw = old.SelectedWeapon, sl = old.SelectedLocation;
        // Armor and internals come from the battle file. Names, selections and unassigned items
        // are kept from the old variant. Array.Copy throws if v.Unassigned is shorter than the old
        // one.
        MekVariant.Item[] unassigned = (MekVariant.Item[])old.Unassigned.Clone();
        MekVariant v = MercsMechs.DeepCopy(after.Variant);
        v.Title = title;
        v.VariantName = name;
        v.UnassignedCount = un;
        v.SelectedWeapon = sw;
        v.SelectedLocation = sl;
        Array.Copy(unassigned, v.Unassigned, unassigned.Length);
        mech.Variant = v;
    }

    /// <summary>Destroyed: armor location 0 or 2 has no front, rear or internal structure left.</summary>
    public static bool Destroyed(MercsMech mech)
    {
        // A null location never counts as destroyed.
        MekVariant.ArmorLocation ct = mech.Variant.Armor[0];
        MekVariant.ArmorLocation second = mech.Variant.Armor[2];
        if (ct != null && ct.Front == 0 && ct.Rear == 0 && ct.Internal == 0) return true;
        return second != null && second.Front == 0 && second.Rear == 0 && second.Internal == 0;
    }
}
