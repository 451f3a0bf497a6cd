/// <summary>
/// The Mercenaries screens' story text: a page of it laid out in one of the
/// shell's fonts, and the escapes expanded before the layout.
/// </summary>
public static class MercsText
{
    /// <summary>Lays out text from the start onto one page in the font item's
    /// font, ready to be typed on.</summary>
    public static ShellPage Page(ShellMain shell, string text, int fontItem, byte[] colors, int left, int top, int width, int height)
    {
        return Page(shell, text, fontItem, colors, left, top, width, height, out _, 0);
    }

    /// <summary>Lays out one page from start; next is where the following page
    /// begins, -1 when the text ends on this one.</summary>
    public static ShellPage Page(ShellMain shell, string text, int fontItem, byte[] colors, int left, int top, int width, int height, out int next, int start)
    {
        ShellPage page = new ShellPage(MercsShell.Font(shell, fontItem), colors, left, top, width, height);
        // A \l line is set in the title font.
        page.LargeFont = MercsShell.Font(shell, MercsShell.TitleFontItem);
        next = page.Layout(text ?? "", start);
        return page;
    }

    /// <summary>The text with its \Q escapes replaced by the quote (and the
    /// others the story text knows expanded); the layout escapes stay.</summary>
    public static string Expand(string text, string quote = null)
    {
        return TextPages.ExpandTextEscapes(text ?? "", quote);
    }
}
