using System;
using UnityEngine;

// A button drawn by the shell itself where an edition lacks the screen's button pictures: the
// window face in a bevel, raised or pressed, with its label centred in a palette colour.
public sealed class MercsPlainButton : IDisposable
{
    readonly VfxFont font;
    readonly String label;
    readonly Int32 left, top, width, height;
    Int32 color;
    Boolean down, hidden;
    ShellImage shown;

    public MercsPlainButton(VfxFont font, Int32 left, Int32 top, Int32 right, Int32 bottom, String label, Int32 color)
    {
        this.font = font;
        this.label = label ?? "";
        this.left = left;
        this.top = top;
        width = Math.Max(1, right - left);
        height = Math.Max(1, bottom - top);
        this.color = color;
        Draw();
    }

    public void SetDown(Boolean value) { if (down == value) return; down = value; Draw(); }

    public void SetColor(Int32 value) { if (color == value) return; color = value; Draw(); }

    public void SetHidden(Boolean value)
    {
        hidden = value;
        if (shown != null) shown.gameObject.SetActive(!hidden);
    }

    void Draw()
    {
        VfxImage image = new VfxImage(width, height, ShellChrome.ButtonFace);
        ShellChrome.Bevel(image, 0, 0, width, height, down);
        if (font != null && label.Length > 0)
        {
            Int32 x = (width - ShellChrome.Width(font, label)) / 2 + (down ? 1 : 0);
            Int32 y = (height - font.Height) / 2 + (down ? 1 : 0);
            ShellChrome.Label(image, font, label, x, y, color);
        }
        if (shown != null) UnityEngine.Object.Destroy(shown.gameObject);
        shown = ShellImage.Add(ShellView.Current.Glyphs, image, left, top, "Plain button " + label);
        shown.gameObject.SetActive(!hidden);
    }

    public void Dispose()
    {
        if (shown != null) UnityEngine.Object.Destroy(shown.gameObject);
        shown = null;
    }
}
