/*
 * Runs the mech factory screen, where Mechs are picked from two name columns and bought or sold.
 * Choose is the hub: it sets the current list, row and mech, then redraws the picture, name, rows,
 * price and stats. Tick handles row clicks first, with a double click selling or buying, and then
 * the buttons, which press their picture for one tick through the reset flag. Sell and Buy confirm
 * through a dialog whose callback moves the Mech and its pristine copy between the owned and
 * for-sale lists and adjusts funds. A random shop line is kept playing by TickChatter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The mech factory: owned Mechs on the right, Mechs for sale on the left at a 10% markup.
// Selling moves the Mech and its pristine copy to the sale list and frees its pilot.
public sealed class MercsMechFactory : MercsScreen
{
    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(498, 432, 601, 473), // Exit
        new MenuButton(488, 381, 583, 417), // Sell
        new MenuButton(284, 381, 380, 415), // Buy
        new MenuButton(45, 148, 209, 185), // Info
        new MenuButton(130, 422, 225, 462), // Next
        new MenuButton(34, 422, 129, 462), // Prev
    };
    private const int Background = 17;
    /// <summary>
    /// Indexed by two random bits in TickChatter, so it has exactly four entries.
    /// </summary>
    private static readonly int[] Chatter = {99, 100, 118, 118};

    private const int OwnedLeft = 461;
    private const int SaleLeft = 257;
    private const int ListTop = 94;
    private const int RowWidth = 100;

    /// <summary>
    /// Null until the first Choose; it is either game.Mechs or game.MechsForSale and decides
    /// whether the Mech in view is being sold or bought.
    /// </summary>
    private List<MercsMech> list;
    private MercsMech mech;
    private int index;

    private readonly List<ShellImage> rows = new List<ShellImage>();
    private readonly List<ShellImage> cash = new List<ShellImage>();
    private readonly List<ShellImage> info = new List<ShellImage>();
    /// <summary>
    /// Video handle of the Mech picture, or -1 when no Mech is in view.
    /// </summary>
    private int picture = -1;
    private int sellPicture, buyPicture, exit, previous, next, infoOff, infoOn;
    /// <summary>
    /// showInfo survives Choose, so the stats panel stays up while browsing; reset asks the next
    /// Tick to return the button pictures to frame 0.
    /// </summary>
    private bool showInfo, reset;
    private ShellImage nameText;
    private ShellSample click, select, voice, exitSound;

    private ShellSample chatter;
    private VfxFont font;

    private MercsMechFactory(ShellMain shell) : base(shell, 49181) {}

    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        MercsMechFactory screen = new MercsMechFactory(shell);
        screen.Background(Background);

        // With nothing to buy or sell, the screen only shows a message whose Ok returns to the
        // previous screen; list stays null, so Tick does nothing.
        if (game.Mechs.Count == 0 && game.MechsForSale.Count == 0)
        {
            ShellDialog.ShowMessage("There are no transactions to be made!#Ok", _ => screen.Go(game.PreviousScreen));
            screen.Register();
            return;
        }

        screen.sellPicture = screen.Video("mfbs", 495, 386);
        screen.buyPicture = screen.Video("mfbb", 292, 386);
        screen.exit = screen.Video("mfbe", 510, 440);
        screen.previous = screen.Video("mfbp", 47, 428);
        screen.next = screen.Video("mfbn", 136, 430);
        screen.infoOff = screen.Video("mfbd", 50, 135);
        screen.infoOn = ShellVideo.PlayInFreeSlot("mfbc", 49, 133);
        screen.click = screen.Sample(52, 20);
        screen.select = screen.Sample(51, 20);
        screen.voice = screen.Sample(119, 127);
        screen.Sample(58, 20, true, true);
        screen.exitSound = screen.Sample(56, 55);
        screen.font = MercsShell.Font(shell, 11);

        screen.Buttons(Buttons, -1, 7);
        // The for-sale list is shown first when it has anything in it.
        if (game.MechsForSale.Count > 0) screen.Choose(game.MechsForSale, 0);
        else if (game.Mechs.Count > 0) screen.Choose(game.Mechs, 0);
        else screen.DrawRows();
        screen.Register();
    }

    /// <summary>Owned Mechs on the right, Mechs for sale on the left; the one in view is lit.</summary>
    private void DrawRows()
    {
        // Row i of either column sits font.Height * i below ListTop; only the row matching both
        // list and index gets the lit colors.
        MercsGame game = Game;
        MercsFunds.Clear(rows);
        if (font == null) return;
        byte[] normal = MercsShell.Colors(22);
        byte[] lit = MercsShell.Colors(Background);
        for (int i = 0; i < game.Mechs.Count; i++)
            rows.Add(ShellText.AddOverlayText(font, OwnedLeft, ListTop + font.Height * i, MercsMechStats.Name(game.Mechs[i]), list == game.Mechs && i == index ? lit : normal));
        for (int i = 0; i < game.MechsForSale.Count; i++)
            rows.Add(ShellText.AddOverlayText(font, SaleLeft, ListTop + font.Height * i, MercsMechStats.Name(game.MechsForSale[i]), list == game.MechsForSale && i == index ? lit : normal));
    }

    private void Choose(List<MercsMech> mechs, int row)
    {
        list = mechs;
        index = row;
        // A row outside the list, such as the -1 used after a sale or purchase, leaves no Mech in
        // view and clears the picture and name.
        mech = row >= 0 && row < mechs.Count ? mechs[row] : null;
        if (picture >= 0) CloseVideo(picture);
        picture = -1;
        RemoveText(ref nameText);
        if (mech != null)
        {
            picture = Video("a" + mech.Chassis, 44, 207, 8);
            // While stats are shown, the new picture gets flag 32 at once, as the info toggle
            // does.
            if (showInfo && picture >= 0) ShellVideo.SetFlags(picture, 32, 32);
            VfxFont font = MercsShell.Font(Shell, 6);
            string name = Fit(MercsMechStats.Name(mech), font, 164);
            // The name is centred on x = 126 after Fit trims it to 164 pixels.
            if (font != null) nameText = AddText(font, 126 - font.TextWidth(name) / 2, 93, name, MercsShell.Colors(Background));
        }
        DrawRows();
        DrawCash();
        DrawInfo();
    }

    /// <summary>A name too wide for the panel loses its first word.</summary>
    private static string Fit(string name, VfxFont font, int width)
    {
        // Only one word is dropped, even if the rest is still too wide: "Heavy Atlas" becomes
        // "Atlas", and a name with no space, or with nothing after its spaces, comes back
        // unchanged.
        if (font == null || font.TextWidth(name) <= width) return name;
        int space = 0;
        while (space < name.Length && name[space] != ' ') space++;
        while (space < name.Length && name[space] == ' ') space++;
        return space < name.Length ? name.Substring(space) : name;
    }

    private void DrawCash()
    {
        MercsGame game = Game;
        MercsFunds.Clear(cash);
        MercsFunds.Show(this, Shell, 10, cash);
        if (mech == null) return;
        // Buying adds a 10% markup truncated to an int, so a value of 1005 costs 1105 and leaves
        // Funds - 1105; selling pays the plain value and shows Funds + value.
        int value = MercsValue.Mech(mech);
        bool buying = list == game.MechsForSale;
        int price = buying ? (int) (value * 1.1) : value;
        int balance = buying ? game.Funds - price : game.Funds + price;
        VfxFont font = MercsShell.Font(Shell, 7);
        if (font == null) return;
        byte[] colors = MercsShell.Colors(Background);
        string priceText = MercsFunds.Format(price);
        string balanceText = MercsFunds.Format(balance);
        cash.Add(ShellText.AddOverlayText(font, 490, 23, "Price:", colors));
        // Amounts are right-aligned to x = 620, labels left-aligned at 490.
        cash.Add(ShellText.AddOverlayText(font, 620 - font.TextWidth(priceText), 23, priceText, colors));
        cash.Add(ShellText.AddOverlayText(font, 490, 36, "Bal:", colors));
        cash.Add(ShellText.AddOverlayText(font, 620 - font.TextWidth(balanceText), 36, balanceText, colors));
    }

    private void DrawInfo()
    {
        MercsFunds.Clear(info);
        if (!showInfo || mech == null || font == null) return;
        const int left = 43;
        const int gap = 17;
        int top = 206;
        List<string> lines = MercsMechStats.Lines(mech);
        for (int i = 0; i < lines.Count; i++)
        {
            info.Add(ShellText.AddOverlayText(font, left, top, lines[i], MercsShell.Colors(22)));
            if (i != 4) top += font.Height + 1;
        }
    }

    /// <summary>Which row a click landed on, trying the whole list if the click is in a column.</summary>
    private int RowAt(int left, int count, int x, int y)
    {
        // A column is RowWidth pixels wide from left; with font height 12, y = 110 falls in row 1,
        // which spans 106 to 117.
        if (font == null || x < left || x >= left + RowWidth) return -1;
        for (int i = 0; i < count; i++)
        {
            int top = ListTop + font.Height * i;
            if (y >= top && y < top + font.Height) return i;
        }
        return -1;
    }

    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;
        if (list == null) return;

        TickChatter();

        // Pictures pressed last tick go back to frame 0 here, giving a one-tick press.
        if (reset)
        {
            reset = false;
            foreach (int picture in new[] {sellPicture, buyPicture, exit, previous, next, infoOff})
                ShellVideo.SetFrame(picture, 0);
        }

        if (Clicked)
        {
            int x = Shell.Mouse.X, y = Shell.Mouse.Y;
            // Row clicks are tested before the buttons and return early, so a click on a name
            // never reaches the button switch.
            int owned = RowAt(OwnedLeft, game.Mechs.Count, x, y);
            if (owned >= 0)
            {
                select?.Start();
                Choose(game.Mechs, owned);
                if (Shell.Mouse.DoubleClicked) Sell(game);
                return;
            }
            int forSale = RowAt(SaleLeft, game.MechsForSale.Count, x, y);
            if (forSale >= 0)
            {
                select?.Start();
                Choose(game.MechsForSale, forSale);
                if (Shell.Mouse.DoubleClicked) Buy(game);
                return;
            }
        }

        // Hit runs every tick, clicked or not.
        int hit = Hit();
        if (!Clicked) return;
        switch (hit)
        {
            case 0:
                ShellVideo.SetFrame(exit, 1);
                PlayThenGo(exitSound, 49202);
                break;

            case 1: Sell(game); break;
            case 2: Buy(game); break;

            case 3:
                // The stats toggle needs a Mech in view; it swaps which info picture is visible
                // and puts flag 32 on the Mech picture while stats are up, restoring it with Show
                // when they go.
                if (mech == null) break;
                click?.Start();
                showInfo = !showInfo;
                if (showInfo)
                {
                    ShellVideo.Show(infoOn);
                    ShellVideo.SetFlags(infoOff, 32, 32);
                    if (picture >= 0) ShellVideo.SetFlags(picture, 32, 32);
                }
                else
                {
                    ShellVideo.SetFlags(infoOn, 32, 32);
                    ShellVideo.Show(infoOff);
                    if (picture >= 0) ShellVideo.Show(picture);
                }
                DrawInfo();
                break;

            case 4: // Next
            case 5: // Prev
                if (list == null || list.Count == 0) break;
                ShellVideo.SetFrame(hit == 4 ? next : previous, 1);
                click?.Start();
                reset = true;
                // Stepping wraps at both ends: Prev on row 0 goes to the last row, Next on the
                // last row goes to row 0.
                index += hit == 4 ? 1 : -1;
                if (index >= list.Count) index = 0;
                if (index < 0) index = list.Count - 1;
                Choose(list, index);
                break;
        }
    }

    /// <summary>One random shop line at a time; an entry of 1 plays nothing.</summary>
    private void TickChatter()
    {
        // A new line is only picked once the previous one has finished; the finished sample is
        // released first.
        if (chatter != null && chatter.IsPlaying) return;
        Release(chatter);
        chatter = null;
        // Bits 2 and 3 of the random value pick the entry: 13 & 12 = 12, shifted gives 3, which
        // plays 118.
        int line = Chatter[(MercsRandom.Next() & 12) >> 2]; // Two bits: 0-3.
        if (line == 1) return;
        chatter = Sample(line, 15, false, true);
    }

    private void Sell(MercsGame game)
    {
        // Selling needs an owned Mech in view.
        if (list != game.Mechs || game.Mechs.Count == 0 || mech == null) return;
        ShellVideo.SetFrame(sellPicture, 1);
        click?.Start();
        reset = true;
        ShellDialog.ShowMessage("Sell this Mech?#Yes|No", answer =>
        {
            if (answer != 0) return;
            game.InProgress = true;
            // The sale pays the Mech's value with no markup.
            game.Funds += MercsValue.Mech(mech);
            game.Mechs.Remove(mech);
            game.MechsForSale.Add(mech);
            // The pristine copy follows the Mech to the for-sale list and any pilot assigned to
            // either is cleared.
            MercsMech pristine = MercsMechs.Find(game.PristineMechs, mech.Id);
            if (pristine != null)
            {
                game.PristineMechs.Remove(pristine);
                game.PristineForSale.Add(pristine);
                pristine.Pilot = -1;
            }
            MercsPilot driver = game.Pilots.Find(p => p.Mech == mech.Id);
            if (driver != null) driver.Mech = -1;
            mech.Pilot = -1;
            // After the sale nothing is in view; if MercsValue.CanContinue rejects the new state,
            // the game goes to screen 49207.
            Choose(game.Mechs, -1);
            if (!MercsValue.CanContinue(game)) Go(49207);
        });
    }

    private void Buy(MercsGame game)
    {
        if (list != game.MechsForSale || game.MechsForSale.Count == 0 || mech == null) return;
        ShellVideo.SetFrame(buyPicture, 1);
        click?.Start();
        reset = true;
        // The test uses the untruncated product, so a value of 1005 needs 1106 in funds even
        // though the charge below is 1105.
        if (MercsValue.Mech(mech) * 1.1 > game.Funds)
        {
            ShellDialog.ShowMessage("Insufficient Funds!#Ok");
            return;
        }
        ShellDialog.ShowMessage("Buy this Mech?#Yes|No", answer =>
        {
            if (answer != 0) return;
            game.InProgress = true;
            game.Funds -= (int) (MercsValue.Mech(mech) * 1.1);
            game.MechsForSale.Remove(mech);
            // A Mech with no pristine copy for sale gets a fresh copy made from it, so the owned
            // lists always gain a pair.
            MercsMech pristine = MercsMechs.Find(game.PristineForSale, mech.Id) ?? mech.Copy();
            game.PristineForSale.Remove(pristine);
            MercsMechs.Renumber(mech, game.Mechs);
            mech.Pilot = pristine.Pilot = -1;
            // Both the Mech and its pristine copy take one new id from MercsMechs.NextId, keeping
            // them matched for later Find calls.
            mech.Id = pristine.Id = MercsMechs.NextId();
            game.Mechs.Add(mech);
            game.PristineMechs.Add(pristine);
            voice?.Start();
            Choose(game.MechsForSale, -1);
        });
    }

    protected override void OnClose()
    {
        MercsFunds.Clear(rows);
        MercsFunds.Clear(cash);
        MercsFunds.Clear(info);
    }
}
