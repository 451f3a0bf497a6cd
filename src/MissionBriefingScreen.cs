/*
 * Runs the trial setup screen, where the player picks a mission, clans, mechs and formations
 * before launching the simulator. Draw builds an instance, resets the static selection state and
 * reads the chosen scenario's briefing resource through ShellApplyMissionUiInfo. It then starts
 * the clan and launch videos and draws the mech and formation labels. Frame is called every frame:
 * it hit-tests the menu on a left press and either changes a static selection and redraws its
 * labels, or picks a message that ends the screen through EndFrame and Done. StarState holds a
 * selected star, so SelectStar must run before any per-star read or write.
 */
using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Mission briefing and trial setup screen.  Configures clans, mechs, formations
/// and mission through a hotspot stepper menu, loops the briefing video and launches LaunchSim.
/// </summary>
public sealed class MissionBriefingScreen : IShellScreen
{
    /// <summary>
    /// Database item indices passed to shell.Database.GetItem for the launch sound, the trial music
    /// and the background.
    /// </summary>
    const int LaunchSoundItem = 78;
    const int TrialSoundItem = 82;
    const int BackgroundItem = 9;

    /// <summary>
    /// Top-left of the three briefing text lines; line i is drawn at y = 69 + 12 * i, which gives
    /// 69, 81 and 93.
    /// </summary>
    const int BriefingLeft = 239;
    const int BriefingTop = 69;
    const int BriefingLineHeight = 12;

    /// <summary>
    /// Rows are indexed by briefingVideo. Column 0 is played once when mission info loads, and
    /// column 1 is replayed by EndFrame whenever video slot 0 stops.
    /// </summary>
    static readonly string[,] BriefingVideos = new string[12, 2]
    {
        { "aplan01", "aplan01c" }, { "aplan02", "aplan02c" }, { "aplan03", "aplan03c" }, { "aplan04", "aplan04c" },
        { "aplan05", "aplan05c" }, { "aplan06", "aplan06c" }, { "aplan07", "aplan07c" }, { "aplan08", "aplan08c" },
        { "aplan09", "aplan09c" }, { "aplan10", "aplan10c" }, { "aplan11", "aplan11c" }, { "aplan12", "aplan12c" }
    };

    /// <summary>
    /// The mission stepper advances through this array and wraps to 0 at the first null. Stepping
    /// from index 9 reaches the null at 10 and returns to 0, so index 11 is never selected.
    /// </summary>
    public static readonly string[] BriefingScenarios = new string[]
    {
        "jackscn1", "chedscn1", "edamscn1", "provscn1", "goudscn1", "colbscn1",
        "goatscn1", "whizscn1", "ricoscn1", "swisscn1", null, null
    };

    /// <summary>
    /// Indexed by briefingClan and briefingRival; the six entries match the wrap at 6 in Frame's
    /// clan steppers.
    /// </summary>
    static readonly string[] ClanVideos = new string[] { "wiawolf", "wiajf", "wiaghost", "wiasmoke", "wianova", "wiasteel" };

    /// <summary>
    /// menu.HitTest returns a position in this array. Frame's switch cases and all label positions
    /// (TextX, TextY) use these indices, so reordering entries breaks both. Decrease hotspots 7-10
    /// and 18-21 share text positions with increase hotspots 3-6 and 14-17.
    /// </summary>
    static readonly MenuButton[] Buttons = new MenuButton[]
    {
        new MenuButton(209, 371, 420, 452, 0, 0, ""),
        new MenuButton(50, 445, 149, 469, 100, 450, "<~EXIT"),
        new MenuButton(238, 67, 400, 102, 239, 69, ""),
        new MenuButton(13, 124, 103, 137, 29, 126, ""),
        new MenuButton(13, 138, 103, 151, 29, 140, ""),
        new MenuButton(13, 152, 103, 165, 29, 154, ""),
        new MenuButton(13, 181, 103, 194, 29, 183, ""),
        new MenuButton(4, 124, 12, 137, 29, 126, ""),
        new MenuButton(4, 138, 12, 151, 29, 140, ""),
        new MenuButton(4, 152, 12, 165, 29, 154, ""),
        new MenuButton(4, 181, 12, 194, 29, 183, ""),
        new MenuButton(13, 205, 160, 352, 0, 0, ""),
        new MenuButton(134, 122, 172, 166, 0, 0, ""),
        new MenuButton(134, 168, 172, 200, 0, 0, ""),
        new MenuButton(481, 249, 572, 262, 498, 251, ""),
        new MenuButton(481, 263, 572, 276, 498, 265, ""),
        new MenuButton(481, 277, 572, 290, 498, 279, ""),
        new MenuButton(481, 306, 572, 319, 498, 308, ""),
        new MenuButton(472, 249, 480, 262, 498, 251, ""),
        new MenuButton(472, 263, 480, 276, 498, 265, ""),
        new MenuButton(472, 277, 480, 290, 498, 279, ""),
        new MenuButton(472, 306, 480, 319, 498, 308, ""),
        new MenuButton(482, 330, 629, 477, 0, 0, ""),
        new MenuButton(583, 247, 621, 291, 0, 0, ""),
        new MenuButton(583, 293, 621, 325, 0, 0, "")
    };

    /// <summary>
    /// Colour table used for every text glyph this screen draws.
    /// </summary>
    static readonly byte[] TextColors = BriefingColors();

    static byte[] BriefingColors()
    {
        // Starts from ShellText.IdentityExcept(0, 255) and overrides only entry 1 with 34.
        byte[] colors = ShellText.IdentityExcept(0, 255);
        colors[1] = 34;
        return colors;
    }

    /// <summary>
    /// One tag per mech slot of the player star. Type holds a chassis index, or -1 for an empty
    /// slot, and Glyph holds the label currently shown.
    /// </summary>
    static readonly TagType[] playerMechTags =
    {
        new TagType(), new TagType(), new TagType()
    };
    static readonly TagType[] enemyMechTags =
    {
        new TagType(), new TagType(), new TagType()
    };

    /// <summary>
    /// Glyphs of the three briefing text lines; they are destroyed and replaced on each mission
    /// load.
    /// </summary>
    static readonly ShellImage[] briefingLines = new ShellImage[3];

    static int briefingVideo;
    static int briefingClan;
    static int briefingRival;
    /// <summary>
    /// Starts at 18 to match GetChassisCount; StepMech wraps the chassis index at this value.
    /// </summary>
    static int briefingChassisCount = 18;
    static int playerFormation;
    static int enemyFormation;
    static int briefingMission;
    static ShellImage playerFormationName;
    static ShellImage enemyFormationName;
    /// <summary>
    /// The message that opened the screen; Frame shows quick tips only when it is MainMenu.
    /// </summary>
    static ShellMessage briefingMessage;
    static bool tipsShown;

    readonly ShellMain shell;
    ButtonMenu menu;
    ShellSample launchSound;
    ShellSample trialSound;
    /// <summary>
    /// Set by the first call to Done so that teardown runs once, even if both the launch callback
    /// and Interrupt end the screen.
    /// </summary>
    bool done;

    MissionBriefingScreen(ShellMain shell)
    {
        this.shell = shell;
    }

    /// <summary>Clears the mission-briefing presentation cache between runs of the game.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Only the references are cleared here; no game objects are destroyed.
        foreach (TagType tag in playerMechTags)
        {
            tag.Glyph = null;
        }

        foreach (TagType tag in enemyMechTags)
        {
            tag.Glyph = null;
        }

        for (int i = 0; i < 3; i++)
        {
            briefingLines[i] = null;
        }

        // Restores the same defaults the field initializers give.
        briefingChassisCount = 18;
        briefingMission = 0;
        enemyFormation = 0;
        playerFormation = 0;
        briefingRival = 0;
        briefingClan = 0;
        briefingVideo = 0;
        enemyFormationName = null;
        playerFormationName = null;
        briefingMessage = ShellMessage.None;
        tipsShown = false;
    }

    /// <summary>Applies a star's loaded briefing information (chassis, formations, mission) to the simulator.</summary>
    static void LoadStar(int star, byte[] bwd, int at)
    {
        // Record layout relative to at: formation at +4, mission at +8, chassis count at +12, then
        // up to three 16-byte chassis strings starting at +16. The value at +0 is not read here.
        int formation = ShellBwd.ReadS32(bwd, at + 4);
        int mission = ShellBwd.ReadS32(bwd, at + 8);

        int chassisCount = ShellBwd.ReadS32(bwd, at + 12);

        // Selecting the star first makes the SetStarMech calls below write into this star's slots.
        StarState.SelectStar(star, 0, chassisCount, mission, formation);

        // Chassis entries beyond the third are ignored, even when the record's count is larger.
        for (int i = 0; i < chassisCount && i < 3; i++)
        {
            StarState.SetStarMech(i, ShellBwd.ReadString(bwd, at + 16 + i * 16, 16), null);
        }

        StarState.SelectStar(star, 0, chassisCount, mission, formation);
    }

    /// <summary>
    /// Reads mission briefing information for a published mission and updates the main game state with it.
    /// </summary>
    public static void ShellApplyMissionUiInfo(string scenario, bool stars, bool video)
    {
        ShellMain shell = ShellMain.Instance;
        // A null or empty scenario returns without touching StarState or the briefing text.
        if (string.IsNullOrEmpty(scenario))
        {
            return;
        }

        // The resource name is built from the first four characters plus "brf2", so "jackscn1"
        // gives "jackbrf2". Names of four characters or fewer are used whole.
        string root = scenario.Length > 4 ? scenario.Substring(0, 4) : scenario;
        byte[] bwd = ShellBwd.GetResource(shell.Prj, root + "brf2", 14);
        // When the resource is missing, the current stars, mission name and video stay as they
        // were.
        if (bwd == null)
        {
            return;
        }

        // Passing -1 searches from the start of the resource. The mission name is read as 16
        // characters at node offset +8.
        int at = ShellBwd.FindNextNode(bwd, 71, -1);
        if (at >= 0)
        {
            StarState.MissionName = ShellBwd.ReadString(bwd, at + 8, 16);
        }

        if (stars)
        {
            // The first node of this kind fills star 0. The next search resumes after it, so a
            // second node fills star 1.
            at = ShellBwd.FindNextNode(bwd, 70, -1);
            if (at >= 0)
            {
                LoadStar(0, bwd, at + 8);
            }

            at = ShellBwd.FindNextNode(bwd, 70, at);
            if (at >= 0)
            {
                LoadStar(1, bwd, at + 8);
                // Reads the same word that serves as LoadStar's record base (+0), which LoadStar
                // itself skips.
                StarState.EnemyStarDifficulty = ShellBwd.ReadS32(bwd, at + 8);
            }
        }

        // Passing -1 for the other arguments only switches the selection, as elsewhere in this
        // file; here it leaves star 0 selected.
        StarState.SelectStar(0, -1, -1, -1, -1);
        StarState.SetStarMech(0, null, null);

        if (video)
        {
            at = ShellBwd.FindNextNode(bwd, 69, -1);
            if (at >= 0)
            {
                // Stored one-based in the resource. For example, 12 becomes index 11, while 0 or
                // 13 fall outside 0..11 and are replaced by 0.
                briefingVideo = ShellBwd.ReadS32(bwd, at + 8) - 1;
                if (briefingVideo < 0 || briefingVideo >= 12)
                {
                    briefingVideo = 0;
                }

                ShellVideo.Play(0, BriefingVideos[briefingVideo, 0], 414, 10, 66);

                // Text bytes start at node offset +12. Any byte below 32 ends a line, and the
                // index++ after each line skips one separator byte. Reading stops at the node size
                // minus 12 or at the end of the array. For example, "AB", a newline, then "C"
                // gives "AB", "C" and an empty third line.
                int size = ShellBwd.NodeSize(bwd, at);
                int index = 0;
                for (int i = 0; i < 3; i++)
                {
                    StringBuilder line = new StringBuilder();
                    while (index < size - 12 && at + 12 + index < bwd.Length && bwd[at + 12 + index] >= 32)
                    {
                        line.Append((char)bwd[at + 12 + index]);
                        index++;
                    }

                    // Destroying the old glyph keeps repeated mission steps from stacking text.
                    // Draw nulls these entries before its first call, so that call destroys
                    // nothing.
                    if (briefingLines[i] != null)
                    {
                        UnityEngine.Object.Destroy(briefingLines[i].gameObject);
                    }

                    briefingLines[i] = ShellText.AddText(shell.BodyFont, BriefingLeft, i * BriefingLineHeight + BriefingTop, line.ToString(), TextColors);
                    index++;
                }
            }
        }
    }

    /// <summary>Shows the chassis name tag for a star mech slot, replacing any name already displayed.</summary>
    static void ShowMechName(TagType tag, int type, int x, int y)
    {
        // Any negative type is labelled "[none]"; a non-negative type indexes
        // StarState.MechChassis directly.
        tag.Type = type;
        if (tag.Glyph != null)
        {
            UnityEngine.Object.Destroy(tag.Glyph.gameObject);
        }

        string name = type >= 0 ? StarState.MechChassis[type].Name : "[none]";
        tag.Glyph = ShellText.AddText(ShellMain.Instance.BodyFont, x, y, name, TextColors);
    }

    /// <summary>Displays the current player and enemy formation names.</summary>
    static void ShowFormationNames()
    {
        VfxFont font = ShellMain.Instance.BodyFont;

        // Formations are read back from StarState rather than taken from the static fields. This
        // resyncs those fields after a mission load or a stepper change.
        playerFormation = StarState.GetStarFormation(0);
        if (playerFormationName != null)
        {
            UnityEngine.Object.Destroy(playerFormationName.gameObject);
        }

        // The player label sits at hotspot 6's text position and the enemy label at hotspot 17's.
        // Each formation value indexes FormationNames directly.
        playerFormationName = ShellText.AddText(font, Buttons[6].TextX, Buttons[6].TextY, StarState.FormationNames[playerFormation], TextColors);

        enemyFormation = StarState.GetStarFormation(1);
        if (enemyFormationName != null)
        {
            UnityEngine.Object.Destroy(enemyFormationName.gameObject);
        }

        enemyFormationName = ShellText.AddText(font, Buttons[17].TextX, Buttons[17].TextY, StarState.FormationNames[enemyFormation], TextColors);
    }

    /// <summary>Number of chassis the steppers cycle through.</summary>
    public static int GetChassisCount()
    {
        // Fixed at 18; Draw copies it into briefingChassisCount, which bounds StepMech's wrap.
        return 18;
    }

    /// <summary>Shows the chassis names of the three mech slots of both stars.</summary>
    static void ShowStarMechs()
    {
        for (int i = 0; i < 3; i++)
        {
            // The chassis read depends on the selected star, so the star is reselected before each
            // read. Player labels go to hotspots 3-5 and enemy labels to hotspots 14-16.
            StarState.SelectStar(0, -1, -1, -1, -1);
            ShowMechName(playerMechTags[i], StarState.GetStarMechChassis(i), Buttons[i + 3].TextX, Buttons[i + 3].TextY);

            StarState.SelectStar(1, -1, -1, -1, -1);
            ShowMechName(enemyMechTags[i], StarState.GetStarMechChassis(i), Buttons[i + 14].TextX, Buttons[i + 14].TextY);
        }

        // Leaves star 0 selected after the loop.
        StarState.SelectStar(0, -1, -1, -1, -1);
    }

    /// <summary>Builds the mission briefing screen for a trial selection or a multiplayer lobby.</summary>
    public static MissionBriefingScreen Draw(ShellMain shell, ShellMessage wParam)
    {
        MissionBriefingScreen screen = new MissionBriefingScreen(shell);

        // Kept static so Frame can test how the screen was entered.
        briefingMessage = wParam;
        briefingChassisCount = GetChassisCount();

        shell.Scenario = "pinkscn1";

        // The launch sound is always created and Done disposes it without a null check. Trial
        // music exists only for a main-menu entry.
        screen.launchSound = new ShellSample(shell.gameObject, shell.Database.GetItem(LaunchSoundItem), "Launch");
        // Trial music only when entered from the main menu
        if (wParam == ShellMessage.MainMenu)
        {
            screen.trialSound = new ShellSample(shell.gameObject, shell.Database.GetItem(TrialSoundItem), "Trial");
        }

        screen.menu = new ButtonMenu(shell.ButtonFont, Buttons, 25);

        // Only references are dropped; Done has already cleared the view's glyphs through
        // ClearGlyphs.
        for (int i = 0; i < 3; i++)
        {
            briefingLines[i] = null;
        }

        // Entering from the main menu restarts at mission 0. Any other entry resumes from the
        // index Done saved in StarState.BriefingMission.
        if (wParam == ShellMessage.MainMenu)
        {
            StarState.BriefingMission = 0;
        }

        briefingMission = StarState.BriefingMission;
        briefingVideo = 0;
        shell.Scenario = BriefingScenarios[briefingMission];

        // Star data is reloaded from the resource only on a main-menu entry; otherwise the stars
        // already in StarState are kept.
        ShellApplyMissionUiInfo(BriefingScenarios[briefingMission], wParam == ShellMessage.MainMenu, true);

        // The player clan starts at 0 and the rival at 1. Starting them different lets the clan
        // steppers keep them apart.
        briefingClan = 0;
        ShellVideo.Play(1, ClanVideos[briefingClan], 13, 205, 6);

        briefingRival = 1;
        ShellVideo.Play(2, ClanVideos[briefingRival], 483, 329, 6);

        // Dropping the references stops ShowMechName from destroying glyphs that ClearGlyphs
        // already removed.
        for (int i = 0; i < 3; i++)
        {
            playerMechTags[i].Glyph = null;
            enemyMechTags[i].Glyph = null;
        }

        ShowStarMechs();

        enemyFormationName = null;
        playerFormationName = null;
        ShowFormationNames();

        if (screen.trialSound != null)
        {
            screen.trialSound.SetVolume(30);
            screen.trialSound.Start();
        }

        // The launch video in slot 16 is brought up by Show(16) when Launch is pressed.
        ShellVideo.Play(16, "wialanch", 209, 371, 36);
        shell.View.LoadBackground(shell.Database, BackgroundItem);

        return screen;
    }

    public void Frame(float deltaTime)
    {
        // Display the quick tips dialog
        if (shell.QuickTips && !tipsShown && briefingMessage == ShellMessage.MainMenu)
        {
            ShellDialog.ShowOk(ShellDialog.TrialsTips(), null);
            tipsShown = true;
        }

        ShellMouse mouse = shell.Mouse;
        // hit is an index into Buttons; a negative value means no hotspot is under the mouse.
        int hit = menu.HitTest(mouse.X, mouse.Y);
        ShellMessage message = ShellMessage.ScreenFrame;

        if (hit >= 0 && mouse.LeftPressed)
        {
            switch (hit)
            {
                case 0: // Launch Simulator
                    ShellVideo.Show(16);
                    launchSound.Start();
                    // Block waits while the launch sound plays, then writes the star templates and
                    // ends with LaunchSim. The return skips this frame's EndFrame.
                    shell.Block(() => launchSound.IsPlaying, () =>
                    {
                        StarTemplates.WritePlayerStarTemplates(briefingClan, briefingRival);
                        EndFrame(ShellMessage.LaunchSim);
                    });
                    return;
                case 1: // Exit
                    message = ShellMessage.MainMenu;
                    break;
                case 2: // Mission selection
                    // Wraps to 0 at the first null scenario; the stars are then reloaded from the
                    // new mission's resource.
                    briefingMission++;
                    if (BriefingScenarios[briefingMission] == null)
                    {
                        briefingMission = 0;
                    }

                    shell.Scenario = BriefingScenarios[briefingMission];
                    ShellApplyMissionUiInfo(BriefingScenarios[briefingMission], true, true);
                    ShowStarMechs();
                    ShowFormationNames();
                    break;
                case 11: // Change player clan
                    // Skips the rival's clan, and the second wrap covers a skip past 5. For
                    // example, with clan 4 and rival 5: 5 equals the rival, so 6, which wraps to
                    // 0.
                    briefingClan++;
                    if (briefingClan >= 6)
                    {
                        briefingClan = 0;
                    }

                    if (briefingRival == briefingClan)
                    {
                        briefingClan++;
                    }

                    if (briefingClan >= 6)
                    {
                        briefingClan = 0;
                    }

                    ShellVideo.Play(1, ClanVideos[briefingClan], 13, 205, 6);
                    break;
                case 22: // Change enemy clan
                    // Mirrors the player clan stepper, skipping the player's clan.
                    briefingRival++;
                    if (briefingRival >= 6)
                    {
                        briefingRival = 0;
                    }

                    if (briefingRival == briefingClan)
                    {
                        briefingRival++;
                    }

                    if (briefingRival >= 6)
                    {
                        briefingRival = 0;
                    }

                    ShellVideo.Play(2, ClanVideos[briefingRival], 483, 329, 6);
                    break;
                case 3: case 4: case 5: // Increase player mech chassis
                    // The slot is hit - 3 and the label is the hit button itself.
                    StepMech(playerMechTags, 0, hit - 3, hit, 1);
                    break;
                case 7: case 8: case 9: // Decrease player mech chassis
                    // Decrease hotspots 7-9 map to slots 0-2 and, through hit - 4, to the label
                    // positions of hotspots 3-5.
                    StepMech(playerMechTags, 0, hit - 7, hit - 4, -1);
                    break;
                case 14: case 15: case 16: // Increase enemy mech chassis
                    StepMech(enemyMechTags, 1, hit - 14, hit, 1);
                    break;
                case 18: case 19: case 20: // Decrease enemy mech chassis
                    // Hotspots 18-20 map to slots 0-2 and labels 14-16, as on the player side.
                    StepMech(enemyMechTags, 1, hit - 18, hit - 4, -1);
                    break;
                case 6: // Increase player formation
                    // Formations wrap within 0..5. SelectStar stores the value, then
                    // ShowFormationNames reads it back and redraws.
                    playerFormation++;
                    if (playerFormation >= 6)
                    {
                        playerFormation = 0;
                    }

                    StarState.SelectStar(0, playerFormation, -1, -1, -1);
                    ShowFormationNames();
                    break;
                case 10: // Decrease player formation
                    playerFormation--;
                    if (playerFormation < 0)
                    {
                        playerFormation = 5;
                    }

                    StarState.SelectStar(0, playerFormation, -1, -1, -1);
                    ShowFormationNames();
                    break;
                case 17: // Increase enemy formation
                    enemyFormation++;
                    if (enemyFormation >= 6)
                    {
                        enemyFormation = 0;
                    }

                    StarState.SelectStar(1, enemyFormation, -1, -1, -1);
                    ShowFormationNames();
                    break;
                case 21: // Decrease enemy formation
                    enemyFormation--;
                    if (enemyFormation < 0)
                    {
                        enemyFormation = 5;
                    }

                    StarState.SelectStar(1, enemyFormation, -1, -1, -1);
                    ShowFormationNames();
                    break;
                case 13: // Player star configuration dialog
                    // The star is selected before leaving so the next screen works on it; EndFrame
                    // then ends this screen with the message.
                    message = ShellMessage.StarConfig;
                    StarState.SelectStar(0, -1, -1, -1, -1);
                    break;
                case 24: // Enemy star configuration dialog
                    message = ShellMessage.StarConfig;
                    StarState.SelectStar(1, -1, -1, -1, -1);
                    break;
                case 12: // Player mech bay dialog
                    message = ShellMessage.MechBay;
                    StarState.SelectStar(0, -1, -1, -1, -1);
                    break;
                case 23: // Enemy mech bay dialog
                    message = ShellMessage.MechBay;
                    StarState.SelectStar(1, -1, -1, -1, -1);
                    break;
            }
        }

        EndFrame(message);
    }

    /// <summary>
    /// Steps a star mech slot one chassis up or down the chassis list, wrapping through the empty slot,
    /// until the star accepts the chosen chassis.
    /// </summary>
    void StepMech(TagType[] tags, int star, int index, int label, int step)
    {
        string prefix;
        do
        {
            // Stepping up past the last chassis gives -1 (empty slot, empty prefix), and stepping
            // up from -1 gives 0. For example, 17 becomes -1.
            if (step > 0)
            {
                tags[index].Type++;
                if (tags[index].Type >= briefingChassisCount)
                {
                    tags[index].Type = -1;
                    prefix = string.Empty;
                }
                else
                {
                    prefix = StarState.MechChassis[tags[index].Type].Prefix;
                }
            }
            else
            {
                // Stepping down from 0 gives -1 (empty). Stepping down from -1 gives -2, which
                // wraps to briefingChassisCount - 1, which is 17.
                tags[index].Type--;
                if (tags[index].Type == -1)
                {
                    prefix = string.Empty;
                }
                else
                {
                    if (tags[index].Type == -2)
                    {
                        tags[index].Type = briefingChassisCount - 1;
                    }

                    prefix = StarState.MechChassis[tags[index].Type].Prefix;
                }
            }

            // The star is reselected on each attempt before SetStarMech writes the slot.
            StarState.SelectStar(star, -1, -1, -1, -1);
        }
        while (StarState.SetStarMech(index, prefix, null) == 0);

        // The label shows the chassis read back from StarState rather than the tag's Type.
        ShowMechName(tags[index], StarState.GetStarMechChassis(index), Buttons[label].TextX, Buttons[label].TextY);
    }

    void EndFrame(ShellMessage message)
    {
        // Once Done has run, this frame leaves videos and teardown alone.
        if (done)
        {
            return;
        }

        // Keeps the briefing video looping on column 1 after the column 0 intro ends.
        if (!ShellVideo.IsPlaying(0))
        {
            ShellVideo.Play(0, BriefingVideos[briefingVideo, 1], 414, 10, 74);
        }

        if (message != ShellMessage.ScreenFrame)
        {
            Done(message);
        }
    }

    /// <summary>
    /// Lets the shell end the screen from outside; Done's guard makes a second call harmless.
    /// </summary>
    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }

    void Done(ShellMessage message)
    {
        if (done)
        {
            return;
        }

        // Set first so that nothing after this runs twice.
        done = true;

        ShellVideo.CloseAll();

        menu.Dispose();
        launchSound.Dispose();
        if (trialSound != null)
        {
            trialSound.Dispose();
            trialSound = null;
        }

        shell.View.ClearGlyphs();

        // Saved so the next Draw entered from somewhere other than the main menu resumes on this
        // mission.
        StarState.BriefingMission = briefingMission;

        tipsShown = false;

        shell.Unregister(this);
        // Posts the chosen message along with ShellMessage.Trials, then the screen is
        // unregistered.
        shell.PostMessage(message, ShellMessage.Trials);
    }

    sealed class TagType
    {
        public ShellImage Glyph;
        public int Type;
    }
}
