using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The pop–up menus of the shell: a row of headings with their pop–ups and sub–menus,
/// drawn as images over the panel. While a menu is up it takes the mouse and the
/// keyboard: arrows move, Enter or a mnemonic letter chooses, Esc closes one level,
/// Alt or F10 closes them all. A click outside the menus closes them.
/// </summary>
public sealed class ShellContextMenu : MonoBehaviour
{
    // The command numbers the menu items send.
    #region Commands

    public const int NewAllegiance = 40001;
    public const int HallOfHonor = 40002;
    public const int FleeToWindows = 40003;
    public const int CockpitControls = 40011;
    public const int HelpContents = 40012;
    public const int QuickTips = 40050;
    public const int Keshik = 40082;
    public const int CombatVariables = 40084;
    public const int TechnicalHelp = 40085;
    public const int MoviePlayback = 40086;
    public const int Graphics = 40090;
    public const int Audio = 40091;
    public const int Gameplay = 40092;
    public const int ChangeGame = 40093;
    public const int VoiceEnabled = 40094;
    public const int VoiceRadioFilter = 40095;
    public const int VoiceSettings = 40098;
    /// <summary>
    /// Item ids VoiceMic through VoiceMicLast are the microphone entries: 32 ids, 40100 to 40131,
    /// so the submenu lists at most 32 microphones counting Default.
    /// </summary>
    public const int VoiceMic = 40100;
    public const int VoiceMicLast = 40131;

    #endregion

    // --- The model -------------------------------------------------------------------

    /// <summary>
    /// The microphones in the order the &amp;Microphone submenu lists them — the empty
    /// entry, the default device, first. Item VoiceMic + i stands for MicNames[i].
    /// </summary>
    public static readonly List<string> MicNames = new List<string>();

    /// <summary>
    /// A heading has a submenu and no id; a separator has neither and is never enabled, so Choose
    /// ignores it and Next steps over it.
    /// </summary>
    private sealed class Item
    {
        public string label;
        public int id;
        public bool enabled = true;
        public bool check;
        public bool separator;
        public Menu submenu;
    }

    private sealed class Menu
    {
        public readonly List<Item> items = new List<Item>();
    }

    /// <summary>
    /// One pop-up on screen. hot is -1 when no item is lit; parentItem is the index of the item one
    /// level up that opened it, or -1 for the root.
    /// </summary>
    private sealed class Shown
    {
        public Menu menu;
        public int x, y;                                // shell pixels, top left of the image
        public int width, height;                       // of the drawn image, border in
        public int[] tops;                              // y of each item within the image
        public ShellImage image;
        public int hot = -1;
        public int parentItem = -1;

        public bool Contains(Vector2Int p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;

        public int ItemAt(Vector2Int p)
        {
            if (!Contains(p)) return -1;
            for (int i = 0; i < menu.items.Count; i++)
            {
                int top = tops[i];
                // The last item runs down to the bottom border, so the border itself hits no item.
                int bottom = (i + 1 < tops.Length) ? tops[i + 1] : height - Border;
                if (p.y - y >= top && p.y - y < bottom) return i;
            }
            return -1;
        }
    }

    // --- What it is ------------------------------------------------------------------

    /// <summary>The menu that was created last, or null once it is destroyed.</summary>
    public static ShellContextMenu Current { get; private set; }

    /// <summary>True while any of it is up — mouse and keyboard are the menu's.</summary>
    public bool IsOpen => open.Count > 0;

    public static ShellContextMenu Create(ShellView view, VfxFont font, Action<int> command, bool mercs = false)
    {
        var go = new GameObject("Context Menu", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(view.Menus, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        var menu = go.AddComponent<ShellContextMenu>();
        menu.view = view;
        menu.font = font;
        menu.command = command;
        // Each row is the font height plus PadY above and below; a font 10 pixels high gives
        // 16-pixel rows.
        menu.itemHeight = font.Height + 2 * PadY;

        if (mercs) menu.DefineMercs();
        else menu.Define();

        Current = menu;
        return menu;
    }

    // The clan game's menu: the Options pop–up and most of the Clan items start off.
    private void Define()
    {
        // SetShellEnabled turns on root.items[1] as the Options heading, so Options must stay
        // second in both definitions.
        var clan = Add(root, "&Clan", true);
        Add(clan, "&New Allegiance", NewAllegiance, false, false);
        Add(clan, "&Hall of Honor", HallOfHonor, false, false);
        Add(clan, "&QuickTips", QuickTips, true, true);
        AddSeparator(clan);
        Add(clan, "Change &Game...", ChangeGame, true);
        Add(clan, "&Flee to Windows", FleeToWindows, true);

        var options = Add(root, "&Options", false);
        Add(options, "Combat &Variables...", CombatVariables, false);
        Add(options, "Cock&pit Controls...", CockpitControls, false);
        Add(options, "&Movie Playback...", MoviePlayback, false);
        Add(options, "&Graphics...", Graphics, false);
        Add(options, "&Audio...", Audio, false);
        Add(options, "&Gameplay...", Gameplay, false);
        DefineVoice();

        var help = Add(root, "&Help", true);
        Add(help, "&Codes and Procedures", HelpContents, true);
        Add(help, "&Technical Help", TechnicalHelp, true);
        AddSeparator(help);
        Add(help, "The &Keshik", Keshik, false);
    }

    // The mercenary game's menu: no QuickTips and no keshik, but merc lords and
    // save/load commands.
    private void DefineMercs()
    {
        var merc = Add(root, "&Mercenary", true);
        Add(merc, "&New Mercenary", NewAllegiance, true);
        // These ids have no constant; SetShellEnabled lists the same numbers and must change with
        // them.
        Add(merc, "&Merc Lords", 40089, true);
        Add(merc, "&Save/Load Game", 40087, true);
        AddSeparator(merc);
        Add(merc, "Change &Game...", ChangeGame, true);
        Add(merc, "&Flee to Windows", FleeToWindows, true);

        var options = Add(root, "&Options", true);
        Add(options, "Combat &Variables...", CombatVariables, true);
        Add(options, "Cock&pit Controls...", CockpitControls, true);
        Add(options, "&Movie Playback...", MoviePlayback, true);
        Add(options, "&Graphics...", Graphics, true);
        Add(options, "&Audio...", Audio, true);
        Add(options, "&Gameplay...", Gameplay, true);
        DefineVoice();

        var help = Add(root, "&Help", true);
        Add(help, "&Technical Help", TechnicalHelp, true);
        AddSeparator(help);
        Add(help, "The &First Circuit", MercsMenu.FirstCircuit, true);
    }

    // The voice settings: on/off, the radio filter, the microphone, and the settings dialog.
    private void DefineVoice()
    {
        var voice = VoiceConfig.Live;
        var menu = Add(root, "&Voice", true);
        Add(menu, "Voice &Enabled", VoiceEnabled, true, voice.enabled);
        Add(menu, "&Radio Filter", VoiceRadioFilter, true, voice.radioFilter);
        AddSeparator(menu);
        var mics = Add(menu, "&Microphone", true);
        // Rebuilt on every definition; entry 0 is the empty name, the default device. Empty and
        // repeated names are skipped, and the loop stops once the id range is full.
        MicNames.Clear();
        MicNames.Add("");
        foreach (var name in VoiceComms.InputDevices())
            if (!string.IsNullOrEmpty(name) && !MicNames.Contains(name)
                && VoiceMic + MicNames.Count <= VoiceMicLast)
                MicNames.Add(name);
        // Ampersands are taken out of device names so they don't add mnemonics. A null input
        // device counts as the empty name, so Default is checked.
        for (int i = 0; i < MicNames.Count; i++)
            Add(mics, i == 0 ? "&Default" : MicNames[i].Replace("&", ""),
                VoiceMic + i, true, MicNames[i] == (voice.inputDevice ?? ""));
        Add(menu, "Voice &Settings...", VoiceSettings);
    }

    private static Menu Add(Menu parent, string label, bool enabled = true)
    {
        var menu = new Menu();
        parent.items.Add(new Item { label = label, enabled = enabled, submenu = menu });
        return menu;
    }

    /// <summary>
    /// byId keeps one item per id; if an id is added twice, the later item is the one the setters
    /// reach.
    /// </summary>
    private void Add(Menu menu, string label, int id, bool enabled = true, bool check = false)
    {
        var item = new Item { label = label, id = id, enabled = enabled, check = check };
        menu.items.Add(item);
        byId[id] = item;
    }

    private static void AddSeparator(Menu menu)
    {
        menu.items.Add(new Item { separator = true, enabled = false });
    }

    /// <summary>
    /// Turns the Options heading and the game commands on or off together; when they
    /// are turned on, QuickTips takes the given check.
    /// </summary>
    public void SetShellEnabled(bool enabled, bool quickTips)
    {
        // Ids this menu lacks are skipped, so one list serves both the clan and the mercenary
        // menus.
        root.items[1].enabled = enabled;
        foreach (int id in new[] { NewAllegiance, HallOfHonor, QuickTips,
                                   CombatVariables, CockpitControls, MoviePlayback, Graphics, Audio, Gameplay,
                                   Keshik, NewAllegiance, 40089, 40087, CombatVariables, CockpitControls, MoviePlayback, Graphics })
            if (byId.TryGetValue(id, out var item)) item.enabled = enabled;
        // QuickTips takes the new check only when enabling; disabling leaves its check as it was.
        if (enabled && byId.TryGetValue(QuickTips, out var tips)) tips.check = quickTips;
    }

    public void SetEnabled(int id, bool enabled)
    {
        if (byId.TryGetValue(id, out var item)) item.enabled = enabled;
    }

    public void SetChecked(int id, bool check)
    {
        if (byId.TryGetValue(id, out var item)) item.check = check;
    }

    // --- Showing it ------------------------------------------------------------------

    /// <summary>
    /// Opens the menu at the given shell pixel. Where it would run off the panel it opens
    /// to the left of or above the point instead, and it is clamped into the panel.
    /// </summary>
    public void Show(int x, int y)
    {
        // Anything already up is closed first, which raises Closed.
        CloseAll();

        var root = Layout(this.root);
        // A menu that would run past the right or bottom edge opens on the other side of the
        // point: at x 600 a 100-wide menu opens at 500.
        root.x = x + root.width > 640 ? x - root.width : x;
        root.y = y + root.height > 480 ? y - root.height : y;
        // Max(0, …) keeps the clamp range valid when the menu is larger than the panel; it is then
        // pinned to the left or top edge.
        root.x = Mathf.Clamp(root.x, 0, Mathf.Max(0, 640 - root.width));
        root.y = Mathf.Clamp(root.y, 0, Mathf.Max(0, 480 - root.height));
        open.Add(root);
        Draw(root);

        // HandleMouse ignores button edges on this frame, so the click that opened the menu does
        // not close or choose in it.
        openedFrame = Time.frameCount;
    }

    /// <summary>Raised when the menus close.</summary>
    public event Action Closed;

    /// <summary>Closes every menu, deepest first.</summary>
    public void CloseAll()
    {
        // Returns before raising Closed, so the event fires only when something was actually open.
        if (open.Count == 0) return;
        while (open.Count > 0) CloseDeepest();
        // A hover timer must not outlive the pop-up it points at.
        pendingIn = null;
        Closed?.Invoke();
    }

    private void CloseDeepest()
    {
        var shown = open[open.Count - 1];
        open.RemoveAt(open.Count - 1);
        if (shown.image != null) Destroy(shown.image.gameObject);
    }

    private void CloseBelow(int level)
    {
        while (open.Count > level + 1) CloseDeepest();
    }

    private void OpenSubmenu(int level, int index, bool selectFirst)
    {
        var shown = open[level];
        var item = shown.menu.items[index];
        if (item.submenu == null || !item.enabled) return;

        // The pop-up is already up, so it is neither rebuilt nor redrawn; a keyboard open still
        // moves the highlight to the first item.
        if (open.Count > level + 1 && open[level + 1].menu == item.submenu)
        {
            // The pop-up asked for is the one already on screen.
            if (selectFirst) SetHot(open[level + 1], Next(open[level + 1], -1, +1));
            return;
        }
        CloseBelow(level);

        var submenu = Layout(item.submenu);
        int top = shown.y + shown.tops[index];
        // The pop-up overlaps its parent by one border width. Off the right edge it flips to the
        // parent's left: a parent at x 100, 120 wide, puts it at 218, and it flips only if that
        // end passes 640.
        submenu.x = shown.x + shown.width - Border;
        if (submenu.x + submenu.width > 640) submenu.x = shown.x - submenu.width + Border;
        // Raising it by the border puts its first item level with the item that opened it.
        submenu.y = top - Border;
        if (submenu.y + submenu.height > 480) submenu.y = 480 - submenu.height;
        // Applied last, so a pop-up taller or wider than the panel still starts on it.
        submenu.x = Mathf.Max(0, submenu.x);
        submenu.y = Mathf.Max(0, submenu.y);
        submenu.parentItem = index;
        if (selectFirst) submenu.hot = Next(submenu, -1, +1);

        open.Add(submenu);
        Draw(submenu);
    }

    /// <summary>
    /// A submenu item opens its pop-up; a command closes the whole menu and then runs.
    /// Separators and disabled items do nothing.
    /// </summary>
    private void Choose(int level, int index, bool fromKeyboard)
    {
        var item = open[level].menu.items[index];
        if (item.separator || !item.enabled) return;
        if (item.submenu != null) { OpenSubmenu(level, index, fromKeyboard); return; }
        // The id is read before closing, and the command runs with every menu down, so it may open
        // the menu again.
        int id = item.id;
        CloseAll();
        command?.Invoke(id);
    }

    // --- Input -----------------------------------------------------------------------

    private void Update()
    {
        if (!IsOpen) return;

        var mouse = Mouse.current;
        if (mouse != null) HandleMouse(mouse);

        // The keyboard is the one the game reads its keys from.
        if (IsOpen && CheatCodes.GameKeyboard != null) HandleKeyboard(CheatCodes.GameKeyboard);
    }

    private void HandleMouse(Mouse mouse)
    {
        var p = view.ToShell(mouse.position.ReadValue());

        // The pop-up the pointer is on — the deepest one it is over.
        int level = -1;
        int index = -1;
        // Searched from the deepest pop-up, since a sub-menu drawn over its parent must win.
        for (int i = open.Count - 1; i >= 0; i--)
            if (open[i].Contains(p)) { level = i; index = open[i].ItemAt(p); break; }

        // The button that opened the menu on this frame does not count as a click in it.
        bool opening = Time.frameCount == openedFrame;
        bool ownClick = !opening && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame);
        bool ownRelease = !opening && (mouse.leftButton.wasReleasedThisFrame || mouse.rightButton.wasReleasedThisFrame);

        if (ownClick && level < 0)
        {
            CloseAll();
            return;
        }

        // Never empty here: Update runs this only while open, and a click outside has already
        // returned.
        var deepest = open[open.Count - 1];

        if (level < 0)
        {
            // Off every pop-up: the deepest one loses its highlight.
            if (deepest.hot >= 0) SetHot(deepest, -1);
        }
        else
        {
            var shown = open[level];

            // The pop-ups above the one under the pointer highlight the items whose
            // sub-menus are open.
            for (int i = 0; i < level; i++)
            {
                SetHot(open[i], open[i + 1].parentItem);
                // Once the pointer reaches a deeper pop-up, a hover timer on an ancestor is
                // dropped, so it can't close the path the pointer took.
                if (pendingIn == open[i]) pendingIn = null;
            }

            if (index != shown.hot)
            {
                if (index >= 0)
                {
                    SetHot(shown, index);
                    var item = shown.menu.items[index];
                    // A timer starts for a heading, to open it, or when deeper pop-ups are up, to
                    // close them once the pointer rests here.
                    if ((item.submenu != null && item.enabled) || open.Count > level + 1)
                    {
                        pendingIn = shown;
                        pendingItem = index;
                        pendingAt = Time.unscaledTime + ShowDelay;
                    }
                }
            }

            // A press on a heading opens it at once; a release on any item chooses it. For a
            // heading that is already open, that does nothing.
            if (ownClick && index >= 0 && shown.menu.items[index].submenu != null) OpenSubmenu(level, index, false);
            if (ownRelease && index >= 0) { Choose(level, index, false); return; }
        }

        if (pendingIn != null && Time.unscaledTime >= pendingAt)
        {
            int pendingLevel = open.IndexOf(pendingIn);
            // Acts only if that pop-up is still up and the same item is still lit after the delay.
            if (pendingLevel >= 0 && pendingIn.hot == pendingItem)
            {
                var item = pendingIn.menu.items[pendingItem];
                if (item.submenu != null && item.enabled) OpenSubmenu(pendingLevel, pendingItem, false);
                else CloseBelow(pendingLevel);
            }
            pendingIn = null;
        }
    }

    private void HandleKeyboard(Keyboard keyboard)
    {
        int level = open.Count - 1;
        var menu = open[level];

        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            // Only Esc at the top level raises Closed; lower levels close without it.
            if (open.Count == 1) CloseAll(); else CloseDeepest();
            return;
        }

        // Pressing Alt again — or F10 — closes the menus as well.
        if (keyboard.leftAltKey.wasPressedThisFrame || keyboard.rightAltKey.wasPressedThisFrame || keyboard.f10Key.wasPressedThisFrame)
        {
            CloseAll();
            return;
        }

        if (keyboard.downArrowKey.wasPressedThisFrame) { SetHot(menu, Next(menu, menu.hot, +1)); return; }
        if (keyboard.upArrowKey.wasPressedThisFrame) { SetHot(menu, Next(menu, menu.hot, -1)); return; }
        if (keyboard.rightArrowKey.wasPressedThisFrame)
        {
            if (menu.hot >= 0) OpenSubmenu(level, menu.hot, true);
            return;
        }
        if (keyboard.leftArrowKey.wasPressedThisFrame)
        {
            // Left never closes the root menu.
            if (open.Count > 1) CloseDeepest();
            return;
        }
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
        {
            if (menu.hot >= 0) Choose(level, menu.hot, true);
            return;
        }

        // A letter picks the item whose mnemonic it is; with several such items it
        // moves the highlight from one to the next.
        for (var key = Key.A; key <= Key.Z; key++)
        {
            if (keyboard[key].wasPressedThisFrame)
            {
                Mnemonic(level, (char)('a' + (key - Key.A)));
                return;
            }
        }
    }

    private void Mnemonic(int level, char letter)
    {
        var menu = open[level];
        var matches = new List<int>();
        for (int i = 0; i < menu.menu.items.Count; i++)
        {
            var item = menu.menu.items[i];
            if (!item.separator && ShellChrome.MnemonicKey(item.label) == letter) matches.Add(i);
        }
        // Disabled items still match: a single one gets the highlight, but Choose does nothing
        // with it.
        if (matches.Count == 1) { SetHot(menu, matches[0]); Choose(level, matches[0], true); return; }
        if (matches.Count > 1)
        {
            // Highlight moves to the next match after the lit item and wraps: with matches 1 and
            // 4, from 1 it goes to 4, and from 4 back to 1.
            int after = matches.FindIndex(i => i > menu.hot);
            SetHot(menu, matches[after >= 0 ? after : 0]);
        }
    }

    private static int Next(Shown menu, int index, int step)
    {
        int count = menu.menu.items.Count;
        for (int tried = 0; tried < count; tried++)
        {
            // From -1 going up, it starts at the last item. The double modulo keeps steps below 0
            // in range: with 5 items, 0 up gives 4. A menu that is empty or all separators gives
            // -1.
            index = (index < 0 && step < 0) ? count - 1 : ((index + step) % count + count) % count;
            if (!menu.menu.items[index].separator) return index;
        }
        return -1;
    }

    private void SetHot(Shown menu, int index)
    {
        // Draw rebuilds the whole image, so it is skipped when the highlight does not change.
        if (menu.hot == index) return;
        menu.hot = index;
        Draw(menu);
    }

    // --- Drawing ---------------------------------------------------------------------

    private Shown Layout(Menu menu)
    {
        int labelWidth = 0;
        foreach (var item in menu.items)
            if (!item.separator) labelWidth = Mathf.Max(labelWidth, ShellChrome.Width(font, item.label));

        // tops are measured within the image and start below the top border.
        var shown = new Shown { menu = menu, tops = new int[menu.items.Count] };
        int y = Border;
        for (int i = 0; i < menu.items.Count; i++)
        {
            shown.tops[i] = y;
            y += menu.items[i].separator ? SeparatorHeight : itemHeight;
        }
        // A widest label of 80 pixels gives 2+14+80+14+2 = 112.
        shown.width = 2 * Border + CheckColumn + labelWidth + ArrowColumn;
        shown.height = y + Border;
        return shown;
    }

    private void Draw(Shown menu)
    {
        var img = new VfxImage(menu.width, menu.height, 13);
        int w = menu.width;
        int height = menu.height;
        ShellChrome.Bevel(img, 0, 0, w, height, false);

        for (int i = 0; i < menu.menu.items.Count; i++)
        {
            var item = menu.menu.items[i];
            int top = menu.tops[i];
            if (item.separator)
            {
                ShellChrome.Fill(img, Border + 1, top + SeparatorHeight / 2,
                    w - 2 * Border - 2, 1, 10);
                continue;
            }
            bool lit = i == menu.hot;
            if (lit) ShellChrome.Fill(img, Border, top, w - 2 * Border, itemHeight, 9);
            // The highlight is filled with 9, the ink of a disabled item, so a lit disabled item
            // takes 11 to stay readable.
            int ink = item.enabled ? 1 : (lit ? 11 : 9);
            int rows = top + PadY;
            if (item.check)
                ShellChrome.Pattern(img, ShellChrome.CheckRows,
                    Border + 3, top + (itemHeight - 7) / 2, ink);
            if (item.submenu != null)
                ShellChrome.Pattern(img, ShellChrome.ArrowRows,
                    w - Border - ArrowColumn + 5, top + (itemHeight - 7) / 2, ink);
            ShellChrome.Label(img, font, item.label,
                Border + CheckColumn, rows, ink);
        }

        // Every draw replaces the pop-up's image object.
        if (menu.image != null) Destroy(menu.image.gameObject);
        menu.image = ShellImage.Add((RectTransform)transform, img, menu.x, menu.y, "Menu");
    }

    private void OnDestroy()
    {
        // An older menu being destroyed leaves a newer Current in place.
        if (Current == this) Current = null;
    }

    // --- State -----------------------------------------------------------------------

    private const float ShowDelay = 0.4f;   // a sub-menu opens after hovering this long
    private const int Border = 2;
    private const int PadY = 3;
    private const int CheckColumn = 14;
    private const int ArrowColumn = 14;
    private const int SeparatorHeight = 7;

    private ShellView view;
    private VfxFont font;
    private Action<int> command;
    private int itemHeight;
    private Shown pendingIn;
    private float pendingAt;

    private readonly Menu root = new Menu();
    private readonly Dictionary<int, Item> byId = new Dictionary<int, Item>();
    private readonly List<Shown> open = new List<Shown>();
    private int openedFrame = -1;
    private int pendingItem = -1;
}
