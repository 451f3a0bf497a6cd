using System.Collections.Generic;

/// <summary>The unit's mech bay at the starport, 49179 (MercsShell.MechBay): the mech operations (armory, factory,
/// customizing, repair, weapon groups) and the team photo on the wall, both of which come back here; the door goes
/// back to the starport.  The code names no art for it: the background item, the spots and their captions are
/// chosen here.</summary>
public sealed class MercsMechBay : MercsScreen
{
    // Not named by the code: an item the other screens leave unused.
    private const int Background = 19;

    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(60, 80, 400, 400, 180, 410, "MECH OPERATIONS"),
        new MenuButton(430, 80, 600, 200, 470, 210, "TEAM PHOTO"),
        new MenuButton(512, 426, 618, 471, 540, 410, "EXIT"),
    };
    private static readonly int[] Targets = { MercsShell.MechOps, MercsShell.MechBayHotspot, MercsShell.Starport };

    private ShellSample click, exitSound;
    private readonly List<ShellImage> funds = new List<ShellImage>();

    private MercsMechBay(ShellMain shell) : base(shell, MercsShell.MechBay) { }

    public static void Open(ShellMain shell)
    {
        MercsMechBay screen = new MercsMechBay(shell);
        screen.Background(Background);
        screen.click = screen.Sample(52, 50);
        screen.exitSound = screen.Sample(56, 50);
        screen.Sample(57, 10, true, true);
        screen.Buttons(Buttons, -1, 7);
        MercsFunds.Show(screen, shell, 15, screen.funds);
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        int hit = Hit();
        if (Clicked && hit >= 0) PlayThenGo(hit == 2 ? exitSound : click, Targets[hit]);
    }

    protected override void OnClose() { MercsFunds.Clear(funds); }
}
