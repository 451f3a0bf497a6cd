/// <summary>The office computer, 49185 (MercsShell.OfficeComputer): a menu of the contracts, the finances, the
/// personnel and the inventory, each of which comes back here; its exit goes back to the office.  The code names
/// no art for it: the background item, the places and the drawn labels are chosen here.</summary>
public sealed class MercsOfficeComputer : MercsScreen
{
    // Not named by the code: an item the other screens leave unused.
    private const int Background = 24;

    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(220, 130, 420, 165, 236, 140, "<CONTRACTS"),
        new MenuButton(220, 175, 420, 210, 236, 185, "<FINANCES"),
        new MenuButton(220, 220, 420, 255, 236, 230, "<PERSONNEL"),
        new MenuButton(220, 265, 420, 300, 236, 275, "<INVENTORY"),
        new MenuButton(500, 431, 603, 473, 525, 445, "<EXIT"),
    };
    private static readonly int[] Targets = { MercsShell.Contracts, MercsShell.Finances, MercsShell.Personnel, MercsShell.Inventory, MercsShell.Office };

    private ShellSample click, exitSound;

    private MercsOfficeComputer(ShellMain shell) : base(shell, MercsShell.OfficeComputer) { }

    public static void Open(ShellMain shell)
    {
        MercsOfficeComputer screen = new MercsOfficeComputer(shell);
        screen.Background(Background);
        screen.click = screen.Sample(52, 50);
        screen.exitSound = screen.Sample(56, 50);
        screen.Sample(60, 30, true, true);
        screen.Buttons(Buttons, -1, 7);
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        int hit = Hit();
        if (Clicked && hit >= 0) PlayThenGo(hit == Targets.Length - 1 ? exitSound : click, Targets[hit]);
    }
}
