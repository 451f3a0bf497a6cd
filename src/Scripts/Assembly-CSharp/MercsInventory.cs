/*
 * Shows the company's inventory either as a mech list with values or as one of five item
 * categories, switched by six tabs. Split moves weapons and equipment out of the game's lists into
 * four per-category lists, while ammo is shared directly. Merge puts the moved items back when the
 * screen closes, so OnClose must run for the game's lists to be whole again. The same screen
 * serves the office and the dropship, and a game flag picks the background, tab and exit videos
 * and the category pictures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MercsInventory : MercsScreen {
    private const int OfficeBackground = 31;
    private const int DropshipBackground = 45;
    private const int MechLeft = 82;
    private const int MechTop = 115;

    /// <summary>
    /// Index 0 is exit, 1 is the mechs tab, and 2–6 are the five item categories; Tick maps a hit h
    /// to tabs[h-1] and to category h-2.
    /// </summary>
    private static readonly MenuButton[] Buttons = new MenuButton[] {
        new MenuButton(500, 433, 602, 473, 0, 0, ""),
        new MenuButton(60, 41, 152, 75, 0, 0, ""),
        new MenuButton(153, 41, 241, 75, 0, 0, ""),
        new MenuButton(242, 41, 331, 75, 0, 0, ""),
        new MenuButton(332, 41, 421, 75, 0, 0, ""),
        new MenuButton(422, 41, 511, 75, 0, 0, ""),
        new MenuButton(512, 41, 602, 75, 0, 0, "") };
    private static readonly string[] DropshipTabs = {
        "inmech", "inmiss", "inenrg", "inproj", "inequp", "inammo" };
    private static readonly string[] OfficeTabs = {
        "ocbime", "ocbim", "ocbien", "ocbip", "ocbieq", "ocbia" };
    private static readonly int[] TabX = { 66, 156, 245, 334, 424, 514 };
    /// <summary>
    /// One picture per category, opened with suffix 1 in the office and 2 in the dropship.
    /// </summary>
    private static readonly string[] Pictures = {
        "amissle", "alaser", "aproj", "aequipt", "aammo" };

    private MercsItemList list;
    /// <summary>
    /// Categories 0–3 are built by Split, and index 4 is the game's own ammo list, so changes to it
    /// need no merging. stock mirrors this layout for items for sale.
    /// </summary>
    private readonly List<MercsItem>[] categories = new List<MercsItem>[5];
    private readonly List<MercsItem>[] stock = new List<MercsItem>[5];
    private readonly int[] tabs = new int[6];
    /// <summary>
    /// Category picture videos, opened on first view and then reused; -1 means not opened yet.
    /// </summary>
    private readonly int[] pictures = new int[] { -1, -1, -1, -1, -1 };
    private readonly List<ShellImage> mechRows = new List<ShellImage>();
    private int exit;
    private bool fromDropship;
    private ShellSample select, click, exitSound;
    private VfxFont font;
    private int shown = -1;
    private int mechPicture = -1;
    private int selectedMech = -1;
    private bool mechsShown = true;

    private MercsInventory(ShellMain shell) : base(shell, 49183) {
    }

    public static void Open(ShellMain shell, int from) {
        MercsGame game = MercsGame.Current;
        MercsInventory view = new MercsInventory(shell);
        view.fromDropship = game.Field23B9;
        view.Background(view.fromDropship ? DropshipBackground : OfficeBackground);
        view.select = view.Sample(51, 20, false, false);
        view.Sample(76, 50, false, true);
        view.click = view.Sample(52, 50, false, false);
        view.Sample(60, 30, true, true);
        view.font = MercsShell.Font(shell, 11);
        string[] names = view.fromDropship ? DropshipTabs : OfficeTabs;
        for (int i = 0; i < 6; i++)
            view.tabs[i] = view.Video(names[i], TabX[i], 46, 97);
        view.exit = view.Video(view.fromDropship ? "inexit" : "ocbie", 510, 440, 97);
        ShellVideo.SetFrame(view.tabs[0], 1);
        ((MercsScreen)view).Buttons(Buttons, -1, 7);
        view.exitSound = view.Sample(56, 30, false, false);
        view.Split(game);
        view.DrawMechs();
        // A mech is selected only when there are more than two.
        if (game.Mechs.Count > 2) view.SelectMech(0);
        view.Register();
    }

    /// <summary>
    /// Items of Kind 2 go to category 3, others go to the category MercsArmsDealer assigns, and
    /// items with no category stay in the game's lists. The same predicate then removes the moved
    /// items, so each item lives in exactly one list while the screen is open.
    /// </summary>
    private void Split(MercsGame game) {
        for (int i = 0; i < 4; i++) {
            categories[i] = new List<MercsItem>();
            stock[i] = new List<MercsItem>();
        }
        categories[4] = game.Ammo;
        stock[4] = game.AmmoForSale;
        foreach (MercsItem item in game.Weapons) Place(item, categories);
        foreach (MercsItem item in game.ItemsForSale) Place(item, stock);
        game.Weapons.RemoveAll(item => item.Kind == 2 || MercsArmsDealer.Category(item.Id) >= 0);
        game.ItemsForSale.RemoveAll(item => item.Kind == 2 || MercsArmsDealer.Category(item.Id) >= 0);
    }

    private static void Place(MercsItem item, List<MercsItem>[] lists) {
        if (item.Kind == 2) {
            lists[3].Add(item);
            return;
        }
        int category = MercsArmsDealer.Category(item.Id);
        if (category >= 0) lists[category].Add(item);
    }

    /// <summary>
    /// Returns the moved items to the end of the game's lists, after whatever Split left there.
    /// Category 3 items with Id 9 are not added back to the weapons. Ammo is skipped because it was
    /// never moved.
    /// </summary>
    private void Merge(MercsGame game) {
        for (int i = 0; i < 4; i++) {
            foreach (MercsItem item in categories[i]) {
                if (i == 3 && item.Id == 9) continue;
                game.Weapons.Add(item);
            }
            game.ItemsForSale.AddRange(stock[i]);
        }
    }

    /// <summary>
    /// Draws a header and one row per mech, with the name at x 82 and the value right-aligned to x
    /// 282. Each row sits one font height below the last, and the selected row is green. Nothing is
    /// drawn while a category is shown.
    /// </summary>
    private void DrawMechs() {
        MercsGame game = Game;
        MercsFunds.Clear(mechRows);
        if (!mechsShown || font == null) return;
        VfxFont small = MercsShell.Font(Shell, 7);
        byte[] gray = MercsShell.Colors(22);
        byte[] green = MercsShell.Colors(17);
        if (small != null) {
            mechRows.Add(ShellText.AddOverlayText(small, MechLeft, MechTop, "Mech", green));
            mechRows.Add(ShellText.AddOverlayText(small, 282 - small.TextWidth("Value"),
                MechTop, "Value", green));
        }
        int top = MechTop + font.Height;
        for (int i = 0; i < game.Mechs.Count; i++) {
            byte[] colors = i == selectedMech ? green : gray;
            int top2 = font.Height * i + top;
            mechRows.Add(ShellText.AddOverlayText(font, MechLeft, top2,
                MercsMechStats.Name(game.Mechs[i]), colors));
            string value = MercsFunds.Format(MercsValue.Mech(game.Mechs[i]));
            mechRows.Add(ShellText.AddOverlayText(font, 282 - font.TextWidth(value),
                top2, value, colors));
        }
    }

    /// <summary>
    /// Replaces the mech picture and sets flag 32 on the current category picture, as ShowCategory
    /// does when switching.
    /// </summary>
    private void SelectMech(int row) {
        selectedMech = row;
        if (mechPicture >= 0) CloseVideo(mechPicture);
        if (shown >= 0) ShellVideo.SetFlags(pictures[shown], 32, 32);
        mechPicture = Video("a" + Game.Mechs[row].Chassis, 418, 122, 8);
        if (select != null) select.Start();
        DrawMechs();
    }

    /// <summary>
    /// Uses the same geometry as DrawMechs; with a font height of 12, rows start at y 127 and row 1
    /// covers 139–150.
    /// </summary>
    private int MechRowAt(int x, int y) {
        if (!mechsShown || font == null || x < MechLeft || x >= 282) return -1;
        int top = MechTop + font.Height;
        for (int i = 0; i < Game.Mechs.Count; i++) {
            int top2 = font.Height * i + top;
            if (y >= top2 && y < top2 + font.Height) return i;
        }
        return -1;
    }

    /// <summary>
    /// Switches to item category index (0–4). Mech rows are hidden, the previous list is disposed,
    /// and a new list is built over the live category list, with index 3 setting a list option.
    /// Only the chosen category's picture is shown.
    /// </summary>
    private void ShowCategory(int index) {
        mechsShown = false;
        MercsFunds.Clear(mechRows);
        if (mechPicture >= 0) ShellVideo.SetFlags(mechPicture, 32, 32);
        if (list != null) list.Dispose();
        list = new MercsItemList(Shell, categories[index], 0, "", index == 3, false, MechLeft, 531, 90, 182, 242);
        if (shown >= 0 && pictures[shown] >= 0)
            ShellVideo.SetFlags(pictures[shown], 32, 32);
        if (pictures[index] < 0)
            pictures[index] = Video(Pictures[index] + (fromDropship ? "2" : "1"), 418, 122, 8);
        shown = index;
        if (pictures[index] >= 0) ShellVideo.Show(pictures[index]);
    }

    protected override void Tick(float deltaTime) {
        MercsGame game = Game;
        // A mech row click is handled before the button hit test.
        if (Clicked) {
            int row = MechRowAt(Shell.Mouse.X, Shell.Mouse.Y);
            if (row >= 0) SelectMech(row);
        }
        int hit = Hit();
        if (!Clicked) return;
        switch (hit) {
        case 0:
            ShellVideo.SetFrame(exit, 1);
            // Exit only leaves in game mode 1, going to 49206 from the dropship or 49185 from the
            // office; in other modes it just plays the sound.
            if (game.Mode == 1) PlayThenGo(exitSound, fromDropship ? 49206 : 49185);
            else if (exitSound != null) exitSound.Start();
            break;
        case 1:
            // Returns to the mech view: the item list is disposed, the category picture is
            // flagged, and the mech picture is shown again.
            for (int i = 0; i < 6; i++) ShellVideo.SetFrame(tabs[i], 0);
            ShellVideo.SetFrame(tabs[0], 1);
            if (click != null) click.Start();
            if (list != null) { list.Dispose(); list = null; }
            if (shown >= 0 && pictures[shown] >= 0)
                ShellVideo.SetFlags(pictures[shown], 32, 32);
            shown = -1;
            mechsShown = true;
            if (mechPicture >= 0) ShellVideo.Show(mechPicture);
            DrawMechs();
            break;
        case 2: case 3: case 4: case 5: case 6:
            for (int i = 0; i < 6; i++) ShellVideo.SetFrame(tabs[i], 0);
            ShellVideo.SetFrame(tabs[hit - 1], 1);
            if (click != null) click.Start();
            ShowCategory(hit - 2);
            break;
        }
    }

    protected override void OnClose() {
        // Merge must run here, or the items moved out by Split stay missing from the game.
        Merge(Game);
        if (list != null) list.Dispose();
        MercsFunds.Clear(mechRows);
    }
}
