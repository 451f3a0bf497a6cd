using UnityEngine;
using System.IO;

// One slot of the pilot roster: a 60-byte record, ten per clan, saved to GameFiles.PilotRoster.
// Mutable values that e.g. career updates write back - hence a class, not a readonly struct.
public sealed class PilotRecord {
    /// <summary>
    /// Ten ints fill bytes 0..39 and the callsign fills 40..55. Bytes 56..59 are neither read nor
    /// written, so Save leaves them zero.
    /// </summary>
    public const int Size = 60;
    private const int CallsignLength = 16;              // a fixed field: 16 chars fill it with no room for a nul
    public int InUse;                                   // 0 = Off, 1 = On
    public int Active;                                  // 0 = Normal, 1 = Active
    public int Clan;                                    // 0 = Clan Wolf
    public int Mission;
    public int Rank;
    public int Honor;
    public int Kills;
    public int Hits;
    public int ShotsFired;
    public int Unk0x24;
    public string Callsign = "";
    // the callsign's on-screen label - view state, not written to the file
    public ShellImage Glyph;

    public void Read(byte[] data, int at) {
        InUse = le(data, at); Active = le(data, at + 4); Clan = le(data, at + 8); Mission = le(data, at + 12);
        Rank = le(data, at + 16); Honor = le(data, at + 20); Kills = le(data, at + 24); Hits = le(data, at + 28);
        ShotsFired = le(data, at + 32); Unk0x24 = le(data, at + 36);
        // The callsign ends at the first nul or after 16 bytes, whichever comes first.
        int n = 0; while (n < CallsignLength && data[at + 40 + n] != 0) n++;
        Callsign = System.Text.Encoding.ASCII.GetString(data, at + 40, n);
    }

    public void Write(byte[] data, int at) {
        int[] v = { InUse, Active, Clan, Mission, Rank, Honor, Kills, Hits, ShotsFired, Unk0x24 };
        for (int i = 0; i < v.Length; i++) System.BitConverter.GetBytes(v[i]).CopyTo(data, at + i * 4);
        // A null callsign is written as empty. Characters outside ASCII become '?'.
        byte[] n = System.Text.Encoding.ASCII.GetBytes(Callsign ?? "");
        // At most 15 bytes are copied and nothing after them is cleared, so the terminator comes
        // from the zeroed buffer that Save passes in.
        System.Array.Copy(n, 0, data, at + 40, Mathf.Min(n.Length, 15));
    }

    /// <summary>
    /// Read and Write both go through BitConverter, so they always share one byte order.
    /// </summary>
    private static int le(byte[] p_data, int p_at) => System.BitConverter.ToInt32(p_data, p_at);
}

// The Mechwarrior slots of both clans, ten each. Loaded when the pilot roster screen opens and written back
// when it closes. A missing roster file seeds empty slots.
public static class PilotRoster {
    public const int Count = 20;                        // ten slots per clan, two clans

    /// <summary>
    /// Load refills these twenty objects in place rather than replacing them, because the roster
    /// screen keeps references to them.
    /// </summary>
    public static readonly PilotRecord[] Pilots = NewRoster();
    // The pilot chosen on the roster screen.
    public static PilotRecord CurrentPilot;
    public static bool NewPilotRegistered;

    // Drop the session statics at Unity's load too: with domain reload off in the Editor, static fields would
    // otherwise survive between play sessions - no effect on a shipped build.
    [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { CurrentPilot = null; NewPilotRegistered = false; }

    private static PilotRecord[] NewRoster() {
        var a = new PilotRecord[Count];
        for (int i = 0; i < Count; i++) a[i] = new PilotRecord();
        return a;
    }

    public readonly struct Mission {
        public readonly string Scenario;
        public readonly bool Trial;
        public readonly string Title;
        public Mission(string scenario, bool trial, string title) { Scenario = scenario; Trial = trial; Title = title; }
    }

    // 17 rows per clan, indexed by PilotRecord.Mission (the last row = past the campaign).
    public static readonly Mission[][] CampaignMissions = {
        new[] { new Mission("yellSCN1", false, "Pyre Light"),   new Mission("oranSCN1", false, "Flame Tongue "), new Mission("tealSCN1", false, "Blade Splint"),
                new Mission("taupSCN1", false, "Temper Edge"),  new Mission("jennSCN1", true, "Trial 1"),        new Mission("sablSCN1", false, "Sable Flame"),
                new Mission("greySCN1", false, "Burning Chrome"), new Mission("browSCN1", false, "Scorching Sand"), new Mission("amy_SCN1", true, "Trial 2"),
                new Mission("silvSCN1", false, "Silver Staff"), new Mission("aquaSCN1", false, "Aquiline Fire"), new Mission("kim_SCN1", true, "Trial 3"),
                new Mission("cyanSCN1", false, "Cold Crescent"), new Mission("maroSCN1", false, "Velvet Hammer"), new Mission("goldSCN1", false, "Golden Spade"),
                new Mission("irenSCN1", true, "Trial 4"),       new Mission(null, false, "Retired") },
        new[] { new Mission("pinkSCN1", false, "Silent Thunder"), new Mission("greeSCN1", false, "Arkham Bridge"), new Mission("red_SCN1", false, "Mirror Cage"),
                new Mission("fuchSCN1", false, "Bone Machine"), new Mission("cindSCN1", true, "Trial 1"),       new Mission("rustSCN1", false, "Bouk Obelisk"),
                new Mission("umbeSCN1", false, "Umber Wall"),   new Mission("tan_SCN1", false, "Rogue Chariot"), new Mission("heidSCN1", true, "Trial 2"),
                new Mission("plumSCN1", false, "Plum Wine"),    new Mission("whitSCN1", false, "Rust Heart"),   new Mission("jillSCN1", true, "Trial 3"),
                new Mission("puceSCN1", false, "Armor Veil"),   new Mission("blonSCN1", false, "Iron Piston"),  new Mission("bronSCN1", false, "Bronze Anvil"),
                new Mission("marySCN1", true, "Trial 4"),       new Mission(null, false, "Retired") },
    };

    // rank titles, indexed by PilotRecord.Rank
    public static readonly string[] RankNames = { "Mechwarrior", "Star Commander", "Nova Commander", "Star Captain",
        "Nova Captain", "Star Colonel", "Nova Colonel", "Galaxy Commander", "Khan", null };

    public static void Load() {
        // the user's roster file first, then the install's own
        var data = ReadFile(GameFiles.PilotRoster) ?? ReadFile(GameFiles.InstallPilotRoster);
        if (data == null) {
            // no roster file at all: empty slots, the first ten Clan Wolf, the rest Clan Jade Falcon
            for (int i = 0; i < Count; i++) {
                var e = Pilots[i];
                // Clan 0 goes to slots 0..9 and 1 to 10..19, the same halves the roster screen
                // takes per campaign.
                e.InUse = 0; e.Active = 0; e.Clan = i < 10 ? 0 : 1; e.Mission = e.Rank = e.Honor = e.Kills = e.Hits =
                    e.ShotsFired = e.Unk0x24 = 0; e.Callsign = "";
            }
        }
        else for (int i = 0; i < Count && (i + 1) * PilotRecord.Size <= data.Length; i++) Pilots[i].Read(data, i * PilotRecord.Size);
        foreach (var e in Pilots) e.Glyph = null;  // reads clear the labels: the roster is data, not view
    }

    public static void Save() {
        // 20 records of 60 bytes make a 1200-byte file. It goes to the user's path even when the
        // install's file was the one read.
        var data = new byte[Count * PilotRecord.Size];
        // Only IO and access errors from the write are caught below; any other exception reaches
        // the caller.
        for (int i = 0; i < Count; i++) Pilots[i].Write(data, i * PilotRecord.Size);
        // a failed write is logged and the game goes on
        try { File.WriteAllBytes(GameFiles.PilotRoster, data); }
        catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException) { Debug.LogWarning($"PilotRoster: Error Writing Career File {GameFiles.PilotRoster}: {ex.Message}"); }
    }

    // an unreadable file counts as an absent one
    private static byte[] ReadFile(string path) {
        // Only IO and access errors are swallowed here; any other exception reaches Load's caller.
        try { return GameFs.FileExists(path) ? GameFs.ReadAllBytes(path) : null; } catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException) { return null; }
    }
}
