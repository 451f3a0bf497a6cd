/*
 * Builds the expenses report as one markup string from the current game's costs, pilots and funds,
 * hands it to a text page that types it out on each tick, and waits for the single menu button.
 * Open picks the office or dropship background and exit video from game.Field23B9, and Tick uses
 * the same flag to choose where to go on exit. The page is created in Open and disposed in
 * OnClose.
 */
using System.Globalization;
using System.Text;

/// <summary>
/// MercsFinances, the expenses report, reached from the office and from the
/// dropship.  The only exit is the OCBFE/OCCFE button; meanwhile the report
/// types itself out.
/// </summary>
public sealed class MercsFinances : MercsScreen
{
    private const int OfficeBackground = 30;
    private const int DropshipBackground = 46;
    private const int Column = 280;

    /// <summary>
    /// Only one button, so index 0 from Hit is the exit.
    /// </summary>
    private static readonly MenuButton[] MenuButtons = new[]
    {
        new MenuButton(500, 432, 602, 472, 0, 0),
    };

    private ShellPage page;
    private ShellSample exitSound;
    private int exit;
    private bool fromDropship;

    private MercsFinances(ShellMain shell) : base(shell, 0xC020) { }

    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        MercsFinances screen = new MercsFinances(shell)
        {
            fromDropship = game.Field23B9,
        };
        // fromDropship is set in the initializer before these calls because the background, the
        // video and later the exit target all read it.
        screen.Background(screen.fromDropship ? DropshipBackground : OfficeBackground);
        screen.exit = screen.Video(screen.fromDropship ? "occfe" : "ocbfe", 510, 440, 33);
        screen.exitSound = screen.Sample(0x38, OfficeBackground, false, false);
        screen.Sample(0x49, 0x32, false, true);
        screen.Sample(0x3C, 0x1E, true, true);
        screen.Buttons(MenuButtons, -1, 7);
        screen.page = MercsText.Page(shell, MercsText.Expand(Text(shell, game), null), 11, MercsShell.Colors(17),
            180, 109, 407, 291);
        screen.page.Restart();
        screen.Register();
    }

    /// <summary>
    /// Prefixes the value with two three-digit fields, the fixed Column and the value's pixel
    /// width: Column 280 and a width of 42 for "500" give "\g280\b042500". With no font the width
    /// is written as 000.
    /// </summary>
    private static string Right(VfxFont font, string value)
    {
        return "\\g" + Column.ToString("000", CultureInfo.InvariantCulture) + "\\b"
            + (font?.TextWidth(value) ?? 0).ToString("000", CultureInfo.InvariantCulture) + value;
    }

    private static string Text(ShellMain shell, MercsGame game)
    {
        VfxFont font = MercsShell.Font(shell, 11);
        VfxFont small = MercsShell.Font(shell, 7);
        StringBuilder text = new StringBuilder();
        int mechs = game.Mechs.Count;
        text.Append("\\lExpenses: " + Right(small, "C-Bills") + "\\n\\n");
        text.Append("Unit Upkeep:\\n");
        text.Append("\\tBattleMech Maintenance:" + Right(font, MercsFunds.Format(game.MaintenanceCost * mechs)) + "\\n");
        text.Append("\\tTechnician Salaries:" + Right(font, MercsFunds.Format(game.TechnicianCost * mechs + 1)) + "\\n");
        text.Append("\\tTravel Costs:" + Right(font, MercsFunds.Format(game.TravelCost)) + "\\n");
        text.Append("\\tBroker Fees:" + Right(font, MercsFunds.Format(game.BrokerFee)) + "\\n");
        text.Append("\\tGuild Dues:" + Right(font, MercsFunds.Format(game.GuildDues)) + "\\n");
        // The total repeats each line item shown above, including the +1 on technician salaries,
        // so it equals the sum of the listed rows; pilot salaries are added in the loops below.
        int monthly = game.TechnicianCost * mechs + 1 + game.MaintenanceCost * mechs
            + game.TravelCost + game.BrokerFee + game.GuildDues;
        // The heading appears only when there is someone besides the player, whose row the loop
        // skips; AeroTech rows are appended whether or not it was written.
        if (game.Pilots.Count > 1) text.Append("\\nPilot Salaries:\\n");
        foreach (MercsPilot pilot in game.Pilots)
        {
            if (pilot.IsPlayer) continue;
            text.Append("\\t" + pilot.Name + Right(font, MercsFunds.Format(pilot.Salary)) + "\\n");
            monthly += pilot.Salary;
        }
        foreach (MercsAeroPilot pilot in game.AeroPilots)
        {
            text.Append("\\tAeroTech: " + pilot.Name + Right(font, MercsFunds.Format(pilot.Salary)) + "\\n");
            monthly += pilot.Salary;
        }
        text.Append("\\nTotal Monthly Costs: " + Right(font, MercsFunds.Format(monthly)) + "\\n\\n");
        text.Append("\\lTotal Funds: " + Right(small, MercsFunds.Format(game.Funds)) + "\\n");
        return text.ToString();
    }

    protected override void Tick(float deltaTime)
    {
        page.TypeStep();
        page.Flush();
        // The page keeps typing on every tick because the steps above run first; the rest proceeds
        // only on a click over button 0.
        if (Hit() != 0 || !Clicked) return;
        ShellVideo.SetFrame(exit, 1);
        // Only in mode 1 does the screen leave, to a target chosen by origin; otherwise the click
        // just plays the exit sound.
        if (Game.Mode == 1)
        {
            PlayThenGo(exitSound, fromDropship ? 0xC036 : 0xC021);
        }
        else
        {
            exitSound?.Start();
        }
    }

    protected override void OnClose()
    {
        page?.Dispose();
    }
}
