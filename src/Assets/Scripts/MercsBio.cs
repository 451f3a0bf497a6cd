/*
 * Shows the resume of the team member picked on the team photo, typed onto a text page a little
 * each tick. Open reads MercsTeamPhoto.Member, loads that member's entry from Bios, finds its ORDR
 * chunk and expands the text into the page. A member outside the table or a missing chunk leaves
 * the page empty. Tick advances and flushes the typing, and the exit button plays its sound and
 * then goes to screen 49176, the team photo.
 */
using UnityEngine;

// Each team member's resume, typed out onto the page; the exit button returns to the photo.
public sealed class MercsBio : MercsScreen
{
    private static readonly string[] Bios =
    {
        "BLAKEBIO", "COLEBIO", "DAWSNBIO", "ELLISBIO", "FOSTRBIO",
        "GREENBIO", "HOLTBIO", "IRWINBIO", "JAMESBIO", "KRAMRBIO",
        "LANGEBIO", "MOOREBIO", "NOLANBIO", "OSBRNBIO", "PRICEBIO", "QUINNBIO",
    };
    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(501, 431, 602, 473), // Exit
    };
    private const int Background = 33;

    private ShellPage page;
    private ShellSample exitSound;
    private int exit;

    private MercsBio(ShellMain shell) : base(shell, 49208) {}

    public static void Open(ShellMain shell, int from)
    {
        MercsBio screen = new MercsBio(shell);
        int member = MercsTeamPhoto.Member;
        string text = "";
        if (member >= 0 && member < Bios.Length)
        {
            byte[] bwd = MercsFiles.Bwd(Bios[member]);
            int ordr = MercsBwd.Find(bwd, "ORDR", -1);
            if (ordr >= 0)
            {
                // The size stored after the tag covers the 8 bytes of tag and size, so the text
                // starts at ordr + 8 and runs size - 8 bytes; a size of 108 gives 100 characters.
                int size = System.BitConverter.ToInt32(bwd, ordr + 4);
                text = MercsText.Expand(MercsGame.Str(bwd, ordr + 8, size - 8));
            }
        }
        screen.page = MercsText.Page(shell, text, 11, MercsShell.Colors(22), 47, 65, 549, 286);
        screen.Background(Background);
        screen.Buttons(Buttons, -1, 6);
        screen.exit = screen.Video("ocbce", 510, 440, Background);
        screen.exitSound = screen.Sample(56, 50);
        screen.page.Restart();
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        page.TypeStep();
        page.Flush();
        // Button 0 is the only button, Exit.
        if (Hit() == 0 && Clicked)
        {
            ShellVideo.SetFrame(exit, 1);
            PlayThenGo(exitSound, 49176);
        }
    }

    protected override void OnClose()
    {
        page?.Dispose();
    }
}
