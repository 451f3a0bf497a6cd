using System;
using System.Collections.Generic;

/// <summary>
/// The arms dealer, the mech bay's armory: what the dealer has on offer on the left, the unit's own on
/// the right, one tab per kind as the inventory sorts them (missiles, energy, projectile, equipment,
/// ammo).  Buying pays an item's price out of the funds, selling takes it back in; the exit returns to
/// the mech bay.  The code names no art for this screen: the background item, the places and the drawn
/// button labels below are chosen here.
/// </summary>
public sealed class MercsArmsDealer : MercsScreen {
    // Not named by the code: an item the other screens leave unused.
    private const int Background = 28;
    private const int SaleLeft = 40, OwnedLeft = 340, ListTop = 90, CountWidth = 180, PriceRight = 270, ListHeight = 320;
    private const int Exit = 0, Buy = 6, Sell = 7;

    // The exit and the tabs where the inventory has them; buy and sell under the lists.
    private static readonly MenuButton[] Buttons = new MenuButton[] {
        new MenuButton(500, 433, 602, 473, 530, 445, "<EXIT"),
        new MenuButton(60, 41, 152, 75, 70, 52, "<MISSILES"),
        new MenuButton(153, 41, 241, 75, 163, 52, "<ENERGY"),
        new MenuButton(242, 41, 331, 75, 248, 52, "<PROJECTILE"),
        new MenuButton(332, 41, 421, 75, 338, 52, "<EQUIPMENT"),
        new MenuButton(422, 41, 511, 75, 445, 52, "<AMMO"),
        new MenuButton(60, 433, 160, 473, 95, 445, "<BUY"),
        new MenuButton(340, 433, 440, 473, 370, 445, "<SELL") };

    // A weapon type's tab: 0 missiles, 1 energy, 2 projectile, by MercsData.Weapons' order.
    private static readonly int[] Categories = {
        0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 0, 2, 0, 0, 0, 0, 0,
        0, 0, 0, 0, 0, 0, 0, 0, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 2, 0, 0, 0 };

    private int tab;
    private MercsItemList sale, owned;
    private ShellSample click, exitSound;
    private readonly List<ShellImage> funds = new List<ShellImage>();

    private MercsArmsDealer(ShellMain shell) : base(shell, MercsShell.ArmsDealer) {
    }

    /// <summary>A weapon's tab: 0 missiles, 1 energy, 2 projectile; -1 for no weapon, -2 for one the table
    /// doesn't know.</summary>
    public static int Category(int id) {
        if (id < 0) return -1;
        return id < Categories.Length ? Categories[id] : -2;
    }

    public static void Open(ShellMain shell, int from) {
        MercsArmsDealer screen = new MercsArmsDealer(shell);
        screen.Background(Background);
        screen.click = screen.Sample(52, 50);
        screen.exitSound = screen.Sample(56, 50);
        screen.Sample(58, 20, true, true);
        ((MercsScreen)screen).Buttons(Buttons, -1, 7);
        screen.Show(0);
        screen.Register();
    }

    private MercsGame G { get { return MercsGame.Current; } }

    private List<MercsItem> Stock(bool mine) {
        List<MercsItem> all = tab == 4 ? (mine ? G.Ammo : G.AmmoForSale) : (mine ? G.Weapons : G.ItemsForSale);
        return all.FindAll(item => MercsSalvage.ItemTab(item) == tab);
    }

    private void Show(int index) {
        tab = index;
        sale?.Dispose();
        owned?.Dispose();
        sale = new MercsItemList(Shell, Stock(false), -1, "For sale:", tab == 3, true, SaleLeft, SaleLeft + PriceRight, ListTop, CountWidth, ListHeight);
        owned = new MercsItemList(Shell, Stock(true), -1, "In stock:", tab == 3, true, OwnedLeft, OwnedLeft + PriceRight, ListTop, CountWidth, ListHeight);
        MercsFunds.Clear(funds);
        MercsFunds.Show(this, Shell, 15, funds);
    }

    // Moves one item like the lit one between the dealer's lists and the unit's.
    private static void Move(MercsItem like, List<MercsItem> from, List<MercsItem> to) {
        MercsItem item = from.Find(i => i.Id == like.Id && i.Kind == like.Kind);
        if (item == null) return;
        from.Remove(item);
        to.Add(item);
    }

    protected override void Tick(float deltaTime) {
        if (!Clicked) return;
        int x = Shell.Mouse.X, y = Shell.Mouse.Y;
        if (sale.Click(x, y) || owned.Click(x, y)) { click?.Start(); return; }
        int hit = Hit();
        MercsGame game = G;
        switch (hit) {
        case Exit:
            PlayThenGo(exitSound, MercsShell.MechOps);
            return;
        case Buy: {
            MercsItem item = sale.Selected;
            if (item == null) return;
            click?.Start();
            if (item.Price > game.Funds) { ShellDialog.ShowMessage("Insufficient Funds!#Ok"); return; }
            game.InProgress = true;
            game.Funds -= item.Price;
            if (tab == 4) Move(item, game.AmmoForSale, game.Ammo); else Move(item, game.ItemsForSale, game.Weapons);
            Show(tab);
            return;
        }
        case Sell: {
            MercsItem item = owned.Selected;
            if (item == null) return;
            click?.Start();
            game.InProgress = true;
            game.Funds += item.Price;
            if (tab == 4) Move(item, game.Ammo, game.AmmoForSale); else Move(item, game.Weapons, game.ItemsForSale);
            Show(tab);
            return;
        }
        default:
            if (hit < 1 || hit > 5) return;
            click?.Start();
            Show(hit - 1);
            return;
        }
    }

    protected override void OnClose() {
        sale?.Dispose();
        owned?.Dispose();
        MercsFunds.Clear(funds);
    }
}
