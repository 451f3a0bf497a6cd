/*
 * Runs the mech repair screen. Open sets up sounds, buttons and part videos, then adopts the
 * player's mech. Tick then turns each click into a row selection, a location change or a button
 * action. Repairs are written straight into the live mech, while backup keeps a copy made when the
 * mech was adopted or last settled. Cost prices the work done so far by comparing dry runs of
 * RepairAllOf on backup and on mech. Settle must run before leaving a mech: accepting charges
 * funds and renews backup, and refusing calls Revert, which puts the taken parts back into
 * inventory.
 */
using System.Collections.Generic;

// Mech Repair screen.
public sealed class MercsRepair : MercsScreen
{
    /// <summary>
    /// Open picks MechOpsBackground only when the previous screen id is 49202. The same test
    /// chooses the "b" or "d" prefix of the button videos.
    /// </summary>
    const int MechOpsBackground = 39;
    const int OtherBackground = 13;
    
    /// <summary>
    /// RowLeft and RowWidth bound the clickable text column in RowAt. RowWidth is also the divisor
    /// of 100 that Replacement, RepairCritical and CriticalText use to group raw critical values
    /// into hundreds, so changing the column width changes that grouping too.
    /// </summary>
    const int RowLeft = 253;
    const int LocationTop = 74;
    const int RowWidth = 100;
    
    /// <summary>
    /// TotalsRight is the right edge that AddTotal aligns amounts against.
    /// </summary>
    const int TotalsLeft = 490;
    const int TotalsRight = 620;

    /// <summary>
    /// These are the values MercsRepairLevels.Level returns. ShowParts and ShowLocation use them
    /// directly as video frames: 0 to 3 for an unselected location and level + 3 for the selected
    /// one.
    /// </summary>
    const int Undamaged = 0;
    const int Damaged = 1;
    const int Critical = 2;
    const int Destroyed = 3;

    /// <summary>
    /// These are indices into selected. Row 0 is armor, row 1 is internals, and rows 2 to 13 are
    /// the 12 critical slots, which is why selected holds 14 entries.
    /// </summary>
    const int ArmorRow = 0;
    const int InternalsRow = 1;
    const int CriticalRows = 2;

    /// <summary>
    /// NoCritical marks a free entry in a weapon or ammo list for LastFree. HiddenFlag is the video
    /// flag bit set to hide a part.
    /// </summary>
    const int Locations = 8;
    const int Slots = 12;
    const int NoCritical = -1;
    const int HiddenFlag = 32;

    /// <summary>
    /// These are the item kinds returned by MercsItems.KindOf.
    /// </summary>
    const int WeaponKind = 0;
    const int AmmoKind = 1;
    const int EquipmentKind = 2;

    /// <summary>
    /// These are values of game.Mode. Draw shows the funds totals in any mode except shop and text,
    /// and Accept moves on to another screen only in simulation mode.
    /// </summary>
    const int ModeShop = 0;
    const int ModeSimulation = 1;
    const int ModeText = 2;

    /// <summary>
    /// The position in this array is the number Hit returns, and Tick's switch acts on it. Entries
    /// 1 and 7 match no case and do nothing. Entries 8 to 15 are hotspots on the mech diagram.
    /// </summary>
    static readonly MenuButton[] Buttons = new MenuButton[]
    {
        new MenuButton(500, 427, 602, 475, 0, 0, ""),  // Accept
        new MenuButton(400, 427, 499, 475, 0, 0, ""),
        new MenuButton(537, 321, 631, 365, 0, 0, ""),  // Next
        new MenuButton(443, 321, 536, 365, 0, 0, ""),  // Previous
        new MenuButton(47, 389, 190, 423, 0, 0, ""),  // Repair All
        new MenuButton(47, 424, 190, 461, 0, 0, ""),  // Clear All
        new MenuButton(283, 381, 383, 414, 0, 0, ""),  // Repair Item
        new MenuButton(283, 415, 383, 446, 0, 0, ""),
        new MenuButton(104, 122, 135, 157, 0, 0, ""),
        new MenuButton(164, 121, 218, 228, 0, 0, ""),
        new MenuButton(18, 121, 67, 228, 0, 0, ""),
        new MenuButton(99, 156, 140, 229, 0, 0, ""),
        new MenuButton(135, 101, 163, 156, 0, 0, ""),
        new MenuButton(74, 101, 104, 156, 0, 0, ""),
        new MenuButton(143, 228, 231, 381, 0, 0, ""),
        new MenuButton(7, 228, 107, 381, 0, 0, "")
    };

    // The locations selected by the hotspot buttons 8 to 15.
    static readonly int[] HotspotLocations =
    {
        0, // Head
        5, // Left Arm
        4, // Right Arm
        2, // Center Torso
        3, // Left Torso
        1, // Right Torso
        7, // Left Leg
        6  // Right Leg
    };

    // Parts are ordered heads, right torso, center torso, left torso,
    // right arm, left arm, right leg, left leg.
    static readonly string[] Parts = { "head", "rtor", "ctor", "ltor", "rarm", "larm", "rleg", "lleg" };
    /// <summary>
    /// PartX and PartY follow the order of Parts. A part video's index is therefore also its
    /// location number, matching LocationNames and the values in HotspotLocations.
    /// </summary>
    static readonly int[] PartX = { 105, 75, 88, 120, 26, 154, 11, 129 };
    static readonly int[] PartY = { 122, 108, 154, 107, 126, 126, 173, 173 };

    static readonly string[] LocationNames =
        { "Head", "Right Torso", "Center Torso", "Left Torso", "Right Arm",
          "Left Arm", "Right Leg", "Left Leg" };

    /// <summary>
    /// Draw and AddTotal create these overlay texts. Draw clears them before rebuilding, and
    /// OnClose clears them when the screen closes.
    /// </summary>
    readonly List<ShellImage> texts = new List<ShellImage>();
    readonly int[] parts = new int[8];
    /// <summary>
    /// A true entry means the row is highlighted. ClearSelection must run whenever the location or
    /// the mech changes, because the row indices refer to the current location.
    /// </summary>
    readonly bool[] selected = new bool[14];

    /// <summary>
    /// mech is the game's own mech and is edited in place. pristine is the undamaged reference that
    /// every repair restores toward. backup is the baseline used by Cost and Revert.
    /// </summary>
    MercsMech mech;
    MercsMech pristine;
    MercsMech backup;
    int index;
    /// <summary>
    /// This is the location currently drawn with a selected frame, or -1 when none is.
    /// </summary>
    int shownLocation = -1;
    /// <summary>
    /// This is the chassis video handle; it stays -1 until the first Take.
    /// </summary>
    int picture = -1;
    int accept;
    int repairAll;
    int clear;
    int repairItem;
    int next;
    int previous;
    /// <summary>
    /// Tick sets reset after lighting a button. On the next frame without a click, Tick returns the
    /// five button videos to their unlit frame.
    /// </summary>
    bool reset;
    /// <summary>
    /// While busy is set, Tick ignores all input, so a click cannot start a second Settle while a
    /// dialog is still open.
    /// </summary>
    bool busy;
    /// <summary>
    /// These hold the items taken from inventory since the last settle. Revert returns them to
    /// inventory, and an accepted Settle clears them so they stay used.
    /// </summary>
    readonly List<MercsItem> usedWeapons = new List<MercsItem>();
    readonly List<MercsItem> usedAmmo = new List<MercsItem>();

    ShellSample locationSound;
    ShellSample click;
    ShellSample select;
    ShellSample repairSound;
    ShellSample exitSound;

    VfxFont font;
    VfxFont nameFont;
    VfxFont smallFont;

    MercsRepair(ShellMain shell) : base(shell, 49192) { }

    // Open the Repair screen for game.Mechs and show the screen.
    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        // Tick starts a Settle whenever this flag is set, so it is cleared on entry to keep a
        // stale request from firing at once.
        game.Field23BA = false;

        MercsRepair screen = new MercsRepair(shell);
        bool ops = game.PreviousScreen == 49202;
        screen.Background(ops ? MechOpsBackground : OtherBackground);
        // With no mechs, only the message is shown and the screen is registered so the dialog has
        // a host. mech stays null, so Tick returns at once until Go leaves the screen.
        if (game.Mechs.Count == 0)
        {
            ShellDialog.ShowMessage("You have no Mechs to repair!#Ok", _ => screen.Go(from));
            screen.Register();
            return;
        }

        // Every later Start call checks these samples for null. The music sample is not kept.
        screen.locationSound = screen.Sample(50, 40, false, false);
        screen.click = screen.Sample(52, 50, false, false);
        screen.select = screen.Sample(51, 50, false, false);
        screen.repairSound = screen.Sample(102, 50, false, false);
        screen.Sample(0x36, 0x11, true, true); // background music
        screen.exitSound = screen.Sample(56, 40, false, false);
        screen.Buttons(Buttons);

        screen.font = MercsShell.Font(shell, 11);
        screen.nameFont = MercsShell.Font(shell, 6);
        screen.smallFont = MercsShell.Font(shell, 7);

        for (int i = 0; i < 8; i++)
        { screen.parts[i] = screen.Video(Parts[i], PartX[i], PartY[i]); }

        string prefix = ops ? "b" : "d";
        screen.accept = screen.Video(prefix + "accept", 509, 440);
        screen.repairAll = screen.Video(prefix + "repaira", 54, 389);
        screen.clear = screen.Video(prefix + "cleara", 54, 424);
        screen.repairItem = screen.Video(prefix + "repairi", 292, 384);
        screen.next = screen.Video(prefix + "nextr", 546, 330);
        screen.previous = screen.Video(prefix + "prevr", 452, 326);

        // Start on the player's own mech.
        MercsPilot player = game.Pilots.Find(p => p.IsPlayer);
        // If there is no player pilot, or no mech is flown by the player, the screen starts at
        // index 0. The count check above makes that index valid.
        MercsMech player_mech = player != null ?
            game.Mechs.Find(m => m.Pilot == player.Id) : null;
        screen.index = player_mech != null ?
            game.Mechs.IndexOf(player_mech) : 0;
        screen.Take(game.Mechs[screen.index]);
        // Setup continues even without a pristine copy; Draw and ClickRow check pristine for null.
        if (screen.pristine == null)
        { ShellDialog.ShowMessage("Save game state corrupted! Case 0#Ok"); }

        int selected = screen.mech.Variant.SelectedLocation;
        // An out-of-range stored location is reset to 0, and shownLocation stays -1. For example,
        // a stored 9 becomes SelectedLocation 0, and ShowParts then records 0 as shown.
        if (selected < 0 || selected > 7)
        {
            screen.mech.Variant.SelectedLocation = 0;
            selected = screen.shownLocation;
        }
        screen.shownLocation = selected;
        screen.ShowParts();
        screen.Draw();
        screen.Register();
    }

    // Adopt which as the repaired mech.
    void Take(MercsMech which)
    {
        mech = which;
        // The pristine copy is found by the mech's Id. backup is copied now so that Cost measures
        // only repairs made from this point on.
        pristine = MercsMechs.Find(Game.PristineMechs, mech.Id);
        backup = mech.Copy();
        // The previous chassis video is closed before the new "a" + Chassis video opens, so only
        // one picture plays at a time.
        if (picture >= 0) { CloseVideo(picture); }
        picture = Video("a" + mech.Chassis, 454, 142, 8);
    }

    /// <summary>
    /// The selection is stored on the mech's variant, so each mech remembers its own selected
    /// location.
    /// </summary>
    int Location { get { return mech.Variant.SelectedLocation; } }

    // 0 undamaged, 1 damaged, 2 critical, 3 destroyed.
    static int Level(MercsMech mech, int location)
    {
        return MercsRepairLevels.Level(mech, location);
    }

    // Show every location's video frame and flags.
    void ShowParts()
    {
        for (int i = 0; i < 8; i++)
        {
            int level = Level(mech, i);
            // An unselected destroyed location is hidden. Every other location shows frame level,
            // or level + 3 when it is selected.
            if (level == Destroyed && Location != i)
            { ShellVideo.SetFlags(parts[i], HiddenFlag, HiddenFlag); }
            else
            {
                // A selected destroyed location gets frame 6, which equals Destroyed + 3, so this
                // agrees with ShowLocation's level + 3. A selected damaged location, for example,
                // shows frame 4.
                ShellVideo.SetFrame(parts[i], Location == i ? (
                    level == Destroyed ? 6 : level + 3) : level);
                ShellVideo.Show(parts[i]);
                if (Location == i) { shownLocation = i; }
            }
        }
    }

    // Show a different location's part videos, keeping them synchronized.
    void ShowLocation()
    {
        // Returning early here keeps the location sound from replaying when the same location is
        // chosen again.
        if (Location == shownLocation) { return; }
        if (locationSound != null) { locationSound.Start(); }
        // The previously shown location is first set back to its normal frame, or hidden if it is
        // destroyed, and only then is the new one lit.
        if (shownLocation != -1)
        {
            int level = Level(mech, shownLocation);
            if (level == Destroyed)
            { ShellVideo.SetFlags(parts[shownLocation],
                                  HiddenFlag, HiddenFlag); }
            else
            {
                ShellVideo.SetFrame(parts[shownLocation], level);
                ShellVideo.Show(parts[shownLocation]);
            }
        }
        ShellVideo.SetFrame(parts[Location], Level(mech, Location) + 3);
        ShellVideo.Show(parts[Location]);
        shownLocation = Location;
        // The row selection belonged to the old location, so it is cleared.
        ClearSelection();
        Draw();
    }

    void ClearSelection()
    {
        System.Array.Clear(selected, 0, selected.Length);
    }

    // Index of the selected repair row, or -1 if none.
    int SelectedRow()
    {
        // The lowest index wins, so armor comes before internals and internals before criticals.
        for (int i = 0; i < selected.Length; i++)
        { if (selected[i]) { return i; } }
        return -1;
    }

    // Repair missing armor on the location, returning the cost.
    int RepairArmor(MercsMech target, int location, bool dry)
    {
        MekVariant.ArmorLocation armor = target.Variant.Armor[location];
        MekVariant.ArmorLocation full = pristine.Variant.Armor[location];
        // This is the combined missing front and rear armor. For example, a pristine location with
        // 20/10 against a current 12/4 gives 14 points, which cost 8750. Armor above the pristine
        // values gives a negative cost.
        int points = (full.Rear - armor.Front - armor.Rear) + full.Front;
        int cost = points * 625;
        // A dry run only prices the work. Otherwise both faces are copied from pristine, and the
        // mech is marked only if points were actually missing.
        if (!dry)
        {
            armor.Front = full.Front;
            armor.Rear = full.Rear;
            if (points > 0) { Changed(target); }
        }
        return cost;
    }

    // Repair a missing internal on the location, returning the cost.
    int RepairInternals(MercsMech target, int location, bool dry)
    {
        MekVariant.ArmorLocation armor = target.Variant.Armor[location];
        MekVariant.ArmorLocation full = pristine.Variant.Armor[location];
        // For example, 5 of 8 internals gives 3 points, which cost 600.
        int points = full.Internal - armor.Internal;
        int cost = points * 200;
        if (!dry)
        {
            armor.Internal = full.Internal;
            if (points > 0) { Changed(target); }
        }
        return cost;
    }

    // Mark the target as repaired and the game as in progress.
    void Changed(MercsMech target)
    {
        // Settle asks about repairs only when Repaired is set, and Clear All acts only when it is
        // set.
        target.Repaired = true;
        Game.InProgress = true;
    }

    // Can a replacement for the needed critical be had?
    // When take, a replacement from the inventory is removed; other
    // equipment only reports its cost. Returns whether one is available.
    bool Replacement(int raw, bool take, out int cost)
    {
        MercsGame game = Game;
        // Weapons and ammo come from inventory and leave cost at 0. Only equipment in the default
        // branch reports a price.
        cost = 0;
        int kind = MercsItems.KindOf(raw);
        int id = MercsItems.IdOf(kind, raw);
        if (kind == WeaponKind)
        { return TakeItem(game.Weapons, usedWeapons,
                          it => it.Id == id && it.Kind == WeaponKind,
                          take); }
        if (kind == AmmoKind)
        { return TakeItem(game.Ammo, usedAmmo,
                          it => it.Id == id && it.Kind == AmmoKind,
                          take); }
        // Any kind other than equipment fails here. A negative id also fails, unless raw falls in
        // the 9550 group of fifty.
        if (kind != EquipmentKind || (id < 0 && (raw / 50) * 50 != 9550)) { return false; }
        // The switch key is raw rounded down to 50 when that gives 9550, and raw rounded down to
        // 100 otherwise. For example, 8012 gives 8000 and looks for equipment item 1, while 9560
        // gives 9550.
        switch ((raw / 50) * 50 == 9550 ? 9550 : (raw / RowWidth) * RowWidth)
        {
            case 8000:
                return TakeItem(game.Weapons, usedWeapons,
                                it => it.Kind == EquipmentKind &&
                                      it.Id == 1,
                                take);
            case 8500:
                return TakeItem(game.Weapons, usedWeapons,
                                it => it.Kind == EquipmentKind &&
                                      it.Id == 6, take);
            case 9550:
                return TakeItem(game.Weapons, usedWeapons,
                                it => it.Kind == EquipmentKind &&
                                      it.Id == 5, take);
            // These items are always available and report the price from the third field of their
            // MercsData.Equipment entry.
            default: // the cost of repairs
                cost = MercsData.Equipment[id].Item3;
                return true;
        }
    }

    // True if a matching item is available, removed if take.
    static bool TakeItem(List<MercsItem> from, List<MercsItem> used,
                         System.Predicate<MercsItem> match, bool take)
    {
        // The first matching item is used. It moves to the used list so that Revert can put it
        // back.
        MercsItem item = from.Find(match);
        if (item == null) { return false; }
        if (take) { from.Remove(item); used.Add(item); }
        return true;
    }

    // The last free entry of the slot row, or the row's end when full.
    static int LastFree(int[] ids)
    {
        // This finds the last NoCritical entry. For example, {3, -1, -1, 7} gives 2, while a full
        // list of length 3 gives 2, its final entry.
        int last = -1;
        for (int i = 0; i < ids.Length; i++)
        { if (ids[i] == NoCritical) { last = i; } }
        return last < 0 ? ids.Length - 1 : last;
    }

    // Fit raw into the target's slots where the pristine mech has the
    // same item.
    void Refit(MercsMech target, int location, int slot, int raw)
    {
        // A weapon or ammo item is also written into the variant's weapon or ammo list. Raw values
        // 7800 and 7850 stop here without copying to other slots.
        int kind = MercsItems.KindOf(raw);
        if (kind == WeaponKind)
        { target.Variant.Weapons[LastFree(mech.Variant.Weapons)] = raw; }
        else if (kind == AmmoKind)
        { target.Variant.Ammo[LastFree(mech.Variant.Ammo)] = raw; }
        else if (kind == EquipmentKind)
        { if (raw == 7800 || raw == 7850) { return; } }
        // Every other slot where pristine holds the same raw value gets it as well, so an item
        // spanning several slots is restored whole. The caller's slot is skipped because the
        // caller has already set it.
        for (int l = 0; l < Locations; l++)
        {
            for (int s = 0; s < Slots; s++)
            {
                if (location == l && slot == s) { continue; }
                if (pristine.Variant.Criticals[l, s] == raw)
                { target.Variant.Criticals[l, s] = raw; }
            }
        }
    }

    // Repair the critical in a slot, returning the replacement's cost.
    int RepairCritical(MercsMech target, int location, int slot, bool dry)
    {
        int raw = pristine.Variant.Criticals[location, slot];
        int old = target.Variant.Criticals[location, slot];
        // This returns 0 when the pristine slot is negative or already matches. Ammo whose id
        // matches what is installed also counts as a match.
        if (raw < 0 || old == raw) { return 0; }       // nothing to repair
        int kind = MercsItems.KindOf(raw);
        if (MercsItems.KindOf(old) == kind && kind == AmmoKind &&
            MercsItems.IdOf(kind, raw) ==
            MercsItems.IdOf(AmmoKind, old))
        { return 0; }                                  // still matches
        int cost;
        // A result of -1 means no replacement is available; RepairAllOf adds only positive costs,
        // so such slots are skipped.
        if (!Replacement(raw, false, out cost)) { return -1; }
        if (!dry) { target.Variant.Criticals[location, slot] = raw;
                    Changed(target); }
        bool fit = true;
        // For equipment, Refit runs only in the 8000 group of hundreds. Weapons and ammo always
        // refit, but a dry run returns the price before any change.
        if (kind == EquipmentKind)
        { fit = (raw / RowWidth) * RowWidth == 8000; }
        else if (dry) { return cost; }
        if (fit && !dry) { Refit(target, location, slot, raw); Changed(target); }
        if (!dry)
        {
            if (repairSound != null) { repairSound.Start(); }
            // The part is removed from inventory only after the slot is written, and this call
            // sets cost again.
            Replacement(raw, true, out cost); // take the replacement
            Changed(target);
        }
        return cost;
    }

    // Repair all damage, returning the cost.
    int RepairAllOf(MercsMech target, bool dry)
    {
        int cost = 0;
        // Each location's armor and internals are added first, then every slot that differs from
        // pristine, so a dry run gives the full price of a complete repair.
        if (pristine == null) { return 0; }
        target.Field84D = true;
        for (int l = 0; l < Locations; l++)
        {
            cost += RepairArmor(target, l, dry);
            cost += RepairInternals(target, l, dry);
            for (int s = 0; s < Slots; s++)
            {
                if (pristine.Variant.Criticals[l, s] !=
                    target.Variant.Criticals[l, s])
                {
                    int part_cost = RepairCritical(target, l, s, dry);
                    if (part_cost > 0) { cost += part_cost; }
                }
            }
        }
        return cost;
    }

    // The cost of the repairs made so far.
    int Cost() { return RepairAllOf(backup, true) - RepairAllOf(mech,
                                                                true); }

    // Revert the repairs and take the parts back to the inventory.
    void Revert()
    {
        MercsGame game = Game;
        // The parts go back to inventory before the variant is restored.
        game.Weapons.AddRange(usedWeapons);
        usedWeapons.Clear();
        game.Ammo.AddRange(usedAmmo);
        usedAmmo.Clear();
        // A fresh copy is taken so that backup stays unchanged for later calls to Cost and Revert.
        MercsMech original = backup.Copy();
        mech.Variant = original.Variant;
        mech.WeaponFlags = original.WeaponFlags;
        mech.LocationFlags = original.LocationFlags;
        mech.Repaired = original.Repaired;
        mech.Field84D = original.Field84D;
    }

    // Ask whether the repairs are accepted (yes), cancelled (no), or
    // charged to the funds when sufficient.
    void Settle(System.Action<bool> done)
    {
        // An unrepaired mech settles at once without any dialog.
        if (!mech.Repaired) { done(true); return; }
        Draw();
        // busy stays set until one of the answer paths below clears it.
        busy = true;
        ShellDialog.ShowMessage("Accept repairs?#Yes|No", answer =>
        {
            // Button 0 of "Yes|No" accepts and button 1 refuses. Refusing undoes the repairs, and
            // leaving the mech is still allowed.
            if (answer == 1) // no, revert
            {
                if (click != null) { click.Start(); }
                Revert();
                busy = false;
                done(true);
                return;
            }
            // The cost is clamped at zero, so surplus armor never adds funds.
            int cost = System.Math.Max(Cost(), 0);
            // When funds are short, "Yes" (0) reverts and allows leaving. "No" keeps the unpaid
            // repairs and reports false, so the caller stays on this mech.
            if (Game.Funds < cost)
            {
                ShellDialog.ShowMessage(
                    "Insufficient Funds!|Undo customizations?#Yes|No",
                    undo =>
                    {
                        if (click != null) { click.Start(); }
                        if (undo == 0) { Revert(); }
                        busy = false;
                        done(undo == 0);
                    });
                return;
            }
            // The charged state becomes the new baseline, and the used lists are emptied so the
            // taken parts stay consumed.
            if (cost > 0) { Game.Funds -= cost; mech.Repaired = false; }
            backup = mech.Copy();
            usedWeapons.Clear();
            usedAmmo.Clear();
            busy = false;
            done(true);
        });
    }

    // Repair the highlighted item, equipment, or damage label.
    void RepairSelected()
    {
        int row = SelectedRow();
        if (row < 0)
        { ShellDialog.ShowMessage("Select critical to repair first.#Ok");
          return; }
        // Internals must be fully restored before any other row, armor included. For example,
        // pristine 8 against current 7 blocks everything else.
        if (row != InternalsRow &&
            pristine.Variant.Armor[Location].Internal -
            mech.Variant.Armor[Location].Internal >= 1)
        {
            ShellDialog.ShowMessage("Internals must be repaired first!#Ok");
            return;
        }
        if (row == ArmorRow || row == InternalsRow)
        {
            System.Func<bool, int> act = dry => row == ArmorRow ?
                RepairArmor(mech, Location, dry) :
                RepairInternals(mech, Location, dry);
            // Funds are checked against the dry price, and the repair is applied only when they
            // cover it.
            int cost = act(true);
            if (Game.Funds < cost)
            {
                ShellDialog.ShowMessage(row == ArmorRow ?
                    "Insufficient funds|for complete repair!#Ok" :
                    "Insufficent funds|for complete repair!#Ok");
                return;
            }
            if (cost > 0 && repairSound != null) { repairSound.Start(); }
            act(false);
            return;
        }
        // This step does not check funds; the price shows up through Cost in Draw's totals.
        int slot = row - CriticalRows;
        int raw = pristine.Variant.Criticals[Location, slot];
        if (raw == NoCritical) { return; }
        // The match test here is exact, unlike RepairCritical's, which also accepts ammo of the
        // same id.
        if (mech.Variant.Criticals[Location, slot] == raw)
        { ShellDialog.ShowMessage("Critical needs no repairs#Ok"); return; }
        int replacement;
        if (!Replacement(raw, false, out replacement))
        { ShellDialog.ShowMessage("No replacement in inventory#Ok");
          return; }
        // Repaired is set only when the replacement has a price. Parts drawn from inventory report
        // 0.
        if (replacement > 0) { Changed(mech); }
        mech.Variant.Criticals[Location, slot] = raw;
        Refit(mech, Location, slot, raw);
        if (repairSound != null) { repairSound.Start(); }
        Replacement(raw, true, out replacement);
        if (replacement > 0) { Changed(mech); }
    }

    /// <summary>
    /// Entries are 1-based. For example, with a font 11 pixels high the row height is 12, so
    /// RowTop(7) is 74 + 6 × 12 = 146.
    /// </summary>
    int RowHeight { get { return font == null ? 1 : font.Height + 1; } }
    int RowTop(int entry)
    { return LocationTop + (entry - 1) * RowHeight; }
    /// <summary>
    /// Slots start two rows below the "CRITICAL STATUS" heading at RowTop(12). At height 12, slot 0
    /// sits at 206 + 24 = 230.
    /// </summary>
    int CriticalTop(int slot) { return RowTop(Slots) +
                                ((CriticalRows + slot) * RowHeight); }

    // Draw the location's rows and status.
    void Draw()
    {
        // All old texts are removed first, so each call rebuilds the whole text layer.
        MercsFunds.Clear(texts);
        if (font == null) { return; }
        MercsGame game = Game;
        byte[] plain = MercsShell.Colors(22);
        byte[] lit = MercsShell.Colors(17);
        byte[] yellow = MercsShell.Colors(34);
        byte[] red = MercsShell.Colors(58);
        MekVariant.ArmorLocation armor = mech.Variant.Armor[Location];
        MekVariant.ArmorLocation full = pristine != null ?
            pristine.Variant.Armor[Location] : armor;
        if (nameFont != null)
        {
            // The name is cut to 166 pixels, then centered on x 535.
            string name = Fit(nameFont, MercsMechStats.Name(mech), 166);
            texts.Add(ShellText.AddOverlayText(nameFont,
                535 - nameFont.TextWidth(name) / 2, 84, name, lit));
        }
        texts.Add(ShellText.AddOverlayText(font, RowLeft, RowTop(1),
                                        LocationNames[Location], lit));
        texts.Add(ShellText.AddOverlayText(font, RowLeft, RowTop(3),
            string.Format("Tech Year: {0}", mech.TechYear), plain));
        texts.Add(ShellText.AddOverlayText(font, RowLeft, RowTop(4),
            "Value: " + MercsFunds.Format(MercsValue.Mech(mech)), plain));
        int level = Level(mech, Location);
        // Rows that are not selected take their color from the damage level: plain when undamaged,
        // yellow when damaged, red when critical or destroyed.
        byte[] damage = level == Undamaged ? plain : (level == Damaged ?
                                yellow : (level == Critical ||
                                level == Destroyed ? red : plain));
        // A negative pristine rear value means the location has no rear armor and is shown as
        // "None".
        string armor_text = full.Rear < 0 ?
            string.Format("ARMOR: front: {0}/{1}  rear: None",
                          armor.Front, full.Front) :
            string.Format("ARMOR: front: {0}/{1}  rear: {2}/{3}",
                          armor.Front, full.Front,
                          armor.Rear, full.Rear);
        texts.Add(ShellText.AddOverlayText(font, RowLeft, RowTop(7),
                                        armor_text,
                                        selected[ArmorRow] ?
                                        lit : damage));
        texts.Add(ShellText.AddOverlayText(font, RowLeft, RowTop(8),
            string.Format("INTERNALS: {0}/{1}", armor.Internal,
                          full.Internal),
            selected[InternalsRow] ? lit : damage));
        if (smallFont != null)
        {
            texts.Add(ShellText.AddOverlayText(smallFont, 270,
                                            RowTop(Slots),
                                            "CRITICAL STATUS", plain));
        }
        if (pristine != null)
        {
            for (int slot = 0; slot < Slots; slot++)
            {
                string text = CriticalText(slot, out byte[] colors,
                                           plain, lit, yellow, red);
                if (text == null) { continue; }
                texts.Add(ShellText.AddOverlayText(font, RowLeft,
                                                   CriticalTop(slot),
                                                   text, colors));
            }
        }
        // Price is what Cost says the repairs so far are worth, and Bal is funds minus that price.
        if (smallFont != null && game.Mode != ModeShop &&
            game.Mode != ModeText)
        {
            int cost = Cost();
            AddTotal("Funds:", 10, game.Funds, lit);
            AddTotal("Price:", 23, cost, lit);
            AddTotal("Bal:", 36, game.Funds - cost, lit);
        }
    }

    // A label and a right-aligned amount in the lower right corner.
    void AddTotal(string label, int top, int value, byte[] colors)
    {
        texts.Add(ShellText.AddOverlayText(smallFont, TotalsLeft, top,
                                           label, colors));
        string text = MercsFunds.Format(value);
        texts.Add(ShellText.AddOverlayText(smallFont,
            TotalsRight - smallFont.TextWidth(text), top, text, colors));
    }

    // The longest prefix of text that fits width.
    static string Fit(VfxFont font, string text, int width)
    {
        // Characters are dropped from the end until the text fits; if nothing fits, the result is
        // empty.
        while (text.Length > 0 && font.TextWidth(text) > width)
        { text = text.Substring(0, text.Length - 1); }
        return text;
    }

    // The text, yellow or red color of the critical in the slot.
    string CriticalText(int slot, out byte[] colors, byte[] plain,
                        byte[] lit, byte[] yellow, byte[] red)
    {
        colors = plain;
        int raw = pristine.Variant.Criticals[Location, slot];
        int current = mech.Variant.Criticals[Location, slot];
        // A null result tells Draw to skip the slot.
        if (raw < 0) { return null; }            // blank critical slot
        if (raw == 0) { return "-"; }            // empty slot
        // A positive pristine slot that is now empty is yellow when a replacement is available and
        // red when it is not. A selected row overrides both with lit.
        if (current < 1 && raw > 0) // replaceable critical
        {
            int cost;
            colors = Replacement(raw, false, out cost) ? yellow : red;
        }
        if (selected[CriticalRows + slot]) { colors = lit; }
        // The top bit is cleared before the number is read.
        int index = raw & 0x7fffffff;            // without the top bit
        if (index == 0) { colors = plain; return "-"; }
        // For example, 1203 shows weapon type 12 with " #3".
        if (index < 7000)                        // a weapon
        { return string.Format("{0} #{1}", WeaponName(index / RowWidth),
                               index % RowWidth); }
        if (index < 10000)                       // other equipment
        {
            // Entries 22 down to 0 are compared in groups of fifty, so the highest-numbered match
            // wins.
            for (int i = 22; i >= 0; i--)
            { if (MercsData.Equipment[i].Item1 / 50 == index / 50)
              { return MercsData.Equipment[i].Item2; } }
            return string.Format("BAD CRITICAL {0}", index);
        }
        // For example, 30000 gives weapon type 2.
        return "Ammo (" + WeaponName((index - 10000) / 10000) + ")";
    }

    // The name of the weapon type, empty for unknown types.
    static string WeaponName(int type)
    {
        if (type < 0 || type >= MercsData.Weapons.Length) { return ""; }
        return MercsData.Weapons[type].Name;
    }

    // The row under x and y, -1 cycles the location, -2 is none.
    int RowAt(int x, int y)
    {
        if (font == null) { return -2; }
        int height = font.Height;
        // The bands use font.Height rather than RowHeight, which leaves a one-pixel gap between
        // rows that selects nothing.
        if (x < RowLeft || x >= RowLeft + RowWidth) { return -2; }
        if (y >= RowTop(1) && y < RowTop(1) + height) { return -1; }
        if (y >= RowTop(7) && y < RowTop(7) + height) { return ArmorRow; }
        if (y >= RowTop(8) && y < RowTop(8) + height) { return InternalsRow; }
        for (int slot = 0; slot < Slots; slot++)
        {
            if (y >= CriticalTop(slot) && y < CriticalTop(slot) + height)
            { return CriticalRows + slot; }
        }
        return -2;
    }

    void ClickRow(int row)
    {
        if (row == -1)
        {
            if (locationSound != null) { locationSound.Start(); }
            // This wraps around, so location 7 goes to 0.
            mech.Variant.SelectedLocation = (Location + 1) % Locations;
            ClearSelection();
            ShowLocation();
            Draw();
            return;
        }
        if (row == ArmorRow || row == InternalsRow)
        { ClearSelection(); selected[row] = true;
          if (select != null) { select.Start(); } Draw(); return; }
        int slot2 = row - CriticalRows;
        int raw = pristine != null ?
            pristine.Variant.Criticals[Location, slot2] : 0;
        if (raw <= 0) { return; }                // empty or blank slots
        ClearSelection();
        // Raw values 7800 and 7850 highlight only the clicked row. Any other item highlights every
        // slot in this location that holds the same raw value.
        if (MercsItems.KindOf(raw) == EquipmentKind && (raw == 7850 ||
            raw == 7800))
        { selected[row] = true; }                // these highlight alone
        else
        {
            for (int slot = 0; slot < Slots; slot++)
            {
                if (pristine.Variant.Criticals[Location, slot] == raw)
                { selected[CriticalRows + slot] = true; }
            }
        }
        if (select != null) { select.Start(); }
        Draw();
    }

    void SwitchMech(int step)
    {
        MercsGame game = Game;
        index += step;
        // This wraps at both ends. With 3 mechs, index 2 stepping +1 gives 0, and index 0 stepping
        // -1 gives 2.
        if (index >= game.Mechs.Count) { index = 0; }
        if (index < 0) { index = game.Mechs.Count - 1; }
        Take(game.Mechs[index]);
        if (pristine == null)
        {
            ShellDialog.ShowMessage(string.Format(
                "Case {0}: Pristine Mech is NULL#Ok",
                step > 0 ? 1 : 2));
        }
        ClearSelection();
        ShowParts();
        Draw();
    }

    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;
        if (Menu == null || mech == null || busy) { return; }
        // When the game asks from outside, a Settle runs before anything else. If it is refused,
        // the accept button is unlit.
        if (game.Field23BA)
        {
            game.Field23BA = false;
            busy = true;
            Settle(ok =>
            {
                busy = false;
                if (!ok) { ShellVideo.SetFrame(accept, (int)ButtonState.None); }
            });
            return;
        }
        // With no click, the button frames are reset once, and Hit runs without any action being
        // taken.
        if (!Clicked)
        {
            if (reset)
            {
                reset = false;
                foreach (int video in new[] { repairAll, clear, repairItem,
                                              previous, next })
                { ShellVideo.SetFrame(video, (int)ButtonState.None); }
            }
            Hit();
            return;
        }
        // A click on a text row is handled first, and then the click is tested against the
        // buttons.
        int row = RowAt(Shell.Mouse.X, Shell.Mouse.Y);
        if (row > -2) { ClickRow(row); }
        int button = Hit();
        switch (button)
        {
            case 0: // Accept
                ShellVideo.SetFrame(accept, (int)ButtonState.Lit);
                if (exitSound != null) { exitSound.Start(); }
                // Only a settled mech in simulation mode moves on, to 49206 or 49202 depending on
                // Field23B9.
                Settle(ok =>
                {
                    if (!ok)
                    { ShellVideo.SetFrame(accept, (int)ButtonState.None); }
                    else if (game.Mode == ModeSimulation)
                    { Go(game.Field23B9 ? 49206 : 49202); }
                });
                break;
            case 2: // Next
            case 3: // Previous
                // With a single mech these buttons do nothing. Otherwise the switch happens only
                // after the current mech settles.
                if (game.Mechs.Count != 1)
                {
                    reset = true;
                    ShellVideo.SetFrame(button == 2 ? next : previous,
                                        (int)ButtonState.Lit);
                    if (click != null) { click.Start(); }
                    Settle(ok =>
                    {
                        if (ok) { SwitchMech(button == 2 ? 1 : -1); }
                    });
                }
                break;
            case 4: // Repair All
                reset = true;
                ShellVideo.SetFrame(repairAll, (int)ButtonState.Lit);
                if (click != null) { click.Start(); }
                // The dry total must be strictly below funds; for example, a 5000 repair with 5000
                // funds is refused. Money is taken later, in Settle.
                if (RepairAllOf(mech, true) < game.Funds)
                {
                    RepairAllOf(mech, false);
                    if (repairSound != null) { repairSound.Start(); }
                    ClearSelection();
                    ShowParts();
                    Draw();
                }
                else
                { ShellDialog.ShowMessage(
                    "Insufficient funds|for complete repair!#Ok"); }
                break;
            case 5: // Clear All
                if (mech.Repaired)
                {
                    reset = true;
                    ShellVideo.SetFrame(clear, (int)ButtonState.Lit);
                    if (click != null) { click.Start(); }
                    ShellDialog.ShowMessage("Clear all Repairs?#Yes|No",
                        answer =>
                        {
                            // Only "Yes" (0) clears the repairs.
                            if (answer != 0) { return; }
                            Revert();
                            ClearSelection();
                            ShowParts();
                            Draw();
                        });
                }
                break;
            case 6: // Repair Item
                reset = true;
                ShellVideo.SetFrame(repairItem, (int)ButtonState.Lit);
                if (click != null) { click.Start(); }
                RepairSelected();
                ClearSelection();
                ShowParts();
                Draw();
                break;
            default:
                if (button >= 8 && button <= 15)
                {
                    // The hotspot number minus 8 indexes HotspotLocations. ShowLocation then
                    // redraws only if the location changed.
                    mech.Variant.SelectedLocation =
                        HotspotLocations[button - 8];
                    ShowLocation();
                }
                break;
        }
    }

    protected override void OnClose()
    {
        MercsFunds.Clear(texts);
    }
}
