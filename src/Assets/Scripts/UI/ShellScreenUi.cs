using System;
using UnityEngine;

// An hw_scrnfld field: a rectangle of the screen that can be redrawn, takes
// mouse input, or both, while the rest of a screen is fixed art.
public sealed class ScreenField
{
    // The field's position and size. A Top with the sign bit set is relative to
    // the previous field (Below), which stacks fields one under the other.
    public int Left;
    public int Top;
    public int Width;
    public int Height;
    public byte[] Colors;        // hw_color_table, or null to keep the screen's
    public ShellImage Glyph;
    public Func<ScreenField, ShellImage> Draw;
    public Action<ScreenField> Click;
    public object Data;
    public object Arg;

    public ScreenField(int left, int top, int width, Func<ScreenField, ShellImage> draw, Action<ScreenField> click, object data)
        : this(left, top, width, -1, null, draw, click, data, null)
    {
    }

    public ScreenField(int left, int top, int width, int height, byte[] colors,
        Func<ScreenField, ShellImage> draw, Action<ScreenField> click, object data, object arg)
    {
        Left = left; Top = top; Width = width; Height = height;
        Colors = colors; Draw = draw; Click = click; Data = data; Arg = arg;
    }

    // Top is relative to the previous field: a number of the previous
    // field's heights, plus an offset below that.
    public static int Below(int rows, int offset) => int.MinValue | (rows << 4) | offset;

    public static void ShowFields(ScreenField[] fields)
    {
        if (fields == null) return;
        int prevTop = 0, prevHeight = 0;
        foreach (ScreenField field in fields)
        {
            // For example, Below(1, 4) under a field at top 100, 20 high, resolves to 1 * 20 + 4 +
            // 100 = 124. Rows sit in bits 4–11 (mask 4080) and the offset in bits 0–3, so offsets
            // run 0–15. Top is overwritten, so a second ShowFields leaves it as it is.
            if (field.Top < 0)
                field.Top = ((field.Top & 4080) >> 4) * prevHeight + (field.Top & 15) + prevTop;
            field.Glyph = field.Draw?.Invoke(field);
            if (field.Glyph != null)
            {
                if (field.Width == -1) field.Width = field.Glyph.Width;
                if (field.Height == -1) field.Height = field.Glyph.Height;
            }
            // A field with no size and no image is 0 wide, so it can never be clicked. An unknown
            // height takes the previous field's.
            if (field.Width == -1) field.Width = 0;
            if (field.Height == -1) field.Height = prevHeight;
            prevTop = field.Top;
            prevHeight = field.Height;
        }
    }

    // Takes the fields' images down and draws them fresh.
    public static void RedrawFields(ScreenField[] fields)
    {
        if (fields == null) return;
        HideFields(fields);
        // Positions and sizes stay as ShowFields left them; only the images are made again.
        foreach (ScreenField field in fields)
            field.Glyph = field.Draw?.Invoke(field);
    }

    // Takes the fields' images off the screen, leaving the scene behind
    public static void HideFields(ScreenField[] fields)
    {
        if (fields == null) return;
        foreach (ScreenField field in fields)
        {
            if (field.Glyph != null) UnityEngine.Object.Destroy(field.Glyph.gameObject);
            field.Glyph = null;
        }
    }

    public static ScreenField FindFieldAt(ScreenField[] fields, int x, int y)
    {
        if (fields == null) return null;
        foreach (ScreenField field in fields)
        {
            // The first clickable field in array order wins. The right and bottom edges lie
            // outside the field.
            if (field.Click != null && field.Left <= x && x < field.Left + field.Width
                && field.Top <= y && y < field.Top + field.Height)
                return field;
        }
        return null;
    }
}
