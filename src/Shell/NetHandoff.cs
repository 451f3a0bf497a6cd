/*
 * Builds a match's scenario files in memory and hands them back by name while a network match is
 * active. Write picks the layout: one slot per file in free-for-all, or each lobby team gathered
 * into one file. AddGpSpec turns each slot into a 100-byte GPS node, using LocalChassis for the
 * chassis and Variant for the loadout. Begin, Add and End share one static registry buffer, so
 * each file must be built as Begin, then its Adds, then End, before the next Begin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MWImporter;
using UnityEngine;

public static class NetHandoff
{
    /// <summary>
    /// Every call rewrites all eight names en00star.bwd to en07star.bwd, so files from an earlier
    /// match are replaced; the result is the code with "SCN1" appended.
    /// </summary>
    public static string Write(IList<NetLobby.MatchSlot> p_slots, int p_local, string p_code,
                               bool p_teamMode)
    {
        PrjFile prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : MWArchive.Instance?.Prj;
        if (!p_teamMode)
        {
            // Cell n holds slot n as its own leader, e.g. cell 3 writes en03star.bwd; cells past
            // the slot count get a file with no mechs.
            for (int cell = 0; cell < 8; cell++)
            {
                Begin();
                if (cell < p_slots.Count)
                    AddGpSpec(prj, p_slots[cell], cell, true, cell != p_local);
                End(string.Format("en{0:00}star.bwd", cell));
            }
        }
        else
        {
            // Lobby team 0 goes to en01star.bwd with team byte 1 and lobby team 1 to en00star.bwd
            // with team byte 0; slots on any other team are left out.
            WriteTeam(prj, p_slots, p_local, 0, 1, "en01star.bwd");
            WriteTeam(prj, p_slots, p_local, 1, 0, "en00star.bwd");
            for (int cell = 2; cell < 8; cell++)
            {
                Begin();
                End(string.Format("en{0:00}star.bwd", cell));
            }
        }
        return p_code + "SCN1";
    }

    private static void WriteTeam(PrjFile p_prj, IList<NetLobby.MatchSlot> p_slots, int p_local,
                                  int p_lobbyTeam, int p_team, string p_file)
    {
        Begin();
        // The first slot of the team in lobby order becomes the leader.
        bool leader = true;
        for (int i = 0; i < p_slots.Count; i++)
            if (p_slots[i].Team == p_lobbyTeam)
            {
                AddGpSpec(p_prj, p_slots[i], p_team, leader, i != p_local);
                leader = false;
            }
        End(p_file);
    }

    private static void AddGpSpec(PrjFile p_prj, NetLobby.MatchSlot p_slot, int p_team,
                                  bool p_leader, bool p_remote)
    {
        StarState.Chassis? ch = LocalChassis(p_slot.ChassisKey);
        string prefix = ch?.Prefix ?? "";
        // A locally known chassis wins; otherwise the slot's own Bwd is used with an empty prefix,
        // which makes Variant drop any requested variant.
        string bwd = ch?.BwdChassis ?? (!string.IsNullOrEmpty(p_slot.Bwd) ? p_slot.Bwd : null);
        // With no chassis name the slot gets no node, but the file is still ended normally.
        if (bwd == null)
        {
            Debug.LogWarning("NetHandoff: " + p_slot.Name + "'s chassis " + p_slot.ChassisKey +
                             " isn't known; no mech");
            return;
        }
        string variant = Variant(p_prj, p_slot, prefix, out int variantId);
        // Add copies only 98 bytes and pads them to 100, matching the size field; the zeroed
        // buffer leaves a zero byte after each truncated string.
        byte[] gp = new byte[100];
        PutS32(gp, 0, Tag("GPS"));
        PutS32(gp, 4, 100);
        PutS16(gp, 8, variantId);
        // The chassis resource id is -1 when there is no project.
        PutS16(gp, 10, p_prj != null ? p_prj.FindResourceIdByName(14, bwd) : -1);
        gp[12] = (byte)p_team;
        gp[13] = (byte)(p_leader ? 1 : 0);
        gp[14] = (byte)(p_remote ? 1 : 0);
        PutS16(gp, 32, 6);
        PutS16(gp, 34, 1024);
        PutString(gp, 36, Truncate(bwd, 8));
        PutString(gp, 45, Truncate(variant, 8));
        PutString(gp, 54, Truncate(p_slot.Name, 21));
        Add(gp, 98);
    }

    /// <summary>The resolved BWD filename for a mech key. Null if the chassis is unknown.</summary>
    public static string ChassisFile(string p_key)
    {
        return LocalChassis(p_key)?.BwdChassis;
    }

    /// <summary>
    /// A mech key against this machine's chassis tables (any game's). Match keys carry no prefix,
    /// so the chassis name does the matching; unknown names return null.
    /// </summary>
    public static StarState.Chassis? LocalChassis(string p_key)
    {
        if (string.IsNullOrEmpty(p_key))
            return null;
        // A three-part key "a:b:c" matches on its middle part; any other shape uses the whole key.
        string[] parts = p_key.Split(':');
        string want = NetCatalog.ChassisKey(parts.Length == 3 ? parts[1] : p_key);
        // The current game is searched first, and the first chassis whose normalized name matches
        // is returned.
        foreach (MechWarriorGame game in new[] { MechWarriorGames.Current,
                 MechWarriorGame.ThirtyFirstCentury, MechWarriorGame.GhostBearsLegacy,
                 MechWarriorGame.Mercenaries })
            foreach (StarState.Chassis ch in StarState.ChassisOf(game))
                if (NetCatalog.ChassisKey(ch.Name) == want)
                    return ch;
        return null;
    }

    /// <summary>
    /// The variant to hand over and its id for the GPS: -2 for a custom variant found in the mek
    /// folder, the part list id for a known variant or a stock fallback, and -1 when none is found.
    /// </summary>
    private static string Variant(PrjFile p_prj, NetLobby.MatchSlot p_slot, string p_prefix,
                                  out int p_id)
    {
        string wanted = p_slot.Variant ?? "";
        // A variant that doesn't start with the chassis prefix, ignoring case, is discarded.
        if (wanted.Length < 3 || !string.Equals(wanted.Substring(0, 3), p_prefix,
                                                StringComparison.OrdinalIgnoreCase))
            wanted = "";
        if (wanted.Length > 0 && !MechLab.IsStandard(wanted))
        {
            // If the mek file is missing or can't be read, control falls through to the stock
            // search and the id becomes -1 or a stock id.
            p_id = -2;
            try
            {
                if (GameFs.FileExists(Path.Combine(GameFiles.MekFolder, Truncate(wanted, 8) + ".mek")))
                    return wanted;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
        else if (wanted.Length > 0 && p_prj != null)
        {
            // A negative lookup falls through to the stock search.
            if ((p_id = p_prj.FindResourceIdByName(6, wanted)) >= 0)
                return wanted;
        }
        p_id = -1;
        // Tries the lowercased prefix plus "00std" through "99std" and takes the first that
        // exists; with no project nothing is tried.
        for (int i = 0; i < 100 && p_prj != null; i++)
        {
            string stock = $"{p_prefix.ToLowerInvariant()}{i:00}std";
            int id = p_prj.FindResourceIdByName(6, stock);
            if (id >= 0)
            {
                p_id = id;
                Debug.Log("NetHandoff: " + p_slot.Name + "'s variant " + wanted +
                          " isn't here; " + stock + " instead");
                return stock;
            }
        }
        Debug.LogWarning("NetHandoff: no stock variant of " + p_prefix + " for " + p_slot.Name);
        // Nothing found: returns the wanted name, possibly empty, with id -1.
        return wanted;
    }

    private static readonly byte[] registry = new byte[2048];
    private static readonly Dictionary<string, byte[]> files =
        new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    private const int RegistryBytes = 2048;
    private const int GpsNodeSize = 100;
    private const int GpsNodeWritten = 98;
    private static int registrySize;
    private static int largestTemplate;

    /// <summary>
    /// Clears the shared buffer and writes the three fixed nodes every file starts with.
    /// </summary>
    private static void Begin()
    {
        Array.Clear(registry, 0, registry.Length);
        registrySize = largestTemplate = 0;

        // Header node: total size at offset 4 is set by End, and the largest node size at offset 8
        // is set by Add.
        byte[] bwd = new byte[12];
        PutS32(bwd, 0, Tag("BWD"));
        Add(bwd, bwd.Length);

        byte[] rev = new byte[12];
        PutS32(rev, 0, Tag("REV"));
        PutS32(rev, 4, rev.Length);
        Encoding.ASCII.GetBytes("1.22").CopyTo(rev, 8);
        Add(rev, rev.Length);

        byte[] dtbl = new byte[28];
        PutS32(dtbl, 0, Tag("DTBL"));
        PutS32(dtbl, 4, dtbl.Length);
        Add(dtbl, dtbl.Length);
    }

    private static void Add(byte[] p_node, int p_size)
    {
        // A node that would pass 2048 bytes is skipped without error.
        if (registrySize + p_size > RegistryBytes)
            return;
        Array.Copy(p_node, 0, registry, registrySize, p_size);
        // Sizes round up to a multiple of 4, e.g. 98 becomes 100.
        p_size = (p_size + 3) & ~3;
        registrySize += p_size;
        if (p_size > largestTemplate)
        {
            largestTemplate = p_size;
            // This runs after the copy, so the header's own first Add records 12 into itself.
            PutS32(registry, 8, largestTemplate);
        }
    }

    public static byte[] Read(string p_file)
    {
        // Returns null when no match is active or the name was never built; names match ignoring
        // case.
        return NetMatch.Active && files.TryGetValue(p_file, out byte[] data) ? data : null;
    }

    private static void End(string p_file)
    {
        // Stamps the total size before taking a copy trimmed to the used bytes.
        PutS32(registry, 4, registrySize);
        byte[] data = new byte[registrySize];
        Array.Copy(registry, data, registrySize);
        files[p_file] = data;
    }

    private static int Tag(string p_tag)
    {
        byte[] b = new byte[4];
        Encoding.ASCII.GetBytes(p_tag).CopyTo(b, 0);
        // The ASCII bytes are zero-padded to four and read in host byte order.
        return BitConverter.ToInt32(b, 0);
    }

    private static string Truncate(string p_text, int p_length)
        => p_text.Length <= p_length ? p_text : p_text.Substring(0, p_length);

    private static void PutS32(byte[] p_data, int p_at, int p_value)
        => BitConverter.GetBytes(p_value).CopyTo(p_data, p_at);

    /// <summary>
    /// Only the low 16 bits of the value are kept.
    /// </summary>
    private static void PutS16(byte[] p_data, int p_at, int p_value)
        => BitConverter.GetBytes((short)p_value).CopyTo(p_data, p_at);

    /// <summary>
    /// No terminator is written; the zeroed buffer supplies it.
    /// </summary>
    private static void PutString(byte[] p_data, int p_at, string p_text)
        => Encoding.ASCII.GetBytes(p_text).CopyTo(p_data, p_at);
}
