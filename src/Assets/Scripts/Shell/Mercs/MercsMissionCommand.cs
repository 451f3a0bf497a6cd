/*
 * Runs three campaign shell screens that hand over to each other by screen id: a command room that
 * loads the next mission and can abort the campaign, the dock that shows the briefing and
 * launches, and a picker for random novice missions. Each Open builds the background, sounds,
 * videos and buttons, sets state from MercsGame.Current or MercsRandomMissions, and calls Register
 * last. Each Tick asks Hit for the button under the cursor and acts only on a click, often through
 * PlayThenGo. The dock uses the duty roster's PlayerHasMech and AssignedStarmates to decide
 * whether launching is allowed. OnClose releases the overlay text and pages.
 */
using System;
using System.Collections.Generic;

/// <summary>Ported from <c>ELF/LIP/mercs.lip</c>.</summary>
public sealed class MercsMissionCommand : MercsScreen
{
    private const int BackgroundId = 43;

    /// <summary>
    /// Private: Open builds and registers the screen.
    /// </summary>
    private MercsMissionCommand(ShellMain shell)
        : base(shell, 49174)
    {
    }

    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;

        // Coming back to this screen: take the next mission from the list
        // in use, and load it.
        if (from != 49197
            && ((game.Mode == 1 && !game.LeftStarport) || game.Mode == 0)
            && game.PreviousScreen != 49206
            && game.PreviousScreen != 49198)
        {
            // UseSuccessList picks SuccessMissions when true and FailMissions when false;
            // NextMission indexes the chosen list.
            List<string> list = game.UseSuccessList ? game.SuccessMissions : game.FailMissions;

            // An out-of-range NextMission, including -1, loads nothing and keeps the current
            // campaign; the mode 0 steps still run.
            if (game.NextMission >= 0 && game.NextMission < list.Count)
            {
                string campaign = list[game.NextMission];

                // Seed this mission's contracts, boards and bases first, so
                // the office the pilot goes to holds contracts to choose from.
                MercsRandomMissions.PrepareWorld(campaign);
                game.LoadCampaign(campaign);
            }

            if (game.Mode == 0)
            {
                // In mode 0 each such arrival also calls HireEveryone, TakeFactoryMechs and
                // TakeDealerStock.
                game.HireEveryone();
                game.TakeFactoryMechs();
                game.TakeDealerStock();
            }
        }

        // Set on every open, whichever branch ran.
        game.Field23B9 = true;

        MercsMissionCommand screen = new MercsMissionCommand(shell);
        screen.Background(BackgroundId);
        screen.Sample(63, 30, true, true);
        screen.click = screen.Sample(61, 40);
        ShellVideo.PlayInFreeSlot("ocbed", 283, 48, 33);
        screen.Buttons(Buttons, fontItem: 7);

        // No starport to restock: nothing to abort to.
        if (game.Mode == 0)
        {
            // Button 0 is the abort button, so mode 0 never reaches the abort dialog.
            screen.Menu.DisableButton(0);
        }

        // Decorative videos; their handles are not kept.
        screen.Video("dmon", 220, 211, 72);
        screen.Video("dthing", 302, 98, 72);
        screen.Video("drop", 575, 233, 72);
        screen.Register();
    }

    /// <summary>
    /// Hit 1 leaves with the click sound and hit 0 starts the abort path; other buttons do nothing.
    /// </summary>
    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;

        int hit = Hit();

        if (!Clicked)
        {
            return;
        }

        if (hit == 1)
        {
            PlayThenGo(click, 49206);
            return;
        }

        if (hit != 0)
        {
            return;
        }

        // The campaign counts as fatal when Skip, or the first failure mission, equals DEATH
        // ignoring case. With an empty FailMissions list only Skip is checked.
        bool fatal = string.Equals(game.Skip, "DEATH", StringComparison.OrdinalIgnoreCase)
            || (game.FailMissions.Count > 0
                && string.Equals(game.FailMissions[0], "DEATH", StringComparison.OrdinalIgnoreCase));

        if (fatal)
        {
            // A campaign whose way out ends in death cannot be aborted.
            ShellDialog.ShowMessage("You cannot abort this campaign!#Ok", null);
            return;
        }

        // The callback runs after the dialog closes; result 1 leaves everything unchanged.
        ShellDialog.ShowMessage("Are you sure?#Yes|No", delegate (int result)
        {
            if (result == 1)
            {
                return;
            }

            // Aborting loads the Skip campaign, empties both salvage lists and resets NewCampaign,
            // UseSuccessList, LeftStarport and ContractsSeeded before going to screen 49204.
            game.LoadCampaign(game.Skip);
            game.SalvageMechs.Clear();
            game.Salvage.Clear();
            game.NewCampaign = true;
            game.UseSuccessList = false;
            game.LeftStarport = false;
            game.ContractsSeeded = false;
            Go(49204);
        });
    }

    /// <summary>
    /// Index 0 is abort and 1 is mission command, matching Tick's hit numbers.
    /// </summary>
    private static readonly MenuButton[] Buttons = new[]
    {
        new MenuButton(563, 232, 639, 313, 490, 216, "ABORT CAMPAIGN"),
        new MenuButton(208, 209, 351, 297, 230, 201, "MISSION COMMAND"),
    };

    private ShellSample click;
}

/// <summary>Ported from <c>ELF/LIP/mercs.lip</c>.</summary>
public sealed class MercsDock : MercsScreen
{
    private const int BackgroundId = 37;

    /// <summary>Left edge of the briefing text, <c>.lip</c> <c>0x22</c>.</summary>
    private const int PageLeft = 34;

    /// <summary>Top of the briefing text, <c>.lip</c> <c>0x1d</c>.</summary>
    private const int PageTop = 29;

    /// <summary>Width of the briefing text, <c>.lip</c> <c>0x12d</c>.</summary>
    private const int PageWidth = 301;

    /// <summary>Height of the briefing text, <c>.lip</c> <c>0x172</c>.</summary>
    private const int PageHeight = 370;

    /// <summary>
    /// Private: Open builds and registers the screen.
    /// </summary>
    private MercsDock(ShellMain shell)
        : base(shell, 49170)
    {
    }

    /// <summary>
    /// Prepares the briefing and builds the dock. It then shows either the briefing, with launching
    /// allowed, or a notice with launching blocked, based on NewCampaign and PlayerHasMech.
    /// </summary>
    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;

        StarState.SelectStar(0, 0, 3, 1, 100);
        MissionBriefingScreen.ShellApplyMissionUiInfo(game.Scenario, false, false);
        StarState.SelectStar(1, -1, -1, -1, -1);
        // Cleared on every open.
        game.DebriefDone = false;

        MercsDock screen = new MercsDock(shell);
        screen.Background(BackgroundId);
        screen.click = screen.Sample(52, 1);

        if (!string.IsNullOrEmpty(game.AnimFlic))
        {
            // The anim video exists only when AnimFlic is set. Otherwise anim stays -1, and every
            // later use checks for that.
            screen.anim = ShellVideo.PlayInFreeSlot(game.AnimFlic, 355, 22, 104, 1000);
        }

        // The handles are kept so the briefing branch can Show these videos and Tick can set their
        // frames.
        screen.movieButton = ShellVideo.PlayInFreeSlot("lbav", 456, 264, 33, 1000);
        screen.pageButton = ShellVideo.PlayInFreeSlot("lbas", 114, 422, 33, 1000);
        screen.launchPicture = ShellVideo.PlayInFreeSlot("lbal", 351, 433, 33, 1000);
        screen.exitPicture = screen.Video("lbbe", 510, 440, 33, 1000);
        screen.Buttons(Buttons, fontItem: 7);

        bool newCampaign = false;

        // Button 2 is disabled in modes 0 to 2; mode 1 also disables 5 and mode 2 disables 6.
        // NewCampaign is read only in mode 1, so other modes never show the contract notice.
        switch (game.Mode)
        {
            case 0:
                screen.Menu.DisableButton(2);
                break;
            case 1:
                newCampaign = game.NewCampaign;
                screen.Menu.DisableButton(5);
                screen.Menu.DisableButton(2);
                break;
            case 2:
                screen.Menu.DisableButton(2);
                screen.Menu.DisableButton(6);
                break;
        }

        // Four-letter scenario stem, padded with underscores, plus BRF1.
        string scn = game.Scenario ?? "";
        // Example: "ab.scn" gives "AB__BRF1", "mission7" gives "MISSBRF1", and a null scenario
        // gives "____BRF1".
        int dot = scn.IndexOf('.');
        string stem = dot >= 0 ? scn.Substring(0, dot) : scn;
        stem = stem.Length > 4 ? stem.Substring(0, 4) : stem;
        stem = stem.PadRight(4, '_');
        string base1 = (stem + "BRF1").ToUpperInvariant();

        screen.pages = MercsBriefing.Load(
            shell,
            base1,
            PageLeft,
            PageTop,
            PageWidth,
            PageHeight,
            MercsShell.Colors(17),
            "");

        // first is never null: with no pages an empty 100x100 placeholder is made, so later calls
        // on first and shown need no null check.
        screen.first = screen.pages.Count > 0
            ? screen.pages[0]
            : MercsText.Page(shell, "", 11, null, 0, 0, 100, 100);

        // second may be null, and Tick then ignores the page button.
        screen.second = screen.pages.Count > 1 ? screen.pages[1] : null;

        // Only two pages are shown; release the rest.
        for (int unused = 2; unused < screen.pages.Count; unused++)
        {
            screen.pages[unused].Dispose();
        }

        bool player = MercsDutyRoster.PlayerHasMech(game);

        // Notice branch: canLaunch stays false, which blocks the movie and launch in Tick.
        if (newCampaign || !player)
        {
            // The briefing gives way to a notice.
            screen.first.Dispose();
            screen.second?.Dispose();
            screen.second = null;

            VfxFont small = MercsShell.Font(shell, 7);

            screen.notes.Add(
                ShellText.AddOverlayText(small, 464, 126, "IN DOCK", MercsShell.Colors(17)));

            // Without a new campaign the page text is empty, and only the overlay notes explain
            // why launching is blocked.
            string notice = newCampaign
                ? "You must choose a contract before proceeding to your next destination.  Proceed to the office, log on to the computer and c"
                : "";

            screen.first = MercsText.Page(
                shell,
                notice,
                11,
                MercsShell.Colors(17),
                PageLeft,
                PageTop,
                PageWidth,
                PageHeight);

            if (!player)
            {
                screen.notes.Add(
                    ShellText.AddOverlayText(small, 46, 92, "PLAYER MUST BE ASSIGNED A MECH", MercsShell.Colors(17)));
            }

            // LeftStarport disables buttons 0 and 4. Otherwise only 4 is disabled and 6 is
            // enabled, which undoes mode 2's disable.
            if (game.LeftStarport)
            {
                screen.Menu.DisableButton(0);
                screen.Menu.DisableButton(4);
            }
            else
            {
                screen.Menu.DisableButton(4);
                screen.Menu.EnableButton(6);
            }
        }
        else
        {
            // Only this branch enables the movie and launch actions in Tick.
            screen.canLaunch = true;

            if (screen.anim >= 0)
            {
                ShellVideo.Show(screen.anim);
            }

            ShellVideo.Show(screen.pageButton);
            ShellVideo.Show(screen.movieButton);
            ShellVideo.Show(screen.launchPicture);
        }

        // First page in, faded.
        screen.shown = screen.first;
        screen.shown.Restart();

        screen.Sample(63, 30, true, true);
        screen.exitSound = screen.Sample(56, 50);

        screen.Register();
    }

    /// <summary>
    /// Each frame first closes a finished cutscene and advances the visible page, then handles hit
    /// 1 (page), 3 (movie), 4 (launch) and 6 (exit).
    /// </summary>
    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;

        if (unlight)
        {
            unlight = false;

            if (anim >= 0)
            {
                ShellVideo.SetFrame(anim, 0);
            }

            ShellVideo.SetFrame(movieButton, 0);
            ShellVideo.SetFrame(pageButton, 0);
            ShellVideo.SetFrame(launchPicture, 0);
        }

        // The prompting cutscene plays once and then puts the ship back.
        if (movie >= 0 && !ShellVideo.IsPlaying(movie))
        {
            // The handle is closed and reset to -1, so this runs once per movie.
            CloseVideo(movie);
            movie = -1;

            if (anim >= 0)
            {
                ShellVideo.Show(anim);
            }
        }

        // The shown page is stepped and flushed every frame before input, so it keeps updating
        // when no button is clicked.
        shown.TypeStep();
        shown.Flush();

        int hit = Hit();

        if (!Clicked)
        {
            return;
        }

        if (hit == 1)
        {
            // With a single page the button does nothing.
            if (second == null)
            {
                return;
            }

            // The other page: frame 0 is "N" (more), 1 is "P".
            ShellVideo.SetFrame(pageButton, onSecond ? 0 : 1);
            // The old page is hidden before the swap, and the new one restarts from its beginning.
            shown.Hide();
            onSecond = !onSecond;
            shown = onSecond ? second : first;
            shown.Restart();
        }
        else if (hit == 3)
        {
            // Blocked unless Open took the briefing branch.
            if (!canLaunch)
            {
                return;
            }

            ShellVideo.SetFrame(movieButton, 1);
            ShellVideo.SetFrame(movieButton, 0);

            // The idle ship stands still while the prompter speaks.
            if (anim >= 0)
            {
                ShellVideo.SetFlags(anim, 32, 32);
            }

            // An empty NewsFlic falls back to the "nodata" clip.
            string clip = string.IsNullOrEmpty(game.NewsFlic) ? "nodata" : game.NewsFlic;

            // A click while the movie is playing starts nothing new.
            if (movie >= 0 && ShellVideo.IsPlaying(movie))
            {
                return;
            }

            // The top of Tick polls movie until it stops.
            movie = Video(clip, 377, 26, 36, 1000);
        }
        else if (hit == 4)
        {
            if (launchPicture >= 0)
            {
                ShellVideo.SetFrame(launchPicture, 1);
            }

            // Same starmate limit as the duty roster's exit. With three or more starmates,
            // AssignedStarmates also shows its own warning first.
            if (MercsDutyRoster.AssignedStarmates(game) > game.MaxStarmates)
            {
                ShellDialog.ShowMessage(
                    $"You can assign only {game.MaxStarmates} starmates|for this mission#Ok",
                    null);

                ShellVideo.SetFrame(launchPicture, 0);
                return;
            }

            // Without canLaunch the click only plays a sound and the screen stays.
            if (canLaunch)
            {
                PlayThenGo(click, 49169);
                return;
            }

            click?.Start();
        }
        else if (hit == 6)
        {
            ShellVideo.SetFrame(exitPicture, 1);
            PlayThenGo(exitSound, 49206);
        }
    }

    /// <summary>
    /// Pages after the second were disposed in Open; first is pages[0] whenever any page loaded.
    /// </summary>
    protected override void OnClose()
    {
        MercsFunds.Clear(notes);
        first?.Dispose();
        second?.Dispose();
    }

    /// <summary>
    /// Seven buttons, indexed 0 to 6. Tick acts on 1, 3, 4 and 6, and Open disables some of them
    /// depending on mode.
    /// </summary>
    private static readonly MenuButton[] Buttons = new[]
    {
        new MenuButton(212, 0, 423, 40),
        new MenuButton(104, 416, 275, 470),
        new MenuButton(400, 314, 600, 359),
        new MenuButton(447, 257, 548, 300),
        new MenuButton(338, 423, 503, 471),
        new MenuButton(400, 360, 600, 405),
        new MenuButton(504, 427, 600, 473),
    };

    private ShellPage first;
    private ShellPage second;
    private ShellPage shown;
    private int movieButton;
    private int pageButton;
    private int launchPicture;
    private int exitPicture;
    private bool canLaunch;
    private bool onSecond;
    private bool unlight;
    private ShellSample click;
    private ShellSample exitSound;
    private List<ShellPage> pages = new List<ShellPage>();
    private readonly List<ShellImage> notes = new List<ShellImage>();
    /// <summary>
    /// -1 when AnimFlic was empty.
    /// </summary>
    private int anim = -1;
    /// <summary>
    /// -1 while no cutscene is open.
    /// </summary>
    private int movie = -1;
}

/// <summary>Ported from <c>ELF/LIP/mercs.lip</c>.</summary>
public sealed class MercsNoviceMissions : MercsScreen
{
    /// <summary>
    /// Private: Open builds and registers the screen.
    /// </summary>
    private MercsNoviceMissions(ShellMain shell)
        : base(shell, 49201)
    {
    }

    /// <summary>
    /// Restores the last random-mission choices from MercsRandomMissions and lights their buttons.
    /// </summary>
    public static void Open(ShellMain shell, int from)
    {
        MercsNoviceMissions screen = new MercsNoviceMissions(shell);

        screen.Sample(54, 30, true, true);
        screen.exitSound = screen.Sample(56, 30);

        screen.Background(22);
        screen.click = screen.Sample(52, 50);
        screen.exit = screen.Video("iabexit", 510, 440, 33);
        screen.difficulty[0] = screen.Video("laaeasy", 183, 62, 33);
        screen.difficulty[1] = screen.Video("laamed", 247, 62, 33);
        screen.difficulty[2] = screen.Video("laahard", 311, 62, 33);
        screen.type[0] = screen.Video("laadest", 183, 98, 33);
        screen.type[1] = screen.Video("laadefd", 272, 98, 33);
        screen.type[2] = screen.Video("laarecn", 361, 98, 33);
        screen.Video("solarsys", 88, 193, 40);
        screen.Video("ships", 356, 193, 40);
        screen.Buttons(Buttons, fontItem: 7);

        // Button 1 is always disabled on this screen.
        screen.Menu?.DisableButton(1);

        screen.font = MercsShell.Font(shell, 7);

        // The planet last chosen, or the first one.
        screen.planet = 0;

        // Finds the stored planet by name in Planets; an unknown name leaves index 0.
        for (int i = 0; i < MercsRandomMissions.Planets.Length; i++)
        {
            if (MercsRandomMissions.Planets[i].Item1 == MercsRandomMissions.Planet)
            {
                screen.planet = i;
                break;
            }
        }

        screen.DrawPlanet();

        // Lit the column the game last set.
        if (MercsRandomMissions.Difficulty >= 1 && MercsRandomMissions.Difficulty <= 3)
        {
            // Difficulty 1 to 3 maps to slots 0 to 2; any other value lights none.
            ShellVideo.SetFrame(screen.difficulty[MercsRandomMissions.Difficulty - 1], 1);
        }

        if (MercsRandomMissions.MissionType >= 1 && MercsRandomMissions.MissionType <= 3)
        {
            ShellVideo.SetFrame(screen.type[MercsRandomMissions.MissionType - 1], 1);
        }

        screen.Register();
    }

    /// <summary>Lights one button of a row of three and clicks.</summary>
    private void Pick(int[] slots, int which)
    {
        // slots needs at least three handles; exactly one of them gets frame 1.
        for (int i = 0; i < 3; i++)
        {
            ShellVideo.SetFrame(slots[i], i == which ? 1 : 0);
        }

        click?.Start();
    }

    protected override void Tick(float deltaTime)
    {
        int hit = Hit();

        if (!Clicked)
        {
            return;
        }

        switch (hit)
        {
            case 0:
                ShellVideo.SetFrame(exit, 1);
                PlayThenGo(exitSound, 49193);
                break;

            case 3:
            case 4:
            case 5:
                // Buttons 3 to 5 map to slot hit - 3 and stored difficulty hit - 2: button 4
                // lights slot 1 and sets Difficulty 2.
                Pick(difficulty, hit - 3);
                MercsRandomMissions.Difficulty = hit - 2;
                break;

            case 6:
            case 7:
            case 8:
                // Same scheme for mission type: button 8 lights slot 2 and sets MissionType 3.
                Pick(type, hit - 6);
                MercsRandomMissions.MissionType = hit - 5;
                break;

            case 9:
                // Steps to the next planet, running 0 through 14 and then back to 0, and stores
                // its name.
                planet++;

                if (planet > 14)
                {
                    planet = 0;
                }

                MercsRandomMissions.Planet = MercsRandomMissions.Planets[planet].Item1;
                click?.Start();
                DrawPlanet();
                break;
        }
    }

    /// <summary>Redraws the planet name, on its own array.</summary>
    private void DrawPlanet()
    {
        // The old name is cleared first so only one name is on screen.
        MercsFunds.Clear(texts);

        if (font != null)
        {
            texts.Add(ShellText.AddOverlayText(
                font,
                205,
                134,
                MercsRandomMissions.Planets[planet].Item1,
                MercsShell.Colors(22)));
        }
    }

    protected override void OnClose()
    {
        MercsFunds.Clear(texts);
    }

    /// <summary>
    /// Ten buttons: 0 exit, 1 disabled in Open, 3 to 5 difficulty, 6 to 8 mission type, 9 next
    /// planet; Tick has no case for 2.
    /// </summary>
    private static readonly MenuButton[] Buttons = new[]
    {
        new MenuButton(500, 430, 602, 474),
        new MenuButton(148, 430, 354, 474),
        new MenuButton(178, 71, 241, 105),
        new MenuButton(178, 55, 243, 91),
        new MenuButton(244, 55, 307, 91),
        new MenuButton(308, 55, 372, 91),
        new MenuButton(178, 92, 268, 126),
        new MenuButton(269, 92, 357, 126),
        new MenuButton(358, 92, 447, 126),
        new MenuButton(188, 127, 280, 162),
    };

    /// <summary>The three difficulty buttons.</summary>
    private readonly int[] difficulty = new int[3];

    /// <summary>
    /// The three mission type buttons; slot i stands for MissionType i + 1.
    /// </summary>
    private readonly int[] type = new int[3];

    /// <summary>The planet name line, redone when the player picks the next planet.</summary>
    private readonly List<ShellImage> texts = new List<ShellImage>();

    private int exit;
    /// <summary>
    /// Index into MercsRandomMissions.Planets, kept in step with MercsRandomMissions.Planet.
    /// </summary>
    private int planet;
    private ShellSample click;
    private ShellSample exitSound;
    private VfxFont font;
}
