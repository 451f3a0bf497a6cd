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

    /// <summary>A 1 px wide line between the centres of two pixels of the
    /// pane.</summary>
    void Line(Pane pane, int x0, int y0, int x1, int y1, int color);

    /// <summary>A line between two points in page terms.</summary>
    void Line(Pane pane, UnityEngine.Vector2 from, UnityEngine.Vector2 to, int color);

    /// <summary>A filled polygon in page terms.</summary>
    void Polygon(Pane pane, UnityEngine.Vector2[] points, int count, int color);

    /// <summary>Fill the whole pane with a solid color.</summary>
    void Wipe(Pane pane, int color);
}
