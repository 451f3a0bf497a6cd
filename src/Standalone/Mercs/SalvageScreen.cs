/*
 * Runs the salvage screen that follows a mission. Open loads the pending salvage entries, and when
 * there are none it finishes at once without building the screen. Build copies the game's weapons,
 * ammo, mechs and pristine mechs into local lists; take, leave, keep and discard then change only
 * those copies, and Accept writes them back on a confirmed exit. Every state change ends in
 * Redraw, which rebuilds all texts and click rows. Tick updates the tooltip each frame and sends
 * clicks to the drawn rows first, then to the menu buttons. Art mode drives video slots and plain
 * mode drives plain buttons, and each helper skips whichever of the two is absent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Component-salvage screen. The left panel shows the current salvaged mech: its name box
// opens the mech chooser, eight location silhouettes pick a location, and the list shows
// that location's criticals. The right panel lists the dropship inventory of the active
// tab, or the owned mechs on the mechs tab. Take/leave move parts between the wreck, the
// dropship and the discards.
public sealed class MercsSalvageScreen : MercsScreen
{
    /// <summary>
    /// Indices into Buttons: 0 exit, 2 to 7 the six tabs (tab = index - 2), 8 take, 9 leave, 10 to
    /// 17 the location silhouettes and 18 recover chassis. Tab 5 is the mechs tab and tab 4 selects
    /// the ammo list.
    /// </summary>
    private const Int32 Background = 47, ExitButton = 0, TakeButton = 8, LeaveButton = 9, ChassisButton = 18, MechTab = 5;
    private const Int32 LeftX = 256, RightX = 459;
    /// <summary>
    /// RowHeight is both the text row spacing and the height of each row's click and tooltip
    /// rectangle.
    /// </summary>
    private const Int32 ListTop = 86, RowHeight = 12, RowWidth = 120;
    private const Int32 FooterY = 339, Footer2Y = 357;
    private const Int32 NameBoxX = 18, NameBoxY = 63, NameBoxW = 215, NameBoxH = 26;
    /// <summary>
    /// Chooser rows start at ChooserTop and step by RowHeight. For example, with 3 entries they sit
    /// at 125, 137 and 149, and the DISCARDS row is drawn at 140 + 3 * 12 = 176.
    /// </summary>
    private const Int32 ChooserX = 40, ChooserTop = 125;

    /// <summary>
    /// These plain buttons stay null in art mode, so calls on them use ?. throughout.
    /// </summary>
    MercsPlainButton plainExit, plainChassis, plainPopup;
    ShellImage backdrop, tooltip;
    String tooltipText;
    Int32 tooltipX, tooltipY;
    /// <summary>
    /// current indexes entries (-1 or past the end means no mech), tab is 0 to 5 and location is 0
    /// to 7, in LocationNames order.
    /// </summary>
    Int32 current, tab, location;
    /// <summary>
    /// art selects video mode over plain mode. discardsView swaps the left panel from the wreck's
    /// slots to the discard pile, and chooserOpen overlays the mech chooser on the left panel.
    /// </summary>
    Boolean art, discardsView, chooserOpen;
    Int32 yellow, red;
    ShellSample click;
    VfxFont font;
    Byte[] normal, lit, damagedColors, destroyedColors, usable;
    /// <summary>
    /// Pending wrecks. Discarding an owned mech appends to this list and keeping a chassis removes
    /// from it, so indices into it move during the session.
    /// </summary>
    readonly List<MercsSalvageEntry> entries = new List<MercsSalvageEntry>();
    /// <summary>
    /// Working copies of the game's dropship inventory. Items with Kind 1 go to ammo and all others
    /// to weapons.
    /// </summary>
    readonly List<MercsItem> weapons = new List<MercsItem>(), ammo = new List<MercsItem>();
    /// <summary>
    /// Items left behind this session. This list starts empty and is never written back to the
    /// game.
    /// </summary>
    readonly List<MercsItem> discards = new List<MercsItem>();
    /// <summary>
    /// mechs and pristine are edited together: keeping a chassis adds to both, and discarding a
    /// mech removes it from both.
    /// </summary>
    readonly List<MercsMech> mechs = new List<MercsMech>(), pristine = new List<MercsMech>();
    // click slots for the drawn text list and the chooser rows
    readonly List<HotRow> rows = new List<HotRow>();
    struct HotRow { public Int32 X, Y, W, H; public Action Click; public String Tip; }
    /// <summary>
    /// Video slots for the six tabs. They stay -1 in plain mode, and Hide and Frame then do
    /// nothing.
    /// </summary>
    readonly Int32[] tabs = { -1, -1, -1, -1, -1, -1 };
    readonly Int32[] locations = { -1, -1, -1, -1, -1, -1, -1, -1 };
    readonly MercsPlainButton[] plainTabs = new MercsPlainButton[6];
    readonly MercsPlainButton[] plainLocations = new MercsPlainButton[8];
    readonly List<MercsPlainButton> plain = new List<MercsPlainButton>();
    /// <summary>
    /// picture is the kind image shown in the discards view. SetTab and Choose close it before
    /// replacing or dropping it.
    /// </summary>
    Int32 exitVideo = -1, chassisVideo = -1, arrow = -1, popupBack = -1, picture = -1;
    /// <summary>
    /// selectedId and selectedKind are the left-panel selection, shared by wreck slots and discard
    /// groups. selectedRight and selectedRightKind select a dropship group, or an index into mechs
    /// on the mechs tab.
    /// </summary>
    Int32 selectedId = -1, selectedKind = -1, selectedRight = -1, selectedRightKind = -1;

    MercsSalvageScreen (ShellMain shell) : base(shell, 49209) { }

    private static readonly MenuButton[] Buttons = new MenuButton[] {
        new MenuButton(502, 432, 604, 473, 0, 0, "MercSlvExit"),
        new MenuButton(399, 432, 501, 473, 0, 0, "MercSlvRepl"),
        new MenuButton(8, 8, 100, 44, 0, 0, "MercSlvMissile"),
        new MenuButton(101, 8, 190, 44, 0, 0, "MercSlvEnergy"),
        new MenuButton(191, 8, 280, 44, 0, 0, "MercSlvProjectile"),
        new MenuButton(281, 8, 369, 44, 0, 0, "MercSlvEquip"),
        new MenuButton(373, 8, 460, 44, 0, 0, "MercSlvAmmo"),
        new MenuButton(462, 8, 520, 44, 0, 0, "MercSlvMechs"),
        new MenuButton(281, 378, 386, 418, 0, 0, "MercSlvTakeAll"),
        new MenuButton(485, 378, 590, 418, 0, 0, "MercSlvLeaveAll"),
        // the 8 location silhouettes
        new MenuButton(104, 122, 135, 157, 0, 0, "MercSlvHead"),
        new MenuButton(164, 121, 218, 228, 0, 0, "MercSlvRArmTop"),
        new MenuButton(18, 121, 67, 228, 0, 0, "MercSlvLArmTop"),
        new MenuButton(99, 156, 140, 229, 0, 0, "MercSlvBottom"),
        new MenuButton(135, 101, 163, 156, 0, 0, "MercSlvRArmBottom"),
        new MenuButton(74, 101, 104, 156, 0, 0, "MercSlvLArmBottom"),
        new MenuButton(143, 228, 231, 355, 0, 0, "MercSlvRLeg"),
        new MenuButton(7, 228, 107, 354, 0, 0, "MercSlvLLeg"),
        new MenuButton(25, 409, 170, 471, 0, 0, "MercSlvRecoverChassis")
    };
    // per-button location index (see Buttons above)
    private static readonly Int32[] ButtonLocation = { 0, 5, 4, 2, 3, 1, 7, 6 };
    // the tab id/picture per handle order (nav bar frame order)
    private static readonly String[] TabNames = { "bcmiss", "bcenrg", "bcproj", "bcequp", "bcammo", "chss" };
    /// <summary>
    /// TabLabels and TabX run parallel to TabNames, indexed by tab.
    /// </summary>
    private static readonly String[] TabLabels = { "MISSILES", "ENERGY", "PROJECTILE", "EQUIPMENT", "AMMO", "MECHS" };
    private static readonly Int32[] TabX = { 15, 105, 194, 284, 373, 462 };
    private static readonly String[] Pictures = { "smissile", "slaser", "sproj", "sequip", "sammo", "smech" };
    /// <summary>
    /// The location arrays run in parallel and are indexed by location 0 to 7, not by button order.
    /// </summary>
    private static readonly String[] LocationArt = { "head", "rtor", "ctor", "ltor", "rarm", "larm", "rleg", "lleg" };
    private static readonly String[] LocationLabels = { "HD", "RT", "CT", "LT", "RA", "LA", "RL", "LL" };
    private static readonly Int32[] LocationX = { 105, 75, 88, 120, 26, 154, 11, 129 };
    private static readonly Int32[] LocationY = { 122, 108, 154, 107, 126, 126, 173, 173 };
    private static readonly String[] LocationNames = { "Head", "Right Torso", "Center Torso", "Left Torso", "Right Arm", "Left Arm", "Right Leg", "Left Leg" };
    /// <summary>
    /// Indexed by the 0 to 3 state that MercsSalvage.LocationState returns, where 3 is destroyed.
    /// </summary>
    private static readonly String[] LocationStates = { "Intact", "Damaged", "Heavily damaged", "Destroyed" };

    public static void Open(ShellMain shell, Int32 from)
    {
        MercsGame game = MercsGame.Current;
        // With no current game there is nothing to salvage, so it falls through to the empty case.
        List<MercsSalvageEntry> entries = game != null ? MercsSalvage.Load(game) : new List<MercsSalvageEntry>();
        if (entries.Count == 0)
        {
            // no pending salvage: done, and the screen is never created
            if (game != null) MercsSalvage.Done(game);
            ShellDialog.ShowMessage("No salvage !!!!!|#Ok", delegate(Int32 result) {
                shell.PostMessage(MercsShell.Message(49162), MercsShell.Message(49209));
            });
            return;
        }
        MercsSalvageScreen screen = new MercsSalvageScreen(shell);
        screen.entries.AddRange(entries);
        // Entries must be copied in before Build, because Build shows entry 0 and sizes the plain
        // popup from entries.Count.
        screen.Build(game); screen.Register();
    }

    void Build(MercsGame game)
    {
        // from is passed to every Video call so that all the art comes from the same source.
        art = MercsSalvageArt.Available; GameEdition? from = MercsSalvageArt.From;
        if (art) Shell.View.LoadBackground(MercsSalvageArt.Database(Shell), Background);
        // Copies, not aliases: edits stay here until Accept clears the game's lists and refills
        // them.
        weapons.AddRange(game.Weapons);
        ammo.AddRange(game.Ammo);
        mechs.AddRange(game.Mechs);
        pristine.AddRange(game.PristineMechs);
        font = MercsShell.Font(Shell, 11);
        normal = MercsShell.Colors(22);
        lit = MercsShell.Colors(17);
        // Palette indices of the closest yellow and red. They are used as the damaged and
        // destroyed text colours and as plain button colours.
        yellow = MercsSalvageArt.Nearest(new Color32(0xff, 0xff, 0x00, 0xff));
        red = MercsSalvageArt.Nearest(new Color32(0xff, 0x00, 0x00, 0xff));
        damagedColors = MercsShell.Colors(yellow);
        destroyedColors = MercsShell.Colors(red);
        usable = MercsShell.Colors(34);
        click = Sample(52, 50);
        if (art)
        {
            for (Int32 b = 0; b < 6; b++) tabs[b] = Video(TabNames[b], TabX[b], RowHeight, b < 5 ? 97 : 33, 0, from);
            chassisVideo = Video("rchass", 25, 409, 33, 0, from);
            Video("take", 297, 383, 33, 0, from);
            Video("leave", 503, 383, 33, 0, from);
            exitVideo = Video("bcexit", 509, 440, 33, 0, from);
            arrow = Video("arrow", 200, 60, 1, 0, from);
            // Frame 1 is the closed-chooser arrow, matching ToggleChooser, which sets frame 0 when
            // the chooser is open.
            Frame(arrow, 1);
            for (Int32 b = 0; b < 8; b++) locations[b] = Video(LocationArt[b], LocationX[b], LocationY[b], 33, 0, from);
            popupBack = Video("msback", 7, 98, 33, 0, from);
            Hide(popupBack);
        }
        else BuildPlain();
        Buttons(Buttons, -1, 7);
        // ShowMech runs before SetTab so that the first wreck and its locations are in place
        // before the first full draw.
        ShowMech(0);
        SetTab(0);
    }
    private void BuildPlain()
    {
        // A blank full-screen 640x480 image stands in for the missing background in plain mode.
        VfxImage image = new VfxImage(640, 480, 15);
        backdrop = ShellImage.Add(ShellView.Current.Glyphs, image, 0, 0, "Salvage backdrop");
        for (Int32 b = 0; b < 6; b++) plainTabs[b] = Plain(Buttons[b + 2], TabLabels[b]);
        Plain(Buttons[TakeButton], "TAKE");
        Plain(Buttons[LeaveButton], "LEAVE");
        plainExit = Plain(Buttons[ExitButton], "EXIT");
        plainChassis = Plain(Buttons[ChassisButton], "RECOVER CHASSIS");
        // Plain location buttons are stored by location, so each one looks up its button through
        // ButtonLocation. For example, location 2 (Center Torso) is at position 3 of
        // ButtonLocation, which gives Buttons[13].
        for (Int32 b = 0; b < 8; b++) plainLocations[b] = Plain(Buttons[Array.IndexOf(ButtonLocation, b) + 10], LocationLabels[b]);
        plain.Add(new MercsPlainButton(font, 16, 61, 233, 89, "", 1));
        // The popup's height grows with the entry count, so it covers every chooser row plus the
        // DISCARDS row.
        plainPopup = new MercsPlainButton(font, 7, 98, 167, 157 + (entries.Count + 1) * RowHeight, "", 1);
        plainPopup.SetHidden(true);
        plain.Add(plainPopup);
    }
    private MercsPlainButton Plain(MenuButton button, String label)
    {
        MercsPlainButton result = new MercsPlainButton(font, button.Left, button.Top, button.Right, button.Bottom, label, 1);
        plain.Add(result);
        return result;
    }
    private MercsSalvageEntry Entry
    {
        // Null whenever current is out of range, for example after ShowMech(-1) once every wreck
        // has been kept.
        get { return current < 0 || current >= entries.Count ? null : entries[current]; }
    }
    private static void Hide(Int32 slot)
    {
        // A negative slot means the video does not exist in plain mode, so the call is skipped.
        if (slot >= 0) ShellVideo.SetFlags(slot, 32, 32);
    }
    private static void Frame(Int32 slot, Int32 frame)
    {
        if (slot >= 0) ShellVideo.SetFrame(slot, frame);
    }
    private void ShowMech(Int32 index)
    {
        // Switching mechs always resets to the head location and clears the left selection, since
        // slot ids belong to the previous wreck.
        current = index; location = 0; selectedId = -1;
        MercsSalvageEntry entry = Entry;
        // Only a usable chassis can be recovered. Otherwise the recover button is disabled and its
        // video and plain button are hidden.
        Boolean canRecover = entry != null && entry.Usable;
        if (entry != null) entry.Viewed = true;
        ShowLocations();
        if (canRecover)
        {
            if (chassisVideo >= 0) ShellVideo.Show(chassisVideo);
            Menu.EnableButton(ChassisButton);
        }
        else
        {
            Menu.DisableButton(ChassisButton);
            Hide(chassisVideo);
        }
        plainChassis?.SetHidden(!canRecover);
        Redraw();
    }
    private void ShowLocations()
    {
        MercsSalvageEntry entry = Entry; Boolean shown = entry != null && !discardsView;
        for (Int32 b = 0; b < 8; b++)
        {
            // Without an entry every location counts as destroyed (state 3), which hides all the
            // silhouettes.
            Int32 state = entry != null ? MercsSalvage.LocationState(entry.Mech, b) : 3;
            if (state == 3 || !shown) Hide(locations[b]);
            else
            {
                // frame state, +3 when this is the selected location
                Frame(locations[b], b == location ? state + 3 : state);
                if (locations[b] >= 0) ShellVideo.Show(locations[b]);
            }
            if (plainLocations[b] != null)
            {
                plainLocations[b].SetHidden(!shown);
                plainLocations[b].SetDown(b == location);
                // Plain buttons show red for destroyed, colour 1 for intact and yellow for damaged
                // or heavily damaged.
                plainLocations[b].SetColor(state == 3 ? red : state == 0 ? 1 : yellow);
            }
        }
    }
    private void SetTab(Int32 index)
    {
        // Changing tab drops the right-hand selection, because its id and kind only make sense
        // inside the old tab's groups.
        tab = index; selectedRight = -1;
        for (Int32 b = 0; b < 6; b++)
        {
            Frame(tabs[b], b == index ? 1 : 0);
            plainTabs[b]?.SetDown(b == index);
        }
        // The old picture is always closed, so at most one kind picture exists at a time.
        if (picture >= 0) CloseVideo(picture);
        picture = -1;
        // the kind picture shows only while the discards view is open
        if (discardsView && art) picture = Video(Pictures[index], ChooserX, index == MechTab ? 150 : 160, 72, 0, MercsSalvageArt.From);
        Redraw();
    }
    private void Redraw()
    {
        // Everything is rebuilt from state, so callers only change fields and call Redraw.
        ClearTexts(); rows.Clear();
        DrawNameBox();
        if (chooserOpen) DrawChooser();
        else if (discardsView) DrawDiscards();
        else DrawSlots();
        // The right panel depends only on tab: the mechs tab lists owned mechs and every other tab
        // lists dropship items.
        if (tab == MechTab) { DrawMechs(); return; }
        DrawInventory();
    }
    private void Row(Int32 x, Int32 y, Int32 w, String text, Byte[] colors, Action action = null, String tip = null)
    {
        AddText(font, x, y, text, colors);
        // Rows with neither an action nor a tip are drawn but get no click or hover rectangle.
        if (action != null || tip != null) rows.Add(new HotRow { X = x, Y = y, W = w, H = RowHeight, Click = action, Tip = tip });
    }
    private void Right(Int32 right, Int32 y, String text, Byte[] colors)
    {
        if (font == null || String.IsNullOrEmpty(text)) return;
        // Right-aligns the text so that it ends at x = right. Null fonts and empty texts are
        // skipped.
        AddText(font, right - font.TextWidth(text), y, text, colors);
    }
    private void DrawNameBox()
    {
        MercsSalvageEntry entry = Entry;
        String name = discardsView ? "DISCARDS" : entry != null ? MercsSalvage.Name(entry.Mech) : "";
        // The name box is the first row added, so a click on it wins over any other row at the
        // same point.
        Row(NameBoxX, NameBoxY, NameBoxW, name, lit, ToggleChooser, null);
    }
    private void ToggleChooser()
    {
        click?.Start();
        chooserOpen = !chooserOpen;
        Frame(arrow, chooserOpen ? 0 : 1);
        if (chooserOpen && popupBack >= 0) ShellVideo.Show(popupBack);
        else Hide(popupBack);
        plainPopup?.SetHidden(!chooserOpen);
        Redraw();
    }
    private void DrawChooser()
    {
        // The Viewed mark is set by ShowMech, so a wreck shows [*] once it has been opened.
        for (Int32 i = 0; i < entries.Count; i++)
        {
            MercsSalvageEntry entry = entries[i];
            // the chooser rows are "[*] <name>" for a viewed mech, "[ ] <name>" otherwise
            String text = (entry.Viewed ? "[*] " : "[ ] ") + MercsSalvage.Name(entry.Mech);
            // The current wreck is lit only when the discards view is not the active choice. Other
            // wrecks are coloured by whether their chassis is usable.
            Byte[] colors = !discardsView && i == current ? lit : entry.Usable ? usable : normal;
            Int32 index = i;
            Row(ChooserX, ChooserTop + i * RowHeight, 100, text, colors, delegate { Choose(index); }, entry.Usable ? "Usable chassis" : "Parts only");
        }
        Row(ChooserX, 140 + entries.Count * RowHeight, 100, "DISCARDS", discardsView ? lit : normal, delegate { Choose(entries.Count); }, null);
    }
    private void Choose(Int32 index)
    {
        click?.Start(); chooserOpen = false;
        Frame(arrow, 1);
        Hide(popupBack);
        plainPopup?.SetHidden(true);
        selectedId = -1;
        // An index equal to entries.Count is the DISCARDS row. SetTab(tab) recreates the kind
        // picture, which only appears in this view.
        if (index >= entries.Count)
        {
            // opens the discards view
            discardsView = true; ShowLocations(); SetTab(tab);
            return;
        }
        discardsView = false;
        if (picture >= 0) CloseVideo(picture);
        picture = -1;
        ShowMech(index);
    }
    private void DrawSlots()
    {
        MercsSalvageEntry entry = Entry; if (entry == null) return;
        Int32 status = MercsSalvage.LocationState(entry.Mech, location);
        Row(LeftX, ListTop, RowWidth, LocationNames[location], lit, null, LocationStates[status]);
        Int32 y = 113;
        // The row count depends on the location, and ids come from the pristine variant rather
        // than the wreck, so destroyed parts still appear.
        for (Int32 slot = 0; slot < MercsSalvage.SlotCount(location); slot++, y += RowHeight)
        {
            Int32 id = entry.Pristine.Variant.Criticals[location, slot];
            // The status value is 0 for intact, 1 for damaged and 2 for destroyed. A destroyed
            // location turns every named part red whatever its status.
            Int32 chance = entry.Status[location, slot];
            Boolean isSelected = id > 0 && id == selectedId;
            Int32 itemClass = MercsSalvage.ItemClass(id);
            String text = "-";
            String tip = null;
            Byte[] colors = isSelected ? lit : normal;
            // Only ids of at least 1 with item class 0 to 4 are named and can be selected; every
            // other slot shows "-".
            if (id >= 1 && itemClass >= 0 && itemClass <= 4)
            {
                text = MercsSalvage.PartName(id);
                // red when the location or the item is destroyed, yellow when damaged
                if (status == 3 || chance == 2) { tip = "Destroyed"; colors = destroyedColors; }
                else if (chance == 1) { tip = "Damaged"; if (!isSelected) colors = damagedColors; }
                else tip = MercsSalvage.Movable(id) ? "Intact" : "Intact, can't be moved";
            }
            Int32 at = slot;
            Row(LeftX, y, RowWidth, text, colors, delegate { SelectSlot(at); }, tip);
        }
        // the footer - the selected slot's critical size
        if (selectedId > 0) Row(LeftX, FooterY, RowWidth, String.Format("Critical slots :  {0}", MercsSalvage.CriticalRoom(selectedId)), normal, null, null);
    }
    private void SelectSlot(Int32 slot)
    {
        MercsSalvageEntry entry = Entry; if (entry == null) return;
        Int32 id = entry.Pristine.Variant.Criticals[location, slot];
        Int32 itemClass = MercsSalvage.ItemClass(id);
        // The same filter as DrawSlots, plus a destroyed location, so nothing can be selected in a
        // destroyed location.
        if (id < 1 || itemClass < 0 || itemClass > 4 || MercsSalvage.LocationState(entry.Mech, location) == 3) return;
        // Clicking the selected part again clears the selection. Any other part replaces it.
        selectedId = selectedId == id ? -1 : id;
        click?.Start();
        // The item class doubles as the tab index, so the right panel jumps to the matching
        // inventory list.
        SetTab(itemClass);
    }
    private void DrawDiscards()
    {
        if (tab == MechTab) return;
        Row(LeftX, ListTop, RowWidth, "Discards                             Qty", lit, null, null);
        // A slotsRight of -1 leaves out the slots column, because discards do not count toward the
        // dropship load.
        DrawGrouped(discards, LeftX, 395, -1, selectedId, selectedKind, delegate(Int32 id, Int32 kind) {
            selectedId = selectedId == id && selectedKind == kind ? -1 : id;
            selectedKind = kind;
            click?.Start();
            Redraw();
        });
    }
    private void DrawInventory()
    {
        Row(RightX, ListTop, RowWidth, "Dropship                 Qty    Slots", lit, null, null);
        // Tab 4 lists ammo and tabs 0 to 3 list weapons; DrawGrouped keeps only the items whose
        // ItemTab matches tab.
        DrawGrouped(tab == 4 ? ammo : weapons, RightX, 565, 586, selectedRight, selectedRightKind, delegate(Int32 id, Int32 kind) {
            selectedRight = selectedRight == id && selectedRightKind == kind ? -1 : id;
            selectedRightKind = kind;
            click?.Start();
            Redraw();
        });
        // The load is recomputed on every draw from the working lists. Remaining space is measured
        // against a fixed 200.
        Int32 load = MercsSalvage.Load(weapons, ammo);
        Row(RightX, FooterY, RowWidth, String.Format("Current Load                 : {0}", load), normal, null, null);
        Row(RightX, Footer2Y, RowWidth, String.Format("Remaining Space           : {0}", 200 - load), normal, null, null);
    }
    // one row per distinct item of the active tab: intact / damaged quantity and the slots it takes
    private void DrawGrouped(List<MercsItem> items, Int32 left, Int32 countRight, Int32 slotsRight, Int32 selected, Int32 selectedKind, Action<Int32, Int32> pick)
    {
        // Items are grouped by the (Id, Kind) pair, so the same id with a different kind forms its
        // own row.
        List<(Int32, Int32)> seen = new List<(Int32, Int32)>();
        Int32 y = 110;
        Int32 count = 0;
        foreach (MercsItem item in items)
        {
            if (MercsSalvage.ItemTab(item) != tab || seen.Contains((item.Id, item.Kind))) continue;
            seen.Add((item.Id, item.Kind));
            // Returns once 10 groups are drawn, so an eleventh distinct group and all later ones
            // get no row.
            if (count++ >= 10) return;
            Int32 intact = 0, damaged = 0;
            foreach (MercsItem other in items)
            {
                if (other.Id != item.Id || other.Kind != item.Kind) continue;
                // Items with Kind 1 always count as intact. Others count as damaged when Field16
                // is non-zero.
                if (other.Kind != 1 && other.Field16 != 0) damaged++;
                else intact++;
            }
            Int32 id = item.Id, kind = item.Kind;
            Row(left, y, RowWidth, MercsSalvage.ItemName(item), id == selected && kind == selectedKind ? lit : normal,
                delegate { pick(id, kind); }, damaged != 0 ? String.Format("{0} intact, {1} damaged", intact, damaged) : null);
            Right(countRight, y, damaged != 0 ? String.Format("{0} /", intact) : intact.ToString(), normal);
            // With damage the count reads "intact /" and is followed by the damaged count in
            // yellow, 20 pixels further right.
            if (damaged != 0) Right(countRight + 20, y, damaged.ToString(), damagedColors);
            if (slotsRight >= 0)
            {
                Int32 slots = intact + damaged;
                // Kind 0 items multiply by their per-item criticals, clamped at 0. For example, 2
                // intact and 1 damaged with 3 criticals each show 9 slots. Other kinds count one
                // slot per item.
                if (kind == 0) slots *= Math.Max(0, MercsMechLab.WeaponCriticals(id));
                Right(slotsRight + 20, y, slots.ToString(), normal);
            }
            y += RowHeight;
        }
    }
    private void DrawMechs()
    {
        Row(RightX, ListTop, RowWidth, "Dropship [Chassis]            Price", lit, null, null);
        MercsPilot player = Game.Pilots.Find(p => p.IsPlayer);
        for (Int32 b = 0; b < mechs.Count; b++)
        {
            MercsMech mech = mechs[b];
            Int32 y = 110 + b * RowHeight;
            Int32 index = b;
            String name = MercsMechStats.Name(mech);
            // The player tag is added only when a player pilot exists and the mech's pilot id is
            // not negative.
            if (player != null && mech.Pilot == player.Id && mech.Pilot >= 0) name += " [Plyr]";
            Byte[] colors = b == selectedRight ? lit : normal;
            Row(RightX, y, RowWidth, name, colors, delegate {
                selectedRight = selectedRight == index ? -1 : index;
                click?.Start();
                Redraw();
            }, null);
            Right(627, y, MercsFunds.Format(MercsValue.Mech(mech)), colors);
        }
        Row(RightX, FooterY, RowWidth, String.Format("Current Load                 : {0}", mechs.Count), normal, null, null);
        // Mech capacity is 12, the same limit KeepChassis enforces.
        Row(RightX, Footer2Y, RowWidth, String.Format("Remaining Space           : {0}", 12 - mechs.Count), normal, null, null);
    }
    private void Take()
    {
        MercsSalvageEntry entry = Entry;
        if (entry == null || selectedId < 1) return;
        Int32 slot = -1;
        // Finds the first slot at the current location that holds the selected id. Without one,
        // Take does nothing.
        for (Int32 b = 0; b < MercsSalvage.SlotCount(location); b++)
            if (entry.Pristine.Variant.Criticals[location, b] == selectedId) { slot = b; break; }
        if (slot < 0) return;
        // Rejects a part that would push the load past 200. For example, a load of 195 plus a part
        // needing 6 gives 201, so the part is refused.
        if (MercsSalvage.Load(weapons, ammo) + MercsSalvage.CriticalRoom(selectedId) > 200)
        {
            ShellDialog.ShowMessage("Cannot store any more items on dropship!|#Ok", null);
            return;
        }
        if (!MercsSalvage.Movable(selectedId))
        {
            ShellDialog.ShowMessage("Selected critical cannot be moved|into dropship inventory.#Ok", null);
            return;
        }
        // The checks run in order: capacity, movability, then Takeable, and only the first two
        // explain a refusal in a dialog.
        if (!MercsSalvage.Takeable(entry, location, slot)) return;
        MercsSalvage.TakePart(entry, selectedId, weapons, ammo);
        selectedId = -1;
        Redraw();
    }
    private void FromDiscards()
    {
        if (selectedId < 0) return;
        MercsItem item = Pick(discards, selectedId, selectedKind, false);
        if (item == null) return;
        discards.Remove(item);
        (item.Kind == 1 ? ammo : weapons).Add(item);
        // The selection is kept while copies of the group remain, so repeated Take clicks move one
        // item each.
        if (Pick(discards, selectedId, selectedKind, false) == null) selectedId = -1;
        Redraw();
    }
    private void ToDiscards()
    {
        if (selectedRight < 0) return;
        List<MercsItem> source = tab == 4 ? ammo : weapons;
        MercsItem item = Pick(source, selectedRight, selectedRightKind, true);
        if (item == null) return;
        source.Remove(item);
        discards.Add(item);
        // Leave takes a damaged copy first, and the selection clears only once the group is empty.
        if (Pick(source, selectedRight, selectedRightKind, true) == null) selectedRight = -1;
        Redraw();
    }
    // the first matching item whose damage state is damagedFirst, else the first match
    private static MercsItem Pick(List<MercsItem> items, Int32 id, Int32 kind, Boolean damagedFirst)
    {
        // Returns null only when no item matches the id and kind.
        MercsItem first = null;
        foreach (MercsItem item in items)
        {
            if (item.Id != id || item.Kind != kind) continue;
            if (first == null) first = item;
            if ((item.Kind != 1 && item.Field16 != 0) == damagedFirst) return item;
        }
        return first;
    }
    private Boolean DiscardMech()
    {
        if (selectedRight < 0 || selectedRight >= mechs.Count) return false;
        // A player must keep at least one mech, so the last one cannot be discarded.
        if (mechs.Count == 1)
        {
            ShellDialog.ShowMessage("Can't discard last remaining mech!!|#Ok", null);
            return false;
        }
        MercsMech mech = mechs[selectedRight];
        // Uses the stored pristine twin when there is one, otherwise a copy of the mech itself.
        MercsMech original = MercsMechs.Find(pristine, mech.Id) ?? mech.Copy();
        // Unassigns the pilot directly on the game's pilot object, so this change does not wait
        // for Accept.
        MercsPilot pilot = Game.Pilots.Find(p => p.Id == mech.Pilot && !(mech.Pilot < 0));
        if (pilot != null) pilot.Mech = -1;
        mech.Pilot = -1;
        mechs.RemoveAt(selectedRight);
        pristine.Remove(original);
        MercsSalvageEntry entry = new MercsSalvageEntry { Mech = mech, Pristine = original, Usable = true };
        // The status is reset to all intact for 8 locations of 12 slots, so every part of a
        // discarded mech can be taken back.
        for (Int32 loc = 0; loc < 8; loc++)
            for (Int32 slot = 0; slot < 12; slot++) entry.Status[loc, slot] = 0;
        entries.Add(entry);
        selectedRight = -1;
        discardsView = false;
        if (picture >= 0) CloseVideo(picture);
        picture = -1;
        // The discarded mech becomes a new usable wreck at the end of the list and is shown, so it
        // can be recovered again.
        ShowMech(entries.Count - 1);
        return true;
    }
    private void KeepChassis()
    {
        MercsSalvageEntry entry = Entry;
        if (entry == null || !entry.Usable) return;
        // Blocks a thirteenth mech. For example, 11 owned gives 12 >= 13, which is false, so
        // keeping is allowed; 12 owned gives 13, which is refused.
        if (mechs.Count + 1 >= 13)
        {
            ShellDialog.ShowMessage("Cannot store any more 'mechs!|#Ok", null);
            return;
        }
        MercsSalvage.KeepMech(entry, mechs, pristine);
        entries.RemoveAt(current);
        SetTab(MechTab);
        // current still holds the removed index, so the wreck before it is shown, or index 0 when
        // the first was removed. For example, removing index 0 of 2 shows the wreck that was
        // second. With no wrecks left, -1 shows nothing.
        ShowMech(entries.Count == 0 ? -1 : Math.Max(0, current - 1));
    }
    private void SelectLocation(Int32 index)
    {
        location = index; selectedId = -1;
        click?.Start();
        ShowLocations(); Redraw();
    }
    private void Hover(Int32 x, Int32 y)
    {
        String tip = null;
        foreach (HotRow row in rows)
            if (row.Tip != null && x >= row.X && x < row.X + row.W && y >= row.Y && y < row.Y + row.H) tip = row.Tip;
        MercsSalvageEntry entry = Entry;
        if (tip == null && entry != null && !discardsView && !chooserOpen)
        {
            Int32 hit = Hit();
            // Silhouette tips are only used when no row tip applies and the wreck's slots are
            // showing.
            if (hit >= 10 && hit <= 17)
            {
                Int32 index = ButtonLocation[hit - 10];
                tip = LocationNames[index] + ": " + LocationStates[MercsSalvage.LocationState(entry.Mech, index)];
            }
        }
        // An unchanged tip keeps its image, unless a non-null tip has moved, in which case it is
        // rebuilt so that it follows the mouse.
        if (tip == tooltipText && (tip == null || tooltipX == x && tooltipY == y)) return;
        if (tooltip != null) UnityEngine.Object.Destroy(tooltip.gameObject);
        tooltip = null;
        tooltipText = tip; tooltipX = x; tooltipY = y;
        if (tip == null || font == null) return;
        Int32 w = ShellChrome.Width(font, tip) + 8, h = font.Height + 6;
        VfxImage image = new VfxImage(w, h, 13);
        ShellChrome.Bevel(image, 0, 0, w, h, false);
        ShellChrome.Label(image, font, tip, 4, 3, 1);
        // Keeps the tip on the 640x480 screen. For example, x = 600 with w = 80 gives min(612,
        // 560) = 560.
        Int32 left = Math.Min(x + 12, 640 - w), top = Math.Min(y + 16, 480 - h);
        tooltip = ShellImage.Add(ShellView.Current.Overlay, image, left, top, "Salvage tooltip");
    }
    protected override void Tick(Single deltaTime)
    {
        Int32 x = Shell.Mouse.X, y = Shell.Mouse.Y;
        Hover(x, y);
        // Hover runs every frame, but the rest only runs on the frame of a click.
        if (!Clicked) return;
        foreach (HotRow row in rows)
        {
            if (row.Click != null && x >= row.X && x < row.X + row.W && y >= row.Y && y < row.Y + row.H)
            {
                row.Click();
                return;
            }
        }
        Int32 hit = Hit();
        // While the chooser is open only its rows respond, and menu button hits are ignored.
        if (chooserOpen) return;
        switch (hit)
        {
            case ExitButton:
                Frame(exitVideo, 1);
                plainExit?.SetDown(true);
                // Result 0 is "Yes". Any other answer only restores the exit button and keeps the
                // session open.
                ShellDialog.ShowMessage("Accept Salvage ?|#Yes|No", delegate(Int32 result) {
                    Frame(exitVideo, 0);
                    plainExit?.SetDown(false);
                    if (result != 0) return;
                    Accept();
                    Go(49162);
                });
                return;
            // The six tab buttons sit at indices 2 to 7, so subtracting 2 gives the tab index.
            case 2: case 3: case 4: case 5: case 6: case 7:
                click?.Start();
                SetTab(hit - 2);
                return;
            case TakeButton:
                click?.Start();
                // In the discards view Take returns items from the discard pile; otherwise it
                // moves the selected part off the wreck.
                if (discardsView) { FromDiscards(); return; }
                Take();
                return;
            case LeaveButton:
                click?.Start();
                if (tab == MechTab) { DiscardMech(); return; }
                ToDiscards();
                // After leaving an item the left panel switches to the discards view, so the moved
                // item is visible.
                if (!discardsView)
                {
                    discardsView = true; ShowLocations(); SetTab(tab);
                }
                return;
            case ChassisButton:
                click?.Start();
                KeepChassis();
                return;
            default:
                // Silhouette clicks only apply when the wreck's slots are showing. ButtonLocation
                // turns the button order into a location index.
                if (hit >= 10 && hit <= 17 && !discardsView && Entry != null) SelectLocation(ButtonLocation[hit - 10]);
                return;
        }
    }
    private void Accept()
    {
        MercsGame game = Game;
        // Each game list is cleared and refilled from the working copy, so every change from this
        // session lands at once.
        game.Weapons.Clear(); game.Weapons.AddRange(weapons);
        game.Ammo.Clear(); game.Ammo.AddRange(ammo);
        game.Mechs.Clear(); game.Mechs.AddRange(mechs);
        game.PristineMechs.Clear(); game.PristineMechs.AddRange(pristine);
        MercsSalvage.Done(game);
    }
    protected override void OnClose()
    {
        // Disposes every plain button and destroys the backdrop and tooltip images. Video slots
        // are not touched here.
        foreach (MercsPlainButton button in plain) button.Dispose();
        plain.Clear();
        if (backdrop != null) UnityEngine.Object.Destroy(backdrop.gameObject);
        if (tooltip != null) UnityEngine.Object.Destroy(tooltip.gameObject);
        backdrop = tooltip = null;
    }
}
