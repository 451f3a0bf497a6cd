/*
 * Lets the player pair each pilot with a mech, and stops the player leaving until they have a mech
 * and the starmate count is within the game's limit. Open loads sounds and videos and, when the
 * inventory holds no mechs, shows a message and stops there; otherwise it selects the first pilot
 * and draws the list. Each Tick hit-tests the pilot lines and the Aerotech line, cycles the
 * selected pilot's mech with the two arrow buttons, and on exit checks PlayerHasMech and
 * AssignedStarmates before writing the unit and leaving. Redraw rebuilds every overlay from game
 * state, so each change is followed by a call to it. Pilot and mech point at each other by Id, and
 * Cycle updates both sides together.
 */
using System;
using System.Collections.Generic;

/// <summary>Ported from <c>ELF/LIP/mercs.lip</c>.</summary>
public sealed class MercsDutyRoster : MercsScreen
{
    private const int BackgroundId = 35;

    /// <summary>Left edge of the pilot lines, <c>.lip</c> <c>0x25</c>.</summary>
    private const int ListLeft = 37;

    /// <summary>First pilot line, <c>.lip</c> <c>0x59</c>.</summary>
    private const int ListTop = 89;

    /// <summary>Where the assigned mech's name is drawn, <c>.lip</c> <c>0x96</c>.</summary>
    private const int MechColumn = 150;

    /// <summary>Width of the assigned pilot's mech, <c>.lip</c> <c>0xe6</c>.</summary>
    private const int MechWidth = 230;

    /// <summary>Top of the Aerotech line, <c>.lip</c> <c>0x13a</c>.</summary>
    private const int AeroTop = 314;

    /// <summary>Cycle the selected pilot's mech backwards.</summary>
    private const int Back = 2;

    /// <summary>Cycle the selected pilot's mech forwards.</summary>
    private const int Forward = 3;

    /// <summary>
    /// Private: screens are built only through Open, which also registers them.
    /// </summary>
    private MercsDutyRoster(ShellMain shell)
        : base(shell, 49189)
    {
    }

    /// <summary>
    /// The from argument is not read. The order matters: rowFont is read by Redraw, RowAt and
    /// AeroAt, so it is set before the first Redraw.
    /// </summary>
    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        MercsDutyRoster screen = new MercsDutyRoster(shell);
        screen.Background(BackgroundId);
        screen.select = screen.Sample(51, 20);
        screen.click = screen.Sample(52, 20);
        screen.Sample(95, 30, true, true);
        screen.exitSound = screen.Sample(56, 30);

        // With no mechs the screen still registers, but with no buttons, font or selection. The
        // dialog's callback returns to game.PreviousScreen, and Tick returns early whenever Menu
        // is null.
        if (game.Mechs.Count == 0)
        {
            ShellDialog.ShowMessage("There are no mechs to assign!#Ok", delegate
            {
                screen.Go(game.PreviousScreen);
            });

            screen.Register();
            return;
        }

        screen.Buttons(Buttons, fontItem: 7);

        int cash = ShellVideo.PlayInFreeSlot("cashboxd", 470, 0, 33);

        if (game.Mode != 1)
        {
            ShellVideo.SetFlags(cash, 32, 32);
        }

        screen.exit = screen.Video("bdrexit", 509, 440, 33);
        screen.previous = screen.Video("bdrprev", 439, 298, 33);
        screen.next = screen.Video("bdrnext", 527, 299, 33);
        screen.rowFont = MercsShell.Font(shell, 11);
        // rowHeight is the font height plus 5 (15 with no font). Only AeroAt uses it, as the
        // height of the Aerotech hit box; pilot rows use rowFont.Height directly.
        screen.rowHeight = (screen.rowFont?.Height ?? 10) + 5;

        // Select indexes game.Pilots, so it is called only when the list is non-empty. Otherwise
        // selected stays -1 and the arrows ask for a pilot first.
        if (game.Pilots.Count > 0)
        {
            screen.Select(0);
        }

        screen.Redraw();
        screen.Register();
    }

    /// <summary>The main campaign refuses to leave without one (<c>0x306a</c>).</summary>
    public static bool PlayerHasMech(MercsGame game)
    {
        // True when some pilot flagged IsPlayer has a Mech other than -1; an empty pilot list
        // gives false. This screen's exit and the dock's Open both call it.
        return game.Pilots.Exists(p => p.IsPlayer && p.Mech != -1);
    }

    /// <summary>Starmates assigned, counting episode aeropilots (<c>0x3084</c>).</summary>
    /// <param name="warn">Show the "max of 2" complaint when there are too many.</param>
    public static int AssignedStarmates(MercsGame game, bool warn = true)
    {
        // Counts non-player pilots that hold a mech, then adds assigned aeropilots. Example: two
        // starmates plus one assigned aeropilot returns 3.
        int count = 0;

        foreach (MercsPilot pilot in game.Pilots)
        {
            if (pilot.Mech != -1 && !pilot.IsPlayer)
            {
                count++;
            }
        }

        // With three or more starmates the result is MaxStarmates + 1, which is always above the
        // limit both callers test against. The aeropilots are not counted in this case.
        if (count >= 3)
        {
            if (warn)
            {
                ShellDialog.ShowMessage("You may assign a max of 2 starmates!", null);
            }

            return game.MaxStarmates + 1;
        }

        foreach (MercsAeroPilot aero in game.AeroPilots)
        {
            if (aero.Assigned)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Rebuilds from scratch: the old texts and funds images are cleared first, so repeated calls
    /// do not stack duplicates.
    /// </summary>
    private void Redraw()
    {
        MercsGame game = Game;

        MercsFunds.Clear(texts);
        MercsFunds.Clear(funds);

        VfxFont title = MercsShell.Font(Shell, 7);
        byte[] cream = MercsShell.Colors(22);
        byte[] blue = MercsShell.Colors(17);

        if (title != null)
        {
            // The title is centred on x = 210: a 160-pixel-wide string starts at 130.
            texts.Add(ShellText.AddOverlayText(
                title,
                210 - title.TextWidth("MechWarrior Assignment") / 2,
                ListTop,
                "MechWarrior Assignment",
                cream));
        }

        // Falls back to 10 when font 7 is missing. RowAt uses the same fallback, so the rows it
        // hit-tests line up with the drawn rows.
        int titleHeight = title?.Height ?? 10;

        // No rows are drawn when rowFont is null. Row y is ListTop + title height + row *
        // rowFont.Height: with a 10-pixel title and 12-pixel rows, row 2 sits at 89 + 10 + 24 =
        // 123.
        for (int row = 0; row < game.Pilots.Count && rowFont != null; row++)
        {
            MercsPilot pilot = game.Pilots[row];
            int y = (rowFont.Height * row) + titleHeight + ListTop;

            texts.Add(ShellText.AddOverlayText(rowFont, ListLeft, y, pilot.Name, cream));

            // pilot.Mech only decides whether to look. The mech shown is found through its Pilot
            // back-link, so the two links must agree.
            MercsMech mech = pilot.Mech == -1
                ? null
                : game.Mechs.Find(m => m.Pilot == pilot.Id);

            // An empty VariantName falls back to the chassis name.
            string line = mech == null
                ? "no mech assigned"
                : "piloting " + (mech.Variant.VariantName.Length != 0
                    ? mech.Variant.VariantName
                    : ChassisName(mech));

            // Only the mech text of the selected row turns blue; the pilot's name stays cream.
            texts.Add(ShellText.AddOverlayText(
                rowFont,
                MechColumn,
                y,
                line,
                row == selected ? blue : cream));
        }

        // The Aerotech line appears only when three or more starmates are allowed, and it always
        // shows the first aeropilot.
        if (game.MaxStarmates >= 3 && game.AeroPilots.Count > 0 && rowFont != null)
        {
            texts.Add(ShellText.AddOverlayText(rowFont, ListLeft, AeroTop, "Aerotech:", cream));

            MercsAeroPilot aero = game.AeroPilots[0];
            string status = aero.Name.ToUpperInvariant() + " " + (aero.Assigned ? "assigned" : "not assigned");

            texts.Add(ShellText.AddOverlayText(
                rowFont,
                ListLeft,
                AeroTop + (rowFont.Height * 2) + 2,
                status,
                aeroLit ? blue : cream));
        }
        else if (game.MaxStarmates < 3)
        {
            // Below that limit, drawing also clears every aeropilot's Assigned flag, so
            // AssignedStarmates stops counting them once Redraw has run.
            foreach (MercsAeroPilot aero in game.AeroPilots)
            {
                aero.Assigned = false;
            }
        }

        MercsFunds.Show(this, Shell, 15, funds);
    }

    private static string ChassisName(MercsMech mech)
    {
        // FindChassis gives a negative index for an unknown chassis; the raw chassis string is
        // shown instead.
        int which = MercsData.FindChassis(mech.Chassis);
        return which < 0 ? mech.Chassis : MercsData.Chassis[which].Name;
    }

    /// <summary>
    /// row must be a valid index into game.Pilots. Callers pass either 0 with a non-empty list or a
    /// row returned by RowAt.
    /// </summary>
    private void Select(int row)
    {
        MercsGame game = Game;
        selected = row;

        select?.Start();

        MercsPilot pilot = game.Pilots[row];
        MercsMech mech = game.Mechs.Find(m => m.Pilot == pilot.Id);
        // A pilot without a mech passes an empty chassis, which closes the picture and leaves none
        // open.
        ShowPicture(mech?.Chassis ?? "");
    }

    /// <summary>A chassis' cockpit artwork, by hanging one off the name.</summary>
    private void ShowPicture(string chassis)
    {
        // picture is below 0 when no video is open. It is reset to -1 before the early return, so
        // an old handle is not closed twice.
        if (picture >= 0)
        {
            CloseVideo(picture);
        }

        picture = -1;

        if (chassis.Length == 0)
        {
            return;
        }

        picture = Video("a" + chassis, 440, 114, 72);
    }

    /// <summary>
    /// Row and Aerotech clicks are handled before the button hit test, then the arrows and the exit
    /// button.
    /// </summary>
    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;

        if (Menu == null)
        {
            return;
        }

        if (Clicked)
        {
            // RowAt answers only inside the mech column, so a click on a pilot's name does not
            // select that pilot.
            int row = RowAt(Shell.Mouse.X, Shell.Mouse.Y);

            if (row >= 0)
            {
                Select(row);
                Redraw();
            }
            else if (AeroAt(Shell.Mouse.X, Shell.Mouse.Y) && game.MaxStarmates > 2)
            {
                // Toggling requires more than two starmates allowed, the same condition Redraw
                // uses to draw the line. InProgress is set as it is for any mech change.
                game.InProgress = true;

                if (game.AeroPilots.Count > 0)
                {
                    MercsAeroPilot aero = game.AeroPilots[0];
                    aero.Assigned = !aero.Assigned;
                    // aeroLit follows the new flag and makes Redraw paint the status blue.
                    aeroLit = aero.Assigned;
                }

                select?.Start();
                Redraw();
            }
        }

        int hit = Hit();

        if (!Clicked)
        {
            return;
        }

        // Forward steps +1 and Back -1. With no pilot selected only the message shows, but the
        // list is still redrawn.
        if (hit == Back || hit == Forward)
        {
            click?.Start();

            if (selected < 0)
            {
                ShellDialog.ShowMessage("Select pilot first#Ok", null);
            }
            else
            {
                Cycle(game.Pilots[selected], hit == Forward ? 1 : -1);
            }

            Redraw();
            return;
        }

        // Only hit 0, the exit, goes past this point.
        if (hit != 0)
        {
            return;
        }

        // Exit with the player unassigned: warn, and put the frame back.
        ShellVideo.SetFrame(exit, 1);

        // The player check runs before the starmate count, so a click shows at most one of the two
        // complaints.
        if (!PlayerHasMech(game))
        {
            exitSound?.Start();
            ShellDialog.ShowMessage("You must assign yourself a mech!#Ok", null);
            ShellVideo.SetFrame(exit, 0);
            return;
        }

        // Too many starmates: say how many, and put the frame back too.
        if (AssignedStarmates(game) <= game.MaxStarmates)
        {
            // Within the limit, the unit star is written before the exit sound plays and the
            // screen moves on. With three or more starmates, AssignedStarmates has already shown
            // its own warning.
            MercsStars.WriteUnitStar(game);
            PlayThenGo(exitSound, 49206);
            return;
        }

        exitSound?.Start();
        ShellDialog.ShowMessage(
            $"You can assign only {game.MaxStarmates} starmates|for this mission#Ok",
            null);

        ShellVideo.SetFrame(exit, 0);
    }

    /// <summary>Which pilot line the cursor is over, or <c>-1</c>.</summary>
    private int RowAt(int x, int y)
    {
        // Both axes are checked: x must fall in [150, 380), the mech column, and y within one row
        // band built as in Redraw.
        if (rowFont == null || x < MechColumn || x >= MechColumn + MechWidth)
        {
            return -1;
        }

        VfxFont title = MercsShell.Font(Shell, 7);

        for (int row = 0; row < Game.Pilots.Count; row++)
        {
            int top = (rowFont.Height * row) + (title?.Height ?? 10) + ListTop;

            if (y >= top && y < top + rowFont.Height)
            {
                return row;
            }
        }

        return -1;
    }

    /// <summary>Whether the cursor is over the Aerotech line (<c>.lip</c> <c>0x13c</c>).</summary>
    private bool AeroAt(int x, int y)
    {
        // No hit when the font is missing or there are no aeropilots. The box spans x 37 to 356,
        // starts at the same y as Redraw's status line, and is rowHeight tall.
        if (rowFont == null || Game.AeroPilots.Count == 0)
        {
            return false;
        }

        int top = AeroTop + (rowFont.Height * 2) + 2;
        return x >= ListLeft && x < ListLeft + 320 && y >= top && y < top + rowHeight;
    }

    /// <summary>
    /// Move <paramref name="pilot"/> to the next free mech in the direction
    /// of <paramref name="step"/>, with one extra stop past the last mech
    /// that leaves the pilot without one.
    /// </summary>
    private void Cycle(MercsPilot pilot, int step)
    {
        MercsGame game = Game;

        int free = 0;

        foreach (MercsMech candidate in game.Mechs)
        {
            if (candidate.Pilot == -1)
            {
                free++;
            }
        }

        // Only a pilot without a mech is refused when none is free. A pilot who has one can still
        // step to the empty stop.
        if (pilot.Mech == -1 && free == 0)
        {
            ShellDialog.ShowMessage("There are no more mechs in inventory#Ok", null);
            return;
        }

        game.InProgress = true;

        MercsMech current = game.Mechs.Find(m => m.Pilot == pilot.Id);
        int stops = game.Mechs.Count + 1;
        // A pilot with no mech starts on the empty stop, so a forward step lands on mech 0 and a
        // backward step on the last mech.
        int at = current == null ? game.Mechs.Count : game.Mechs.IndexOf(current);

        // Each stop is tried at most once. With 3 mechs, stops = 4; from index 0 a step of -1
        // gives ((-1 % 4) + 4) % 4 = 3, the empty stop. The added stops keeps C#'s negative
        // remainder in range. The pilot's own mech is skipped because its Pilot is not -1.
        for (int attempt = 0; attempt < stops; attempt++)
        {
            at = ((at + step) % stops + stops) % stops;

            // The extra stop is the empty mech: free the pilot.
            if (at == game.Mechs.Count)
            {
                if (current != null)
                {
                    // Both sides of the old link are cleared: the mech's Pilot here and the
                    // pilot's Mech below.
                    current.Pilot = -1;
                }

                pilot.Mech = -1;
                ShowPicture("");
                return;
            }

            MercsMech mech = game.Mechs[at];

            if (mech.Pilot == -1)
            {
                if (current != null)
                {
                    current.Pilot = -1;
                }

                // The new link is set on both sides; Redraw and PlayerHasMech read these fields.
                mech.Pilot = pilot.Id;
                pilot.Mech = mech.Id;
                ShowPicture(mech.Chassis);
                return;
            }
        }
    }

    protected override void OnClose()
    {
        MercsFunds.Clear(texts);
        MercsFunds.Clear(funds);
    }

    /// <summary>
    /// Array index is the hit number: 0 exit, 2 Back and 3 Forward, matching the constants. Hit 1
    /// ends Tick without any action.
    /// </summary>
    private static readonly MenuButton[] Buttons = new[]
    {
        new MenuButton(500, 430, 602, 475),
        new MenuButton(394, 430, 499, 475),
        new MenuButton(427, 289, 523, 340),
        new MenuButton(524, 289, 615, 340),
    };

    private ShellSample select;
    private ShellSample click;
    private ShellSample exitSound;
    private int exit;
    private int previous;
    private int next;
    private bool aeroLit;
    private int rowHeight;
    private VfxFont rowFont;
    private readonly List<ShellImage> texts = new List<ShellImage>();
    private readonly List<ShellImage> funds = new List<ShellImage>();
    /// <summary>
    /// -1 while no cockpit video is open.
    /// </summary>
    private int picture = -1;
    /// <summary>
    /// -1 until a pilot is selected; while it is -1, Tick will not cycle mechs.
    /// </summary>
    private int selected = -1;
}
