/*
 * Shows four lists as overlay text, current and for-hire Mechwarriors and AeroTech pilots, and
 * moves pilots between the current game's lists when hire or fire is used. A click on a row
 * selects it through Choose, which enables the matching button and types out that pilot's dossier;
 * a double-click on the same row, or the Hire or Fire button, then acts on it. Draw rebuilds every
 * overlay from the game lists after each change, and Unselect returns to the state Open starts in,
 * with both buttons disabled and no dossier.
 */
using System.Collections.Generic;

/// <summary>
/// MercsPersonnel, the two personnel lists: hire and fire Mechwarriors and
/// AeroTech pilots.  Video OCBHH hire, OCBHF fire, OCBHE exit; 8 pilots max.
/// Hiring checks 8 pilots and the one-AeroTech dropship rule; firing
/// unassigns the mech.
/// </summary>
public sealed class MercsPersonnel : MercsScreen
{
    private const int BackgroundImage = 32;
    private const int CurrentLeft = 230;
    private const int HireLeft = 445;
    private const int NameWidth = 150;
    private const int MechTop = 95;
    private const int AeroTop = 195;

    /// <summary>
    /// Each list kind picks its column through Left and its block through Top; the current ones sit
    /// at CurrentLeft, the for-hire ones at HireLeft.
    /// </summary>
    private enum List { Current, ForHire, AeroCurrent, AeroForHire }

    /// <summary>
    /// Indices into MenuButtons, compared with what Hit returns.
    /// </summary>
    private const int Hire = 0;
    private const int Fire = 1;
    private const int Exit = 2;

    private static readonly MenuButton[] MenuButtons = new[]
    {
        new MenuButton(472, 380, 589, 421, 0, 0),
        new MenuButton(257, 379, 370, 420, 0, 0),
        new MenuButton(500, 431, 603, 473, 0, 0),
    };

    /// <summary>
    /// Overlay handles owned here; Draw and OnClose clear them before replacing or leaving.
    /// </summary>
    private readonly List<ShellImage> texts = new List<ShellImage>();
    private readonly List<ShellImage> funds = new List<ShellImage>();
    private List selectedList;
    private int selected = -1;
    private int hirePicture;
    private int firePicture;
    private int exitPicture;
    /// <summary>
    /// Set by DoHire and DoFire so the next tick puts both button videos back to frame 0.
    /// </summary>
    private bool reset;
    private ShellPage dossier;
    private ShellSample exitSound;
    private ShellSample click;
    private VfxFont font;
    private VfxFont title;

    private MercsPersonnel(ShellMain shell) : base(shell, 0xC022) { }

    public static void Open(ShellMain shell, int from)
    {
        MercsPersonnel screen = new MercsPersonnel(shell);
        screen.Background(BackgroundImage);
        screen.Sample(0x4A, 0x32, false, true);
        screen.Sample(0x3C, 0x1E, true, true);
        screen.exitSound = screen.Sample(0x38, 0x32, false, false);
        screen.click = screen.Sample(0x34, 0x32, false, false);
        screen.hirePicture = screen.Video("ocbhh", 488, 383, 33);
        screen.firePicture = screen.Video("ocbhf", 270, 383, 33);
        screen.exitPicture = screen.Video("ocbhe", 510, 440, 33);
        screen.Buttons(MenuButtons, -1, 7);
        screen.Menu.DisableButton(Hire);
        screen.Menu.DisableButton(Fire);
        screen.font = MercsShell.Font(shell, 11);
        screen.title = screen.font;
        screen.Draw();
        screen.Register();
    }

    private MercsGame G => MercsGame.Current;

    /// <summary>
    /// The current list leaves out the player and is a new list from FindAll on each call, so its
    /// row numbers do not match indices in game.Pilots.
    /// </summary>
    private List<MercsPilot> MechWarriors(bool forHire)
    {
        return forHire ? G.PilotsForHire : G.Pilots.FindAll(p => !p.IsPlayer);
    }

    private int Count(List list)
    {
        switch (list)
        {
            case List.Current: return MechWarriors(false).Count;
            case List.ForHire: return G.PilotsForHire.Count;
            case List.AeroCurrent: return G.AeroPilots.Count;
            default: return G.AeroPilotsForHire.Count;
        }
    }

    private (string name, int salary, string dossier) Entry(List list, int row)
    {
        switch (list)
        {
            case List.Current: return (MechWarriors(false)[row].Name, MechWarriors(false)[row].Salary, MechWarriors(false)[row].Dossier);
            case List.ForHire: return (G.PilotsForHire[row].Name, G.PilotsForHire[row].Salary, G.PilotsForHire[row].Dossier);
            case List.AeroCurrent: return (G.AeroPilots[row].Name, G.AeroPilots[row].Salary, G.AeroPilots[row].Dossier);
            default: return (G.AeroPilotsForHire[row].Name, G.AeroPilotsForHire[row].Salary, G.AeroPilotsForHire[row].Dossier);
        }
    }

    private static int Left(List list)
    {
        return list == List.Current || list == List.AeroCurrent ? CurrentLeft : HireLeft;
    }

    private int Top(List list)
    {
        // Rows start one font height below the heading line, with a height of 10 when there is no
        // font.
        return (list == List.Current || list == List.ForHire ? MechTop : AeroTop) + (font?.Height ?? 10);
    }

    private void Draw()
    {
        MercsFunds.Clear(texts);
        MercsFunds.Clear(funds);
        MercsFunds.Show(this, Shell, 15, funds);
        if (font == null) return;
        byte[] primary = MercsShell.Colors(22);
        byte[] accent = MercsShell.Colors(17);

        Heading("Current Mechwarriors: ", 302, MechTop);
        Heading("Mechwarriors for hire: ", 518, MechTop);
        Heading("Current AeroTech Pilots: ", 302, AeroTop);
        Heading("AeroTech Pilots for hire: ", 518, AeroTop);
        foreach (List list in new[] { List.Current, List.ForHire, List.AeroCurrent, List.AeroForHire })
        {
            for (int row = 0; row < Count(list); row++)
            {
                var (name, salary, _) = Entry(list, row);
                byte[] color = list == selectedList && row == selected ? accent : primary;
                // Equals font.Height * row + Top(list), the same formula RowAt uses, so clicks
                // land on drawn rows: with height 12, Current row 2 is at 95 + 12 + 24 = 131 in
                // both.
                int y = font.Height * (row + 1) + Top(list) - font.Height;
                texts.Add(ShellText.AddOverlayText(font, Left(list), y, name, color));
                string text = MercsFunds.Format(salary);
                // The salary is right-aligned to Left + NameWidth, the right edge RowAt accepts.
                texts.Add(ShellText.AddOverlayText(font, Left(list) + NameWidth - font.TextWidth(text), y, text, color));
            }
        }
    }

    private void Heading(string text, int center, int y)
    {
        // Centers the text on center: a width of 160 at 302 starts at 222.
        texts.Add(ShellText.AddOverlayText(title, center - title.TextWidth(text) / 2, y, text, MercsShell.Colors(22)));
    }

    private bool RowAt(int x, int y, out List list, out int row)
    {
        foreach (List candidate in new[] { List.Current, List.ForHire, List.AeroCurrent, List.AeroForHire })
        {
            // The hit band is NameWidth wide, covering both name and salary.
            if (x < Left(candidate) || x >= Left(candidate) + NameWidth) continue;
            int count = Count(candidate);
            for (int i = 0; i < count; i++)
            {
                int rowY = font.Height * i + Top(candidate);
                if (y >= rowY && y < rowY + font.Height)
                {
                    list = candidate;
                    row = i;
                    return true;
                }
            }
        }
        // On a miss, row is -1 and list is only a placeholder.
        list = List.Current;
        row = -1;
        return false;
    }

    private void Choose(List list, int row)
    {
        selectedList = list;
        selected = row;
        if (list == List.ForHire || list == List.AeroForHire)
        {
            Menu.EnableButton(Hire);
            Menu.DisableButton(Fire);
        }
        else
        {
            Menu.DisableButton(Hire);
            Menu.EnableButton(Fire);
        }
        // The previous dossier page is disposed first so only one types at a time.
        dossier?.Dispose();
        dossier = MercsText.Page(Shell, Entry(list, row).dossier, 11, MercsShell.Colors(22),
            35, 96, 144, 259);
        dossier.Restart();
        Draw();
    }

    protected override void Tick(float deltaTime)
    {
        if (dossier != null)
        {
            dossier.TypeStep();
            dossier.Flush();
        }
        if (reset)
        {
            reset = false;
            ShellVideo.SetFrame(hirePicture, 0);
            ShellVideo.SetFrame(firePicture, 0);
        }

        // Row clicks are handled before the buttons and end the tick, so Hit is not called then;
        // font must exist because RowAt reads its height.
        if (Clicked && font != null && RowAt(Shell.Mouse.X, Shell.Mouse.Y, out List list, out int row))
        {
            // A double-click acts only on the row already selected; the first click just selects
            // it.
            if (list == selectedList && row == selected && Shell.Mouse.DoubleClicked)
            {
                if (list == List.ForHire || list == List.AeroForHire) DoHire();
                else DoFire();
                return;
            }
            Choose(list, row);
            return;
        }

        int action = Hit();
        if (!Clicked) return;
        switch (action)
        {
            case Hire:
                DoHire();
                break;
            case Fire:
                DoFire();
                break;
            case Exit:
                ShellVideo.SetFrame(exitPicture, 1);
                PlayThenGo(exitSound, 0xC021);
                break;
        }
    }

    private void DoHire()
    {
        MercsGame game = G;
        // Nothing happens without a selection; past this point the button animates and the reset
        // flag is set even if a limit message stops the hire.
        if (selected < 0) return;
        ShellVideo.SetFrame(hirePicture, 1);
        click?.Start();
        reset = true;
        if (selectedList == List.ForHire)
        {
            // The cap of 8 counts game.Pilots, which includes the player.
            if (game.Pilots.Count >= 8)
            {
                ShellDialog.ShowMessage("Unable to hire more pilots#Ok");
                return;
            }
            MercsPilot pilot = game.PilotsForHire[selected];
            // A hired pilot gets a new id and starts with no mech.
            pilot.Id = MercsMechs.NextId();
            pilot.Mech = -1;
            game.PilotsForHire.RemoveAt(selected);
            game.Pilots.Add(pilot);
        }
        else if (selectedList == List.AeroForHire)
        {
            if (game.AeroPilots.Count >= 1)
            {
                // Hiring is refused once any AeroTech is already on the current list.
                ShellDialog.ShowMessage("The dropship can only transport|one Aerotech#Ok");
                return;
            }
            MercsAeroPilot pilot = game.AeroPilotsForHire[selected];
            pilot.Field20 = MercsMechs.NextId();
            game.AeroPilotsForHire.RemoveAt(selected);
            game.AeroPilots.Add(pilot);
        }
        Unselect();
    }

    private void DoFire()
    {
        MercsGame game = G;
        if (selected < 0) return;
        ShellVideo.SetFrame(firePicture, 1);
        click?.Start();
        reset = true;
        if (selectedList == List.Current)
        {
            // Looked up through the filtered list because selected indexes it; the pilot is then
            // removed by reference, not by index.
            MercsPilot pilot = MechWarriors(false)[selected];
            if (pilot.Mech != -1)
            {
                // The mech is found by pilot id and both sides are cleared, so no mech keeps
                // pointing at a fired pilot.
                MercsMech mech = game.Mechs.Find(m => m.Pilot == pilot.Id);
                if (mech != null) mech.Pilot = -1;
                pilot.Mech = -1;
            }
            game.Pilots.Remove(pilot);
            // Fired pilots go back to the for-hire list and can be rehired.
            game.PilotsForHire.Add(pilot);
        }
        else if (selectedList == List.AeroCurrent)
        {
            MercsAeroPilot pilot = game.AeroPilots[selected];
            game.AeroPilots.RemoveAt(selected);
            game.AeroPilotsForHire.Add(pilot);
        }
        Unselect();
    }

    private void Unselect()
    {
        // selectedList is left as is; with selected at -1 no row matches, so Draw highlights
        // nothing.
        selected = -1;
        dossier?.Dispose();
        dossier = null;
        Menu.DisableButton(Hire);
        Menu.DisableButton(Fire);
        Draw();
    }

    /// <summary>
    /// Releases the dossier page and every overlay this screen added.
    /// </summary>
    protected override void OnClose()
    {
        dossier?.Dispose();
        MercsFunds.Clear(texts);
        MercsFunds.Clear(funds);
    }
}
