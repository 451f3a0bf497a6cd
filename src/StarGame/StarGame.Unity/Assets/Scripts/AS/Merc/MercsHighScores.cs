/*
 * Reads and writes a fixed binary table of up to ten high-score records and updates it after a
 * game. Load parses the file, or builds the built-in list sorted by funds when the file is missing
 * or cannot be read. Record calls Load, finds the entry with the smallest funds, swaps in the
 * player's unit when its assets plus funds beat it, re-sorts and calls Save. The file is a
 * four-byte entry count followed by 69-byte records: 32 bytes of pilot name, 32 of unit name, a
 * four-byte funds value and a one-byte new flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The high score list: up to ten funds totals kept in mw2high.cfg.
/// </summary>
public static class MercsHighScores
{
    public sealed class Entry
    {
        public string Pilot = "";
        public string Unit = "";
        public int Funds;
        public bool New;
    }
    private const string FileName = "mw2high.cfg";
    /// <summary>
    /// 32 + 32 + 4 + 1 bytes per record, matching the offsets used in Load and Save.
    /// </summary>
    private const int RecordSize = 69;
    private const int Count = 10;
    /// <summary>
    /// The saved list, or the game's defaults when the file is absent.
    /// </summary>
    public static List<Entry> Load()
    {
        List<Entry> entries = new List<Entry>();
        string path = GameFiles.SimFile(FileName);
        try
        {
            if (System.IO.File.Exists(path))
            {
                byte[] file = System.IO.File.ReadAllBytes(path);
                // The stored count is capped at Count, and the loop also stops at the first record
                // that would run past the end of the file, so a truncated file yields only its
                // complete records.
                int count = Mathf.Min(BitConverter.ToInt32(file, 0), Count);
                for (int i = 0; i < count && 4 + (i + 1) * RecordSize <= file.Length; i++)
                {
                    int offset = 4 + i * RecordSize;
                    entries.Add(new Entry
                    {
                        Pilot = MercsGame.Str(file, offset, 32),
                        Unit = MercsGame.Str(file, offset + 32, 32),
                        Funds = BitConverter.ToInt32(file, offset + 64),
                        New = file[offset + 68] != 0
                    });
                }
                // A file that exists returns whatever it parsed, even an empty list; defaults are
                // used only when the file is absent or reading fails.
                return entries;
            }
        }
        catch (System.IO.IOException)
        {
            // no high scores available to read
        }
        catch (UnauthorizedAccessException)
        {
            // no high scores available to read
        }
        for (int i = 0; i < Defaults.Length; i++)
        {
            entries.Add(new Entry
            {
                Pilot = Defaults[i].Pilot, Unit = Defaults[i].Unit,
                Funds = Defaults[i].Funds
            });
        }
        // Defaults are sorted highest funds first, the same order Record leaves saved lists in.
        entries.Sort((Entry a, Entry b) => { return b.Funds.CompareTo(a.Funds); });
        return entries;
    }
    private static void Save(List<Entry> entries)
    {
        // The buffer starts zero-filled, so unused record slots and the bytes after each name stay
        // zero.
        byte[] file = new byte[4 + Count * RecordSize];
        BitConverter.GetBytes(entries.Count).CopyTo(file, 0);
        for (int i = 0; i < entries.Count && i < Count; i++)
        {
            int offset = 4 + i * RecordSize;
            byte[] pilot = System.Text.Encoding.ASCII.GetBytes(entries[i].Pilot);
            byte[] unit = System.Text.Encoding.ASCII.GetBytes(entries[i].Unit);
            // At most 31 name bytes are copied, leaving the last byte of each 32-byte field zero
            // as a terminator.
            Array.Copy(pilot, 0, file, offset, Mathf.Min(pilot.Length, 31));
            Array.Copy(unit, 0, file, offset + 32, Mathf.Min(unit.Length, 31));
            BitConverter.GetBytes(entries[i].Funds).CopyTo(file, offset + 64);
            file[offset + 68] = (byte)(entries[i].New ? 1 : 0);
        }
        try
        {
            System.IO.File.WriteAllBytes(GameFiles.SimFile(FileName), file);
        }
        catch (System.IO.IOException e)
        {
            // A failed write is only logged, so the game carries on without an updated table.
            Debug.LogWarning("MercsHighScores: " + e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            Debug.LogWarning("MercsHighScores: " + e.Message);
        }
    }
    /// <summary>
    /// Replaces the lowest entry with the unit when its assets and funds beat it,
    /// and clears the new-entry flags.
    /// </summary>
    public static void Record(MercsGame game)
    {
        if (game == null)
        {
            return;
        }
        MercsPilot player = game.Pilots.Find((MercsPilot p) => { return p.IsPlayer; });
        if (player == null)
        {
            return;
        }
        List<Entry> entries = Load();
        int lowest = -1;
        // Starting value for the minimum search; a row becomes the candidate only if its funds are
        // below it, and an empty list leaves lowest at -1 so nothing is recorded.
        int low = 500000000;
        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].New = false;
            if (entries[i].Funds < low)
            {
                low = entries[i].Funds;
                lowest = i;
            }
        }
        // The score is the value of everything the unit owns plus its cash. Example: a lowest row
        // of 5,000,000 and a total of 6,000,000 replaces that row, while a total of exactly
        // 5,000,000 does not.
        int total = MercsValue.Assets(game) + game.Funds;
        if (lowest < 0 || lowest >= Count || low >= total)
        {
            return;
        }
        entries[lowest] = new Entry
        {
            Pilot = player.Name, Unit = game.UnitName, Funds = total, New = true
        };
        // Re-sorting moves the new row to its ranked place before saving.
        entries.Sort((Entry a, Entry b) => { return b.Funds.CompareTo(a.Funds); });
        Save(entries);
    }
    private static readonly (string Pilot, string Unit, int Funds)[] Defaults = {
        ("Grayson Death Carlyle", "Gray Death Legion", 40000000),
        ("Colonel Jamie Wolf", "Wolf Dragoons", 35000000),
        ("Morgen Kell", "Kell Hounds", 30000000),
        ("General Armstrong", "Eridani Light Horse", 25000000),
        ("General Peck", "Dread Legion", 23000000),
        ("Colonel Waco", "Waco Rangers", 20000000),
        ("Colonel Hart", "Harvest Wind", 15000000),
        ("Rhonda Snord", "Snord's Irregulars", 12000000),
        ("Redjack Ryan", "Ryan's Rebels", 10000000),
        ("Captain David Wilson", "Wilson's Hussars", 5000000)
    };
}
