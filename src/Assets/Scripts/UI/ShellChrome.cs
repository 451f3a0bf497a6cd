using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drawing shared by the shell's own screens.
/// </summary>
public static class ShellChrome
{
    /// <summary>The window face, and a screen's background clearings: <c>hw_color_table[13]</c>.</summary>
    public const int Face = 13;

    /// <summary>The bevel's light edge: <c>hw_color_table[7]</c>.</summary>
    public const int LitEdge = 7;

    /// <summary>The bevel's dark edge: <c>hw_color_table[15]</c>.</summary>
    public const int DarkEdge = 15;

    /// <summary>Where the sunken inner bevel's lit edge sits: <c>hw_color_table[10]</c>.</summary>
    public const int InnerLit = 10;

    /// <summary>Where the sunken inner bevel's dark edge sits: <c>hw_color_table[14]</c>.</summary>
    public const int InnerDark = 14;

    /// <summary>Text: <c>hw_color_table[1]</c>.</summary>
    public const int Text = 1;

    /// <summary>Grayed-out text: <c>hw_color_table[9]</c>.</summary>
    public const int GrayText = 9;

    /// <summary>Highlighted text: <c>hw_color_table[9]</c>.</summary>
    public const int Hot = 9;

    /// <summary>Grayed-out text under the highlight: <c>hw_color_table[11]</c>.</summary>
    public const int HotGrayText = 11;

    /// <summary>A separating rule: <c>hw_color_table[10]</c>.</summary>
    public const int Separator = 10;

    /// <summary>A button's face: <c>hw_color_table[12]</c>.</summary>
    public const int ButtonFace = 12;

    /// <summary>A check box's border: <c>hw_color_table[8]</c>.</summary>
    public const int CheckBorder = 8;

    /// <summary>A check box's face: <c>hw_color_table[15]</c>.</summary>
    public const int CheckFace = 15;

    /// <summary>The default button's outline: <c>hw_color_table[1]</c>.</summary>
    public const int DefaultOutline = 1;
    
    // The check mark inside a check box: rows of seven pixels, '#' drawn,
    // '.' left clear.
    public static readonly string[] CheckRows =
    {
        "......#",
        ".....##",
        "#...###",
        "##.###.",
        "#####..",
        ".###...",
        "..#....",
    };

    // An arrow pointing right: rows of four pixels, '#' drawn, '.' left
    // clear.
    public static readonly string[] ArrowRows =
    {
        "#...",
        "##..",
        "###.",
        "####",
        "###.",
        "##..",
        "#...",
    };

    /// <summary>Fills a rectangle with a color, clipped to the image.</summary>
    public static void Fill(VfxImage image, int x, int y, int w, int h, int color)
    {
        // Rows are stored one after another, Width pixels each. A zero or negative size gives an
        // empty range, and nothing is drawn.
        int firstRow = Mathf.Max(y, 0), lastRow = Mathf.Min(y + h, image.Height);
        int firstColumn = Mathf.Max(x, 0), lastColumn = Mathf.Min(x + w, image.Width);
        for (int row = firstRow; row < lastRow; row++)
            for (int column = firstColumn; column < lastColumn; column++)
                image.Pixels[row * image.Width + column] = color;
    }

    /// <summary>
    /// The two-pixel bevel of the window frames: an outer and an inner
    /// one-pixel frame, with lit and dark edges swapped when sunken.
    /// </summary>
    public static void Bevel(VfxImage image, int x, int y, int w, int h, bool sunken = false)
    {
        int outerLit = sunken ? DarkEdge : LitEdge;
        int outerDark = sunken ? LitEdge : DarkEdge;
        int innerLit = sunken ? InnerDark : InnerLit;
        int innerDark = sunken ? InnerLit : InnerDark;

        Frame(image, x, y, w, h, outerLit, outerDark);
        // The inner frame is inset by one pixel on every side. For example, a 10×10 bevel at (0,0)
        // gets an 8×8 inner frame at (1,1).
        Frame(image, x + 1, y + 1, w - 2, h - 2, innerLit, innerDark);
    }

    /// <summary>Draws a one-pixel frame, lit on the top and left and dark on the bottom and right.</summary>
    public static void Frame(VfxImage image, int x, int y, int w, int h, int lit, int dark)
    {
        Fill(image, x, y, w, 1, lit);
        Fill(image, x, y, 1, h, lit);
        // The dark edges are drawn after the lit ones, so the bottom-left and top-right corner
        // pixels come out dark.
        Fill(image, x, y + h - 1, w, 1, dark);
        Fill(image, x + w - 1, y, 1, h, dark);
    }

    /// <summary>
    /// Draws a pixel pattern, anchored at a point: every '#' in
    /// <paramref name="rows"/> becomes one pixel of
    /// <paramref name="color"/>.
    /// </summary>
    public static void Pattern(VfxImage image, string[] rows, int x, int y, int color)
    {
        // Each pixel goes through Fill, so a pattern hanging off the image is clipped.
        for (int row = 0; row < rows.Length; row++)
            for (int column = 0; column < rows[row].Length; column++)
                if (rows[row][column] == '#') Fill(image, x + column, y + row, 1, 1, color);
    }

    /// <summary>The pixel width of some text as drawn, without its hotkey markers.</summary>
    public static int Width(VfxFont font, String text) => font.TextWidth(Plain(text));

    /// <summary>
    /// The text without its hotkey markers: a single '&amp;' is dropped, and
    /// '&amp;&amp;' stays as one '&amp;'.
    /// </summary>
    public static String Plain(String text)
    {
        return text.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&");
    }

    /// <summary>
    /// Draws text one character at a time, underlining the character after a
    /// single '&amp;', and returns the width drawn.
    /// </summary>
    public static int Label(VfxImage image, VfxFont font, String text, int x, int y, int color)
    {
        byte[] arguments = ShellText.IdentityExcept(0, 255);
        arguments[1] = (byte)color;

        int start = x;
        for (int index = 0; index < text.Length; index++)
        {
            bool underlined = false;
            // A lone '&' at the very end is drawn as itself. "&&" draws one '&' with no underline.
            if (text[index] == '&' && index + 1 < text.Length)
            {
                index++;
                underlined = text[index] != '&';
            }

            int advance = font.Draw(image, x, y, text[index], arguments);
            // The underline sits in the row just below the font's height. It is one pixel shorter
            // than the advance, but at least one pixel, so neighbouring underlines don't join.
            if (underlined)
                Fill(image, x, y + font.Height, Mathf.Max(advance - 1, 1), 1, color);
            x += advance;
        }
        return x - start;
    }


    /// <summary>A label's hotkey: the character after its first '&amp;', in lower case</summary>
    public static char MnemonicKey(String text)
    {
        int drawn = text.IndexOf('&');
        // No '&', or an '&' as the last character, gives '\0'.
        if (drawn < 0 || drawn + 1 >= text.Length) return '\0';
        return char.ToLowerInvariant(text[drawn + 1]);
    }

    /// <summary>
    /// Splits the text on '\n' into paragraphs, then fills lines word by word up to width pixels.
    /// Every paragraph gives at least one line, and an empty one gives "".
    /// </summary>
    public static List<String> Wrap(VfxFont font, String text, int width)
    {
        List<String> lines = new List<string>();
        foreach (String paragraph in text.Split('\n'))
        {
            String line = "";
            foreach (String word in paragraph.Split(' '))
            {
                // Runs of spaces collapse, because the empty words between them are dropped.
                if (word.Length == 0) continue;
                String trial = line.Length == 0 ? word : line + " " + word;
                // The first word on a line is always placed, so a word wider than width gets a
                // line of its own and is not broken.
                if (line.Length > 0 && font.TextWidth(trial) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = trial;
            }
            lines.Add(line);
        }
        return lines;
    }
}
