/// <summary>The Mercenaries main menu, 49195 (MercsShell.MainMenu), where a game begins: the novice campaign
/// goes to mission command, a mercenary career first registers its unit, instant action opens its own screen
/// (each through MercsGame.New); a saved game is loaded through the save screen, and the exit quits.  The code
/// names no art for it: the background item, the places and the drawn labels are chosen here.</summary>
public sealed class MercsMainMenu : MercsScreen
{
    // Not named by the code: an item the other screens leave unused.
    private const int Background = 14;
    private const int Novice = 0, Mercenary = 1, Instant = 2, Load = 3, Exit = 4;

    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(220, 150, 420, 185, 236, 160, "<NOVICE CAMPAIGN"),
        new MenuButton(220, 195, 420, 230, 236, 205, "<MERCENARY CAMPAIGN"),
        new MenuButton(220, 240, 420, 275, 236, 250, "<INSTANT ACTION"),
        new MenuButton(220, 285, 420, 320, 236, 295, "<LOAD GAME"),
        new MenuButton(220, 330, 420, 365, 236, 340, "<EXIT"),
    };

    private ShellSample click;

    private MercsMainMenu(ShellMain shell) : base(shell, MercsShell.MainMenu) { }

    public static void Open(ShellMain shell)
    {
        MercsMainMenu screen = new MercsMainMenu(shell);
        screen.Background(Background);
        screen.click = screen.Sample(52, 50);
        screen.Sample(104, 50, true, true);
        screen.Buttons(Buttons, -1, 7);
        ShellVersion.Show();
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        int hit = Hit();
        if (!Clicked) return;
        switch (hit)
        {
            case Novice:
                MercsGame.New(MercsGame.Novice);
                PlayThenGo(click, MercsShell.MissionCommand);
                break;
            case Mercenary:
                MercsGame.New(MercsGame.Mercenary);
                PlayThenGo(click, MercsShell.ContractOffer);
                break;
            case Instant:
                MercsGame.New(MercsGame.Instant);
                PlayThenGo(click, MercsShell.InstantAction);
                break;
            case Load: PlayThenGo(click, MercsShell.SaveLoad); break;
            case Exit: PlayThenGo(click, MercsShell.Quit); break;
        }
    }
}
