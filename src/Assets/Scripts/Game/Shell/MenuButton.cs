/// <summary>
/// Immutable button description: an inclusive hit rectangle from Left/Top to Right/Bottom, the
/// point where its text is drawn, and the text itself, where ButtonMenu reads a leading '&lt;' as a
/// drawn label.
/// </summary>
public readonly struct MenuButton
{
    public readonly int Left;
    public readonly int Top;
    public readonly int Right;
    public readonly int Bottom;
    public readonly int TextX;
    public readonly int TextY;
    public readonly string Text;

    public MenuButton(int left, int top, int right, int bottom, int textX = 0, int textY = 0, string text = null)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
        TextX = textX;
        TextY = textY;
        Text = text;
    }
}
