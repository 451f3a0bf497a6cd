using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A list of the unit's weapons, equipment or ammo drawn over a screen: a heading, then a row per
/// kind of item with how many there are and, for a shop, the price of one.  A row clicked is lit.
/// left is the name column, left + width the right edge of the count column, right the right edge
/// of the price column, top the heading's line; the rows fit in height below it.
/// </summary>
public sealed class MercsItemList : IDisposable {
    private readonly List<MercsItem> items;
    private readonly string title;
    private readonly bool equipment, prices;
    private readonly int left, right, top, width, height;
    private readonly VfxFont font;
    private readonly List<ShellImage> texts = new List<ShellImage>();
    private readonly List<MercsItem> rows = new List<MercsItem>();
    private int selected;

    public MercsItemList(ShellMain shell, List<MercsItem> items, int selected, string title, bool equipment, bool prices,
        int left, int right, int top, int width, int height) {
        this.items = items;
        this.selected = selected;
        this.title = title;
        this.equipment = equipment;
        this.prices = prices;
        this.left = left;
        this.right = right;
        this.top = top;
        this.width = width;
        this.height = height;
        font = MercsShell.Font(shell, 11);
        Draw();
    }

    /// <summary>One of the lit row's items; null when none is lit.</summary>
    public MercsItem Selected { get { return selected >= 0 && selected < rows.Count ? rows[selected] : null; } }

    private int RowTop(int row) { return top + (font.Height + 1) * (row + 1); }

    /// <summary>Lights the row under a click; false when the click is on none.</summary>
    public bool Click(int x, int y) {
        if (font == null || x < left || x >= Math.Max(left + width, right)) return false;
        for (int row = 0; row < rows.Count; row++) {
            if (y < RowTop(row) || y >= RowTop(row) + font.Height + 1) continue;
            selected = row;
            Draw();
            return true;
        }
        return false;
    }

    /// <summary>Draws the list again, as its items now are.</summary>
    public void Draw() {
        Clear();
        rows.Clear();
        if (font == null) return;
        byte[] plain = MercsShell.Colors(22), lit = MercsShell.Colors(17);
        Add(left, top, title.Length > 0 ? title : equipment ? "Equipment:" : "Weapon:", lit);
        AddRight(left + width, top, "Qty", lit);
        if (prices) AddRight(right, top, "Price", lit);
        foreach (MercsItem item in items) {
            if (rows.Exists(r => r.Id == item.Id && r.Kind == item.Kind)) continue;
            if (RowTop(rows.Count + 1) > top + height) break;
            int row = rows.Count;
            rows.Add(item);
            byte[] colors = row == selected ? lit : plain;
            Add(left, RowTop(row), MercsSalvage.ItemName(item), colors);
            AddRight(left + width, RowTop(row), items.FindAll(i => i.Id == item.Id && i.Kind == item.Kind).Count.ToString(), colors);
            if (prices) AddRight(right, RowTop(row), MercsFunds.Format(item.Price), colors);
        }
        if (selected >= rows.Count) selected = -1;
    }

    private void Add(int x, int y, string text, byte[] colors) {
        if (!string.IsNullOrEmpty(text)) texts.Add(ShellText.AddOverlayText(font, x, y, text, colors));
    }

    private void AddRight(int x, int y, string text, byte[] colors) { Add(x - font.TextWidth(text), y, text, colors); }

    private void Clear() {
        foreach (ShellImage text in texts) if (text != null) UnityEngine.Object.Destroy(text.gameObject);
        texts.Clear();
    }

    public void Dispose() { Clear(); }
}
