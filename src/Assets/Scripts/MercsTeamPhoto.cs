/*
 * Shows the team photo, with one clickable area per team member and a strip along the top edge to
 * exit to screen 49179. A click on a member stores its index in the static Member, plays a click
 * and goes to screen 49208, the bio screen, which reads Member to pick the resume. An extra sample
 * plays on opening only when the previous screen was 49179.
 */
using UnityEngine;

// The team photo: clicking a member opens that member's resume.
public sealed class MercsTeamPhoto : MercsScreen
{
    /// <summary>
    /// Members 0 to 15 are in the same order as MercsBio's Bios table, since the button index
    /// becomes the bio index.
    /// </summary>
    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(50, 300, 70, 320, 274, 125, "AARON BLAKE"),
        new MenuButton(110, 270, 130, 290, 274, 125, "BRIAN COLE"),
        new MenuButton(155, 267, 170, 280, 274, 125, "CARL DAWSON"),
        new MenuButton(175, 260, 190, 275, 274, 125, "DAVID ELLIS"),
        new MenuButton(195, 250, 206, 260, 274, 125, "EVAN FOSTER"),
        new MenuButton(212, 235, 225, 250, 274, 125, "FRANK GREENE"),
        new MenuButton(236, 230, 255, 250, 274, 125, "GARY HOLT"),
        new MenuButton(262, 230, 283, 250, 274, 125, "HUGH IRWIN"),
        new MenuButton(305, 220, 330, 250, 274, 125, "IAN JAMESON"),
        new MenuButton(375, 215, 400, 240, 274, 125, "JOEL KRAMER"),
        new MenuButton(410, 215, 430, 240, 274, 125, "KYLE LANGE"),
        new MenuButton(480, 250, 500, 275, 274, 125, "LAURA MOORE"),
        new MenuButton(580, 200, 610, 230, 274, 125, "MARK NOLAN"),
        new MenuButton(200, 335, 225, 360, 274, 125, "NEIL OSBORNE"),
        new MenuButton(240, 365, 270, 400, 274, 125, "OSCAR PRICE"),
        new MenuButton(190, 400, 210, 425, 274, 125, "PAUL QUINN"),
        // Exit
        new MenuButton(0, 0, 640, 30, 315, 20, "EXIT"),
    };
    private const int Background = 47;
    private const int Exit = 16; // The screen's last button.

    /// <summary>The team member whose resume the bio screen shows.</summary>
    public static int Member;

    private ShellSample click;

    private MercsTeamPhoto(ShellMain shell) : base(shell, 49176) {}

    public static void Open(ShellMain shell, int from)
    {
        MercsTeamPhoto screen = new MercsTeamPhoto(shell);
        if (MercsGame.Current.PreviousScreen == 49179)
            screen.Sample(120, 50, false, true);
        screen.Background(Background);
        screen.click = screen.Sample(53, 50);

        screen.Buttons(Buttons, -1, 6);
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        int hit = Hit();
        if (!Clicked) return;
        // Exit is tested before the member range, since its index 16 is also non-negative.
        if (hit == Exit)
        {
            Go(49179);
        }
        else if (hit >= 0)
        {
            Member = hit;
            PlayThenGo(click, 49208);
        }
    }
}
