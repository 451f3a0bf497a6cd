/*
 * Loads a hireable pilot or aero pilot from the pilot's own .bwd, found through MercsFiles.Bwd.
 * The walk uses the campaign layout: an end offset at 4, chunks from 12, and each size counting
 * its 8-byte header. Both methods return null when the file is missing or holds no matching
 * record, and if several records appear the last one wins. After a pilot record they step a fixed
 * 92 bytes instead of its size.
 */
using System;
using System.Text;

/// <summary>
/// The pilots a .bwd offers for hire.
/// </summary>
public static class MercsPilots
{
    /// <summary>Reads a pilot's "PILT" record and its dossier.</summary>
    public static MercsPilot LoadPilot(string name)
    {
        byte[] data = MercsFiles.Bwd(name);
        if (data == null) return null;
        MercsPilot p = null;
        // The end is clamped to the array so a too-large end offset cannot run the walk past the
        // data.
        int end = Math.Min(BitConverter.ToInt32(data, 4), data.Length);
        int q = 12;
        while (q + 8 <= end)
        {
            string tag = Encoding.ASCII.GetString(data, q, 4);
            int size = BitConverter.ToInt32(data, q + 4);
            // A DSSR chunk only counts once a PILT has been read, so a dossier placed before the
            // record is ignored.
            if (tag == "DSSR" && p != null) p.Dossier = MercsGame.Str(data, q + 8, size - 1);
            else if (tag == "PILT")
            {
                // Body layout: the name at +0 (up to 31 bytes), eight skills every 2 bytes from
                // +32, the salary at +48, and two 16-byte strings at +52 and +68. Each skill is
                // read as an int and cast to short, keeping its low 16 bits.
                p = new MercsPilot { Name = MercsGame.Str(data, q + 8, 0x1f), Mech = -1, Id = -1 };
                for (int i = 0; i < 8; i++)
                    p.Skills[i] = (short)MercsGame.S32(data, q + 8 + 32 + i * 2);
                p.Salary = MercsGame.S32(data, q + 8 + 48);
                p.Field44 = MercsGame.Str(data, q + 8 + 52, 0x10);
                p.Field54 = MercsGame.Str(data, q + 8 + 68, 0x10);
                // 92 = the 8-byte header plus an 84-byte body, whatever the chunk's own size says.
                q += 92;
                continue;
            }
            if (size <= 0) break;
            q += size;
        }
        return p;
    }

    /// <summary>Reads an aero pilot's "TECH" or "PILT" record and its dossier.</summary>
    public static MercsAeroPilot LoadAeroPilot(string name)
    {
        byte[] data = MercsFiles.Bwd(name);
        if (data == null) return null;
        MercsAeroPilot p = null;
        int end = Math.Min(BitConverter.ToInt32(data, 4), data.Length);
        int q = 12;
        while (q + 8 <= end)
        {
            string tag = Encoding.ASCII.GetString(data, q, 4);
            int size = BitConverter.ToInt32(data, q + 4);
            // Either tag is read as an aero pilot record, with the same layout as LoadPilot's.
            if (tag == "TECH" || tag == "PILT")
            {
                p = new MercsAeroPilot { Name = MercsGame.Str(data, q + 8, 0x1f), Field20 = -1 };
                for (int i = 0; i < 8; i++)
                    p.Skills[i] = (short)MercsGame.S32(data, q + 8 + 32 + i * 2);
                p.Field3D = MercsGame.Str(data, q + 8 + 52, 0x10);
                p.Aircraft = MercsGame.Str(data, q + 8 + 68, 0x10);
                p.Salary = MercsGame.S32(data, q + 8 + 48);
            }
            else
            {
                // The dossier is read before the size check, so a DSSR with size 0 is still taken
                // before the walk stops.
                if (tag == "DSSR" && p != null) p.Dossier = MercsGame.Str(data, q + 8, size - 1);
                if (size <= 0) break;
                q += size;
                continue;
            }
            q += 92;
        }
        return p;
    }
}
