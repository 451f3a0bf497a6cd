using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One type-on page of the shell's story text screens: the page is laid out
/// as word-wrapped glyphs and then typed on with a looping typing sound.
/// </summary>
public sealed class ShellPage : IDisposable
{
    /// <summary>The typing sound item in the shell database.</summary>
    private const int TypingSoundItem = 77;

    /// <summary>Ghost Bear's Legacy uses its own typing sound item.</summary>
    private const int GblTypingSoundItem = 79;

    /// <summary>MechWarrior 2: Mercenaries uses its own typing sound item.</summary>
    private const int MercsTypingSoundItem = 49;

    /// <summary>Large-font variant and its colors, for the lines between
    /// a \l and the following line break.</summary>
    public VfxFont LargeFont;
    public byte[] LargeColors;

    /// <summary>\b / \g: the argument is re-emitted as a word on the next read.</summary>
    private static bool backUpPending;
    private static bool goToPending;

    /// <summary>\l: reset to small as each line is flushed and each page is laid out.</summary>
    private bool large;
    /// <summary>
    /// Runs as play starts, so a \b or \g left pending by an earlier session does not leak into the
    /// next when statics are kept.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        backUpPending = goToPending = false;
    }

    private readonly byte[] colors;
    private readonly VfxFont font;
    private readonly int left;
    private readonly int width;
    private readonly int bottom;
    private readonly int lineHeight;
    private readonly List<TypedGlyph> glyphs = new List<TypedGlyph>();
    private int top;

    /// <summary>Popup picture shown with the page, hidden again on leave.</summary>
    private PopupPicture banner;

    /// <summary>Per-page typing sound, looping until the page is typed.</summary>
    private readonly ShellSample sample;

    /// <summary>An \a NN link region on this page.</summary>
    public readonly struct Link
    {
        public readonly int Left;
        public readonly int Top;
        public readonly int Right;
        public readonly int Bottom;
        public readonly int Id;

        public Link(int left, int top, int right, int bottom, int id)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
            Id = id;
        }
    }

    public readonly List<Link> Links = new List<Link>();

    public ShellPage(VfxFont font, byte[] colors, int left, int top, int width, int height)
    {
        ShellMain main = ShellMain.Instance;
        this.font = font;
        this.left = left;
        this.top = top;
        this.width = width;
        // Typing sound per game.
        int item = MechWarriorGames.Current == MechWarriorGame.Mercenaries
            ? MercsTypingSoundItem
            : MechWarriorGames.IsGhostBearsLegacy ? GblTypingSoundItem : TypingSoundItem;
        sample = new ShellSample(main.gameObject, main.Database.GetItem(item), "Typing");
        sample.EnableLoop();
        // A negative height leaves bottom at 0, and Layout checks the bottom only when it is above
        // 0. Such a page ends only at \s or at the end of the text.
        if (height >= 0)
        {
            bottom = top + height;
        }

        this.colors = colors;
        // Lines advance by the font's height plus 2px of leading.
        lineHeight = font.Height + 2;
        // FlushLine adds lineHeight before it places a line, so starting one line up puts the
        // first line at the given top. A top of 100 with an 8px font starts at 90 and draws at
        // 100.
        this.top -= lineHeight;
    }

    private enum Token
    {
        End,
        NewLine,
        Center,
        PageBreak,
        Word,
        Tab,
        Link,
        BackUp,
        GoTo,
        Large
    }

    /// <summary>Consume any run of spaces, returning how many there were.</summary>
    private static int SkipSpaces(string text, ref int pos, int end)
    {
        int spaces = 0;
        while (pos < end && text[pos] == ' ')
        {
            pos++;
            spaces++;
        }

        return spaces;
    }

    /// <summary>Next token of the story script: \s page break, \n newline,
    /// \c centering, \t tab, \a NN link, \b / \g NNN back up / go to, \l large
    /// font; plain words keep their trailing spaces.</summary>
    private static Token ReadToken(
        string text, ref string word, ref int pos, int end, ref int link, ref int offset)
    {
        if (pos >= end)
        {
            word = "";
            return Token.End;
        }

        // The flags are static, so the word for a \b or \g comes out on the very next call, even
        // on a later page. The end test above runs first. An offset of 12 comes out as "\b012".
        if (backUpPending)
        {
            backUpPending = false;
            word = "\\b" + offset.ToString("000");
            return Token.Word;
        }

        if (goToPending)
        {
            goToPending = false;
            word = "\\g" + offset.ToString("000");
            return Token.Word;
        }

        StringBuilder current = new StringBuilder();
        int i = pos;
        while (true)
        {
            while (i < end && text[i] != ' ' && text[i] != '\\')
            {
                // Strip the high bit; the bitmap font stores 7-bit codes.
                current.Append((char)(text[i++] & 0x7F));
            }

            // Text that ends inside a word returns that word with End, not Word, and Layout
            // appends it after its loop.
            if (i >= end)
            {
                word = current.ToString();
                pos = i;
                return Token.End;
            }

            // Trailing spaces belong to the word, so widths include them. A word cut short by a
            // backslash takes no spaces, and the escape is read on the next call.
            if (current.Length > 0)
            {
                pos = i;
                int spaces = SkipSpaces(text, ref pos, end);
                word = current + new string(' ', spaces);
                return Token.Word;
            }

            // Reached with an empty word only at a space, as with leading spaces at the start of a
            // page. The run comes back as a word of spaces.
            if (text[i] != '\\')
            {
                pos = i;
                word = new string(' ', SkipSpaces(text, ref pos, end));
                return Token.Word;
            }

            // A backslash as the last character reads '\0' and takes the unknown-escape path.
            switch (i + 1 < end ? text[i + 1] : '\0')
            {
                case 'S':
                case 's':
                    pos = i = i + 2;
                    SkipSpaces(text, ref pos, end);
                    word = "";
                    return Token.PageBreak;
                case 'N':
                case 'n':
                    pos = i = i + 2;
                    SkipSpaces(text, ref pos, end);
                    word = "";
                    return Token.NewLine;
                case 'C':
                case 'c':
                    pos = i = i + 2;
                    SkipSpaces(text, ref pos, end);
                    word = "";
                    return Token.Center;
                case 'T':
                case 't':
                    pos = i = i + 2;
                    SkipSpaces(text, ref pos, end);
                    word = "";
                    return Token.Tab;
                case 'A':
                case 'a':
                    // \aNN: the next word is a clickable link to NN.
                    link = Atoi(text, i + 2, 2);
                    i += 4;
                    pos = i;
                    SkipSpaces(text, ref pos, end);
                    word = "";
                    return Token.Link;
                case 'B':
                case 'b':
                    // "\bNNN" backs up NNN.
                    offset = Atoi(text, i + 2, 3);
                    // Five characters: backslash, letter and three digits.
                    i += 5;
                    backUpPending = true;
                    pos = i;
                    SkipSpaces(text, ref pos, end);
                    word = "";
                    return Token.BackUp;
                case 'G':
                case 'g':
                    // "\gNNN" goes to NNN.
                    offset = Atoi(text, i + 2, 3);
                    i += 5;
                    goToPending = true;
                    pos = i;
                    SkipSpaces(text, ref pos, end);
                    word = "";
                    return Token.GoTo;
                case 'L':
                case 'l':
                    // MW2:M only: lines until the next \n render in the large font.
                    if (MechWarriorGames.Current == MechWarriorGame.Mercenaries)
                    {
                        pos = i = i + 2;
                        SkipSpaces(text, ref pos, end);
                        word = "";
                        return Token.Large;
                    }

                    // Outside Mercenaries, \l is treated like any unknown escape.
                    break;
            }

            // Unrecognized escape: keep the backslash, skip its letter and
            // read on into the same word.
            i += 2;
            current.Append('\\');
        }
    }

    /// <summary>Digits at most `length` wide; leading spaces and a sign
    /// lead into the number.</summary>
    private static int Atoi(string text, int at, int length)
    {
        // Reads inside a window of `length` characters clipped to the text: " 7" gives 7, "-5"
        // gives -5, and no digits give 0.
        int value = 0;
        int end = Math.Min(at + length, text.Length);
        while (at < end && text[at] == ' ')
        {
            at++;
        }

        bool negative = at < end && text[at] == '-';
        if (at < end && (text[at] == '-' || text[at] == '+'))
        {
            at++;
        }

        while (at < end && char.IsDigit(text[at]))
        {
            value = value * 10 + (text[at++] - '0');
        }

        return negative ? -value : value;
    }

    /// <summary>Completes the open line and starts `word` at the left margin.</summary>
    private int FlushLine(ref string line, string word)
    {
        top += lineHeight;
        // Large is cleared on every flush, so \l covers only the line being flushed, and only when
        // LargeFont is set. LargeColors falls back to the page colors.
        bool wasLarge = large;
        large = false;
        // With no line open, top still advances, so an empty line before the word stays blank, and
        // the word simply starts the line. The return is the new line's width, or 0.
        if (line.Length == 0)
        {
            line = word ?? "";
            return word == null ? 0 : font.TextWidth(word);
        }

        if (wasLarge && LargeFont != null)
        {
            glyphs.Add(new TypedGlyph(line, left, top, LargeColors ?? colors, LargeFont));
        }
        else
        {
            AddGlyph(line, left, top);
        }

        line = "";
        if (word == null)
        {
            return 0;
        }

        line = word;
        return font.TextWidth(word);
    }

    /// <summary>Appends `word` to the line and returns its width, using the
    /// given `wordWidth` unless it is -1.</summary>
    private int AppendWord(ref string line, string word, int wordWidth)
    {
        line += word;
        return wordWidth != -1 ? wordWidth : font.TextWidth(word);
    }

    /// <summary>Lays out `text` until a page break, the bottom of the region,
    /// or the end of the story. Returns the index where the next page starts,
    /// or -1 when the story is finished.</summary>
    public int Layout(string text, int start)
    {
        int end = text.Length;
        int pos = start;
        int lineWidth = 0;
        int tabCount = 0;
        int link = -1;
        int offset = -1;
        string line = "";
        string word = "";
        bool centered = false;
        large = false;
        Token token = Token.Word;
        while (token != Token.End)
        {
            int wordStart = pos;
            token = ReadToken(text, ref word, ref pos, end, ref link, ref offset);
            bool wrapped = false;
            switch (token)
            {
                case Token.Word:
                    {
                        // Measured before the tab and link prefixes are added, so the prefixes
                        // count in the wrap test below but not in lineWidth.
                        int wordWidth = font.TextWidth(word);
                        string spaced = word;
                        word = "";
                        for (int i = 0; i < tabCount; i++)
                        {
                            word += "\\t";
                        }

                        tabCount = 0;
                        if (link != -1)
                        {
                            word += "\\a";
                        }

                        word += spaced;
                        // The offset read by \b or \g comes back with the re-emitted word. It is
                        // taken off the line width once, before the wrap test: lineWidth 120 and
                        // "\b020" leave 100.
                        if (offset != -1)
                        {
                            lineWidth -= offset;
                            offset = -1;
                        }

                        if (lineWidth + font.TextWidth(word) > width)
                        {
                            lineWidth = FlushLine(ref line, word);
                            wrapped = true;
                        }
                        else
                        {
                            lineWidth += AppendWord(ref line, word, wordWidth);
                        }

                        if (link != -1)
                        {
                            AddLink(ref link, wrapped, lineWidth, font.TextWidth(word));
                        }

                        // The line already fell below the region.
                        if (bottom > 0 && lineHeight + top > bottom)
                        {
                            return wordStart;
                        }

                        break;
                    }

                case Token.Center:
                    {
                        centered = true;
                        break;
                    }

                case Token.Large:
                    {
                        large = true;
                        break;
                    }

                case Token.NewLine:
                    {
                        int wordWidth = font.TextWidth(word);
                        if (centered)
                        {
                            centered = false;
                            bool useLarge = large && LargeFont != null;
                            // Centering prepends spaces rather than moving x. Width 300, a 140px
                            // line and a 5px space give (300-140)/2/5 = 16 spaces. Max(1) covers a
                            // zero-width space, and Max(0) covers a line wider than the region.
                            int spaces = (width - (useLarge ? LargeFont.TextWidth(line) : lineWidth)) / 2 / Math.Max(1, (useLarge ? LargeFont : font).TextWidth(" "));
                            line = new string(' ', Math.Max(0, spaces)) + line;
                        }

                        // The next page resumes after this \n.
                        if (bottom > 0 && lineHeight + top > bottom)
                        {
                            return pos;
                        }

                        // Starts the next line at width 0. A \a with no word before the \n is
                        // closed here, so it cannot attach to the next line.
                        lineWidth = FlushLine(ref line, null);
                        AddLink(ref link, wrapped, lineWidth, wordWidth);
                        break;
                    }

                case Token.PageBreak:
                    {
                        // The open line is flushed, and the next page starts after the \s.
                        FlushLine(ref line, null);
                        return pos;
                    }

                case Token.Tab:
                    {
                        // Moves lineWidth to the first stop past it. From stop 18 on it stays at
                        // stop 18, so TabStops needs at least 19 entries. The tab itself is
                        // carried as a "\t" prefix on the next word.
                        tabCount++;
                        for (int s = 0; s < 19; s++)
                        {
                            if (s == 18)
                            {
                                lineWidth = TypedGlyph.TabStops[18];
                                break;
                            }

                            if (TypedGlyph.TabStops[s] > lineWidth)
                            {
                                lineWidth = TypedGlyph.TabStops[s];
                                break;
                            }
                        }

                        break;
                    }

                case Token.Link:
                    {
                        break;
                    }

                case Token.BackUp:
                    {
                        break;
                    }

                case Token.GoTo:
                case Token.End:
                    {
                        break;
                    }

                default:
                    {
                        word = "";
                        tabCount = 0;
                        break;
                    }
            }
        }

        // The last word of the story comes with the end token.
        int wordWidth2 = font.TextWidth(word);
        if (word.Length > 0)
        {
            lineWidth += AppendWord(ref line, word, wordWidth2);
        }

        FlushLine(ref line, null);
        AddLink(ref link, false, lineWidth, wordWidth2);
        return -1;
    }

    /// <summary>Records the open \a link over the just-flushed line.</summary>
    private void AddLink(ref int link, bool wrapped, int lineWidth, int wordWidth)
    {
        if (link == -1)
        {
            return;
        }

        // A wrapped word starts the new line at left; otherwise it ends at lineWidth. With left
        // 20, lineWidth 150 and wordWidth 40 the link spans x 130 to 170. The region sits
        // font.Height below top and is one lineHeight tall.
        Link region = wrapped
            ? new Link(left, font.Height + top, left + wordWidth, font.Height + top + lineHeight, link)
            : new Link(left + lineWidth - wordWidth, font.Height + top, left + lineWidth, font.Height + top + lineHeight, link);
        Links.Add(region);
        link = -1;
    }

    private void AddGlyph(string text, int x, int y)
    {
        glyphs.Add(new TypedGlyph(text, x, y, colors, font));
    }

    /// <summary>Shows every glyph of the page.</summary>
    public void Show()
    {
        banner?.Show();
        foreach (TypedGlyph glyph in glyphs)
        {
            glyph.Draw();
        }
    }

    /// <summary>Plays this page's typing from the start again.</summary>
    public void Restart()
    {
        banner?.Show();
        // Restart can run while the sound still plays, and only a stopped sample is started again.
        if (!sample.IsPlaying)
        {
            // The typing sound begins with the typing.
            sample.Start();
        }

        foreach (TypedGlyph glyph in glyphs)
        {
            glyph.Rewind();
        }
    }

    /// <summary>Advances one glyph; the typing sound stops once the page is typed.</summary>
    public void TypeStep()
    {
        // Only the first unfinished glyph advances, so glyphs type in the order they were laid
        // out. Once all are done, every call stops the sound.
        foreach (TypedGlyph glyph in glyphs)
        {
            if (!glyph.Done)
            {
                glyph.TypeStep();
                return;
            }
        }

        sample.Stop();
    }

    /// <summary>Whether every glyph of the page is typed in.</summary>
    public bool Typed
    {
        get
        {
            foreach (TypedGlyph glyph in glyphs)
            {
                if (!glyph.Done)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>Puts every glyph on instantly.</summary>
    public void Flush()
    {
        foreach (TypedGlyph glyph in glyphs)
        {
            glyph.Flush();
        }
    }

    /// <summary>Clears the page off the screen and stops its sound.</summary>
    public void Hide()
    {
        banner?.Hide();
        sample.Stop();
        foreach (TypedGlyph glyph in glyphs)
        {
            glyph.Shutdown();
        }
    }

    /// <summary>Adds a popup picture, drawn when the page is shown and
    /// removed again on leave.</summary>
    public void SetBanner(byte[] data)
    {
        // The banner shares the page's sample, so showing it starts the typing sound. The page,
        // not the banner, disposes the sample.
        banner = new PopupPicture(data, sample);
    }

    /// <summary>Releases the banner, the sound and the glyphs.</summary>
    public void Dispose()
    {
        banner?.Dispose();
        sample.Stop();
        sample.Dispose();
        foreach (TypedGlyph glyph in glyphs)
        {
            glyph.Shutdown();
        }
    }
}

/// <summary>
/// A picture on a story page, drawn centred on the 640x480 screen; the
/// background under it is saved and restored when it hides.
/// </summary>
public sealed class PopupPicture : IDisposable
{
    private readonly VfxImage picture;
    private readonly VfxImage saved;
    private readonly int originX;
    private readonly int originY;
    private readonly int left;
    private readonly int top;
    private readonly ShellSample sample;

    public PopupPicture(byte[] data, ShellSample sample)
    {
        this.sample = sample;
        // The int at byte 8 points at the shape's packed size: the high 16 bits are the width and
        // the low 16 the height, each plus 2. 0x00C80064 gives 202 by 102, placed at 219, 189.
        int origin = BitConverter.ToInt32(data, 8);
        int size = BitConverter.ToInt32(data, origin);
        int width = (size >> 16) + 2;
        int height = (size & 0xFFFF) + 2;
        left = (640 - width) / 2;
        top = (480 - height) / 2;
        picture = VfxShape.Decode(data, 0, out originX, out originY);
        // Saved here, before the picture is ever drawn, so Hide puts back what was on screen at
        // construction.
        saved = ShellView.Current.SaveRegion(left, top, width, height);
    }

    /// <summary>Shows the picture and starts the page's sound if it is not playing.</summary>
    public void Show()
    {
        if (sample != null && !sample.IsPlaying)
        {
            sample.Start();
        }

        ShellView.Current.DrawImage(picture, 319 + originX, 239 + originY);
    }

    /// <summary>Restores the saved background.</summary>
    public void Hide()
    {
        ShellView.Current?.DrawImage(saved, left, top);
    }

    public void Dispose()
    {
        Hide();
        sample?.Stop();
    }
}

/// <summary>
/// Reads the tagged chunks of BWD story resources: after a 12 byte header,
/// top-level chunks follow, each a 4 byte tag and a 4 byte size.
/// </summary>
public static class ShellBwd
{
    public const int TableBwd = 14;
    /// <summary>
    /// An index into Tags, so the table's order must stay fixed: index 68 is "HTXT".
    /// </summary>
    public const int TagHtxt = 68;

    /// <summary>Top-level tag table of a BWD.</summary>
    private static readonly string[] Tags =
    {
        "BWD", "REV", "DTBL", "PLNT", "PALG", "TERR", "CLIM", "LITE", "VWSP", "VWST", "INIT", "STBL", "MTBL",
        "GTBL", "BMPJ", "BMID", "BSEC", "BMEN", "FPRJ", "HRZM", "GNDM", "SKYM", "PLGO", "BLKX", "REPR", "ENDR",
        "BLK", "ELSB", "ENDB", "OBJ", "ANIM", "SCRG", "THNG", "GP", "CPTF", "PITF", "VPTF", "HUDF", "MGDF", "EYEO",
        "GT", "OBJL", "BTHG", "XPLO", "NAVP", "NAVO", "LITO", "TSK", "POS", "ROT", "INCL", "GRP", "GPS", "MOFF",
        "MON", "GON", "GOFF", "ANM2", "STAR", "VIEW", "POFO", "AFFL", "ORDR", "MUSI", "ASND", "LTBL", "PTBL",
        "FTBL", "HTXT", "PDSC", "SDSC", "SUPS",
    };

    /// <summary>The BWD resource named `name` in the table, or null.</summary>
    public static byte[] GetResource(MWImporter.PrjFile prj, string name, int table = ShellBwd.TableBwd)
    {
        if (prj == null)
        {
            return null;
        }

        int id = prj.FindResourceIdByName(table, name);
        // Both -1 and -2 mean there is no such resource.
        return id == -1 || id == -2 ? null : prj.ReadPrjResource("BWD", id);
    }

    /// <summary>Next top-level tagged chunk (the header's claimed length is
    /// clamped to the buffer).</summary>
    public static int FindNextNode(byte[] bwd, int tag, int previous)
    {
        if (bwd == null || bwd.Length < 12 || tag < 0 || tag >= Tags.Length)
        {
            return -1;
        }

        byte[] target = new byte[4];
        // Names shorter than four bytes are padded with zero bytes, so "BWD" matches "BWD\0".
        Encoding.ASCII.GetBytes(Tags[tag]).CopyTo(target, 0);
        // The length at byte 4 is used only up to the buffer's end.
        int end = Math.Min(BitConverter.ToInt32(bwd, 4), bwd.Length);
        // Resumes after the previous chunk by its size. A negative previous starts at the first
        // chunk after the 12 byte header.
        int pos = previous >= 0
            ? previous + BitConverter.ToInt32(bwd, previous + 4)
            : 12;
        while (pos + 8 <= end)
        {
            if (bwd[pos] == target[0]
                && bwd[pos + 1] == target[1]
                && bwd[pos + 2] == target[2]
                && bwd[pos + 3] == target[3])
            {
                return pos;
            }

            // Sizes step in multiples of 4, so a size of 19 steps 16. A zero or negative size ends
            // the walk rather than looping in place.
            int next = BitConverter.ToInt32(bwd, pos + 4) & ~3;
            if (next <= 0)
            {
                return -1;
            }

            pos += next;
        }

        return -1;
    }

    public static int NodeSize(byte[] bwd, int node) => BitConverter.ToInt32(bwd, node + 4);
    public static int ReadS32(byte[] bwd, int at) => BitConverter.ToInt32(bwd, at);

    /// <summary>NUL terminated ASCII string of at most max bytes.</summary>
    public static string ReadString(byte[] data, int at, int max)
    {
        int end = at;
        // Stops at a NUL, after max bytes, or at the buffer's end, whichever comes first.
        while (end < data.Length && end - at < max && data[end] != 0)
        {
            end++;
        }

        return Encoding.ASCII.GetString(data, at, end - at);
    }
}

/// <summary>
/// BWD story text: HTXT nodes are NUL terminated ASCII strings; \Q, \R and \H
/// escapes in them are expanded before layout.
/// </summary>
public static class TextPages
{
    /// <summary>Every entry 255, except palette index 1.</summary>
    private static byte[] PageColors()
    {
        byte[] colors = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            colors[i] = 255;
        }

        colors[1] = 1;
        return colors;
    }

    public static string ExpandTextEscapes(string text, string quote)
    {
        // \Q: the quote string. \Rn: the pilot's rank plus n ranks up
        // (n from 0 to 2, capped at the highest rank). \H: the pilot's Honor.
        StringBuilder expanded = new StringBuilder();
        PilotRecord pilot = PilotRoster.CurrentPilot;
        int pos = 0;
        while (pos < text.Length)
        {
            if (text[pos] != '\\')
            {
                expanded.Append(text[pos++]);
                continue;
            }

            pos++;
            char code = pos < text.Length ? text[pos] : '\0';
            if (code == 'Q' || code == 'q')
            {
                pos++;
                expanded.Append(quote);
            }
            else if (code == 'R' || code == 'r')
            {
                pos++;
                char level = pos < text.Length ? text[pos] : '\0';
                // An \R without 0, 1 or 2 after it drops both the backslash and the R.
                if (level >= '0' && level <= '2')
                {
                    pos++;
                    // Capped at index 9, so RankNames needs ten entries: rank 8 with \R2 shows
                    // rank 9.
                    int rank = Math.Min((pilot != null ? pilot.Rank : 0) + (level - '0'), 9);
                    expanded.Append(PilotRoster.RankNames[rank]);
                }
            }
            else if (code == 'H' || code == 'h')
            {
                pos++;
                expanded.Append(pilot != null ? pilot.Honor : 0);
            }
            else
            {
                // Layout escapes such as \n, \a and \s pass through unchanged for ShellPage. A
                // trailing backslash is kept.
                expanded.Append('\\');
                if (pos < text.Length)
                {
                    expanded.Append(text[pos]);
                }

                pos++;
            }
        }

        return expanded.ToString();
    }

    /// <summary>Lays out the text into pages, expanding escapes first. Pass
    /// quote null to leave the escapes alone.</summary>
    public static void LayoutTextPages(
        string text,
        List<ShellPage> pages,
        VfxFont font,
        byte[] colors,
        int left,
        int top,
        int width,
        int height,
        string quote)
    {
        if (quote != null)
        {
            // Expansion runs before layout, so a quote holding backslashes is parsed as layout
            // escapes too.
            text = ExpandTextEscapes(text, quote);
        }

        int start = 0;
        // The do-while always makes at least one page, even for empty text. A \s at the very end
        // adds a final empty page.
        do
        {
            ShellPage page = new ShellPage(font, colors, left, top, width, height);
            start = page.Layout(text, start);
            pages.Add(page);
        }
        while (start >= 0);
    }

    /// <summary>Lays out pages from the first HTXT node of the named story BWD.</summary>
    public static void LoadTextPages(
        List<ShellPage> pages,
        int left,
        int top,
        int width,
        int height,
        string name,
        VfxFont font,
        string quote = null)
    {
        byte[] bwd = ShellBwd.GetResource(ShellMain.Instance.Prj, name);
        int node = ShellBwd.FindNextNode(bwd, ShellBwd.TagHtxt, -1);
        if (node < 0)
        {
            return;
        }

        // The node size includes its 8 byte tag and size. The text stops at the first NUL and
        // never takes the chunk's last byte, so a size of 40 allows at most 31 characters.
        int size = ShellBwd.NodeSize(bwd, node) - 8;
        int length = 0;
        while (length < size - 1 && bwd[node + 8 + length] != 0)
        {
            length++;
        }

        string text = System.Text.Encoding.ASCII.GetString(bwd, node + 8, length);
        LayoutTextPages(text, pages, font, PageColors(), left, top, width, height, quote);
    }
}

/// <summary>
/// The shell's VOICE dialog: the voice service, talk and broadcast
/// push-to-talk keys, microphone, input level and voice volume rows.
/// OK saves, Cancel restores the earlier settings.
/// </summary>
public static class VoiceDialog
{
    private const int IdCancel = 2;
    private const int IdStatus = 90;
    private const int ValueBase = 100;
    private const int PrevBase = 200;
    private const int NextBase = 300;

    private const int Talk = 0;
    private const int Broadcast = 1;
    private const int Service = 2;
    private const int Mic = 3;
    private const int MicVolume = 4;
    private const int SpeakerVolume = 5;
    private const int SquelchVolume = 6;
    private const int RowCount = 7;
    private const float Step = 0.05f;

    /// <summary>Row captions.</summary>
    private static readonly string[] RowLabels =
    {
        "Talk key", "Broadcast key", "Voice service", "Microphone",
        "Mic volume", "Voice volume", "Squelch volume",
    };

    /// <summary>Actions the two key rows rebind.</summary>
    private static readonly string[] KeyActions = { "voice_talk", "voice_broadcast" };

    public static void Open(Action p_done = null)
    {
        // Restored first so the dialog opens on the saved settings, the same state Cancel
        // restores.
        VoiceConfig.Restore();
        VoiceConfig.Settings edit = VoiceConfig.Live;
        Dictionary<string, ControlBindings.ActionBindings> keys =
            ControlBindings.Clone(ControlBindings.Current);
        List<string> devices = VoiceComms.InputDevices();
        // Index 0, the empty name, stands for the default microphone.
        devices.Insert(0, "");
        KeyCatcher catcher = KeyCatcher.Create();

        var box = new ShellDialog.Template
        {
            caption = "VOICE",
            x = 103,
            y = 60,
            width = 220,
            height = 152,
        };
        for (int row = 0; row < RowCount; row++)
        {
            // Rows are 15px apart, starting at y 8.
            float rowY = 8 + row * 15;
            box.Text(-1, RowLabels[row], 10, rowY + 2, 76, 10)
                .Text(ValueBase + row, "", 90, rowY + 2, 78, 10)
                .Button(PrevBase + row, "<", 172, rowY, 16, 12, false)
                .Button(NextBase + row, ">", 192, rowY, 16, 12, false);
        }

        box.Text(IdStatus, "", 10, 115, 200, 10)
            .Button(1, "OK", 52, 132, 50, 14, true)
            .Button(IdCancel, "&Cancel", 118, 132, 50, 14, false);

        ShellDialog.Open(
            box,
            (dialog) =>
            {
                for (int row = 0; row < RowCount; row++)
                {
                    Show(dialog, edit, keys, row);
                }

                dialog.SetText(IdStatus, "Voice: " + VoiceComms.Status);
                catcher.Caught = (row, path) =>
                {
                    // A null path means Escape: the wait ends and the binding stays.
                    if (path != null)
                    {
                        SetKey(keys, row, path);
                    }

                    Show(dialog, edit, keys, row);
                };
            },
            (dialog, id) =>
            {
                switch (id)
                {
                    // Closes the catcher first, so no capture lands after the keys are saved.
                    case 1:
                        catcher.Close();
                        VoiceConfig.Save();
                        ControlBindings.Save(keys);
                        dialog.End(0);
                        return true;
                    case IdCancel:
                        dialog.End(1);
                        return true;
                    default:
                        if (id >= PrevBase && id < PrevBase + RowCount)
                        {
                            Change(dialog, edit, keys, devices, catcher, id - PrevBase, -1);
                            return true;
                        }

                        if (id >= NextBase && id < NextBase + RowCount)
                        {
                            Change(dialog, edit, keys, devices, catcher, id - NextBase, +1);
                        }

                        return true;
                }
            },
            (result) =>
            {
                catcher.Close();
                // Any non-zero result, Cancel included, undoes the previewed changes.
                if (result != 0)
                {
                    VoiceConfig.Restore();
                }

                p_done?.Invoke();
            });
    }

    /// <summary>A linear step with no float drift at the ends (0.15000001 etc.).</summary>
    private static float StepVolume(float p_value, int p_step)
    {
        // Snaps to the 0.05 grid and clamps to 0..1: 0.97 up one step gives round(20.4) = 20,
        // which is 1.0.
        return Mathf.Clamp01(Mathf.Round(p_value / Step + p_step) * Step);
    }

    private static void Change(
        ShellDialog dialog,
        VoiceConfig.Settings edit,
        Dictionary<string, ControlBindings.ActionBindings> keys,
        List<string> devices,
        KeyCatcher catcher,
        int row,
        int step)
    {
        switch (row)
        {
            case Talk:
            case Broadcast:
                if (step < 0)
                {
                    // "<" clears the key, and ">" waits for the next press.
                    SetKey(keys, row, "");
                }
                else
                {
                    // The next key the player presses, anywhere on screen.
                    catcher.Wait(row);
                    dialog.SetText(ValueBase + row, "Press a key...");
                    // Returns before Preview and Show, so "Press a key..." stays until a key is
                    // caught.
                    return;
                }

                break;
            case Service:
                int position = Mathf.Max(0, Array.IndexOf(VoiceConfig.Backends, edit.backend));
                int count = VoiceConfig.Backends.Length;
                // The double modulo wraps both ways: position 0 with step -1 and three services
                // gives 2. An unknown backend counts as the first.
                edit.backend = VoiceConfig.Backends[((position + step) % count + count) % count];
                // A capture device that only one service hears drops back to
                // the service's default microphone.
                devices.Clear();
                devices.AddRange(VoiceComms.InputDevices());
                devices.Insert(0, "");
                if (!devices.Contains(edit.inputDevice ?? ""))
                {
                    edit.inputDevice = "";
                }

                Show(dialog, edit, keys, Mic);
                break;
            case Mic:
                // An unknown device counts as the default entry.
                int current = Mathf.Max(0, devices.IndexOf(edit.inputDevice ?? ""));
                edit.inputDevice = devices[((current + step) % devices.Count + devices.Count) % devices.Count];
                break;
            case MicVolume:
                edit.micVolume = StepVolume(edit.micVolume, step);
                break;
            case SquelchVolume:
                edit.squelchVolume = StepVolume(edit.squelchVolume, step);
                break;
            case SpeakerVolume:
                edit.speakerVolume = StepVolume(edit.speakerVolume, step);
                break;
        }

        // Changes are previewed live before OK.
        VoiceConfig.Preview();
        Show(dialog, edit, keys, row);
    }

    /// <summary>Binds the voice action's first slot to the key;
    /// ControlBindings.Clone deep-copies, so cancel discards it.</summary>
    private static void SetKey(
        Dictionary<string, ControlBindings.ActionBindings> keys, int row, string path)
    {
        ControlBindings.Action action = Array.Find(
            ControlBindings.Actions, (element) => element.Id == KeyActions[row]);
        if (action == null)
        {
            return;
        }

        ControlBindings.ActionBindings bindings = ControlBindings.Get(keys, action);
        // Only the first slot changes, and its modifiers are cleared. An empty path unbinds it.
        bindings.slots[0].path = path;
        bindings.slots[0].mods = 0;
    }

    private static void Show(
        ShellDialog dialog,
        VoiceConfig.Settings edit,
        Dictionary<string, ControlBindings.ActionBindings> keys,
        int row)
    {
        string value;
        switch (row)
        {
            case Talk:
            case Broadcast:
                keys.TryGetValue(KeyActions[row], out ControlBindings.ActionBindings bindings);
                value = bindings != null ? ControlBindings.Describe(bindings.slots[0]) : "";
                // When the first slot is empty, the second slot's key is shown.
                if (value.Length == 0 && bindings != null && bindings.slots.Length > 1)
                {
                    value = ControlBindings.Describe(bindings.slots[1]);
                }

                if (value.Length == 0)
                {
                    value = "None";
                }

                break;
            case Service:
                value = VoiceConfig.UsesVivox(edit) ? "Vivox" : "MekNet";
                break;
            case Mic:
                value = string.IsNullOrEmpty(edit.inputDevice) ? "Default" : edit.inputDevice;
                break;
            case MicVolume:
                value = Percent(edit.micVolume);
                break;
            case SquelchVolume:
                value = Percent(edit.squelchVolume);
                break;
            default:
                value = Percent(edit.speakerVolume);
                break;
        }

        dialog.SetText(ValueBase + row, value);
    }

    private static string Percent(float p_volume)
    {
        // A volume of 0.05 shows as "5%".
        return Mathf.RoundToInt(p_volume * 100).ToString() + "%";
    }

    /// <summary>Voice key catcher: waits for the next key press on behalf of
    /// the dialog and lives for the dialog's lifetime.</summary>
    protected internal sealed class KeyCatcher : MonoBehaviour
    {
        public Action<int, string> Caught;

        private int armedFrame;

        private int row = -1;

        public static KeyCatcher Create()
        {
            GameObject go = new GameObject("Voice key catcher");
            // Kept across scene loads; only Close removes it.
            DontDestroyOnLoad(go);
            return go.AddComponent<KeyCatcher>();
        }

        public void Wait(int p_row)
        {
            row = p_row;
            // The frame the wait starts in is skipped, so the press that armed the wait is not
            // taken as the new key.
            armedFrame = Time.frameCount;
        }

        private void Update()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (row < 0 || keyboard == null || Time.frameCount == armedFrame)
            {
                return;
            }

            foreach (var control in keyboard.allKeys)
            {
                if (control == null || !control.wasPressedThisFrame)
                {
                    continue;
                }

                int waiting = row;
                // Cleared before the callback, so each wait takes one key and the callback may arm
                // another.
                row = -1;
                // Escape is unbindable.
                Caught?.Invoke(
                    waiting,
                    control.keyCode == UnityEngine.InputSystem.Key.Escape
                        ? null : ControlBindings.KeyPath(control.keyCode));
                return;
            }
        }

        public void Close()
        {
            // Close runs from OK and again from the close callback. Unity's null check skips a
            // catcher that is already destroyed.
            if (this != null)
            {
                Destroy(gameObject);
            }
        }
    }
}
