using System.Collections.Generic;

/// <summary>The starport, 49180 (MercsShell.Starport), where a mercenary unit lands between contracts: the
/// office, the mech bay, the news and the take-off to mission command, each a spot that names itself when the
/// pointer is on it.  Back from the dropship, the office's pages are the office's again.  The code names no art
/// for it: the background item, the spots and their captions are chosen here.</summary>
public sealed class MercsStarport : MercsScreen
{
    // Not named by the code: an item the other screens leave unused.
    private const int Background = 15;

    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(20, 60, 220, 300, 80, 310, "OFFICE"),
        new MenuButton(230, 60, 430, 300, 290, 310, "MECH BAY"),
        new MenuButton(440, 60, 620, 300, 500, 310, "NEWS"),
        new MenuButton(20, 330, 620, 420, 280, 430, "TAKE OFF"),
    };
    private static readonly int[] Targets = { MercsShell.Office, MercsShell.MechBay, MercsShell.News, MercsShell.TakeOffVideo };

    private ShellSample click;
    private readonly List<ShellImage> funds = new List<ShellImage>();

    private MercsStarport(ShellMain shell) : base(shell, MercsShell.Starport) { }

    public static void Open(ShellMain shell, int from)
    {
        MercsGame.Current.Field23B9 = false;
        MercsStarport screen = new MercsStarport(shell);
        screen.Background(Background);
        screen.click = screen.Sample(52, 50);
        screen.Sample(62, 30, true, true);
        screen.Buttons(Buttons, -1, 7);
        MercsFunds.Show(screen, shell, 15, screen.funds);
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        int hit = Hit();
        if (Clicked && hit >= 0) PlayThenGo(click, Targets[hit]);
    }

    protected override void OnClose() { MercsFunds.Clear(funds); }
}
