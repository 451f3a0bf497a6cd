/// <summary>The contract offer of a new mercenary career, 49171 (MercsShell.ContractOffer): the player's pilot and
/// the unit are registered under the names typed in (the names the high scores keep), the pilot joining the unit as
/// its player, then the dropship lands at the starport.  Esc or an empty name asks again.  The code names no art for
/// it: the background item, the places and the prompts are chosen here.</summary>
public sealed class MercsRegistration : MercsScreen
{
    // Not named by the code: an item the other screens leave unused.
    private const int Background = 27;
    private const int PromptLeft = 120, NameLeft = 260, PilotTop = 180, NameTop = 220, NameWidth = 260, MaxLength = 31;

    private bool asking;
    private string pilot;

    private MercsRegistration(ShellMain shell) : base(shell, MercsShell.ContractOffer) { }

    public static void Open(ShellMain shell, int from)
    {
        MercsRegistration screen = new MercsRegistration(shell);
        screen.Background(Background);
        screen.Sample(60, 30, true, true);
        screen.Text(MercsShell.Font(shell, 7), PromptLeft, PilotTop, "PILOT NAME:", MercsShell.Colors(17));
        screen.Text(MercsShell.Font(shell, 7), PromptLeft, NameTop, "UNIT NAME:", MercsShell.Colors(17));
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        if (asking) return;
        asking = true;
        MercsGame game = Game;
        if (pilot == null)
        {
            ShellTextEdit.Begin(Shell, MercsShell.Font(Shell, 11), NameLeft, PilotTop, "", MercsShell.Colors(22), MaxLength, NameWidth, (result, text) =>
            {
                asking = false;
                if (result != ShellTextEdit.Accepted || string.IsNullOrEmpty(text?.Trim())) return;
                pilot = text.Trim();
                AddText(MercsShell.Font(Shell, 11), NameLeft, PilotTop, pilot, MercsShell.Colors(22));
            });
            return;
        }
        ShellTextEdit.Begin(Shell, MercsShell.Font(Shell, 11), NameLeft, NameTop, game.UnitName, MercsShell.Colors(22), MaxLength, NameWidth, (result, text) =>
        {
            asking = false;
            if (result != ShellTextEdit.Accepted || string.IsNullOrEmpty(text?.Trim())) return;
            game.UnitName = text.Trim();
            game.Registered = true;
            game.Pilots.Add(new MercsPilot { Name = pilot, Id = MercsMechs.NextId(), IsPlayer = true });
            Go(MercsShell.LandingVideo);
        });
    }
}
