/*
 * Shows a mission briefing before launch. Draw loads text pages for the scenario, keeps the first
 * one as the typed-out briefing and the rest as situation pages, and builds the ABORT, SITUATION
 * and LAUNCH buttons, with SKIP offered only for one callsign. Frame switches between two modes.
 * In briefing mode it types out text and handles the buttons; in situation mode it hands control
 * to an ArchiveReader over the remaining pages and rebuilds the menu when the reader returns. Done
 * disposes the pages, the reader and the menu, then posts the chosen message.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public sealed class CampaignBriefingScreen : IShellScreen
{
    private static readonly MenuButton[] BriefingButtons =
    {
        new MenuButton(430, 450, 529, 474, 480, 455, "<~ABORT"),
        new MenuButton(110, 450, 209, 474, 160, 455, "<~SITUATION"),
        new MenuButton(270, 450, 369, 474, 320, 455, "<~LAUNCH"),
        new MenuButton(540, 450, 639, 474, 590, 455, "<~SKIP")
    };

    private static readonly int[] Backgrounds = { 16, 23, 10 };
    /// <summary>
    /// Button count per campaign, rewritten in Draw and reused by Frame when the menu is rebuilt; a
    /// count of 3 leaves out SKIP, the last button.
    /// </summary>
    private static readonly int[] counts = { 4, 4, 4 };

    private static readonly MenuButton[] SituationButtons =
    {
        new MenuButton(110, 450, 209, 474, 160, 455, "<~EXIT"),
        new MenuButton(270, 450, 369, 474, 320, 455, "<~PREV PAGE"),
        new MenuButton(430, 450, 529, 474, 480, 455, "<~NEXT PAGE"),
        new MenuButton(510, 550, 609, 574, 560, 555, "")
    };

    private readonly ShellMain shell;
    private ShellPage briefingPage;
    private ButtonMenu menu;
    private ArchiveReader situationReader;
    private int campaign;
    private bool done;
    private readonly List<ShellPage> pages = new List<ShellPage>();

    private CampaignBriefingScreen(ShellMain shell)
    {
        this.shell = shell;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        for (int i = 0; i < counts.Length; i++)
        {
            counts[i] = 4;
        }
    }

    // The campaign's briefing text page. Without any pages the screen is
    // skipped and the mission launches.
    public static CampaignBriefingScreen Draw(ShellMain shell, string scenario, int campaign)
    {
        CampaignBriefingScreen screen = new CampaignBriefingScreen(shell) { campaign = campaign };

        // Text box per campaign, as position and size; the height is bottom minus top, for example
        // 430 - 30 = 400 for campaign 0.
        int textX, textY, textWidth, textHeight;
        switch (campaign)
        {
            case 0: textX = 88; textY = 30; textWidth = 454; textHeight = 430 - 30; break;
            case 1: textX = 98; textY = 51; textWidth = 403; textHeight = 423 - 51; break;
            default: textX = 88; textY = 30; textWidth = 454; textHeight = 438 - 30; break;
        }

        PilotRecord pilot = PilotRoster.CurrentPilot;
        string page;
        // Pilots at mission 15 with rank 6 or higher get a fixed page for each campaign; campaign
        // 2 gets an empty name.
        if (pilot != null && pilot.Mission == 15 && pilot.Rank >= 6)
        {
            page = campaign == 0 ? "KTWOBRF1" : campaign == 1 ? "KTJFBRF1" : "";
        }
        else
        {
            StringBuilder builder = new StringBuilder();
            // Takes up to four characters of the scenario name, stopping at '.', then pads with
            // '_'. "tnw1SCN1" gives "TNW1BRF1" after upper-casing, "ab.x" gives "AB__BRF1", and a
            // null scenario gives "____BRF1".
            for (int i = 0; i < 4 && scenario != null && i < scenario.Length && scenario[i] != '.'; i++)
            {
                builder.Append(scenario[i]);
            }
            while (builder.Length < 4)
            {
                builder.Append('_');
            }
            page = builder + "BRF1";
        }

        TextPages.LoadTextPages(screen.pages, textX, textY, textWidth, textHeight,
            page.ToUpperInvariant(), shell.BodyFont);
        if (screen.pages.Count == 0)
        {
            // With no briefing text, the launch is posted right away and null is returned, so
            // callers have to expect that no screen comes back.
            shell.PostMessage(ShellMessage.LaunchSim, ShellMessage.Briefing);
            return null;
        }
        screen.briefingPage = screen.pages[0];
        shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);
        // What remains in pages is only the situation text, which the ArchiveReader reads.
        screen.pages.RemoveAt(0);

        ShellKeyboard.Flush();
        if (pilot == null || pilot.Callsign != "FERRARI")
        {
            counts[campaign] = 3;
        }
        else
        {
            counts[campaign] = 4;
        }

        screen.menu = new ButtonMenu(shell.BodyFont, BriefingButtons, counts[campaign]);
        // SITUATION is disabled when there is nothing but the briefing page.
        if (screen.pages.Count == 0)
        {
            screen.menu.DisableButton(1);
        }

        screen.briefingPage.Restart();
        return screen;
    }

    public void Frame(float deltaTime)
    {
        ShellMessage action = ShellMessage.ScreenFrame;
        ShellMouse mouse = shell.Mouse;
        if (situationReader == null)
        {
            // The text types out one step for each shell pass.
            for (int pass = 0; pass < shell.Passes; pass++)
            {
                briefingPage.TypeStep();
            }
            briefingPage.Flush();

            int hit = menu.HitTest(mouse.X, mouse.Y);
            // If no button is under the mouse or nothing was clicked, there is nothing to do this
            // frame.
            if (hit < 0 || !mouse.LeftPressed)
            {
                return;
            }
            switch (hit)
            {
                case 2: action = ShellMessage.LaunchSim; break; // LAUNCH
                case 0: action = ShellMessage.ReadyRoom; break; // ABORT
                case 3: action = ShellMessage.Debrief; break;   // SKIP
                case 1: // SITUATION
                    briefingPage.Hide();
                    menu.Dispose();
                    menu = null;
                    // The briefing menu is disposed while the reader owns the screen, and Done
                    // handles menu being null.
                    situationReader = new ArchiveReader(string.Empty, shell.BodyFont, -1, false, null, pages,
                        SituationButtons, SituationButtons.Length);
                    break;
            }
        }
        else
        {
            ShellMessage result = situationReader.Run();
            if (result == ShellMessage.Quit)
            {
                action = ShellMessage.Quit;
            }
            if (result == ShellMessage.MainMenu)
            {
                action = ShellMessage.MainMenu;
            }
            // Any result other than Archive closes the reader and returns to the briefing with a
            // fresh menu; only Quit and MainMenu also end the screen.
            if (result != ShellMessage.Archive)
            {
                // Back to the briefing screen.
                situationReader.Dispose();
                situationReader = null;
                menu = new ButtonMenu(shell.ButtonFont, BriefingButtons, counts[campaign]);
                briefingPage.Restart();
            }
        }

        if (action != ShellMessage.ScreenFrame)
        {
            Done(action);
        }
    }

    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }

    private void Done(ShellMessage message)
    {
        if (done)
        {
            return;
        }
        done = true;

        // Depending on the mode when Done runs, the reader or the menu may be null.
        situationReader?.Dispose();
        situationReader = null;
        briefingPage.Dispose();
        foreach (ShellPage page in pages)
        {
            page.Dispose();
        }
        menu?.Dispose();
        shell.Unregister(this);
        shell.PostMessage(message, ShellMessage.Briefing);
    }
}
