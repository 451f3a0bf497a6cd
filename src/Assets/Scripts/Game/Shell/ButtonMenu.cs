using System.Collections.Generic;
using UnityEngine;

// A set of MenuButtons with per-button hit boxes and hover overlay text. The
// entries live in a list so buttons can be enabled, disabled, added and
// removed at runtime.
public sealed class ButtonMenu : System.IDisposable
{
    private sealed class Entry
    {
        public MenuButton button;
        public string text;
        public int id;
        public ShellImage hover;
        public ShellImage label;
        public bool enabled = true;

        public bool Contains(int x, int y)
        {
            // All four edges are inclusive. For example, the EXIT box (0, 440, 639, 479) hits for
            // y from 440 through 479.
            return button.Bottom >= y && button.Top <= y && button.Right >= x && button.Left <= x;
        }
    }

    private readonly VfxFont font;
    private readonly byte[] colors;
    private readonly List<Entry> items = new List<Entry>();

    public ButtonMenu(VfxFont font, MenuButton[] buttons, int count)
    {
        // When a shell instance exists, its button font is used and the font argument is ignored.
        this.font = ShellMain.Instance != null ? ShellMain.Instance.ButtonFont : font;
        for (int i = 0; i < count; i++)
        {
            AddButton(buttons[i], i);
        }
    }

    // Per-screen overlay colours, with buttons still on the shell button font
    // when no font is given.
    public ButtonMenu(VfxFont font, MenuButton[] buttons, int count, byte[] colors)
    {
        // With no colors, labels fall back to LabelColors, while hover text is drawn with null
        // colors.
        this.font = font ?? (ShellMain.Instance != null ? ShellMain.Instance.ButtonFont : null);
        this.colors = colors;
        for (int i = 0; i < count; i++)
        {
            AddButton(buttons[i], i);
        }
    }

    public void AddButton(MenuButton button, int id)
    {
        string text = button.Text;
        ShellImage label = null;
        // A '<' prefix is stripped, so the hover text is the same without it.
        if (text != null && text.Length > 0 && text[0] == '<')
        {
            text = text.Substring(1); // '<' marks a button with a drawn label
            label = ShellText.AddOverlayText(font, button.TextX, button.TextY, text, colors ?? LabelColors);
        }
        items.Add(new Entry { button = button, text = text, id = id, label = label });
    }

    // Hit test with hover overlay maintenance each frame. Returns the id of
    // the last enabled button under the point, or -1.
    public int HitTest(int x, int y)
    {
        // Every entry is tested, even after a match, so hovers on entries the pointer has left are
        // removed. When boxes overlap, the last added enabled entry wins.
        int result = -1;
        foreach (Entry item in items)
        {
            if (HitTest(item, x, y) && item.enabled)
            {
                result = item.id;
            }
        }
        return result;
    }

    // A disabled button gets no hover text or hit testing.
    private bool HitTest(Entry item, int x, int y)
    {
        if (item.enabled && item.Contains(x, y))
        {
            // Hover text is created once and kept while the pointer stays inside.
            if (item.hover == null && !string.IsNullOrEmpty(item.text))
            {
                item.hover = ShellText.AddOverlayText(font, item.button.TextX, item.button.TextY,
                    item.text, colors);
            }
            return true;
        }
        Destroy(ref item.hover);
        return false;
    }

    public void EnableButton(int id)
    {
        foreach (Entry item in items)
        {
            if (item.id == id && !item.enabled)
            {
                item.enabled = true;
                if (item.label != null)
                {
                    item.label.gameObject.SetActive(true);
                }
            }
        }
    }

    public void DisableButton(int id)
    {
        foreach (Entry item in items)
        {
            if (item.id == id && item.enabled)
            {
                item.enabled = false;
                Destroy(ref item.hover);
                if (item.label != null)
                {
                    item.label.gameObject.SetActive(false);
                }
            }
        }
    }

    public void RemoveButton(int id)
    {
        // Walks backwards so RemoveAt skips nothing. Every entry with a matching id is removed,
        // duplicates included.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].id == id)
            {
                Destroy(ref items[i].hover);
                Destroy(ref items[i].label);
                items.RemoveAt(i);
            }
        }
    }

    // Removes every button with an id of at least minimumId.
    public void RemoveButtonsFrom(int minimumId)
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].id >= minimumId)
            {
                Destroy(ref items[i].hover);
                Destroy(ref items[i].label);
                items.RemoveAt(i);
            }
        }
    }

    public void Dispose()
    {
        foreach (Entry item in items)
        {
            Destroy(ref item.hover);
            Destroy(ref item.label);
        }
        items.Clear();
    }

    private static void Destroy(ref ShellImage image)
    {
        if (image != null)
        {
            Object.Destroy(image.gameObject);
        }
        image = null;
    }

    // Label overlay colours: an identity map, with colour 1 drawn as 6.
    private static byte[] LabelMap()
    {
        byte[] map = ShellText.IdentityExcept(0, 255);
        map[1] = 6;
        return map;
    }

    private static readonly byte[] LabelColors = LabelMap();
}
