using UnityEngine;
using System;
using System.Collections.Generic;

// Builds the "MISSION RESULTS" box shown after a server match, from Combat.Career and the match's slot order.
// A kill of another player counts +1, a kill of oneself -1. The box lists each callsign with its kills.
public sealed class NetResults {
    public readonly List<Line> Lines = new List<Line>();
    public string Winner = "";       // "" = a draw

    public struct Line { public string Name; public ushort Score; }

    private const int WinnerId = 2007;
    // CareerRecord.Winner's negative values: -1 = nobody, -2 = a draw
    private const int NoWinner = -1;
    private const int NoWinnerButSomeLeft = -2;

    /// <summary>
    /// Returns null with no slots or before NetMatchDriver has started. At most eight slots are
    /// scored, matching the 8x8 kill table that KillsOf reads.
    /// </summary>
    public static NetResults Capture(IList<NetLobby.MatchSlot> p_slots, bool p_teams) {
        if (p_slots == null || p_slots.Count == 0 || !NetMatchDriver.Started) return null;
        CareerRecord cr = Combat.Career;
        int n = Math.Min(p_slots.Count, 8);
        var r = new NetResults();
        for (int i = 0; i < n; i++) {
            var line = new Line { Name = p_slots[i].Name };
            int me = NetMatchDriver.SlotPlayer(i);
            // Score is unsigned and wraps. A pilot with no kills of others and one of himself ends
            // at 65535, which Show prints as -1 through the short cast.
            for (int j = 0; j < n; j++) { ushort k = (ushort)KillsOf(cr, me, NetMatchDriver.SlotPlayer(j)); if (j == i) line.Score -= k; else line.Score += k; }
            r.Lines.Add(line);
        }
        // CareerRecord.Winner holds the winner's player index (or a negative value); map it to the match slot.
        int winner = cr.Winner;
        if (winner >= 0) {
            winner = -1;
            // A winner that matches no slot's player leaves winner at -1, which reads as "Nobody".
            for (int i = 0; i < n; i++) if (NetMatchDriver.SlotPlayer(i) == cr.Winner) winner = i;
            if (winner < 0) Debug.LogWarning($"NetResults: winner {cr.Winner} is no match slot's player");
        }
        if (winner == NoWinner) r.Winner = "Nobody";
        else if (winner == NoWinnerButSomeLeft) r.Winner = "";
        else r.Winner = p_teams
            ? $"\"{r.Lines[winner].Name}\" ({(p_slots[winner].Team == 1 ? "Clan Jade Falcon" : "Clan Wolf")})"
            : $"\"{r.Lines[winner].Name}\"";
        // Sorting comes after the winner lookup, because that lookup indexes Lines in slot order.
        Sort(r.Lines);
        return r;
    }

    /// <summary>
    /// Player indices outside 0..7 count as no kills instead of indexing past the table.
    /// </summary>
    private static int KillsOf(CareerRecord p_career, int p_killer, int p_victim) =>
        p_killer < 0 || p_killer >= 8 || p_victim < 0 || p_victim >= 8 ? 0 : p_career.Kills[p_killer, p_victim];

    // plain descending selection sort by score (first occurrence wins on ties)
    private static void Sort(List<Line> p_records) {
        for (int i = 0; i < p_records.Count; i++) {
            int best = i;
            for (int j = i + 1; j < p_records.Count; j++) if (p_records[best].Score < p_records[j].Score) best = j;
            Line tmp = p_records[i]; p_records[i] = p_records[best]; p_records[best] = tmp;
        }
    }

    // the results box's column ids; OK is the only button
    private static readonly int[] s_nameIds  = { 1017, 1020, 1021, 1037, 1023, 1025, 1027, 1038 };
    /// <summary>
    /// Index i belongs to the i-th sorted line: 0..3 fill the left column and 4..7 the right.
    /// </summary>
    private static readonly int[] s_scoreIds = { 1018, 1022, 1024, 1039, 1026, 1028, 1029, 1040 };

    // OK closes the box.
    public ShellDialog Show(System.Action p_done = null) {
        var dlg = new ShellDialog.Template { caption = "MISSION RESULTS", x = 36, y = 34, width = 350, height = 196 }
            .Button(1, "OK", 149, 170, 50, 14, true)
            .Text(-1, "Callsign", 29, 46, 61, 9).Text(-1, "Kills", 97, 46, 61, 9)
            .Text(-1, "Callsign", 189, 46, 61, 9).Text(-1, "Kills", 257, 46, 61, 9);
        var col1Tops = new[] { 57f, 76f, 93f, 109f };
        var col2Tops = new[] { 59f, 77f, 93f, 109f };
        for (int i = 0; i < 4; i++) {
            dlg.Text(s_nameIds[i], "", 29, col1Tops[i], 61, 12).Text(s_scoreIds[i], "", 96, col1Tops[i], 61, 12);
            dlg.Text(s_nameIds[i + 4], "", 190, col2Tops[i], 61, 12).Text(s_scoreIds[i + 4], "", 257, col2Tops[i], 61, 12);
        }
        dlg.Text(WinnerId, "", 29, 138, 289, 19);
        return ShellDialog.Open(dlg, dialog => {
            for (int i = 0; i < Lines.Count && i < 8; i++) { dialog.SetText(s_nameIds[i], Lines[i].Name); dialog.SetText(s_scoreIds[i], ((short)Lines[i].Score).ToString()); }
            // Rows past the last line are blanked.
            for (int i = Lines.Count; i < 8; i++) { dialog.SetText(s_nameIds[i], ""); dialog.SetText(s_scoreIds[i], ""); }
            dialog.SetText(WinnerId, Winner != "" ? Winner + " completed the mission." : "The Keshik has declared a draw.");
        }, (dialog, id) => { if (id == 1) dialog.End(0); return true; }, _ => p_done?.Invoke());
    }
}
