/*
 * Runs the mission briefing screen: it types the briefing text, plays a set of shell video slots,
 * lets the player choose a chassis for each of three star members, and opens an archive reader for
 * the full briefing. Draw builds the screen from the mission's scenario name and loads two page
 * sets from the same file: a narrower one that is typed on the main screen and a wider one that is
 * handed to the reader. StarState holds the star being edited, and the chassis array caches what
 * each row shows. Frame either drives the open reader or types text, hit-tests the menu and
 * updates hover frames. Done tears everything down once and posts the chosen message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class GblMissionComputerScreen : IShellScreen
{
    /// <summary>
    /// Passed to LoadBackground with the shell database; ReaderBackground replaces it while the
    /// reader is open and DrawScreen loads it again on close.
    /// </summary>
    private const int Background = 14;
    private const int ReaderBackground = 22;
    /// <summary>
    /// Text box shared by both page sets: left 85, top 27, height 403 - 27 = 376; the main pages
    /// are 469 wide and the reader pages 500.
    /// </summary>
    private const int TextLeft = 85;
    private const int TextTop = 27;
    private const int TextWidth = 469;
    private const int TextBottom = 403;
    private const int ReaderWidth = 500;
    private const int VoiceButtonPlain = 0;
    private const int VoiceButtonLit = 1;
    /// <summary>
    /// Video slot numbers, which differ from button indices: button 0 lights BriefSlot 7 and button
    /// 1 lights ExitSlot 6, each drawn at the same position as its button.
    /// </summary>
    private const int LaunchSlot = 5;
    private const int ExitSlot = 6;
    private const int BriefSlot = 7;
    private const int MechSlot = 11;
    private const int MovieSlot = 12;
    /// <summary>
    /// StepRow cycles chassis values through 0..23, with -1 meaning no mech between the ends.
    /// </summary>
    private const int ChassisCount = 24;
    private const string NoMech = "None              ";
    private readonly ShellMain shell;
    private readonly GblPilot pilot;
    private readonly GblShell.Mission mission;
    private ButtonMenu menu;
    private readonly List<ShellPage> pages = new List<ShellPage>();
    private readonly List<ShellPage> readerPages = new List<ShellPage>();
    private ArchiveReader reader;
    /// <summary>
    /// Frame's switch depends on this order: 0 opens the reader, 1 exits, 2-4 are the three member
    /// rows (their TextX/TextY place the row text), 5 launches, 6-8 step a row forward, 9-11 step
    /// it back, and 12 replays the briefing movie and voice.
    /// </summary>
    private readonly MenuButton[] buttons =
    {
        new MenuButton(2, 8, 90, 124, 0, 0, ""),
        new MenuButton(2, 119, 90, 235, 0, 0, ""),
        new MenuButton(335, 306, 422, 323, 345, 313, ""),
        new MenuButton(335, 345, 422, 362, 345, 352, ""),
        new MenuButton(335, 382, 422, 399, 345, 389, ""),
        new MenuButton(552, 8, 640, 232, 0, 0, ""),
        new MenuButton(396, 324, 422, 335, 0, 0, ""),
        new MenuButton(396, 363, 422, 374, 0, 0, ""),
        new MenuButton(396, 400, 422, 411, 0, 0, ""),
        new MenuButton(335, 324, 361, 332, 0, 0, ""),
        new MenuButton(335, 363, 361, 371, 0, 0, ""),
        new MenuButton(335, 400, 361, 408, 0, 0, ""),
        new MenuButton(14, 326, 34, 394, 0, 0, "")
    };
    private readonly MenuButton[] readerButtons =
    {
        new MenuButton(278, 437, 361, 465, 0, 0, ""),
        new MenuButton(116, 437, 204, 465, 0, 0, ""),
        new MenuButton(436, 437, 524, 465, 0, 0, ""),
        new MenuButton(510, 550, 609, 574, 560, 555, "")
    };
    /// <summary>
    /// Per-row index into StarState.MechChassis; -1 is no mech and -50 shows the mech lab text.
    /// </summary>
    private readonly int[] chassis = new int[3];
    private readonly bool[] rowEnabled = new bool[3];
    private readonly ShellImage[] rowText = new ShellImage[3];
    /// <summary>
    /// Palette tables for the row text; the lit table differs from the plain one only in entry 1,
    /// which is set to 80.
    /// </summary>
    private static readonly byte[] RowColors = ShellText.IdentityExcept(
        0, 255);
    private static readonly byte[] LitRowColors = LitColors();
    private static byte[] LitColors()
    {
        byte[] colors = ShellText.IdentityExcept(0, 255);
        colors[1] = 80;
        return colors;
    }
    /// <summary>
    /// Either sample stays null when its database item is missing, so every use is
    /// null-conditional.
    /// </summary>
    private ShellSample ambience;
    private ShellSample voice;
    /// <summary>
    /// True only for scenario "petescn1"; it disables the row and step buttons and suppresses row
    /// text.
    /// </summary>
    private bool underwater;
    /// <summary>
    /// hovered marks that some hover effect is drawn; briefHovered and exitHovered record which
    /// side button owns it, so moving between those two buttons redraws even while hovered stays
    /// true.
    /// </summary>
    private bool hovered;
    private bool briefHovered;
    private bool exitHovered;
    private bool done;
    /// <summary>
    /// Copied from pilot.Stage; a nonzero stage locks row 0's step buttons and turns StepRow into a
    /// toggle between no mech and the saved mech.
    /// </summary>
    private int stage;
    private GblMissionComputerScreen(ShellMain shell, GblPilot pilot,
        GblShell.Mission mission)
    {
        this.shell = shell;
        this.pilot = pilot;
        this.mission = mission;
    }
    /// <summary>
    /// Resets star 0 to defaults, then either rebuilds it from the pilot's saved custom star when
    /// previous is 3 or applies the mission's defaults; it then selects star 1 with zero counts,
    /// reselects star 0 with -1 arguments and clears member 0's mech.
    /// </summary>
    public static void SetUpStar(GblPilot pilot, GblShell.Mission mission,
        int previous)
    {
        StarState.SelectStar(0, 0, 3, 1, 100);
        if (previous == 3 && pilot.Star != null)
        {
            CustomStar star = pilot.Star;
            StarState.SelectStar(0, star.Formation, star.Size, star.Count,
                star.Tonnage);
            // Copies at most three mechs, bounded by both the saved count and the three rows.
            for (int i = 0; i < star.Count && i < 3; i++)
            {
                StarState.SetStarMech(
                    i, star.Mechs[i].Variant, star.Mechs[i].Pilot);
            }
        }
        else
        {
            MissionBriefingScreen.ShellApplyMissionUiInfo(
                mission.Scenario, true, false);
        }
        StarState.SelectStar(1, 0, 0, 0, 100);
        StarState.SelectStar(0, -1, -1, -1, -1);
        StarState.SetStarMech(0, null, null);
    }
    public static GblMissionComputerScreen Draw(ShellMain shell,
        GblPilot pilot, GblShell.Mission mission, int previous)
    {
        GblMissionComputerScreen screen = new GblMissionComputerScreen(
            shell, pilot, mission);
        screen.stage = pilot.Stage;
        screen.underwater = string.Equals(
            mission.Scenario, "petescn1", StringComparison.OrdinalIgnoreCase);
        // Briefing file name: the first four scenario characters, padded with '_' when shorter,
        // plus "BRF1", upper-cased; "petescn1" gives "PETEBRF1" and "ab" gives "AB__BRF1".
        string file = ((mission.Scenario.Length >= 4
            ? mission.Scenario.Substring(0, 4) : mission.Scenario.PadRight(4, '_'))
            + "BRF1").ToUpperInvariant();
        TextPages.LoadTextPages(screen.pages, TextLeft, TextTop, TextWidth,
            TextBottom - TextTop, file, shell.BodyFont, "");
        TextPages.LoadTextPages(screen.readerPages, TextLeft, TextTop,
            ReaderWidth, TextBottom - TextTop, file, shell.BodyFont, "");
        // Only the main pages are checked; the reader pages are disposed here because no screen is
        // returned, so Done never runs for it.
        if (screen.pages.Count == 0)
        {
            foreach (ShellPage page in screen.readerPages)
                page.Dispose();
            shell.PostMessage(GblShell.Message(10), GblShell.Message(5));
            return null;
        }
        ShellVideo.CloseAll();
        screen.DrawScreen();
        // When coming back from screen 1 or 3, members 1 and 2 are renamed with no variant and
        // star 0 is reselected with formation 0, keeping its size, count and tonnage.
        if (previous == 1 || previous == 3)
        {
            StarState.SetStarMech(1, null, "Starmate 2");
            StarState.SetStarMech(2, null, "Starmate 3");
            CustomStar star = StarState.GetStar(0);
            StarState.SelectStar(0, 0, star.Size, star.Count, star.Tonnage);
        }
        StarState.SelectStar(0, -1, -1, -1, -1);
        screen.ReadRows();
        // Ambience is database item 122 at volume 50 and loops; the voice comes from the sound
        // database at volume 75 and only starts on a replay click.
        screen.ambience = Sample(shell, shell.Database, 122, 50);
        if (screen.ambience != null)
        {
            screen.ambience.EnableLoop();
            screen.ambience.Start();
        }
        screen.voice = Sample(shell, GblShell.SoundDatabase,
            mission.BriefVoice, 75);
        screen.pages[0].Restart();
        return screen;
    }
    /// <summary>
    /// Returns null when the item number is zero or negative, when the database is null or when the
    /// item has no bytes; the item appears in hex in the sample name, so 122 gives "GBL mission
    /// computer 7a".
    /// </summary>
    private static ShellSample Sample(ShellMain shell, MW2Database database,
        int item, int itemVolume)
    {
        byte[] bytes = item > 0 ? database?.GetItem(item) : null;
        if (bytes == null) return null;
        ShellSample sample = new ShellSample(shell.gameObject, bytes,
            string.Format("GBL mission computer {0:x}", item));
        sample.SetVolume(itemVolume);
        return sample;
    }
    /// <summary>
    /// Also rebuilds the whole screen when the reader closes, creating a fresh menu and restarting
    /// every video slot.
    /// </summary>
    private void DrawScreen()
    {
        shell.View.LoadBackground(shell.Database, Background);
        menu = new ButtonMenu(shell.ButtonFont, buttons, buttons.Length);
        // Button 0 opens the reader, so it stays disabled when the briefing fits on one page.
        if (pages.Count < 2) menu.DisableButton(0);
        if (stage != 0)
        {
            menu.DisableButton(6);
            menu.DisableButton(9);
        }
        if (underwater)
        {
            // Disables every row button (2-4) and every step button (6-11).
            foreach (int item in new int[] { 6, 9, 7, 10, 8, MechSlot, 2, 3, 4 })
                menu.DisableButton(item);
        }
        ShellVideo.Play(MovieSlot, mission.Prefix + "brf1", 40, 267, 576);
        ShellVideo.Play(2, "wgbmc005", 335, 306, 68);
        ShellVideo.Play(3, "wgbmc005", 335, 345, 68);
        ShellVideo.Play(4, "wgbmc005", 335, 382, 68);
        ShellVideo.Play(7, "wgbmc001", 2, 8, 65);
        ShellVideo.Play(6, "wgbmc002", 2, 119, 65);
        ShellVideo.Play(5, "wgbmc003", 552, 8, 65);
        ShellVideo.Play(0, "wgbmc004", Background, 326, 68);
        ShellVideo.Play(1, "wgbmcg04", Background, 326, 68);
        // Slots 0 and 1 share one position; Unhover shows 0 and the replay hover shows 1. Both
        // start hidden and marked with flag 1, and then only slot 0 is played.
        Hide(0);
        Hide(1);
        ShellVideo.SetFlags(0, 1, 1);
        ShellVideo.SetFlags(1, 1, 1);
        for (int i = 2; i <= 4; i++) Play(i);
        PlayMechVideo();
        Play(0);
        // Makes the next Frame set flag 1 on the movie slot once, the same bit that Play clears
        // and that a replay click clears again.
        firstFrame = true;
    }
    private static void Hide(int slot)
    {
        ShellVideo.SetFlags(slot, 32, 32);
    }
    private static void Play(int slot)
    {
        ShellVideo.Show(slot);
        ShellVideo.SetFlags(slot, 1, 0);
    }
    private void PlayMechVideo()
    {
        // The flag is set before the range check, so an invalid chassis for member 0 leaves the
        // earlier mech video in place.
        ShellVideo.SetFlags(MechSlot, 1073741824, 1073741824);
        int chassisIndex = StarState.GetStarMechChassis(0);
        if (chassisIndex < 0 || chassisIndex >= StarState.MechChassis.Length)
            return;
        ShellVideo.Play(MechSlot,
            "wgbmc" + StarState.MechChassis[chassisIndex].Code,
            423, 284, 72, 20);
        Play(MechSlot);
    }
    private void ReadRows()
    {
        CustomStar star = StarState.GetStar(0);
        for (int i = 0; i < 3; i++)
        {
            chassis[i] = StarState.GetStarMechChassis(i);
            // A row is enabled only when its index is below the star's size; for example, size 2
            // enables rows 0 and 1.
            rowEnabled[i] = i < star.Size;
            if (!underwater) DrawRow(i, lit: false);
        }
    }
    private void DrawRow(int i, bool lit)
    {
        // Destroys the old overlay first so each row has at most one; without a body font the row
        // is left blank.
        if (rowText[i] != null)
            UnityEngine.Object.Destroy(rowText[i].gameObject);
        rowText[i] = null;
        if (shell.BodyFont == null) return;
        int value = chassis[i];
        // Any value other than -50 that falls outside the chassis table shows NoMech; -1 therefore
        // reads "None".
        string text = value == -50 ? " MECH LAB      "
            : value < 0 || value >= StarState.MechChassis.Length ? NoMech
            : StarState.MechChassis[value].Name;
        rowText[i] = ShellText.AddOverlayText(shell.BodyFont,
            buttons[2 + i].TextX, buttons[2 + i].TextY, text,
            lit ? LitRowColors : RowColors);
    }
    private bool firstFrame = true;
    public void Frame(float deltaTime)
    {
        if (done) return;
        // While the reader is open it owns the frame: Quit ends the screen, Archive keeps the
        // reader open, and any other result closes it and redraws.
        if (reader != null)
        {
            ShellMessage back = reader.Run();
            if (back == ShellMessage.Quit)
                Done(ShellMessage.Quit);
            else if (back != ShellMessage.Archive)
                CloseReader();
            return;
        }
        // Types shell.Passes steps per frame and then flushes them to the page.
        for (int i = 0; i < shell.Passes; i++)
            pages[0].TypeStep();
        pages[0].Flush();
        ShellMouse mouse = shell.Mouse;
        int slot = menu.HitTest(mouse.X, mouse.Y);
        bool click = mouse.LeftPressed;
        // -1 keeps the screen open; any other value goes through GblShell.Message into Done after
        // the video updates below.
        int messageAction = -1;
        switch (slot)
        {
            case 0:
                // Redraws only when entering from no hover or from the exit button: brief shows
                // frame 2 and exit frame 0.
                if (!hovered || exitHovered)
                {
                    ShellVideo.SetFrame(BriefSlot, 2);
                    ShellVideo.Show(BriefSlot);
                    ShellVideo.SetFrame(ExitSlot, 0);
                    ShellVideo.Show(ExitSlot);
                    hovered = briefHovered = true;
                    exitHovered = false;
                }
                if (click) OpenReader();
                break;
            case 1:
                if (!hovered || briefHovered)
                {
                    ShellVideo.SetFrame(ExitSlot, 2);
                    ShellVideo.Show(ExitSlot);
                    ShellVideo.SetFrame(BriefSlot, 0);
                    ShellVideo.Show(BriefSlot);
                    hovered = exitHovered = true;
                    briefHovered = false;
                }
                if (click)
                {
                    // While an old mission is being replayed, exit posts message 12 without
                    // saving; otherwise the star is saved into the pilot and message 1 is posted.
                    if (GblShell.OldMission >= 0)
                        messageAction = MovieSlot;
                    else
                    {
                        SavePilot();
                        messageAction = 1;
                    }
                }
                break;
            case 2:
            case 3:
            case 4:
                {
                    int row = slot - 2;
                    HoverRow(row);
                    // Clears the member and posts message 9 only for an enabled row holding a mech
                    // whose index does not exceed the star count; with count 1, row 2 gives 1 - 2
                    // < 0 and is ignored.
                    if (click && chassis[row] != -1
                        && StarState.GetStar(0).Count - row >= 0
                        && rowEnabled[row])
                    {
                        StarState.SetStarMech(row, null, null);
                        messageAction = 9;
                    }
                    break;
                }
            case 5:
                if (!hovered)
                {
                    ShellVideo.SetFrame(LaunchSlot, 2);
                    ShellVideo.Show(LaunchSlot);
                    hovered = true;
                }
                if (click)
                {
                    // Launch saves the pilot only outside an old-mission replay and always posts
                    // message 10.
                    if (GblShell.OldMission < 0) SavePilot();
                    messageAction = 10;
                }
                break;
            case 6:
            case 7:
            case 8:
                HoverRow(slot - 6);
                if (click) StepRow(slot - 6, 1);
                break;
            case 9:
            case 10:
            case 11:
                HoverRow(slot - 9);
                if (click) StepRow(slot - 9, -1);
                break;
            case 12:
                // Hover and click are ignored while the briefing movie runs; a click restarts the
                // voice from the start and rewinds the movie to frame 0 before clearing its flag
                // 1.
                if (!ShellVideo.IsPlaying(MovieSlot))
                {
                    if (!hovered)
                    {
                        ShellVideo.Show(1);
                        ShellVideo.SetFlags(0, 32, 32);
                        hovered = true;
                    }
                    if (click)
                    {
                        voice?.Stop();
                        voice?.Start();
                        ShellVideo.SetFrame(MovieSlot, 0);
                        ShellVideo.Show(MovieSlot);
                        ShellVideo.SetFlags(MovieSlot, 1, 0);
                    }
                }
                break;
            default:
                if (hovered) Unhover();
                break;
        }
        if (firstFrame)
        {
            ShellVideo.SetFlags(MovieSlot, 1, 1);
            firstFrame = false;
        }
        // Rewinds the movie whenever it is not playing, so a finished movie rests on its first
        // frame.
        if (!ShellVideo.IsPlaying(MovieSlot)) ShellVideo.SetFrame(MovieSlot, 0);
        if (messageAction >= 0)
            Done(GblShell.Message(messageAction));
    }
    private void HoverRow(int i)
    {
        // Returns when a row hover is already drawn, so passing between a row and its step buttons
        // does not redraw; only a move to a side button or the default case resets the state.
        if (hovered && !briefHovered && !exitHovered) return;
        if (!underwater) DrawRow(i, lit: true);
        hovered = true;
        briefHovered = exitHovered = false;
    }
    /// <summary>
    /// Also rereads every chassis from StarState, dropping any local value that StarState did not
    /// accept.
    /// </summary>
    private void Unhover()
    {
        hovered = briefHovered = exitHovered = false;
        ShellVideo.SetFrame(LaunchSlot, 0);
        ShellVideo.SetFrame(ExitSlot, 0);
        ShellVideo.SetFrame(BriefSlot, 0);
        ShellVideo.Show(0);
        Hide(1);
        for (int slot = 2; slot <= 4; slot++) ShellVideo.Show(slot);
        for (int i = 0; i < 3; i++)
        {
            chassis[i] = StarState.GetStarMechChassis(i);
            if (!underwater) DrawRow(i, lit: false);
        }
    }
    /// <summary>
    /// In stage 0 the value moves by step: -1 - 1 = -2 wraps to 23, 23 + 1 = 24 becomes -1, and 0 -
    /// 1 = -1; Starmates becomes the row index, or one less when the row is emptied. It tries up to
    /// 64 candidates until SetStarMech returns nonzero, then rereads the row from StarState, so the
    /// row shows what StarState holds even when every attempt fails.
    /// </summary>
    private void StepRow(int i, int step)
    {
        if (!rowEnabled[i]) return;
        // At a nonzero stage, rows beyond the pilot's starmate count cannot change.
        if (i > pilot.Starmates && stage != 0) return;
        for (int attempt = 0; attempt < 64; attempt++)
        {
            if (stage == 0)
            {
                chassis[i] += step;
            }
            else if (chassis[i] == -1)
            {
                chassis[i] = pilot.Star != null
                    ? pilot.Star.Mechs[i].Chassis : -1;
            }
            else
            {
                chassis[i] = -1;
            }
            string prefix;
            if (step < 0 && chassis[i] == -2)
            {
                chassis[i] = ChassisCount - 1;
                prefix = StarState.MechChassis[chassis[i]].Prefix;
                if (stage == 0) pilot.Starmates = i;
            }
            else if (chassis[i] == -1 || chassis[i] >= ChassisCount
                || chassis[i] < -1)
            {
                chassis[i] = -1;
                prefix = "";
                if (stage == 0) pilot.Starmates = i - 1;
            }
            else
            {
                prefix = StarState.MechChassis[chassis[i]].Prefix;
                if (stage == 0) pilot.Starmates = i;
            }
            StarState.SelectStar(0, -1, -1, -1, -1);
            if (StarState.SetStarMech(i, prefix, null) != 0) break;
        }
        chassis[i] = StarState.GetStarMechChassis(i);
        if (!underwater) DrawRow(i, lit: true);
        // Only member 0 drives the mech video.
        if (i == 0) PlayMechVideo();
    }
    private void SavePilot()
    {
        // Stores a copy of star 0 on the pilot and then writes all pilots.
        pilot.Star = StarState.GetStar(0).Copy();
        GblPilots.Save();
    }
    private void OpenReader()
    {
        // Hides every slot from 0 through the movie slot and the typed page, and deactivates the
        // row text rather than destroying it so CloseReader can show it again.
        for (int slot = 0; slot <= MovieSlot; slot++) Hide(slot);
        pages[0].Hide();
        foreach (ShellImage text in rowText)
        {
            if (text != null) text.gameObject.SetActive(false);
        }
        // The menu is disposed while the reader runs; CloseReader creates a new one through
        // DrawScreen.
        menu.Dispose();
        menu = null;
        shell.View.LoadBackground(shell.Database, ReaderBackground);
        reader = new ArchiveReader("", shell.BodyFont, -1, false, null,
            readerPages, readerButtons, readerButtons.Length);
    }
    private void CloseReader()
    {
        // Closing the videos before DrawScreen lets every slot start fresh; the hover flags are
        // cleared because the new frames start unlit.
        reader.Dispose();
        reader = null;
        ShellVideo.CloseAll();
        DrawScreen();
        foreach (ShellImage text in rowText)
        {
            if (text != null) text.gameObject.SetActive(true);
        }
        hovered = briefHovered = exitHovered = false;
        pages[0].Restart();
    }
    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }
    /// <summary>
    /// Runs once: it releases the reader, videos, menu, both page sets, row overlays and samples,
    /// then unregisters and posts the message together with Message(5).
    /// </summary>
    private void Done(ShellMessage message)
    {
        if (done) return;
        done = true;
        reader?.Dispose();
        reader = null;
        ShellVideo.CloseAll();
        menu?.Dispose();
        menu = null;
        foreach (ShellPage page in pages) page.Dispose();
        foreach (ShellPage page in readerPages) page.Dispose();
        for (int i = 0; i < 3; i++)
        {
            if (rowText[i] != null) UnityEngine.Object.Destroy(rowText[i].gameObject);
            rowText[i] = null;
        }
        ambience?.Dispose();
        voice?.Dispose();
        ambience = voice = null;
        shell.Unregister(this);
        shell.PostMessage(message, GblShell.Message(5));
    }
}
