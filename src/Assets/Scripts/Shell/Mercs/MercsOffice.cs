using System.Collections.Generic;

/// <summary>The unit's office at the starport, 49178 (MercsShell.Office): its computer opens the office computer's
/// pages, the door goes back to the starport.  The code names no art for it: the background item, the spots and
/// their captions are chosen here.</summary>
public sealed class MercsOffice : MercsScreen
{
    // Not named by the code: an item the other screens leave unused.
    private const int Background = 16;

    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(200, 120, 440, 330, 280, 340, "COMPUTER"),
        new MenuButton(512, 426, 618, 471, 540, 410, "EXIT"),
    };
    private static readonly int[] Targets = { MercsShell.OfficeComputer, MercsShell.Starport };

    private ShellSample click, exitSound;
    private readonly List<ShellImage> funds = new List<ShellImage>();

    private MercsOffice(ShellMain shell) : base(shell, MercsShell.Office) { }

    public static void Open(ShellMain shell, int from)
    {
        MercsOffice screen = new MercsOffice(shell);
        screen.Background(Background);
        screen.click = screen.Sample(52, 50);
        screen.exitSound = screen.Sample(56, 50);
        screen.Sample(60, 30, true, true);
        screen.Buttons(Buttons, -1, 7);
        MercsFunds.Show(screen, shell, 15, screen.funds);
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        int hit = Hit();
        if (Clicked && hit >= 0) PlayThenGo(hit == 0 ? click : exitSound, Targets[hit]);
    }

    protected override void OnClose() { MercsFunds.Clear(funds); }
}
