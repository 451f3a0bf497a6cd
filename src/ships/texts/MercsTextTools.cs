using System;
using System.Collections.Generic;

/// <summary>The funds read-out shown on the shell screens.</summary>
public static class MercsFunds
{
    public static string Format(int value)
    {
        // Widen to long before Abs, because Math.Abs(int.MinValue) throws on an int.
        string digits = Math.Abs((long)value).ToString();
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        for (int i = 0; i < digits.Length; i++)
        {
            // A comma goes before each group of three counted from the right, so 1234567 gives
            // "1,234,567".
            if (i > 0 && (digits.Length - i) % 3 == 0) text.Append(',');
            text.Append(digits[i]);
        }
        // The sign is added after grouping, so -1234 gives "-1,234".
        return value >= 0 ? text.ToString() : "-" + text;
    }

    /// <summary>Adds the funds label and value at the given height; nothing in free battle or the tutorial.</summary>
    public static void Show(MercsScreen screen, ShellMain shell, int top, System.Collections.Generic.List<ShellImage> into)
    {
        MercsGame game = MercsGame.Current;
        if (game == null || game.Mode == MercsGame.CareerMode.FreeBattle || game.Mode == MercsGame.CareerMode.Tutorial) return;
        VfxFont font = MercsShell.Font(shell, 7);
        if (font == null) return;
        byte[] colors = MercsShell.Colors(17);
        into.Add(ShellText.AddOverlayText(font, 490, top, "Funds:", colors));
        string value = Format(game.Funds);
        // Right-aligned to end at x 620. A value 40 pixels wide starts at 580.
        into.Add(ShellText.AddOverlayText(font, 620 - font.TextWidth(value), top, value, colors));
    }

    public static void Clear(System.Collections.Generic.List<ShellImage> texts)
    {
        foreach (ShellImage text in texts) if (text != null) UnityEngine.Object.Destroy(text.gameObject);
        // Emptied so that a later Clear does not touch destroyed texts.
        texts.Clear();
    }
}

/// <summary>Briefing and debriefing pages read from a BWD file; RAN* missions read the loose BWD files.</summary>
public static class MercsBriefing
{
    /// <summary>Lays the ORDR text of the named BWD out as pages, expanding the quote into it when one is given.</summary>
    public static List<ShellPage> Load(ShellMain shell, string name, int left, int top, int width, int height, byte[] colors, string quote)
    {
        List<ShellPage> pages = new List<ShellPage>();
        byte[] bwd = name.StartsWith("RAN", StringComparison.OrdinalIgnoreCase) ? MercsFiles.LooseBwd(name) : MercsFiles.Bwd(name);
        if (bwd == null)
        {
            ShellDialog.ShowMessage((name.StartsWith("RAN", StringComparison.OrdinalIgnoreCase) ? "No RMG briefing/debriefing on file for: " + name + "#Ok" : "No briefing/debriefing on file for: " + name + "#Ok"));
            // A missing file shows a message and yields no pages.
            return pages;
        }
        int ordr = MercsBwd.Find(bwd, "ORDR");
        // A file without an ORDR chunk yields no pages and no message.
        if (ordr < 0) return pages;
        // The chunk size includes its 8-byte header, so the text is size - 8 bytes long, starting
        // at offset 8.
        string html = MercsGame.Str(bwd, ordr + 8, BitConverter.ToInt32(bwd, ordr + 4) - 8);
        if (quote != null) html = MercsText.Expand(html, quote);
        // Each Page call reports through start where the next page begins, and a negative start
        // ends the loop. At least one page is always added.
        for (int start = 0; start >= 0; ) pages.Add(MercsText.Page(shell, html, 11, colors, left, top, width, height, out start, start));
        return pages;
    }

}

/// <summary>Walks one of the game's BWD resource files by tag: the file holds its size at 4, then from 12 on chunks
/// of a four character tag, a dword size and the data.</summary>
public static class MercsBwd
{
    /// <summary>The byte offset of the first chunk with this tag, -1 when there is none.</summary>
    public static int Find(byte[] bwd, string tag, int after = -1)
    {
        // A file shorter than its 12-byte header has no chunks.
        if (bwd == null || bwd.Length < 12) return -1;
        // The stored size is capped at the array length, so a short file is never read past its
        // end.
        int end = Math.Min(BitConverter.ToInt32(bwd, 4), bwd.Length);
        // When given an earlier chunk, the search resumes after it, with its size rounded down to
        // four bytes: 22 steps 20.
        int pos = after < 0 ? 12 : after + (BitConverter.ToInt32(bwd, after + 4) & ~3);
        // Each chunk's 8-byte tag and size must fit before the end.
        while (pos + 8 <= end)
        {
            // Trailing NULs and spaces are trimmed, so a tag shorter than four characters matches
            // its padded form.
            if (System.Text.Encoding.ASCII.GetString(bwd, pos, 4).TrimEnd('\0', ' ') == tag) return pos;
            int size = BitConverter.ToInt32(bwd, pos + 4);
            // A zero or negative size ends the search with -1.
            if (size <= 0) return -1;
            // Chunks are stepped in whole dwords, so a size of 10 advances 8.
            pos += size / 4 * 4;
        }
        return -1;
    }
}
