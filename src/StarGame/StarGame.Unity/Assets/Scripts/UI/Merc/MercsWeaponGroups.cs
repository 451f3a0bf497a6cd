/*
 * Drives a screen where each weapon's group number is stored in bits 8-10 of the mech's
 * WeaponFlags entry. Open builds the screen, or only shows a message and goes back to the previous
 * screen when the unit has no mechs. ShowMech swaps the mech picture, and Draw rebuilds the weapon
 * and group text overlays. On each Tick, a click on a weapon row found by WeaponAt changes that
 * weapon's group; otherwise the click goes to the menu buttons. Every group change sets the game's
 * InProgress flag.
 */
using System.Collections.Generic;

/// <summary>
/// The weapon group screen, scene 49200: one mech of the unit at a time, its
/// weapons listed with the group each is assigned to. Clicking a weapon cycles
/// its group through 0-4, the arrows move between mechs, and "Default" puts every
/// weapon in group 0.
/// </summary>
public sealed class MercsWeaponGroups : MercsScreen
{
    /// <summary>
    /// Index into Game.Mechs of the mech shown, kept in range by the wrap-around in Tick.
    /// </summary>
    private int mechIndex;
    /// <summary>
    /// Handles of the button videos; a press shows frame 1.
    /// </summary>
    private int exit;
    private int defaults;
    private int previous;
    private int next;
    /// <summary>
    /// Set after a button press so the next Tick returns the defaults, previous and next videos to
    /// frame 0.
    /// </summary>
    private bool reset;
    private ShellSample click;
    private ShellSample exitSound;
    private VfxFont font;
    /// <summary>
    /// Handle of the current mech picture video, -1 before the first one is opened.
    /// </summary>
    private int picture = -1;
    /// <summary>
    /// Overlay images for the weapon list and the funds display, cleared on every redraw and on
    /// close.
    /// </summary>
    private readonly List<ShellImage> texts = new List<ShellImage>();
    private readonly List<ShellImage> funds = new List<ShellImage>();
    private const int Background = 42;
    /// <summary>
    /// Weapon names start at Left, group digits end at GroupRight, the header row sits at Top, and
    /// rows are clickable across RowWidth pixels from Left.
    /// </summary>
    private const int Left = 370;
    private const int GroupRight = 557;
    private const int Top = 89;
    private const int RowWidth = 200;
    // the screen's menu
    private static readonly MenuButton[] Buttons = {
        new MenuButton(500, 430, 602, 474),  // exit
        new MenuButton(60, 347, 152, 395),   // previous mech
        new MenuButton(153, 347, 247, 395),  // next mech
        new MenuButton(258, 430, 364, 474),  // unused
        new MenuButton(380, 430, 483, 474),  // default
        new MenuButton(286, 135, 306, 155, 0, 0, "GROUP 0"),
        new MenuButton(286, 156, 306, 176, 0, 0, "GROUP 1"),
        new MenuButton(286, 177, 306, 197, 0, 0, "GROUP 2"),
        new MenuButton(286, 198, 306, 218, 0, 0, "GROUP 3"),
        new MenuButton(286, 219, 306, 239, 0, 0, "GROUP 4")
    };
    private MercsWeaponGroups(ShellMain shell) : base(shell, 49200) { }
    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        MercsWeaponGroups screen = new MercsWeaponGroups(shell);
        screen.Background(Background);
        // Without mechs only the background and the message are set up; dismissing the message
        // goes to the screen recorded in PreviousScreen.
        if (game.Mechs.Count == 0)
        {
            ShellDialog.ShowMessage("You have no mechs in inventory!#Ok",
                (int button) => { screen.Go(game.PreviousScreen); });
            screen.Register();
            return;
        }
        screen.click = screen.Sample(52, 1, false, false);
        screen.exit = screen.Video("bwexit", 510, 440, 33, 0);
        screen.defaults = screen.Video("bwdefl", 390, 440, 33, 0);
        screen.previous = screen.Video("bwprev", 71, 355, 33, 0);
        screen.next = screen.Video("bwnext", 159, 356, 33, 0);
        screen.exitSound = screen.Sample(56, 50, false, false);
        screen.Sample(54, 50, true, true);
        screen.font = MercsShell.Font(shell, 11);
        screen.ShowMech(0);
        screen.Buttons(Buttons, -1, 7);
        screen.Register();
    }
    private MercsMech Mech
    {
        get { return Game.Mechs[mechIndex]; }
    }
    private void ShowMech(int index)
    {
        mechIndex = index;
        // Only one mech picture is open at a time, so the old one is closed before the next one
        // starts.
        if (picture >= 0)
        {
            CloseVideo(picture);
        }
        picture = Video("a" + Mech.Chassis, 71, 170, 8, 0);
        Draw();
    }
    // a weapon's group is bits 8-10 of its weapon flags
    private static int Group(MercsMech mech, int i)
    {
        // Example: flags 0x0300 give group 3; flags 0x0600 give 6, which is out of range, so bits
        // 8-11 are cleared in the mech itself and group 0 is returned.
        int group = (mech.WeaponFlags[i] >> 8) & 7;
        if (group > 4)
        {
            mech.WeaponFlags[i] &= ~0xF00;
            group = 0;
        }
        return group;
    }
    private void Draw()
    {
        MercsFunds.Clear(texts);
        MercsFunds.Clear(funds);
        MercsFunds.Show(this, Shell, 15, funds);
        if (font == null)
        {
            return;
        }
        MercsMech mech = Mech;
        byte[] label = MercsShell.Colors(17);
        byte[] value = MercsShell.Colors(22);
        // A mech whose weapon list holds only negative entries gets a single "No weapons" line.
        bool any = false;
        foreach (int weapon in mech.Variant.Weapons)
        {
            if (weapon >= 0)
            {
                any = true;
            }
        }
        if (!any)
        {
            texts.Add(ShellText.AddOverlayText(font, Left, Top, "No weapons", value));
            return;
        }
        texts.Add(ShellText.AddOverlayText(font, Left, Top, "Weapon:", label));
        texts.Add(ShellText.AddOverlayText(font, GroupRight - font.TextWidth("Group"),
            Top, "Group", label));
        // Row 0 is the header, and each non-negative weapon takes the next row, so rows stay
        // packed when entries are skipped.
        int row = 1;
        for (int i = 0; i < mech.Variant.Weapons.Length && i < mech.WeaponFlags.Length; i++)
        {
            int weapon = mech.Variant.Weapons[i];
            if (weapon < 0)
            {
                continue;
            }
            int y = font.Height * row + Top;
            // The weapon value divided by 100 indexes the weapon data; for example, 1203 names
            // entry 12, and an out-of-range index shows an empty name.
            int data = weapon / 100;
            string name = data >= 0 && data < MercsData.Weapons.Length
                ? MercsData.Weapons[data].Name + ":" : "";
            texts.Add(ShellText.AddOverlayText(font, Left, y, name, value));
            int group = Group(mech, i);
            string digit = group.ToString();
            // The digit is right-aligned so its right edge sits at GroupRight.
            texts.Add(ShellText.AddOverlayText(font, GroupRight - font.TextWidth(digit),
                y, digit, value));
            row++;
        }
    }
    // the weapon under the cursor, by its weapon list index
    private int WeaponAt(int x, int y)
    {
        if (font == null || x < Left || x >= Left + RowWidth)
        {
            return -1;
        }
        // Rows are counted as in Draw, so the row under the cursor maps back to the weapon list
        // index, which also indexes WeaponFlags.
        int row = 1;
        MercsMech mech = Mech;
        for (int i = 0; i < mech.Variant.Weapons.Length; i++)
        {
            if (mech.Variant.Weapons[i] < 0)
            {
                continue;
            }
            int top = font.Height * row + Top;
            if (y >= top && y < top + font.Height)
            {
                return i;
            }
            row++;
        }
        return -1;
    }
    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;
        if (Menu == null)
        {
            return;
        }
        if (reset)
        {
            reset = false;
            ShellVideo.SetFrame(defaults, 0);
            ShellVideo.SetFrame(previous, 0);
            ShellVideo.SetFrame(next, 0);
        }
        // A click on a weapon row is handled here and returns, so it never reaches the menu
        // buttons below.
        if (Clicked)
        {
            int weapon = WeaponAt(Shell.Mouse.X, Shell.Mouse.Y);
            if (weapon >= 0)
            {
                game.InProgress = true;
                // a click cycles the weapon's group by one
                int group = Group(Mech, weapon) + 1;
                if (group > 4)
                {
                    group = 0;
                }
                // Bits 8-11 are cleared before the new group is set, leaving the other flag bits
                // untouched; group 4 wraps to 0.
                Mech.WeaponFlags[weapon] =
                    (Mech.WeaponFlags[weapon] & ~0xF00) | (group << 8);
                Draw();
                return;
            }
        }
        int hit = Hit();
        if (!Clicked)
        {
            return;
        }
        switch (hit)
        {
            case 0:
                {
                    ShellVideo.SetFrame(exit, 1);
                    reset = true;
                    PlayThenGo(exitSound, 49202);
                    break;
                }
            case 1:
            case 2:
            {
                // With a single mech the arrows do nothing, not even the press animation.
                if (game.Mechs.Count == 1)
                {
                    break;
                }
                ShellVideo.SetFrame(hit == 1 ? previous : next, 1);
                reset = true;
                if (click != null)
                {
                    click.Start();
                }
                // Movement wraps at both ends: previous from index 0 goes to the last mech, and
                // next from the last goes to 0.
                int index = mechIndex + (hit == 2 ? 1 : -1);
                if (index < 0)
                {
                    index = game.Mechs.Count - 1;
                }
                if (index >= game.Mechs.Count)
                {
                    index = 0;
                }
                ShowMech(index);
                break;
            }
            case 4:
            {
                ShellVideo.SetFrame(defaults, 1);
                reset = true;
                if (click != null)
                {
                    click.Start();
                }
                // Only the shown mech's groups are reset, across all of its flag entries,
                // including those whose weapon entry is negative.
                for (int i = 0; i < Mech.WeaponFlags.Length; i++)
                {
                    Mech.WeaponFlags[i] &= ~0xF00;
                }
                game.InProgress = true;
                Draw();
                break;
            }
        }
    }
    protected override void OnClose()
    {
        MercsFunds.Clear(texts);
        MercsFunds.Clear(funds);
    }
}
