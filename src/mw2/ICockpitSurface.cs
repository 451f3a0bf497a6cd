/// <summary>
/// A flight display the cockpit draws onto in page pixels (HudPage): shapes of
/// HudArt and strings of a VfxFont, each placed at a pane's corner.
/// </summary>
public interface ICockpitSurface
{
    /// <summary>Shape frame `frame` at the pane's corner +x, +y plus the
    /// frame's own offset; a remap6 >= 0 paints index-6 pixels that index
    /// instead.</summary>
    void Shape(Pane pane, HudArt.Shape shape, int frame, int x, int y, int remap6 = -1);

    /// <summary>A string at the pane's corner +x, +y, each character drawn
    /// with the same color remap.</summary>
    void String(Pane pane, int x, int y, VfxFont font, string text, int[] colors);
}
