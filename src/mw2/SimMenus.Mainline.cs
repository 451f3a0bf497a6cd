/*
 * Runs the simulator's in-cockpit menus. FirstMenu builds menu definitions from page and row
 * tables into an eleven-entry table, lays each out on screen and creates one slot per openable
 * menu id. Callers request menus open or closed by id. Each frame UpdateMenuKey turns keyboard or
 * mapped input into a single menu key code held in shared state, and Draw then reconciles slot
 * requests and runs the top page of the first open menu. Rows draw themselves through ItemRun
 * delegates that read that key code and the page state to preview, apply or restore values; only
 * one menu is open at a time, and Paused reports it.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public static partial class SimMenus
{
    /// <summary>
    /// Indexed by menu id. The builders fill entries 1, 3, 4, 5, 7 and 8, FirstMenu clears any
    /// entry whose page initializers fail, and ActivateMenu reads only ids 1 to 10.
    /// </summary>
    static readonly Definition[] s_definitions = new Definition[11];
    /// <summary>
    /// Slots in the order FirstMenu adds them. UpdateMenus scans in this order and runs only the
    /// first open slot. FreeMenus empties the list, so every id lookup fails until FirstMenu runs
    /// again.
    /// </summary>
    static readonly System.Collections.Generic.List<Slot> s_slots = new System.Collections.Generic.List<Slot>();
    /// <summary>
    /// Incremented by ActivateMenu, decremented by DeactivateMenu and forced to zero by FreeMenus.
    /// RequestMenu refuses while it is nonzero, and Paused reports it.
    /// </summary>
    static int s_openMenuCount;
    /// <summary>
    /// The single menu key code for this frame: a KeyCode value for Escape, Tab, Return, Space or a
    /// digit, 198 to 201 for the arrows, 521 for Shift+Tab, or 0. Row handlers compare it with
    /// Alpha1 plus their own row index to detect that row's number key.
    /// </summary>
    static int s_menuKey;
    /// <summary>
    /// RealTicks value at which the mapped-action repeat delay began. It is reset when a menu opens
    /// and after every menu key.
    /// </summary>
    static int s_repeatStart;
    /// <summary>
    /// Physical keys that produced a menu key. Each stays here until released, so other input code
    /// can ask KeyTaken and ignore it.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<Key> s_takenKeys =
        new System.Collections.Generic.HashSet<Key>();
    /// <summary>
    /// Set only while Draw runs. Row handlers draw their values through it, so UpdateMenus has to
    /// be reached through Draw rather than called directly.
    /// </summary>
    static ICockpitSurface CurrentHud;
    /// <summary>
    /// Two-entry choice lists indexed by a setting's value: 0 shows Off or Low, and 1 shows On or
    /// High.
    /// </summary>
    static readonly string[] OffOn = new string[] { "Off", "On" };
    static readonly string[] LowHigh = new string[] { "Low", "High" };
    const string EscToExit = "(Esc to exit)";
    /// <summary>
    /// Used both on type-2 accept rows, where Return accepts the page, and on type-1 confirmation
    /// rows, where Return is handled by the row's own action.
    /// </summary>
    const string AcceptText = "Accept (Esc to cancel)";

    /// <summary>
    /// HUD art ids for slider parts. RunMenuSlider reads positions 0, 2, 4 and 6 as left end, face,
    /// right end and pick.
    /// </summary>
    static readonly int[] SliderShapes = new int[]
    {
        67, 0,
        64, 0,
        70, 0,
        82, 0,
    };

    /// <summary>
    /// Last order given per command point, as an index into OrderTexts; entry 0 is the whole star.
    /// The 7s show No Cmd, and FirstMenu restores these same values on every rebuild.
    /// </summary>
    static readonly int[] s_lanceOrders = new int[] { 7, 7, 7, 7, 7, 0, 0, 0 };

    /// <summary>
    /// Indexed by the team formation value. The six selectable formations are rows 1 to 6 of the
    /// CHANGE FORMATION page; the last entry appears only through the status row.
    /// </summary>
    static readonly string[] FormationTexts = new string[]
    {
        "Echelon Left",
        "Echelon Right",
        "Line Abreast",
        "Line Astern",
        "V Form",
        "Wedge",
        "No Formation",
    };

    /// <summary>
    /// Indexed by s_lanceOrders. SelectFormation stores 0 and the order handlers store 1 to 6,
    /// matching these texts.
    /// </summary>
    static readonly string[] OrderTexts = new string[]
    {
        "Change Formation",
        "Engage at Will",
        "Attack",
        "Join Formation",
        "Defend",
        "Disengage",
        "Shutdown",
        "No Cmd",
    };

    /// <summary>
    /// Indexed by GetSlotAiState, which adds one to the AI state so that entry 0 covers a missing
    /// mate; for example, state 12 reads as Destroyed. The trailing space separates the goal-name
    /// suffix that RunMenuStatus appends.
    /// </summary>
    static readonly string[] AiStateTexts = new string[]
    {
        "None ",
        "Idle ",
        "Avoiding ",
        "Targeting ",
        "Engaging ",
        "Disengaging ",
        "In Formation ",
        "Reconning ",
        "Defending ",
        "En Route ",
        "Disengaging ",
        "Silent ",
        "Shutdown ",
        "Destroyed ",
    };

    static int RealTicks
    {
        // At 181 ticks per second, the 90- and 45-tick repeat delays in UpdateMenuKey come to
        // about half and a quarter of a second. Unscaled time is unaffected by Time.timeScale.
        get { return (int)(Time.unscaledTimeAsDouble * 181d); }
    }

    public static bool Paused
    {
        // True from ActivateMenu until the matching DeactivateMenu or FreeMenus, whether or not
        // that menu takes over gameplay input.
        get { return s_openMenuCount > 0; }
    }

    //----------------------------------------------------------------
    //    ResetStatics
    //
    // Clears the live menu slots when Unity registers its subsystems.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region ResetStatics

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Slots are created only by FirstMenu, so after this runs every menu request fails until
        // FirstMenu is called.
        FreeMenus();
    }

    #endregion
    //----------------------------------------------------------------
    //    FirstMenu
    //
    // Rebuilds every menu definition, lays each one out and runs the
    // initializers of its root page and the root's sub-pages.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region FirstMenu

    public static void FirstMenu()
    {
        // Deactivating first restores gameplay input if a takeover menu was open, before its
        // definition is discarded.
        FreeMenus();
        // After clearing, any id no builder fills stays null and cannot be opened.
        System.Array.Clear(s_definitions, 0, s_definitions.Length);
        // Same starting orders as the field initializer: every point shows No Cmd until an order
        // is given.
        System.Array.Copy(new[] { 0x07, 0x07, 0x07, 0x07, 0x07, 0x00, 0x00, 0x00 },
                          s_lanceOrders,
                          8);
        // Each builder writes only its own definition ids and reads no other builder's entries, so
        // their order does not matter.
        BuildCommandMenus();
        BuildMainMenus();
        BuildDorcsMenu();
        // Ids 0 to 10 cover the whole table; null entries are skipped.
        for (int menuIndex = 0; menuIndex <= 10; menuIndex++)
        {
            Definition menu = s_definitions[menuIndex];
            if (menu == null)
            {
                continue;
            }

            bool menuResident = false;
            // LayoutMenu converts Target, BackgroundTarget and the column fractions to screen and
            // frame coordinates in place, which is only correct once. The definitions were rebuilt
            // just above, so each is converted exactly once here.
            LayoutMenu(menu);
            Page root = menu.RootPage;
            if (root != null)
            {
                menuResident = true;
                if (root.Init != null)
                {
                    // Every initializer has to return true for the menu to stay; one false clears
                    // menuResident through the &=.
                    menuResident &= root.Init(menu, root);
                }

                // Only the root's direct sub-pages are initialized. A page shared between menus,
                // such as COMMAND POINT 2, which is both a Command Computer sub-page and menu 7's
                // root, has its Init run once for each.
                for (int itemIndex = 0; itemIndex < root.ItemCount; itemIndex++)
                {
                    // A row with no sub-page, or a null row, yields null and is skipped.
                    Page child = root.Items[itemIndex]?.Subpage;
                    if (child != null && child.Init != null)
                    {
                        menuResident &= child.Init(menu, child);
                    }
                }
            }

            // A definition whose initializer fails must not advertise itself as
            // openable.
            if (!menuResident)
            {
                // ActivateMenu then finds null for this id and the slot stays closed.
                s_definitions[menuIndex] = null;
            }
        }

        // Slot order: Main Menu, Systems Status, Command Computer, the two
        // command-point menus, Dorcs.
        int[] slotOrder = new[] { 4, 5, 1, 7, 8, 3 };
        // A slot is added for every listed id even if its definition was just cleared; such a slot
        // simply fails to activate. When two slots are requested open in the same frame, the one
        // earlier in this list wins.
        for (int i = 0; i < slotOrder.Length; i++)
        {
            s_slots.Add(new Slot { Id = slotOrder[i] });
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    FreeMenus
    //
    // Discards the menu slots so a rebuild cannot leave an open menu reading
    // stale pages.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region FreeMenus

    public static void FreeMenus()
    {
        // DeactivateMenu decrements the open count once per slot holding a definition; the count
        // is zeroed below anyway.
        for (int i = 0; i < s_slots.Count; i++)
        {
            Slot slot = s_slots[i];
            if (slot.Definition != null)
            {
                // Restores gameplay input for a takeover menu before its slot is dropped.
                DeactivateMenu(slot);
            }
        }

        // From here on FindMenuSlot returns null, so RequestMenu and ToggleMenu fail until
        // FirstMenu runs.
        s_slots.Clear();
        // A rebuild must not leave a stale open-count holding the pause
        // switch.
        s_openMenuCount = 0;
    }

    #endregion
    //----------------------------------------------------------------
    //    FindMenuSlot
    //
    // Finds the slot that holds the menu with the given id.
    //
    //  Inputs:         p_id
    //  Outputs:        returns  --
    //----------------------------------------------------------------
    #region FindMenuSlot

    static Slot FindMenuSlot(int p_id)
    {
        // Linear search over at most six slots. It returns null for an id with no slot, which
        // callers treat as a refused or ignored request.
        return s_slots.Find(s => s.Id == p_id);
    }

    #endregion
    //----------------------------------------------------------------
    //    RequestMenu
    //
    // Requests a menu open by its id.
    //
    //  Inputs:         p_id
    //  Outputs:        returns bool
    //----------------------------------------------------------------
    #region RequestMenu

    public static bool RequestMenu(int p_id)
    {
        // Only one menu may be open at a time, so a second open is refused
        // rather than stacked.
        if (s_openMenuCount != 0)
        {
            return false;
        }

        Slot slot = FindMenuSlot(p_id);
        if (slot == null)
        {
            return false;
        }

        // This only marks the request; ActivateMenu runs on the next UpdateMenus pass. Until then
        // the menu does not count as open, so another RequestMenu still succeeds.
        slot.Requested = 1;
        return true;
    }

    #endregion
    //----------------------------------------------------------------
    //    ToggleMenu
    //
    // Opens a closed menu; an open one is requested closed.  Only one menu is
    // open at a time, so switching menus must close the open one first.
    //
    //  Inputs:         p_id
    //  Outputs:        returns bool
    //----------------------------------------------------------------
    #region ToggleMenu

    public static bool ToggleMenu(int p_id)
    {
        // State 0 (closed, or an unknown id) requests an open and returns true. State 1 requests a
        // close and returns false. Any other value returns false. The true result reports the
        // direction only, since RequestMenu may still refuse while another menu is open.
        switch (GetMenuSlotState(p_id))
        {
            case 0:
                RequestMenu(p_id);
                return true;
            case 1:
                RequestMenuClose(p_id);
                return false;

            default: return false;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    RequestMenuClose
    //
    // Requests a menu closed by its id.
    //
    //  Inputs:         p_id
    //  Outputs:        none
    //----------------------------------------------------------------
    #region RequestMenuClose

    public static void RequestMenuClose(int p_id)
    {
        Slot slot = FindMenuSlot(p_id);
        if (slot != null)
        {
            // Only sets the request; DeactivateMenu runs on the next UpdateMenus pass. An unknown
            // id is ignored.
            slot.Requested = 0;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    GetMenuSlotState
    //
    // Exposes open-menu state by menu id.
    //
    //  Inputs:         p_id
    //  Outputs:        returns int
    //----------------------------------------------------------------
    #region GetMenuSlotState

    public static int GetMenuSlotState(int p_id)
    {
        Slot slot = FindMenuSlot(p_id);
        // Returns 0 for an unknown id, the same as a closed menu. It returns 1 only after
        // UpdateMenus has activated the slot.
        return slot == null ? 0 : slot.State;
    }

    #endregion

    static Definition GetOpenMenu()
    {
        // Slot states are set only by UpdateMenus, so a menu that has just been requested is not
        // found until it has been activated.
        Slot slot = s_slots.Find(s => s.State == 1);
        return slot != null ? slot.Definition : null;
    }

    /// <summary>
    /// Unlike Paused, this checks slot states rather than the open count; both become true in the
    /// same UpdateMenus pass.
    /// </summary>
    public static bool AnyMenuOpen => GetOpenMenu() != null;

    //----------------------------------------------------------------
    //    CloseInGameMenus
    //
    // Requests the in-game menus closed.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region CloseInGameMenus

    public static void CloseInGameMenus()
    {
        // An id without a slot is ignored by RequestMenuClose. The Command Computer (1) and the
        // Dorcs menu (3) are not in this list.
        int[] ids = { 6, 2, 4, 7, 8, 5 };
        for (int i = 0; i < ids.Length; i++)
        {
            RequestMenuClose(ids[i]);
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    KeyTaken
    //
    // A key a menu consumed is reported as taken until the physical key is
    // released.
    //
    //  Inputs:         p_control
    //  Outputs:        returns bool
    //----------------------------------------------------------------
    #region KeyTaken

    public static bool KeyTaken(InputControl p_control)
    {
        // Only keyboard keys can be taken; any other control type gives false.
        return p_control is KeyControl key && KeyTaken(key.keyCode);
    }

    public static bool KeyTaken(Key p_key)
    {
        // A key stays in the set from the frame UpdateMenuKey consumes it until the first
        // UpdateMenuKey call that sees it released.
        return s_takenKeys.Contains(p_key);
    }

    #endregion
    //----------------------------------------------------------------
    //    LayoutMenu
    //
    // Converts one menu's fractional placement into screen panes and frame
    // coordinates for its title, cursor, items and controls.
    //----------------------------------------------------------------
    #region LayoutMenu

    static void LayoutMenu(Definition p_menu)
    {
        // -1 means no backdrop, and the scaling step is skipped.
        HudArt.Shape background = p_menu.BackgroundId != -1
            ? HudArt.Shape11(p_menu.BackgroundId + HudArt.ArtResolution)
            : null;
        int lineStep;

        if (background != null)
        {
            // Scale the backdrop's target about its centre by the ratio of its
            // art size to the target.
            int bounds = ShapeBounds(background, 0);
            // This runs while BackgroundTarget still holds 65536-based fractions. The art width
            // (high half of the bounds), taken as a share of the screen width, is divided by the
            // target's width share. For example, 320 pixels on a 640-wide screen is 0.5, and with
            // a full-width 0..65536 target the scale is about 0.5, halving the target about its
            // centre.
            int scaleX = Fixed.Div16(Fixed.Div16(bounds >> 16, Fixed.ScreenWidthMinus1 + 1),
                                     p_menu.BackgroundTarget.X1 - p_menu.BackgroundTarget.X0 + 1);
            // The same for height, using the low half of the bounds.
            int scaleY = Fixed.Div16(Fixed.Div16(bounds & 0xFFFF, Fixed.ScreenHeightMinus1 + 1),
                                     p_menu.BackgroundTarget.Y1 - p_menu.BackgroundTarget.Y0 + 1);
            p_menu.BackgroundTarget = ScaleRectAboutCenter(p_menu.BackgroundTarget, scaleX, scaleY);
        }
        // One menu line is the pane height divided by the control rows plus
        // two title rows.
        lineStep = Fixed.Div16(1L, p_menu.LineCount + 2);
        // 131072 is 2.0 in 16.16, so this is half a line step, the title's vertical offset. The
        // cursor, item and control columns start two line steps down, below the title and its
        // rule.
        int lto42 = Fixed.Div16(lineStep, 131072L);
        // From here on Target and BackgroundTarget hold screen coordinates, which is why
        // LayoutMenu must run only once per definition.
        p_menu.Target = Fixed.FractionToScreen(p_menu.Target);
        // TextOriginY, computed next from a point one line step down, becomes the row pitch that
        // RunMenuItems adds between rows. TitleX, CursorX, ItemX and ControlX change from pane
        // fractions to frame coordinates in the same way.
        p_menu.BackgroundTarget = Fixed.FractionToScreen(p_menu.BackgroundTarget);
        (p_menu.TextOriginX, p_menu.TextOriginY) = Fixed.PointToFrame(p_menu.Target,
                                                                      0,
                                                                      lineStep);
        (p_menu.TitleX, p_menu.TitleY) = Fixed.PointToFrame(p_menu.Target,
                                                            p_menu.TitleX,
                                                            lto42);
        (p_menu.CursorX, p_menu.CursorY) = Fixed.PointToFrame(p_menu.Target,
                                                              p_menu.CursorX,
                                                              lineStep + lineStep);
        (p_menu.ItemX, p_menu.ItemY) = Fixed.PointToFrame(p_menu.Target,
                                                          p_menu.ItemX,
                                                          lineStep + lineStep);
        (p_menu.ControlX, p_menu.ControlY) = Fixed.PointToFrame(p_menu.Target,
                                                                p_menu.ControlX,
                                                                lineStep + lineStep);
        // Flag 16 slides the backdrop sideways so its left edge meets the pane's, keeping its
        // width. For example, a backdrop X0 of 10 and a pane X0 of 100 give a delta of -90, which
        // moves X0 to 100 and X1 right by 90.
        if ((p_menu.Flags & 16) != 0)
        {
            int delta = p_menu.BackgroundTarget.X0 - p_menu.Target.X0;
            p_menu.BackgroundTarget.X0 -= delta;
            p_menu.BackgroundTarget.X1 -= delta;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    ShapeBounds
    //
    // Reads the packed 16.16 bounds of one frame of a HUD shape: the frame's
    // table entry holds the offset of its bounds word.
    //
    //  Inputs:         p_shape
    //                  p_frame
    //  Outputs:        returns int   the packed 16.16 bounds vector
    //----------------------------------------------------------------
    #region ShapeBounds

    static int ShapeBounds(HudArt.Shape p_shape, int p_frame)
    {
        byte[] data = p_shape.Data;
        const int HudShapeHeaderBytes = 8;
        const int HudFrameTableEntryBytes = 8;
        // Frame n's table entry starts 8 + 8n bytes into the data, and its first four bytes hold
        // the offset of the bounds word. For example, frame 1 reads its offset at byte 16.
        int entry = HudShapeHeaderBytes + p_frame * HudFrameTableEntryBytes;

        // A truncated table, or an offset outside the data, returns 0, which callers then use as
        // zero width and height.
        if (entry + 4 > data.Length)
        {
            return 0;
        }

        int frame = System.BitConverter.ToInt32(data, entry);
        // Callers use the high 16 bits as the width and the low 16 bits as the height.
        return frame >= 0 && frame + 4 <= data.Length
            ? System.BitConverter.ToInt32(data, frame)
            : 0;
    }

    #endregion
    //----------------------------------------------------------------
    //    ScaleRectAboutCenter
    //
    // Grows or shrinks a pane's edges about its own centre by the given
    // 16.16 factors.
    //
    //  Inputs:         p_src
    //                  p_scaleX
    //                  p_scaleY
    //  Outputs:        returns Pane
    //----------------------------------------------------------------
    #region ScaleRectAboutCenter

    static Pane ScaleRectAboutCenter(Pane p_src, int p_scaleX, int p_scaleY)
    {
        // Shift binds looser than + and -, so this is (X1 - X0 + 1) >> 1, half the inclusive
        // width. For example, 0..65536 gives a centre of 32768, and a 0.5 scale moves the edges to
        // 16384 and 49152.
        int centerStep = p_src.X1 - p_src.X0 + 1 >> 1;
        int centerX = centerStep + p_src.X0;
        int centerHeightStep = p_src.Y1 - p_src.Y0 + 1 >> 1;
        int centerY = centerHeightStep + p_src.Y0;

        // Each edge's offset from the centre is scaled in 16.16 and then moved back, so a factor
        // of 65536 leaves the pane unchanged.
        return new Pane(Fixed.Mul16(p_src.X0 - centerX, p_scaleX) + centerX,
                Fixed.Mul16(p_src.Y0 - centerY, p_scaleY) + centerY,
                Fixed.Mul16(p_src.X1 - centerX, p_scaleX) + centerX,
                Fixed.Mul16(p_src.Y1 - centerY, p_scaleY) + centerY);
    }

    #endregion
    //----------------------------------------------------------------
    //    ActivateMenu
    //
    // Opens a slot's menu on its root page and counts it as open; a menu
    // with flag 1 also suspends gameplay input.
    //
    //  Inputs:         p_slot
    //  Outputs:        returns bool
    //----------------------------------------------------------------
    #region ActivateMenu

    static bool ActivateMenu(Slot p_slot)
    {
        // Starting the repeat delay here means a mapped action already held when the menu opens
        // waits 90 or 45 ticks before it acts.
        s_repeatStart = RealTicks;
        // Ids outside 1..10, and ids whose definition was cleared, give null, and the slot then
        // holds no definition.
        Definition menu = p_slot.Id >= 1 &&
                          p_slot.Id <= 10
            ? s_definitions[p_slot.Id]
            : null;
        p_slot.Definition = menu;
        if (menu == null)
        {
            return false;
        }

        // Opening always starts at the root page, discarding any pages left on the stack.
        menu.PageDepth = 0;
        PushMenuPage(menu, menu.RootPage);
        s_openMenuCount++;
        // Flag-1 menus also receive arrow, Tab, Return, Space and mapped-action input from
        // UpdateMenuKey.
        if ((menu.Flags & 1) != 0)
        {
            InputMap.GameplayInputEnabled = false;
        }

        return true;
    }

    #endregion
    //----------------------------------------------------------------
    //    DeactivateMenu
    //
    //  Inputs:         p_slot
    //  Outputs:        none
    //----------------------------------------------------------------
    #region DeactivateMenu

    static void DeactivateMenu(Slot p_slot)
    {
        Definition menu = p_slot.Definition;
        // Gameplay input comes back only for a flag-1 menu, mirroring ActivateMenu. Clearing the
        // definition marks the slot as inactive for FreeMenus.
        if (menu != null && (menu.Flags & 1) != 0)
        {
            InputMap.GameplayInputEnabled = true;
        }

        p_slot.Definition = null;
        // Paired with the increment in ActivateMenu; once the count reaches zero, RequestMenu
        // accepts opens again.
        s_openMenuCount--;
    }

    #endregion
    //----------------------------------------------------------------
    //    UpdateMenuKey
    //
    // Turns this frame's keyboard press, or the mapped menu actions with
    // their repeat delays, into one menu key code.  Codes 198..201 are up,
    // down, right and left; 521 is Shift+Tab.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region UpdateMenuKey

    public static void UpdateMenuKey()
    {
        // Cleared first so no code from a previous frame carries over, even when no menu is open.
        s_menuKey = 0;
        Keyboard keyboard = CheatCodes.GameKeyboard;
        if (keyboard != null)
        {
            // Pruning runs every frame, even with no menu open, so a consumed key leaves KeyTaken
            // as soon as it is let go.
            s_takenKeys.RemoveWhere(k => !keyboard[k].isPressed);
        }

        Definition openMenu = GetOpenMenu();
        // With no open menu or no keyboard, no key code is produced; taken keys were still pruned
        // above.
        if (openMenu == null || keyboard == null)
        {
            return;
        }

        int flags = openMenu.Flags;
        int key = 0;
        Key heldKey = Key.None;

        // Escape wins over any other key pressed in the same frame, and is read for every menu
        // whatever its flags.
        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            key = (int)KeyCode.Escape;
            heldKey = Key.Escape;
        }
        else
        {
            // Stops at the first digit pressed, scanning 0 to 9 and checking the main row before
            // the keypad. The Input System orders Digit1 to Digit9 before Digit0, so 0 is mapped
            // separately, while Numpad0 to Numpad9 run in order. Either row yields the same Alpha
            // code.
            for (int i = 0; i <= 9 && key == 0; i++)
            {
                Key main = i == 0 ? Key.Digit0 : Key.Digit1 + (i - 1);
                Key numpad = Key.Numpad0 + i;
                if (keyboard[main].wasPressedThisFrame)
                {
                    heldKey = main;
                }
                else if (keyboard[numpad].wasPressedThisFrame)
                {
                    heldKey = numpad;
                }
                else
                {
                    continue;
                }

                key = (int)KeyCode.Alpha0 + i;
            }
        }

        // Only flag-1 menus read navigation keys, and the first pressed key in this list wins. Tab
        // with Shift held gives 521, which ApplyMenuKey treats as a move up.
        if (key == 0 && (flags & 1) != 0)
        {
            bool shift = keyboard.shiftKey.isPressed;
            (Key Physical, int Code)[] fallbacks =
            {
                (Key.Tab, shift ? 521 : (int)KeyCode.Tab),
                (Key.Enter, (int)KeyCode.Return),
                (Key.Space, (int)KeyCode.Space),
                (Key.UpArrow, 198),
                (Key.DownArrow, 199),
                (Key.RightArrow, 200),
                (Key.LeftArrow, 201),
            };
            for (int i = 0; i < fallbacks.Length; i++)
            {
                Key physical = fallbacks[i].Physical;
                int code = fallbacks[i].Code;
                if (keyboard[physical].wasPressedThisFrame)
                {
                    heldKey = physical;
                    key = code;
                    break;
                }
            }
        }

        // Only physical key presses are recorded as taken; the mapped actions below are not.
        if (key != 0)
        {
            s_menuKey = key;
            s_takenKeys.Add(heldKey);
        }
        else if ((flags & 1) != 0)
        {
            // Mapped actions are consulted only when no key was pressed this frame. Enter beats
            // abort, and neither waits for the repeat delay.
            if (InputMap.Get("menu_enter") != 0)
            {
                s_menuKey = (int)KeyCode.Return;
            }
            else if (InputMap.Get("menu_abort") != 0)
            {
                s_menuKey = (int)KeyCode.Escape;
            }

            // Ticks since the menu opened or since the last menu key. Movement actions wait 90
            // ticks and value actions 45, so holding the item action steps the selection about
            // every half second.
            int hold = RealTicks - s_repeatStart;
            if (s_menuKey == 0 && hold > 90)
            {
                // Negative moves the selection up (198) and positive moves it down (199).
                int item = InputMap.Get("menu_item");
                if (item < 0)
                {
                    s_menuKey = 198;
                }
                else if (item > 0)
                {
                    s_menuKey = 199;
                }
            }
            if (s_menuKey == 0 && hold > 45)
            {
                // Negative maps to 201, which sliders and choices treat as a decrease. Positive
                // maps to Space rather than 200; both raise the value in those handlers.
                int value = InputMap.Get("menu_value");
                if (value < 0)
                {
                    s_menuKey = 201;
                }
                else if (value > 0)
                {
                    s_menuKey = (int)KeyCode.Space;
                }
            }
        }

        // Restart the repeat delay after any menu key so one press acts once.
        if (s_menuKey != 0 && (flags & 1) != 0)
        {
            s_repeatStart = RealTicks;
            // Written after every menu key of a flag-1 menu, keyboard keys included, not only
            // after a mapped action.
            InputMap.Set("menu_item_reset", 1);
            InputMap.Set("menu_value_reset", 1);
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    UpdateMenus
    //
    // Applies requested open/close changes to each slot in order and draws
    // the first open menu; a menu whose last page closed is requested closed.
    //
    //  Inputs:         p_hud
    //  Outputs:        none
    //----------------------------------------------------------------
    #region UpdateMenus

    public static void UpdateMenus(ICockpitSurface p_hud)
    {
        // At most one menu draws per frame; the loop reconciles each slot's
        // requested/current state until it reaches the first open one.
        for (int i = 0; i < s_slots.Count; i++)
        {
            Slot slot = s_slots[i];
            int state = slot.State;
            int requested = slot.Requested;

            // A slot is reconciled only when its request differs from its state. If ActivateMenu
            // fails, the state stays 0 while the request stays 1, so activation is tried again on
            // each pass.
            if (state != requested)
            {
                if (requested == 1)
                {
                    if (ActivateMenu(slot))
                    {
                        state = 1;
                    }
                }
                else if (requested == 0)
                {
                    // Requested 0 with state 1 closes the menu and restores input for a flag-1
                    // menu.
                    DeactivateMenu(slot);
                    state = 0;
                }
            }

            slot.State = state;
            slot.Requested = requested;

            // The first open slot draws and the loop stops, so slots after it are not reconciled
            // this frame; their requests wait until it closes.
            if (state == 1)
            {
                // False means the root page was popped, or the menu was null. The slot then asks
                // to close, and DeactivateMenu runs on the next pass.
                if (!DrawAndRunMenu(p_hud, slot.Definition))
                {
                    slot.Requested = 0;
                    return;
                }
                break;
            }
        }
    }

    static bool DrawAndRunMenu(ICockpitSurface p_hud, Definition p_menu)
    {
        if (p_menu == null)
        {
            return false;
        }
        int flags = p_menu.Flags;

        // Flag 32 wipes the pane to colour 0 before the backdrop and rows are drawn over it.
        if ((flags & 32) != 0)
        {
            p_hud.Wipe(p_menu.Target, 0);
        }

        HudArt.Shape background = p_menu.BackgroundId != -1
            ? HudArt.Shape11(p_menu.BackgroundId + HudArt.ArtResolution)
            : null;
        if (background != null)
        {
            // The backdrop is drawn into its own rectangle, which LayoutMenu may have scaled and
            // shifted separately from the pane.
            p_hud.Shape(p_menu.BackgroundTarget, background, 0, 0, 0, -1);
        }
        if ((flags & 4) != 0)
        {
            Outline(p_hud, p_menu.Target, 1);
        }

        RunMenuItems(p_hud, p_menu);
        // A depth of zero means the root page itself was accepted or cancelled this frame.
        return p_menu.PageDepth != 0;
    }

    #endregion
    //----------------------------------------------------------------
    //    Outline
    //
    //  Inputs:         p_hud
    //                  p_target
    //                  p_color
    //  Outputs:        none
    //----------------------------------------------------------------
    #region Outline

    static void Outline(ICockpitSurface p_hud, Pane p_target, int p_color)
    {
        // The lines use pane-relative coordinates and run clockwise from the top-left corner
        // around the pane's edges.
        int width = p_target.X1 - p_target.X0;
        int height = p_target.Y1 - p_target.Y0;

        p_hud.Line(p_target, 0, 0, width, 0, p_color);
        p_hud.Line(p_target, width, 0, width, height, p_color);
        p_hud.Line(p_target, width, height, 0, height, p_color);
        p_hud.Line(p_target, 0, height, 0, 0, p_color);
    }

    #endregion
    //----------------------------------------------------------------
    //    ApplyMenuKey
    //
    // Default menu key mapper: Tab/down and Shift+Tab/up move the selection,
    // Return acts on the selected row by its type and Escape cancels.
    //
    //  Inputs:         p_key
    //                  p_itemType
    //                  p_action
    //                  p_move
    //  Outputs:        none (pass-by-ref writes)
    //----------------------------------------------------------------
    #region ApplyMenuKey

    static void ApplyMenuKey(int p_key, int p_itemType, ref int p_action, ref int p_move)
    {
        // p_action is the page's State, so writing 3, 4 or 5 schedules opening a sub-page,
        // accepting or cancelling for the end of RunMenuItems. Keys with no case here, such as
        // Space and left/right, change nothing and are read by the row handlers instead.
        switch (p_key)
        {
            case (int)KeyCode.Tab:
            case 199:
                p_move = +1;
                break;

            case 198:
            case 521:
                p_move = -1;
                break;

            case (int)KeyCode.Return:
                // Return on types 1, 3 and 4 leaves the state alone, so those rows act only
                // through their own handlers.
                switch (p_itemType)
                {
                    case 0:
                        p_action = 3;
                        break;

                    case 2:
                        p_action = 4;
                        break;

                    // Return on a type-5 row closes the page like Escape; the row's own Set runs
                    // only on its number key.
                    case 5:
                    case 6:
                        p_action = 5;
                        break;
                }
                break;

            // Escape cancels whatever row is selected, giving each control its Cancel call before
            // the page pops.
            case (int)KeyCode.Escape:
                p_action = 5;
                break;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    RunMenuItems
    //
    // Draws and executes one open menu page: number keys and movement, the
    // title with its rule, numbered rows, their controls, and the page
    // open/close transitions.
    //
    //  Inputs:         p_hud
    //                  p_menu
    //  Outputs:        none
    //----------------------------------------------------------------
    #region RunMenuItems

    static void RunMenuItems(ICockpitSurface p_hud, Definition p_menu)
    {
        int move = 0;
        int key = 0;
        bool manualMove = false;
        // A missing font or an empty page stack draws nothing and leaves the page state unchanged.
        VfxFont font = HudArt.FontOf(p_menu.FontId + HudArt.ArtResolution);
        if (font == null)
        {
            return;
        }
        Page page = PeekMenuPage(p_menu);
        if (page == null)
        {
            return;
        }

        Pane target = p_menu.Target;
        int selected = page.Selected;
        int returnIndex = -1;

        // One pass finds the page's return row and its last unnumbered text
        // row; number keys beyond that row skip over it.
        int manualItem = 16;

        for (int i = 0; i < page.ItemCount; i++)
        {
            // The last type 2 or 6 row is the return row: number key 0 selects it, and it is drawn
            // on the last line.
            if (page.Items[i].Type == 2 || page.Items[i].Type == 6)
            {
                returnIndex = i;
            }

            // manualItem ends as the index of the last type-3 row, or 16 when there is none, which
            // no digit can exceed.
            if (page.Items[i].Type == 3)
            {
                manualItem = i;
                manualMove = true;
            }
        }

        // manualMove lowers the digit range by one only when the page has both a text row and a
        // return row.
        if (returnIndex == -1)
        {
            manualMove = false;
        }

        // State 0 becomes 1 on the page's first drawn frame, when controls initialise and read
        // their values. No key is handled that frame, and the page runs in state 2 from the next
        // frame.
        if (page.State == 0)
        {
            page.State = 1;
        }
        else
        {
            if (page.State == 1)
            {
                page.State = 2;
            }

            if (s_menuKey != 0)
            {
                key = s_menuKey;
                // A digit picks a row and becomes Return on it; the digit matches the number drawn
                // beside that row.
                if (s_menuKey >= (int)KeyCode.Alpha0 && s_menuKey <= (int)KeyCode.Alpha9)
                {
                    int digit = s_menuKey - (int)KeyCode.Alpha0;
                    if (digit == 0)
                    {
                        // Without a return row, digit 0 reaches ApplyMenuKey unchanged and does
                        // nothing.
                        if (returnIndex != -1)
                        {
                            selected = returnIndex;
                            key = (int)KeyCode.Return;
                        }
                    }
                    else if (digit >= 1)
                    {
                        // Digits past the numbered rows are ignored. For example, CHANGE FORMATION
                        // has 8 rows with one text row and a return row, so the limit is 8 - 1 = 7
                        // and keys 1 to 6 are accepted.
                        if (page.ItemCount - (manualMove ? 1 : 0) > digit)
                        {
                            // Digits up to the text row's index select row digit - 1. Past it, the
                            // text row holds an index but no number, so the digit selects row
                            // digit and s_menuKey is bumped by one, keeping each handler's
                            // Alpha1-plus-index check in step. For example, on CHANGE FORMATION
                            // key 1 selects row 1 and s_menuKey becomes Alpha2.
                            if (digit <= manualItem)
                            {
                                selected = digit - 1;
                            }
                            else
                            {
                                selected = digit;
                                s_menuKey++;
                                // Bumping Alpha9 wraps to Alpha0, so the code stays a digit.
                                if (s_menuKey > (int)KeyCode.Alpha9)
                                {
                                    s_menuKey = (int)KeyCode.Alpha0;
                                }
                            }

                            key = (int)KeyCode.Return;
                        }
                    }
                }

                // The selected row's type decides what Return or Escape does; the state written
                // here is acted on after the rows draw.
                ApplyMenuKey(key, page.Items[selected].Type, ref page.State, ref move);
                if (move != 0)
                {
                    // Adding ItemCount keeps the sum non-negative, so moving up from row 0 wraps
                    // to the last row. For example, with 6 rows, row 0 and a move of -1: (6 + 0 -
                    // 1) % 6 = 5.
                    selected = (page.ItemCount + selected + move) % page.ItemCount;
                }
                // The move sound plays for any change of selection, including one made by a digit
                // key.
                if (page.Selected != selected && p_menu.MoveSound != -1)
                {
                    EffectSound.PlayMenuSound(SoundIds.Of(p_menu.MoveSound));
                }
            }
        }

        // With no move this frame, a selection on a text row steps forward past it.
        if (move == 0)
        {
            move = 1;
        }

        // A text row is not left selected; the selection steps once more in the move direction.
        // For example, a freshly pushed abort confirmation page starts on its text row 0, so row 1
        // is selected.
        if (page.Items[selected].Type == 3)
        {
            selected = (page.ItemCount + selected + move) % page.ItemCount;
            // While a digit code is current, it is bumped again to follow the skip, and the key is
            // applied to the row now selected.
            if (s_menuKey >= (int)KeyCode.Alpha0 && s_menuKey <= (int)KeyCode.Alpha9)
            {
                s_menuKey++;
                if (s_menuKey > (int)KeyCode.Alpha9)
                {
                    s_menuKey = (int)KeyCode.Alpha0;
                }
                ApplyMenuKey(key, page.Items[selected].Type, ref page.State, ref move);
                if (move == 0)
                {
                    move = 1;
                }
            }
        }

        page.Selected = selected;

        int[] colors = HudArt.TextColors;
        // Entry 14 of the colour table is overwritten with the menu colour for the title, then per
        // row with the highlight or normal colour, and set back to 14 after the rows.
        colors[14] = p_menu.Color;
        int textX = p_menu.TitleX;
        int textY = p_menu.TitleY;
        if (page.Title != null)
        {
            p_hud.String(target, textX, textY, font, page.Title, colors);
            // With flag 4 the rule under the title spans the pane's width; otherwise it spans the
            // title's own width, summed from each character's width.
            if ((p_menu.Flags & 4) != 0)
            {
                p_hud.Line(target,
                           0,
                           textY + font.Height, target.X1 - target.X0,
                           textY + font.Height,
                           1);
            }
            else
            {
                int ruleWidth = 0;
                string title = page.Title;
                for (int i = 0; i < title.Length; i++)
                {
                    char ch = title[i];
                    ruleWidth += font.CharacterWidth(ch);
                }
                p_hud.Line(target,
                           textX,
                           textY + font.Height, textX + ruleWidth - 1,
                           textY + font.Height,
                           1);
            }
        }

        int itemX = p_menu.ItemX;
        int itemY = p_menu.ItemY;
        int controlX = p_menu.ControlX;
        int controlY = p_menu.ControlY;
        // Centres the cursor shape on the row's text height.
        int cursorY = p_menu.CursorY + (font.Height / 2);
        // Row text starts after room for two digits and a dot, the width of the number column.
        int fontWidthDigits = font.CharacterWidth('0') * 2 + font.CharacterWidth('.');
        int lastValue = 0;
        int manualStep = 0;

        for (int i = 0; i < page.ItemCount; i++)
        {
            colors[14] = selected == i ? p_menu.HighlightColor : p_menu.Color;
            Item item = page.Items[i];

            // Unless flag 8 is set, the return row is placed on the pane's
            // last line.
            if ((p_menu.Flags & 8) == 0 &&
                returnIndex == i)
            {
                // For example, SYSTEMS STATUS has LineCount 6 and its return row at index 4, so
                // that row moves down (6 - 4 - 1) = 1 extra line. On MAIN MENU the return row is
                // already index 5 of 6 and moves 0.
                manualStep += (p_menu.LineCount - i - 1) * p_menu.TextOriginY;
            }
            // manualStep is 0 for the first row and one row pitch after that, plus any return-row
            // gap, so the item, control and cursor positions advance together.
            itemY += manualStep;
            controlY += manualStep;
            cursorY += manualStep;
            manualStep = p_menu.TextOriginY;

            // -1 means no cursor shape. None of the menus built here set one, so only the
            // highlight colour marks the selection.
            HudArt.Shape cursor = p_menu.CursorShapeId != -1
                ? HudArt.Shape11(p_menu.CursorShapeId + HudArt.ArtResolution)
                : null;
            if (selected == i && cursor != null)
            {
                p_hud.Shape(target, cursor, 0, p_menu.CursorX, cursorY, -1);
            }

            // Text rows get no number and do not advance the count. The return row shows 0, and
            // other rows count up from 1, matching the digits accepted above.
            if (item.Type != 3)
            {
                lastValue = (returnIndex == i)
                    ? 0
                    : lastValue + 1;
                p_hud.String(target, itemX, itemY, font, lastValue.ToString(), colors);
            }

            if (item.Text != null)
            {
                p_hud.String(target,
                             itemX + fontWidthDigits,
                             itemY,
                             font,
                             item.Text,
                             colors);
            }

            // Each row's handler draws and runs its control at this row's control position. It
            // sees the page state set above, so an accept or cancel reaches every control on the
            // page in the same frame.
            item.Run?.Invoke(p_menu, item.Control, i, controlX, controlY, page);
        }

        colors[14] = 14;

        // Accept and cancel close the page; opening pushes the selected row's
        // sub-page.
        switch (page.State)
        {
            // Accept and cancel reset the page so it starts at state 0 with row 0 selected the
            // next time it is pushed, then pop it. Popping the root leaves depth 0, which closes
            // the menu.
            case 4:
            case 5:
                page.State = 0;
                page.Selected = 0;
                PopMenuPage(p_menu);
                break;

            // State goes back to 2 so the parent page runs normally once the sub-page pops. A row
            // without a sub-page simply stays selected.
            case 3:
                page.State = 2;
                Page subpage = page.Items[selected].Subpage;
                if (subpage != null)
                {
                    PushMenuPage(p_menu, subpage);
                    if (p_menu.OpenSound != -1)
                    {
                        EffectSound.PlayMenuSound(SoundIds.Of(p_menu.OpenSound));
                    }
                }
                break;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    PeekMenuPage
    //
    //  Inputs:         p_menu
    //  Outputs:        returns Page
    //----------------------------------------------------------------
    #region PeekMenuPage

    static Page PeekMenuPage(Definition p_menu)
    {
        // Null when the stack is empty, which RunMenuItems treats as nothing to draw.
        return p_menu.PageDepth > 0 ? p_menu.PageStack[p_menu.PageDepth - 1] : null;
    }

    #endregion
    //----------------------------------------------------------------
    //    PushMenuPage
    //
    //  Inputs:         p_menu
    //                  p_page
    //  Outputs:        none
    //----------------------------------------------------------------
    #region PushMenuPage

    static void PushMenuPage(Definition p_menu, Page p_page)
    {
        // The stack holds 8 pages; a push beyond that is dropped and the current page stays on
        // top.
        if (p_menu.PageDepth < p_menu.PageStack.Length)
        {
            p_menu.PageStack[p_menu.PageDepth++] = p_page;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    PopMenuPage
    //
    //  Inputs:         p_menu
    //  Outputs:        none
    //----------------------------------------------------------------
    #region PopMenuPage

    static void PopMenuPage(Definition p_menu)
    {
        // Popping an empty stack does nothing.
        if (p_menu.PageDepth > 0)
        {
            p_menu.PageDepth--;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    RunControlState
    //
    // Applies the page state to a control: on the page's first frame the
    // control is initialised and read, on accept its value is set and on
    // cancel it is restored.
    //
    //  Inputs:         p_control
    //                  p_page
    //                  p_value
    //  Outputs:        returns bool    true when draw/run should continue
    //----------------------------------------------------------------
    #region RunControlState

    static bool RunControlState(Control p_control, Page p_page, ref int p_value)
    {
        switch (p_page.State)
        {
            // State 1 is the page's first drawn frame: the control's value is seeded from its
            // getter, or 0 if it has none.
            case 1:
                p_control.Init?.Invoke(p_page, p_control);
                p_control.Value = p_control.Get != null ? p_control.Get(p_control.Arg) : 0;
                p_value = p_control.Value;
                break;
            // On accept every control on the page commits its current value; returning false keeps
            // the caller from previewing on this frame.
            case 4:
                p_control.Set?.Invoke(p_control.Arg, p_value);
                return false;
            // Cancel lets the control restore a setting that previews may have changed.
            case 5:
                p_control.Cancel?.Invoke(p_control.Arg);
                return false;
        }

        return true;
    }

    #endregion
    //----------------------------------------------------------------
    //    RunMenuStatus
    //
    //  Inputs:         p_menu
    //                  p_control
    //                  p_index
    //                  p_x
    //                  p_y
    //                  p_page
    //  Outputs:        none
    //----------------------------------------------------------------
    #region RunMenuStatus

    static void RunMenuStatus(
        Definition p_menu,
        Control p_control,
        int p_index,
        int p_x,
        int p_y,
        Page p_page)
    {
        // A control without a choice list draws nothing here; the row's own text is drawn by
        // RunMenuItems.
        if (p_control?.Data is null)
        {
            return;
        }

        VfxFont font = HudArt.FontOf(p_menu.FontId + HudArt.ArtResolution);
        if (font == null)
        {
            return;
        }
        // True when this row's number key was pressed, after any bump RunMenuItems made for a text
        // row. For example, row 2 matches Alpha3.
        bool itemKey = (s_menuKey - (int)KeyCode.Alpha1) == p_index;
        // Flag-1 controls re-read the live value every frame, so the shown status follows changes
        // made elsewhere.
        int value = (p_control.Flags & 1) != 0 && p_control.Get != null
            ? p_control.Get(p_control.Arg)
            : p_control.Value;
        bool select = p_page.Selected == p_index;
        bool runAccept = RunControlState(p_control, p_page, ref value);

        Choices data = p_control.Data;
        int count = data.Count;
        if (count > 0)
        {
            // The double modulo keeps negative and oversized values in range. For example, with 14
            // texts and value -1: (14 - 1) % 14 = 13, then (13 + 14) % 14 = 13.
            value = ((count + value) % count + count) % count;
            string text = data.Texts[value];
            // A suffix, when the choice list has one, follows the text, such as a mate's goal name
            // after its AI state.
            string suffix = data.Suffix?.Invoke(p_menu, p_control, p_index, p_page);
            if (suffix != null)
            {
                text += suffix;
            }
            // Text is cut to 127 characters.
            if (text.Length > 127)
            {
                text = text.Substring(0, 127);
            }

            CurrentHud.String(p_menu.Target, p_x, p_y, font, text, HudArt.TextColors);
        }

        if (select)
        {
            // Only a number key applies a type-5 row; Set receives the wrapped index.
            if (itemKey && p_page.Items[p_index].Type == 5)
            {
                p_control.Set?.Invoke(p_control.Arg, value);
            }
            if (p_control.Preview != null && runAccept)
            {
                p_control.Preview(p_control.Arg, value);
            }
        }

        // The wrapped value is stored, so a control without flag 1 keeps it for the next frame.
        p_control.Value = value;
    }

    #endregion
    //----------------------------------------------------------------
    //    Draw
    //
    // Runs and draws the menus on the given HUD surface.
    //
    //  Inputs:         p_hud
    //  Outputs:        none
    //----------------------------------------------------------------
    #region Draw

    public static void Draw(ICockpitSurface p_hud)
    {
        CurrentHud = p_hud;
        UpdateMenus(p_hud);
        CurrentHud = null;
    }

    #endregion
    //----------------------------------------------------------------
    //    RunMenuSlider
    //
    // Draws and adjusts one graphical slider.
    //
    //  Inputs:         p_menu
    //                  p_control
    //                  p_index
    //                  p_x
    //                  p_y
    //                  p_page
    //  Outputs:        none
    //----------------------------------------------------------------
    #region RunMenuSlider

    static void RunMenuSlider(
        Definition p_menu,
        Control p_control,
        int p_index,
        int p_x,
        int p_y,
        Page p_page)
    {
        if (p_control?.Shapes is null)
        {
            return;
        }

        VfxFont font = HudArt.FontOf(p_menu.FontId + HudArt.ArtResolution);
        if (font == null)
        {
            return;
        }
        int direction = 0;
        bool itemKey = (s_menuKey - (int)KeyCode.Alpha1) == p_index;
        int value = (p_control.Flags & 1) != 0 && p_control.Get != null
            ? p_control.Get(p_control.Arg)
            : p_control.Value;
        bool select = p_page.Selected == p_index;

        // Adjustment happens only in state 2 on the selected row. Space or 200 raises the value by
        // 6554, about a tenth of the 0..65536 range, and 201 lowers it, so ten presses cross the
        // whole range. The row's own number key raises it like Space.
        if (p_page.State == 2 && select)
        {
            switch (s_menuKey)
            {
                case (int)KeyCode.Space:
                case 200:
                    direction = 6554;
                    break;
                case 201:
                    direction = -6554;
                    break;
                default:
                    if (itemKey)
                    {
                        direction = 6554;
                    }
                    break;
            }
        }

        bool runAccept = RunControlState(p_control, p_page, ref value);
        // Shape ids come from the even positions of Shapes. The end caps are optional, but the
        // face and pick are both needed to draw anything.
        HudArt.Shape leftEnd = HudArt.Shape11(p_control.Shapes[0] + HudArt.ArtResolution);
        HudArt.Shape face = HudArt.Shape11(p_control.Shapes[2] + HudArt.ArtResolution);
        HudArt.Shape pick = HudArt.Shape11(p_control.Shapes[6] + HudArt.ArtResolution);
        HudArt.Shape rightEnd = HudArt.Shape11(p_control.Shapes[4] + HudArt.ArtResolution);

        if (face != null && pick != null)
        {
            // The face's width from its bounds is the track length in pixels.
            int lineX = ShapeBounds(face, 0) >> 16;
            // The value is clamped to 0..65536, which is 0.0 to 1.0 in 16.16.
            value += direction;
            if (value < 0)
            {
                value = 0;
            }
            if (value > 65536)
            {
                value = 65536;
            }
            // The pick's offset along the track; for example, value 32768 on a 100-pixel face
            // gives 50 pixels.
            int lineLength = Fixed.Mul16(value, lineX);
            int baseline = p_y + (font.Height / 2);
            int start = p_x;

            if (leftEnd != null)
            {
                CurrentHud.Shape(p_menu.Target, leftEnd, 0, start, baseline, -1);
                // The face starts after the left cap only when that cap exists.
                start += ShapeBounds(leftEnd, 0) >> 16;
            }
            CurrentHud.Shape(p_menu.Target, face, 0, start, baseline, -1);
            if (rightEnd != null)
            {
                CurrentHud.Shape(p_menu.Target,
                                 rightEnd,
                                 0,
                                 start + lineX,
                                 baseline,
                                 -1);
            }

            start += lineLength;
            // Subtracting half the pick's width centres it on the value position.
            start -= (ShapeBounds(pick, 0) >> 16) / 2;
            CurrentHud.Shape(p_menu.Target, pick, 0, start, baseline, -1);

            // A type-4 row commits each step at once and a type-5 row commits on its number key;
            // other types commit only through RunControlState on accept.
            if (select 
                &&
                    ((direction != 0 && p_page.Items[p_index].Type == 4) ||
               
                    (itemKey && p_page.Items[p_index].Type == 5)))
            {
                p_control.Set?.Invoke(p_control.Arg, value);
            }
            // Previews run every frame while the row is selected, except on the accept or cancel
            // frame, so a setting takes effect before it is kept.
            if (select && p_control.Preview != null && runAccept)
            {
                p_control.Preview(p_control.Arg, value);
            }
        }

        p_control.Value = value;
    }

    #endregion
    //----------------------------------------------------------------
    //    RunMenuChoice
    //
    //  Inputs:         p_menu
    //                  p_control
    //                  p_index
    //                  p_x
    //                  p_y
    //                  p_page
    //  Outputs:        none
    //----------------------------------------------------------------
    #region RunMenuChoice

    static void RunMenuChoice(
        Definition p_menu,
        Control p_control,
        int p_index,
        int p_x,
        int p_y,
        Page p_page)
    {
        if (p_control?.Data is null)
        {
            return;
        }

        VfxFont font = HudArt.FontOf(p_menu.FontId + HudArt.ArtResolution);
        if (font == null)
        {
            return;
        }
        int advance = 0;
        bool itemKey = (s_menuKey - (int)KeyCode.Alpha1) == p_index;
        int value = (p_control.Flags & 1) != 0 && p_control.Get != null
            ? p_control.Get(p_control.Arg)
            : p_control.Value;
        bool select = p_page.Selected == p_index;

        // Space, 200 and the row's number key step forward and 201 steps back, only in state 2 and
        // on the selected row.
        if (p_page.State == 2 && select)
        {
            switch (s_menuKey)
            {
                case (int)KeyCode.Space:
                case 200:
                    advance = +1;
                    break;
                case 201:
                    advance = -1;
                    break;
                default:
                    if (itemKey)
                    {
                        advance = +1;
                    }
                    break;
            }
        }

        bool runAccept = RunControlState(p_control, p_page, ref value);

        Choices data = p_control.Data;
        int count = data.Count;
        if (count > 0)
        {
            // The step and the wrap happen together. For example, Off/On at 1 stepping forward:
            // ((2 + 1 + 1) % 2 + 2) % 2 = 0, which turns it Off.
            value = ((count + advance + value) % count + count) % count;
            CurrentHud.String(p_menu.Target,
                              p_x,
                              p_y,
                              font,
                              data.Texts[value],
                              HudArt.TextColors);
        }

        // Type-4 rows such as the SYSTEMS STATUS settings apply each step at once; type-5 rows
        // apply on their number key.
        if (select 
            &&
                ((advance != 0 && p_page.Items[p_index].Type == 4) ||
           
                (itemKey && p_page.Items[p_index].Type == 5)))
        {
            p_control.Set?.Invoke(p_control.Arg, value);
        }
        if (select && p_control.Preview != null && runAccept)
        {
            p_control.Preview(p_control.Arg, value);
        }

        p_control.Value = value;
    }

    #endregion
    //----------------------------------------------------------------
    //    AbortMissionAction
    //
    // On confirmation clears invulnerability and ejects the local pilot with
    // the hostile-atmosphere setting suspended, then frees the menus.
    //
    //  Inputs:         p_menu
    //                  p_control
    //                  p_index
    //                  p_x
    //                  p_y
    //                  p_page
    //  Outputs:        none
    //----------------------------------------------------------------
    #region AbortMissionAction

    static void AbortMissionAction(
        Definition p_menu,
        Control p_control,
        int p_index,
        int p_x,
        int p_y,
        Page p_page)
    {
        if (p_page is null)
        {
            return;
        }

        // Fires on Return with this row selected, or on this row's number key. On the confirmation
        // page, key 1 selects row 1 past the text row, and RunMenuItems bumps the code to Alpha2,
        // which matches index 1.
        bool itemKey = (s_menuKey - (int)KeyCode.Alpha1) == p_index;
        if ((p_page.Selected == p_index && s_menuKey == (int)KeyCode.Return) || itemKey)
        {
            Combat.Difficulty.Invulnerable = false;
            SceneModel model = Combat.World;
            // The hostile-atmosphere setting is saved, turned off for the eject command and then
            // put back, so the mission setting is unchanged afterwards. Without a world model the
            // eject is issued on its own.
            bool hostile = model != null && model.Settings.HostileAtmosphere;
            if (model != null)
            {
                model.Settings.HostileAtmosphere = false;
            }
            PilotCommands.Issue(PilotCommand.Eject, 0);
            if (model != null)
            {
                model.Settings.HostileAtmosphere = hostile;
            }
            // With the slots gone, RequestMenu and ToggleMenu fail until FirstMenu runs again;
            // gameplay input is restored if this menu had taken it.
            FreeMenus();
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    FleeToWindowsAction
    //
    // On confirmation marks the mission as fled, clears invulnerability,
    // ejects the local pilot and frees the menus.
    //
    //  Inputs:         p_menu
    //                  p_control
    //                  p_index
    //                  p_x
    //                  p_y
    //                  p_page
    //  Outputs:        none
    //----------------------------------------------------------------
    #region FleeToWindowsAction

    static void FleeToWindowsAction(
        Definition p_menu,
        Control p_control,
        int p_index,
        int p_x,
        int p_y,
        Page p_page)
    {
        if (p_page is null)
        {
            return;
        }

        bool itemKey = (s_menuKey - (int)KeyCode.Alpha1) == p_index;
        // Same trigger as AbortMissionAction: Return on the selected row, or the row's number key.
        if ((p_page.Selected == p_index && s_menuKey == (int)KeyCode.Return) || itemKey)
        {
            MissionEnd.FledToWindows = true;
            Combat.Difficulty.Invulnerable = false;
            // Ejection goes through the local mech when there is one; otherwise only the flag and
            // invulnerability change before the menus are freed.
            Combat.LocalMech?.EjectPlayer(false);
            FreeMenus();
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    BuildMainMenus
    //
    // Builds the Main Menu with its abort, brightness, audio, combat-variable
    // and flee pages, and the Systems Status menu.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region BuildMainMenus

    static void BuildMainMenus()
    {
        // Local helper for the page builders below; fields not passed stay null.
        Item Item(int p_type, string p_text, ItemRun p_run = null, Control p_control = null, Page p_subpage = null) =>
            new Item { Type = p_type, Text = p_text, Run = p_run, Control = p_control, Subpage = p_subpage };

        // Builds a choice control whose getter and setter close over one saved setting. Flag 1 is
        // clear, so the value is read only on the page's first frame and written back on accept.
        Control Performance(Choices choices, System.Func<int> get, System.Action<int> set) =>
            new Control
            {
                Flags = 2,
                Data = choices,
                Get = _ => get(),
                Set = (_, choice) => set(choice),
            };

        // Arg selects which sound setting the SoundConfig calls act on, and Cancel restores it,
        // undoing previews made while sliding.
        Control Sound(int slot) => new Control
        {
            Flags = 2,
            Shapes = SliderShapes,
            Arg = slot,
            Get = SoundConfig.GetSoundSetting,
            Preview = SoundConfig.PreviewSoundSetting,
            Set = SoundConfig.SetSoundSetting,
            Cancel = SoundConfig.RestoreSoundSetting,
        };

        var offOnChoices = new Choices { Texts = OffOn };
        var fractionChoices = new Choices { Texts = LowHigh };
        // Shared by both confirmation pages; the action handlers it is paired with do not read it.
        var returnAccept = new Control { Flags = 2 };

        // Flags 3 include flag 1, so these rows show the live setting every frame; Arg is the
        // setting id passed to SystemSettings.
        Control Setting(int slot) => new Control
        {
            Flags = 3,
            Data = offOnChoices,
            Arg = slot,
            Get = SystemSettings.Get,
            Set = SystemSettings.Set,
        };

        var abortConfirmPage = new Page
        {
            Title = "ABORT MISSION",
            ItemCount = 2,
        };
        // Row 0 is an unnumbered text row that the selection skips. Row 1 is type 1, so Return
        // does not close the page and the action handler acts on it instead.
        Fill(abortConfirmPage,
             Item(3, "Confirmation requested"),
             Item(1, AcceptText, AbortMissionAction, returnAccept));

        var brightness = new Page
        {
            Title = "MONITOR BRIGHTNESS",
            ItemCount = 2,
        };
        // The slider row is type 1: changes preview live and are committed by the accept row, or
        // undone by Escape through the control's Cancel.
        Fill(brightness,
             Item(1, "Monitor Brightness", RunMenuSlider, new Control
             {
                 Flags = 2,
                 Shapes = SliderShapes,
                 Get = DisplayBrightness.GetFraction,
                 Preview = DisplayBrightness.PreviewFraction,
                 Set = DisplayBrightness.SetFraction,
                 Cancel = DisplayBrightness.Restore,
             }),
             Item(2, AcceptText));

        var audio = new Page
        {
            Title = "SET AUDIO VOLUME",
            ItemCount = 4,
        };
        Fill(audio,
             Item(1, "Music", RunMenuSlider, Sound(2)),
             Item(1, "Sound Effects", RunMenuSlider, Sound(0)),
             Item(1, "Voice", RunMenuSlider, Sound(1)),
             Item(2, AcceptText));

        var performance = new Page
        {
            Title = "COMBAT VARIABLES",
            ItemCount = 6,
        };
        // Type-1 rows: values change on the page and are written to the saved settings only when
        // the accept row is chosen.
        Fill(performance,
             Item(1, "Object textmaps", RunMenuChoice, Performance(
                 offOnChoices,
                 () => SoundConfig.Saved.ObjectTextmaps,
                 v => SoundConfig.Saved.ObjectTextmaps = v)),
             Item(1, "Terrain textmaps", RunMenuChoice, Performance(
                 offOnChoices,
                 () => SoundConfig.Saved.TerrainTextmaps,
                 v => SoundConfig.Saved.TerrainTextmaps = v)),
             Item(1, "Display detail", RunMenuChoice, Performance(
                 fractionChoices,
                 () => SoundConfig.Saved.DisplayDetail,
                 v => SoundConfig.Saved.DisplayDetail = v)),
             Item(1, "Object density", RunMenuChoice, Performance(
                 fractionChoices,
                 () => SoundConfig.Saved.ObjectDensity,
                 v => SoundConfig.Saved.ObjectDensity = v)),
             Item(1, "Explosion chunks", RunMenuChoice, Performance(
                 offOnChoices,
                 () => SoundConfig.Saved.ExplosionChunks,
                 v => SoundConfig.Saved.ExplosionChunks = v)),
             Item(2, AcceptText));

        var fleeConfirmPage = new Page
        {
            Title = "FLEE TO WINDOWS",
            ItemCount = 2,
        };
        Fill(fleeConfirmPage,
             Item(3, "Confirm your cowardice"),
             Item(1, AcceptText, FleeToWindowsAction, returnAccept));

        var mainMenu = new Page
        {
            Title = "MAIN MENU",
            ItemCount = 6,
        };
        // Each type-0 row opens its sub-page on Return. The accept row sets State 4 on the root,
        // which pops it and closes the menu.
        Fill(mainMenu,
             Item(0, "Abort Mission", p_subpage: abortConfirmPage),
             Item(0, "Monitor Brightness", p_subpage: brightness),
             Item(0, "Audio Ctrl", p_subpage: audio),
             Item(0, "Combat Variables", p_subpage: performance),
             Item(0, "Flee to Windows", p_subpage: fleeConfirmPage),
             Item(2, AcceptText));

        // Target spans 0.25 to 1.0 across and 0.2 to 0.8 down, in 65536ths. Flags 17 take over
        // gameplay input and align the backdrop's left edge with the pane.
        s_definitions[4] = new Definition
        {
            Target = new Pane(16384, 13107, 65536, 52429),
            BackgroundTarget = new Pane(0, 0, 65536, 65536),
            Flags = 17,
            BackgroundId = 274,
            OpenSound = 225,
            MoveSound = 219,
            FontId = 1,
            Color = 250,
            HighlightColor = 10,
            LineCount = 6,
            TitleX = 2621,
            CursorX = 2621,
            ItemX = 2621,
            ControlX = 30802,
            RootPage = mainMenu,
        };

        var status = new Page
        {
            Title = "SYSTEMS STATUS",
            ItemCount = 5,
        };
        // Type-4 rows apply each change at once. With flag 1 clear on this menu they change
        // through number keys: key 2 selects row 1 and steps its Off/On choice, and key 0 picks
        // the exit row.
        Fill(status,
             Item(4, "Light Amplification", RunMenuChoice, Setting(166)),
             Item(4, "Image Emhancement", RunMenuChoice, Setting(167)),
             Item(4, "HUD", RunMenuChoice, Setting(19)),
             Item(4, "Auto Eject", RunMenuChoice, Setting(60)),
             Item(6, EscToExit));

        // Flags 2 leave flag 1 clear, so gameplay keeps its input and UpdateMenuKey passes only
        // Escape and digits to this menu.
        s_definitions[5] = new Definition
        {
            Target = new Pane(36045, 21627, 65536, 40632),
            BackgroundTarget = new Pane(36045, 21627, 65536, 40632),
            Flags = 2,
            OpenSound = 225,
            MoveSound = 219,
            FontId = 1,
            Color = 14,
            HighlightColor = 14,
            LineCount = 6,
            CursorX = 1311,
            ItemX = 1311,
            ControlX = 52429,
            RootPage = status,
        };
    }

    #endregion
    //----------------------------------------------------------------
    //    BuildDorcsMenu
    //
    // Builds the programmers' credits menu: one row per entry opening its
    // text page, and a "This is boring!" row to leave.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region BuildDorcsMenu

    // Credit page names and texts, in menu order.
    static readonly (string Name, string Text)[] DorcsTexts =
    {
        ("About Dorcs",
         "Hi MW2 Fans,\n\nWelcome to the MW2 Sim Programmer Dorcs Web page.  " +
         "We hope you'll spend a few minutes here to learn a bit about us.  " +
         "Basically, we are just a bunch of guys who love to code. We get " +
         "positively giddi watching the source files stream in after a well " +
         "timed dorcs co.  We spend hours debating age old questions such as " +
         "\"Which came first wasm or unwasm?\", \"Why do our game designers " +
         "insist on using DOS Edit?\" and \"What does booyow mean?\".  Uh " +
         "oh, here comes the \"ALL CLEAR FOR DORCS!\" signal.  We better get " +
         "back to coding.\n\nSo long for now, \n\nMW2 Programmers"),
        ("Alan R. Whitby",
         "Hi MW2 fans,\n\nI can't believe it finally over.  My tour of duty " +
         "has been 18 months long.  I am looking forward to spending lots of " +
         "time with my wife Nora Fenwick and our son Owen Rhys.  Rhys " +
         "became the official MechBaby when he was born seven months ago.  " +
         "The delivery went smoothly except that in all the excitement I " +
         "dropped my laptop and lost a few days worth of source code.\n\n" +
         "Thanks to Milo, Dr. Ned and KV for keeping me sane and sober. " +
         "Thanks Nora for your patience and Grandma Whitby and Fenwick for " +
         "babysitting Rhys. Hi Alan Whitby Sr! I have one last " +
         "announcement for old time's sake.\n\nATTENTION ALL PROGRAMMERS! " +
         "ALL CLEAR FOR DORCS CO! GET GIDDI TOO!"),
        ("Peter K. Lowell",
         "    If I had known six months ago how crazy working on MWII was " +
         "going to be, I'm not sure I would have done it. But, after " +
         "countless late nights and thousands of ornery bugs, we've finally " +
         "got a killer game.\n    I'd like to thank Victor Hale and Glen " +
         "Orsini for bringing me on. They've put together the best " +
         "development team anywhere, and I'm glad to have the opportunity " +
         "to work with them.\n    Most of all, I'd like to thank my wife " +
         "Ingrid for her infinite patience. Not everyone would understand " +
         "postponing a honeymoon for a game.\n\n-- Peter K. Lowell     " +
         "DEI/FEIF\n    plowell@studio.example\n\nP.S. - No, I'm not THAT " +
         "Peter Lowell."),
        ("Neil F. Ashcombe",
         "I just love to code.  That's all there is to it."),
        ("Arne K. Lindvik",
         "We don't know much about this guy except that he lives in Norway " +
         "and probably has a thick Norwegian accent.  He wrote some handy " +
         "freeware called GifSave and was kind enough to post it on the net." +
         "  You can thank him personally at alindvik@university.example for the " +
         "cool high res screen shots.\n"),
        ("Ray Oldfield",
         "  Thanks to all!\n  I'd take better advantage of my " +
         "DORCSOpportunity (TM) here, except for the fact that I have 34 " +
         "bugs to fix.\n  By the way, I wrote the NetDemo network shell.\n  " +
         "If you liked it, I'd love to hear from you.\n--\nroldfield@" +
         "college.example\n"),
        ("Colin Prater",
         "Colin drew on his experience defending his turf and scrapping in " +
         "the gutters as a kid in San Antonio's roughest neighborhood, " +
         "\"Alamo Heights\", to create the battle AI for MechWarrior.  A Mac " +
         "guy living in a hostile PC world, he is naturally short tempered " +
         "and combative.  For the part of drill instructor Colin was " +
         "influenced heavily by his big sister, Greta, as well as huge doses " +
         "of MSG.  He welcomes your criticisms, offers of sympathy, or any " +
         "reply from those lacking a \"Y\" chromosome at " +
         "gunner1@mail.example."),
        ("Stuart Venn",
         "This guy wrote all the graphics and sound packages (along with " +
         "Carl Dunmore) We could dorcs co his API with confidence because " +
         "we knew we were getting high quality, efficient and reliable code." +
         "  Once we converted to the world of PANES, high res was easy.  The " +
         "DLL loader just made us giddi.  We even used it for these menus." +
         "\n\nThanks to to Stuart for all the support."),
        ("Gary Pell",
         "Gary's Liner Notes\n\nIs it done?  Can I leave my cube?  Where is " +
         "everybody?\n\nI'm grateful for the friendship of all the people " +
         "I've worked with on this project, from start to finish.  This " +
         "project was a labor of love (and at times, war) for everyone who " +
         "worked on it.\n\nDo you like camping?\n\nGary Pell"),
        ("Frank Tolland",
         "I'm so HONORED!  Only three months on the project and I'm an " +
         "official DORCS.\n\nOf course I'll have to thank my wife and kids, " +
         "that is if I can ever remember their names....  Hmmmm, oh yeah...." +
         " Thanks Lucy (8) and Sammy (4).  But mostly thanks to Irene (], " +
         "with out your support and help I never would have been able to " +
         "contribute as much as I have to this ROCKING GAME!\n\nLater,\n" +
         "FrankT"),
        ("Wade Corbin",
         "Wade no longer works here but he is really the grand-pappy of the " +
         "Sim engine.  The original concept was his and he single-handedly " +
         "wrote the first real mode version (including all tools and much " +
         "of the art).  Without Wade's dedication to Warthink, we would'nt " +
         "have a snowball's chance in heck of completing this game.\n\nBy " +
         "the way, if anyone sees Wade, would they mind asking him what " +
         "\"booyow\" means?"),
        ("Hugh Barlow",
         "We made it!\n\nI want to thank Victor Hale, Glen Orsini, and " +
         "Leon Brandt for putting together such a stellar team for this " +
         "project.\n\nBut more than anything I want to thank my wife Mina " +
         "and son T.R. for supporting me during the past seven months " +
         "and for tolerating my constant absence while we built the " +
         "coolest game ever!"),
        ("Keith Norland",
         "I just love to code.  That's all there is to it."),
        ("Martin Quill",
         "Martin Quill was last seen plunging into the darkness beyond the " +
         "Wall of Testosterone."),
    };

    static void BuildDorcsMenu()
    {
        // The root holds one row per entry plus the exit row. Page.Items has 16 places, so the
        // table can hold at most 15 entries.
        var root = new Page
        {
            Title = "MW2 Programmer Dorcs Page",
            ItemCount = DorcsTexts.Length + 1,
        };

        for (int i = 0; i < DorcsTexts.Length; i++)
        {
            // The text box spans the pane from 15% down to its bottom.
            var box = new Control { TextRect = new Pane(0, 9830, 65536, 65536), Text = DorcsTexts[i].Text };
            var subpage = new Page
            {
                Title = DorcsTexts[i].Name,
                ItemCount = 2,
            };
            // The text box is a type-3 row, so the selection skips to the exit row and the box
            // draws without a number.
            subpage.Items[0] = new Item { Type = 3, Run = RunMenuTextBox, Control = box };
            // Type 2, so Return accepts and pops back to the list.
            subpage.Items[1] = new Item { Type = 2, Text = "This is boring!" };
            root.Items[i] = new Item { Type = 0, Text = DorcsTexts[i].Name, Subpage = subpage };
        }
        root.Items[DorcsTexts.Length] = new Item { Type = 2, Text = "This is boring!" };

        // Flags 37 take over gameplay input, outline the pane and wipe it each frame. LineCount 15
        // equals the root's 15 rows, and on each two-row sub-page the exit row moves 13 lines down
        // to the pane's last line, below the text.
        s_definitions[3] = new Definition
        {
            Target = new Pane(6554, 6554, 58982, 58982),
            BackgroundTarget = new Pane(6554, 6554, 58982, 58982),
            Flags = 37,
            OpenSound = 225,
            MoveSound = 219,
            FontId = 1,
            Color = 16,
            HighlightColor = 1,
            LineCount = 15,
            CursorX = 1311,
            ItemX = 1311,
            ControlX = 49152,
            RootPage = root,
        };
    }

    // Draws the control's wrapped text in its own pane within the menu.
    static void RunMenuTextBox(Definition p_menu, Control p_control, int p_index, int p_x, int p_y, Page p_page)
    {
        if (p_menu == null || p_page == null || p_control == null || p_control.Text == null)
        {
            return;
        }

        VfxFont font = HudArt.FontOf(p_menu.FontId + HudArt.ArtResolution);
        if (font == null)
        {
            return;
        }
        // TextRect starts as 65536ths of the menu pane and is converted to frame coordinates on
        // the first draw only; the flag blocks a second conversion on later frames.
        if (!p_control.TextRectPlaced)
        {
            p_control.TextRect = Fixed.FractionToFrame(p_menu.Target, p_control.TextRect);
            p_control.TextRectPlaced = true;
        }

        Cockpit.DrawWrappedText(CurrentHud, p_control.TextRect, p_control.Text, font);
        if (p_control.Preview != null && p_page.State != 4 && p_page.State != 5)
        {
            p_control.Preview(p_control.Arg, 0);
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    BuildCommandMenus
    //
    // Builds the Command Computer with its formation and per-point order
    // pages, plus the standalone command-point menus.
    //
    //  Inputs:         --
    //  Outputs:        none
    //----------------------------------------------------------------
    #region BuildCommandMenus

    static void BuildCommandMenus()
    {
        Item Item(int p_type, string p_text, ItemRun p_run = null, Control p_control = null, Page p_subpage = null) =>
            new Item { Type = p_type, Text = p_text, Run = p_run, Control = p_control, Subpage = p_subpage };

        // Every command menu shares this layout. Flags 10 leave flag 1 clear, so gameplay input
        // stays on and digits and Escape drive the menu, and set flag 8, which keeps the exit row
        // in list order.
        Definition Menu(Page root) =>
            new Definition
            {
                Target = new Pane(14418, 19661, 65536, 39322),
                BackgroundTarget = new Pane(14418, 19661, 65536, 39322),
                Flags = 10,
                OpenSound = 225,
                MoveSound = 219,
                FontId = 1,
                Color = 14,
                HighlightColor = 14,
                LineCount = 8,
                CursorX = 1311,
                ItemX = 1311,
                ControlX = 26214,
                RootPage = root,
            };

        // One choice list shared by the four status controls; its suffix adds each mate's goal
        // name after the AI state text.
        var aiStateChoices = new Choices { Texts = AiStateTexts, Suffix = GetSlotGoalName };
        // An empty choice list: order and formation rows draw no value text but still call Set on
        // their number key.
        var noChoices = new Choices { Texts = new string[0] };
        // Arg is the command point number 1 to 4 passed to FindStarSlotPlayer, and flag 1 re-reads
        // the AI state every frame.
        Control SlotStatus(int slot) =>
            new Control
            {
                Flags = 3,
                Data = aiStateChoices,
                Arg = slot,
                Init = InstallGoalSuffix,
                Get = GetSlotAiState,
            };
        Control Formation(int index) =>
            new Control { Flags = 2, Data = noChoices, Arg = index, Set = SelectFormation };
        // One control per order serves every orders page. Its Init copies the current page's
        // AiSlot into Arg on the page's first frame, so the order goes to the point being shown.
        Control Order(System.Action<int, int> set) =>
            new Control { Flags = 2, Data = noChoices, Init = SetControlSlot, Set = set };

        var choices = new Choices { Texts = FormationTexts };
        // Its getter reads the local star's formation directly rather than through Arg.
        Control formationStatus = new Control
        {
            Flags = 3,
            Data = choices,
            Get = _ => Combat.World.GetTeamFormation(Combat.World.LocalStar),
        };
        // Arg stays 0, so this shows s_lanceOrders[0], the order last given to the whole star, or
        // 0 after a formation change.
        Control lanceOrderStatus = new Control
        {
            Flags = 3,
            Data = new Choices { Texts = OrderTexts },
            Get = GetLanceOrder,
        };
        Control[] statuses =
        {
            SlotStatus(1),
            SlotStatus(2),
            SlotStatus(3),
            SlotStatus(4),
        };
        Control attack = Order(OrderAttack);
        Control engage = Order(OrderEngageAtWill);
        Control join = Order(OrderJoinFormation);
        Control defend = Order(OrderDefend);
        Control disengage = Order(OrderDisengage);
        Control shutdown = Order(OrderShutdown);

        var formations = new Page
        {
            Title = "CHANGE FORMATION",
            ItemCount = 8,
        };
        // Row 0 is an unnumbered status line. Rows 1 to 6 are numbered 1 to 6, and each sets its
        // formation index on its number key.
        Fill(formations,
             Item(3, "Current Form:", RunMenuStatus, formationStatus),
             Item(5, FormationTexts[0], RunMenuStatus, Formation(0)),
             Item(5, FormationTexts[1], RunMenuStatus, Formation(1)),
             Item(5, FormationTexts[2], RunMenuStatus, Formation(2)),
             Item(5, FormationTexts[3], RunMenuStatus, Formation(3)),
             Item(5, FormationTexts[4], RunMenuStatus, Formation(4)),
             Item(5, FormationTexts[5], RunMenuStatus, Formation(5)),
             Item(6, EscToExit));

        Page OrdersPage(string title, int slot, Control status, bool point)
        {
            // AiSlot is 0 for COMMAND ALL and 1 to 4 for the point pages. It serves both as the
            // s_lanceOrders index and as the index passed to RunStarCommand.
            var page = new Page
            {
                Title = title,
                AiSlot = slot,
                ItemCount = 7,
                Init = point ? PrepareCommandPointPage : null,
            };
            // Point pages get an eighth row past ItemCount, the NOT AVAILABLE notice that
            // PrepareCommandPointPage swaps in; on COMMAND ALL that place stays null.
            Fill(page,
                 Item(3, "Status:", RunMenuStatus, status),
                 Item(5, "Attack My Target", RunMenuStatus, attack),
                 Item(5, "Defend My Target", RunMenuStatus, defend),
                 Item(5, "Join Formation", RunMenuStatus, join),
                 Item(5, "Engage at Will", RunMenuStatus, engage),
                 Item(5, "Shutdown", RunMenuStatus, shutdown),
                 Item(6, EscToExit),
                 point ? Item(3, "NOT AVAILABLE") : null);
            return page;
        }

        Page commandAll = OrdersPage("COMMAND ALL", 0, lanceOrderStatus, false);
        Page point2 = OrdersPage("COMMAND POINT 2", 1, statuses[0], true);
        Page point3 = OrdersPage("COMMAND POINT 3", 2, statuses[1], true);
        Page point4 = OrdersPage("COMMAND POINT 4", 3, statuses[2], true);
        Page point5 = OrdersPage("COMMAND POINT 5", 4, statuses[3], true);

        var root = new Page
        {
            Title = "COMMAND COMPUTER",
            ItemCount = 8,
            Init = PrepareCommandComputerPage,
        };
        // The trailing NO STAR MATES text row counts in ItemCount 8 until
        // PrepareCommandComputerPage trims the page to fit the star.
        Fill(root,
             Item(0, "Change Formation", RunMenuStatus, formationStatus, formations),
             Item(0, "Command Point 2", RunMenuStatus, statuses[0], point2),
             Item(0, "Command Point 3", RunMenuStatus, statuses[1], point3),
             Item(0, "Command Point 4", RunMenuStatus, statuses[2], point4),
             Item(0, "Command Point 5", RunMenuStatus, statuses[3], point5),
             Item(0, "Command All", RunMenuStatus, lanceOrderStatus, commandAll),
             Item(6, EscToExit),
             Item(3, "NO STAR MATES"));

        // Menus 7 and 8 reuse the COMMAND POINT 2 and 3 pages as their roots, so page state,
        // selection and row edits are shared with the Command Computer's sub-pages.
        s_definitions[1] = Menu(root);
        s_definitions[7] = Menu(point2);
        s_definitions[8] = Menu(point3);
    }

    #endregion
    //----------------------------------------------------------------
    //    Fill
    //
    // Copies items into a page's fixed array; items beyond its capacity are
    // dropped.
    //
    //  Inputs:         p_page
    //                  p_items
    //  Outputs:        none (mutates p_page.Items)
    //----------------------------------------------------------------
    #region Fill

    static void Fill(Page p_page, params Item[] p_items)
    {
        // Items past 16 are dropped. ItemCount is not changed here, so it has to be set to match.
        for (int i = 0; i < p_items.Length && i < p_page.Items.Length; i++)
        {
            p_page.Items[i] = p_items[i];
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    PrepareCommandComputerPage
    //
    //  Inputs:         p_menu
    //                  p_page
    //  Outputs:        returns bool
    //----------------------------------------------------------------
    #region PrepareCommandComputerPage

    static bool PrepareCommandComputerPage(Definition p_menu, Page p_page)
    {
        if (p_page == null)
        {
            return false;
        }

        int mateCount = 0;
        // Star size minus one is the number of mates, which is also the number of command point
        // rows needed.
        int starSize = StarOrders.GetLocalStarSize() - 1;
        if (starSize != 0)
        {
            // The Command All and exit rows are copied up to sit right after the mates' rows. For
            // example, star size 3 gives 2 mates: rows 3 and 4 become copies of rows 5 and 6, and
            // ItemCount becomes 5.
            int unavailableRow = starSize + 1;
            p_page.Items[unavailableRow] = p_page.Items[5].Copy();
            unavailableRow++;
            p_page.Items[unavailableRow] = p_page.Items[6].Copy();
            p_page.ItemCount = unavailableRow + 1;

            // A mate whose AI state is 12 (destroyed) cannot take orders, so
            // its command-point row is made inert.
            for (int point = 0; point < starSize; point++)
            {
                int slot = StarOrders.FindStarSlotPlayer(point + 1);
                MechPilot mech = Combat.MechOf(slot);
                if (slot >= 0 && slot < Combat.PlayerCount &&
                    mech != null &&
                    mech.AiState == 12)
                {
                    // Type 1 keeps the row numbered and selectable, but ApplyMenuKey gives Return
                    // no action on it, so its sub-page never opens.
                    p_page.Items[point + 1].Type = 1;
                    mateCount++;
                }
            }
        }

        // With no mates, or every mate destroyed, only the NO STAR MATES notice (copied from row
        // 7) and the exit row (copied from row 6) remain.
        if (starSize == 0 || mateCount == starSize)
        {
            p_page.Items[0] = p_page.Items[7].Copy();
            p_page.Items[1] = p_page.Items[6].Copy();
            p_page.ItemCount = 2;
        }
        // Always returns true, so the Command Computer stays resident whatever the star size.
        return true;
    }

    #endregion
    //----------------------------------------------------------------
    //    PrepareCommandPointPage
    //
    //  Inputs:         p_menu
    //                  p_page
    //  Outputs:        returns bool
    //----------------------------------------------------------------
    #region PrepareCommandPointPage

    static bool PrepareCommandPointPage(Definition p_menu, Page p_page)
    {
        if (p_page == null)
        {
            return false;
        }

        // A point beyond the star's size, or whose mate is missing or
        // destroyed, shows only its NOT AVAILABLE notice and exit row.
        int starSize = StarOrders.GetLocalStarSize() - 1;
        // For example, star size 3 gives 2 mates, so COMMAND POINT 4 (AiSlot 3) is unavailable. A
        // found slot whose mech is missing still counts as available.
        bool available = p_page.AiSlot <= starSize;
        if (available)
        {
            int slot = StarOrders.FindStarSlotPlayer(p_page.AiSlot);
            MechPilot mech = Combat.MechOf(slot);
            available = slot >= 0 && slot < Combat.PlayerCount && (
                mech == null ||
                mech.AiState != 12);
        }
        // The notice sits at index ItemCount, one past the counted rows, and the exit row sits at
        // ItemCount - 1. The ItemCount > 2 check makes a second call harmless, which matters
        // because points 2 and 3 are initialized both as sub-pages and as the roots of menus 7 and
        // 8.
        if (!available && p_page.ItemCount > 2)
        {
            p_page.Items[0] = p_page.Items[p_page.ItemCount].Copy();
            p_page.Items[1] = p_page.Items[p_page.ItemCount - 1].Copy();
            p_page.ItemCount = 2;
        }
        // Always true, so pages for unavailable points still keep their menus.
        return true;
    }

    #endregion
    //----------------------------------------------------------------
    //    GetLanceOrder
    //
    //  Inputs:         p_index
    //  Outputs:        returns int
    //----------------------------------------------------------------
    #region GetLanceOrder

    static int GetLanceOrder(int p_index)
    {
        // An index past the table shows 7, No Cmd.
        return p_index < 8 ? s_lanceOrders[p_index] : 0x07;
    }

    #endregion
    //----------------------------------------------------------------
    //    SelectFormation
    //
    //  Inputs:         p_formation
    //                  p_value
    //  Outputs:        none
    //----------------------------------------------------------------
    #region SelectFormation

    static void SelectFormation(int p_formation, int p_value)
    {
        // Order index 0 shows Change Formation as the star's order, and the row's Arg is the
        // formation index chosen.
        s_lanceOrders[0] = 0;
        Combat.World.SetTeamFormation(Combat.World.LocalStar, p_formation);
        // Requests the Command Computer closed; the row's number key has already set the page to
        // cancel, so the page pops in the same frame.
        RequestMenuClose(1);
    }

    #endregion
    //----------------------------------------------------------------
    //    GetSlotAiState
    //
    // Returns the mate's AI state plus one, so that no mate (-1) maps onto
    // the "None" status text.
    //
    //  Inputs:         p_index
    //  Outputs:        returns int
    //----------------------------------------------------------------
    #region GetSlotAiState

    static int GetSlotAiState(int p_index)
    {
        int state = -1;
        // An index of 8 or more, an unfound slot, or a missing mech all yield -1 + 1 = 0, the None
        // text.
        if (p_index < 8)
        {
            int slot = StarOrders.FindStarSlotPlayer(p_index);
            MechPilot mech = slot != -1 ? Combat.MechOf(slot) : null;
            if (mech != null)
            {
                state = mech.AiState;
            }
        }
        return state + 1;
    }

    #endregion
    //----------------------------------------------------------------
    //    SetControlSlot
    //
    // Gives an order control the page's point slot before it is read or run.
    //
    //  Inputs:         p_page
    //                  p_control
    //  Outputs:        none
    //----------------------------------------------------------------
    #region SetControlSlot

    static void SetControlSlot(Page p_page, Control p_control)
    {
        if (p_page != null && p_control != null)
        {
            // Needed because one order control is shared by every orders page; without this, an
            // order would go to the point of whichever page last initialized it.
            p_control.Arg = p_page.AiSlot;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    InstallGoalSuffix
    //
    // Attaches the goal-name suffix to a status control's choices.
    //
    //  Inputs:         p_page
    //                  p_control
    //  Outputs:        none
    //----------------------------------------------------------------
    #region InstallGoalSuffix

    static void InstallGoalSuffix(Page p_page, Control p_control)
    {
        if (p_page != null && p_control?.Data != null)
        {
            // Writes into the shared choice list, so every control that uses it gets the same
            // suffix.
            p_control.Data.Suffix = GetSlotGoalName;
        }
    }

    #endregion
    //----------------------------------------------------------------
    //    OrderAttack
    //
    //  Inputs:         p_index
    //                  p_value
    //  Outputs:        none
    //----------------------------------------------------------------
    #region OrderAttack

    static void OrderAttack(int p_index, int p_value)
    {
        // Stores order 2, shown as Attack, for the point, and passes command 2 to RunStarCommand.
        Order(p_index, 2, 2);
    }

    #endregion
    //----------------------------------------------------------------
    //    OrderEngageAtWill
    //
    //  Inputs:         p_index
    //                  p_value
    //  Outputs:        none
    //----------------------------------------------------------------
    #region OrderEngageAtWill

    static void OrderEngageAtWill(int p_index, int p_value)
    {
        // Order 1 shows Engage at Will; command 3 goes to RunStarCommand.
        Order(p_index, 1, 3);
    }

    #endregion
    //----------------------------------------------------------------
    //    OrderJoinFormation
    //
    //  Inputs:         p_index
    //                  p_value
    //  Outputs:        none
    //----------------------------------------------------------------
    #region OrderJoinFormation

    static void OrderJoinFormation(int p_index, int p_value)
    {
        // Order 3 shows Join Formation; command 5 goes to RunStarCommand.
        Order(p_index, 3, 5);
    }

    #endregion
    //----------------------------------------------------------------
    //    OrderDefend
    //
    //  Inputs:         p_index
    //                  p_value
    //  Outputs:        none
    //----------------------------------------------------------------
    #region OrderDefend

    static void OrderDefend(int p_index, int p_value)
    {
        // Order 4 shows Defend; command 7 goes to RunStarCommand.
        Order(p_index, 4, 7);
    }

    #endregion
    //----------------------------------------------------------------
    //    OrderDisengage
    //
    //  Inputs:         p_index
    //                  p_value
    //  Outputs:        none
    //----------------------------------------------------------------
    #region OrderDisengage

    static void OrderDisengage(int p_index, int p_value)
    {
        // Order 5 shows Disengage; command 8 goes to RunStarCommand.
        Order(p_index, 5, 8);
    }

    #endregion
    //----------------------------------------------------------------
    //    OrderShutdown
    //
    //  Inputs:         p_index
    //                  p_value
    //  Outputs:        none
    //----------------------------------------------------------------
    #region OrderShutdown

    static void OrderShutdown(int p_index, int p_value)
    {
        // Order 6 shows Shutdown; command 11 goes to RunStarCommand.
        Order(p_index, 6, 11);
    }

    #endregion
    //----------------------------------------------------------------
    //    Order
    //
    // Applies a command to one point's mates and records the order that the
    // status rows show.
    //
    //  Inputs:         p_index
    //                  p_order
    //                  p_command
    //  Outputs:        none
    //----------------------------------------------------------------
    #region Order

    static void Order(int p_index, int p_order, int p_command)
    {
        // Points 0 to 7 fit s_lanceOrders; any other index skips both the record and the command,
        // but the close request below still runs.
        if (p_index < 8)
        {
            s_lanceOrders[p_index] = p_order;
            StarOrders.RunStarCommand(p_command, p_index);
        }

        RequestMenuClose(1);
    }

    #endregion
    //----------------------------------------------------------------
    //    GetSlotGoalName
    //
    // The status suffix: the name of a squad mate's current goal (nav point,
    // object or player).
    //
    //  Inputs:         p_menu
    //                  p_control
    //                  p_index
    //                  p_page
    //  Outputs:        returns string
    //----------------------------------------------------------------
    #region GetSlotGoalName

    static string GetSlotGoalName(Definition p_menu, Control p_control, int p_index, Page p_page)
    {
        // Arg is the command point number set by SlotStatus; an unfound or out-of-range slot gives
        // no suffix.
        int slot = StarOrders.FindStarSlotPlayer(p_control.Arg);
        if (slot < 0 || slot >= Combat.PlayerCount)
        {
            return null;
        }
        MechPilot mech = Combat.MechOf(slot);
        // No suffix for a missing mech, or for AI state 5, which AiStateTexts shows at index 6 as
        // In Formation.
        if (mech == null || mech.AiState == 5)
        {
            return null;
        }
        int goal = mech.AiGoal;
        // The low byte is the index, and bits 8 to 11 pick the list; for example, goal 0x203 names
        // player 3.
        int id = goal & 0xFF;
        SceneModel model = Combat.World;
        switch (goal & 0xF00)
        {
            case 0x100:
                // An out-of-range index yields null rather than a name.
                return id < model.Navs.Count ? model.Navs[id].Name : null;
            case 0x400:
                return id < model.GameThings.Count ? model.GameThings[id].Name : null;
            case 0x200:
                return id < model.Players.Count ? model.Players[id].Name : null;
            default:
                return null;
        }
    }

    #endregion
}
