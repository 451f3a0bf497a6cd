using UnityEngine;

/// <summary>
/// The ready room: Draw builds it, Frame runs it each frame, and Done tears it down once and posts
/// the next screen's message.
/// </summary>
public sealed class ReadyRoomScreen : IShellScreen
{
    // Per-campaign click hotspots on the ready-room selector. Slot 0 is the
    // back button, 1 the mech lab, 2 the star config, 3 the briefing, and 4
    // onwards select a mission.
    private static readonly MenuButton[][] Buttons = new MenuButton[][]
    {
        new[]
        {
            new MenuButton(0, 0, 130, 479, 56, 223, "CLAN HALL"),
            new(300, 320, 559, 419, 450, 364, "~MECH LAB"),
            new(510, 420, 559, 469, 542, 455, "~STAR CONFIG"),
            new(140, 90, 399, 313, 265, 226, "~MISSION BRIEFING"),
            new(400, 25, 519, 49, 460, 30, "<~YELLOW"),
            new(400, 55, 519, 79, 460, 60, "<~ORANGE"),
            new(400, 85, 519, 109, 460, 90, "<~TEAL"),
            new(400, 115, 519, 139, 460, 120, "<~TAUPE"),
            new(400, 145, 519, 169, 460, 150, "<~JENNY"),
            new(400, 175, 519, 199, 460, 180, "<~SABLE"),
            new(400, 205, 519, 229, 460, 210, "<~GREY"),
            new(400, 235, 519, 259, 460, 240, "<~BROWN"),
            new(520, 25, 639, 49, 580, 30, "<~AMY"),
            new(520, 55, 639, 79, 580, 60, "<~SILVER"),
            new(520, 85, 639, 109, 580, 90, "<~AQUA"),
            new(520, 115, 639, 139, 580, 120, "<~KIM"),
            new(520, 145, 639, 169, 580, 150, "<~CYAN"),
            new(520, 175, 639, 199, 580, 180, "<~MAROON"),
            new(520, 205, 639, 229, 580, 210, "<~GOLD"),
            new(520, 235, 639, 259, 580, 240, "<~IRENE")
        },
        new[]
        {
            new MenuButton(0, 0, 130, 479, 56, 223, "CLAN HALL"),
            new(280, 340, 534, 439, 415, 370, "~MECH LAB"),
            new(432, 440, 482, 479, 464, 460, "~STAR CONFIG"),
            new(140, 90, 399, 313, 277, 226, "~MISSION BRIEFING"),
            new(400, 25, 519, 49, 460, 30, "<~PINK"),
            new(400, 55, 519, 79, 460, 60, "<~GREEN"),
            new(400, 85, 519, 109, 460, 90, "<~RED"),
            new(400, 115, 519, 139, 460, 120, "<~FUCHSIA"),
            new(400, 145, 519, 169, 460, 150, "<~CINDY"),
            new(400, 175, 519, 199, 460, 180, "<~RUST"),
            new(400, 205, 519, 229, 460, 210, "<~UMBER"),
            new(400, 235, 519, 259, 460, 240, "<~TAN"),
            new(520, 25, 639, 49, 580, 30, "<~HEIDI"),
            new(520, 55, 639, 79, 580, 60, "<~PLUM"),
            new(520, 85, 639, 109, 580, 90, "<~WHITE"),
            new(520, 115, 639, 139, 580, 120, "<~JILL"),
            new(520, 145, 639, 169, 580, 150, "<~PUCE"),
            new(520, 175, 639, 199, 580, 180, "<~BLONDE"),
            new(520, 205, 639, 229, 580, 210, "<~BRONZE"),
            new(520, 235, 639, 259, 580, 240, "<~MARY")
        }
    };

    // Per-campaign background.
    private static readonly int[] Backgrounds = { 14, 21 };

    // The mech lab sound's database item.
    private const int MechLabSoundItem = 100;

    // The transition video, when one is playing, and the shell message posted
    // when it has played out.
    private static int exitVideo = -1;
    /// <summary>
    /// ScreenFrame means no transition is pending. If a video ends with exitMessage still
    /// ScreenFrame, it was the overlay and its exit video is played next.
    /// </summary>
    private static ShellMessage exitMessage = ShellMessage.ScreenFrame;

    // The mech lab sound, held until the screen closes.
    private static ShellSample readyRoomSound;

    // Whether the mission tips dialog has been offered this visit.
    private static bool tipsShown;

    // The message that brought us here, kept for the mission tips dialog.
    private static ShellMessage readyRoomMessage;

    /// <summary>
    /// Statics survive between play sessions when the editor skips domain reloads, so they are
    /// reset here.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        exitVideo = -1;
        exitMessage = ShellMessage.ScreenFrame;
        readyRoomSound = null;
        tipsShown = false;
        readyRoomMessage = ShellMessage.None;
    }
    
    // Once the intro has played out, keeps the grid's looping video running.
    private static void PlayReadyRoomGrid(int campaign)
    {
        // While slot 0 is still busy, for example with the intro, it is left alone. The looping
        // grid starts only once it is free.
        if (ShellVideo.IsPlaying(0)) return;
        switch (campaign)
        {
            case 0: ShellVideo.Play(0, "awogrid2", 303, 329, 72, 0, null); break;
            case 1: ShellVideo.Play(0, "ajfgrid2", 277, 341, 72, 0, null); break;
        }
    }

    private readonly ShellMain shell;
    private ButtonMenu menu;
    private bool done;

    private ReadyRoomScreen(ShellMain shell)
    {
        this.shell = shell;
    }

    public static ReadyRoomScreen Draw(ShellMain shell, int campaign, ShellMessage wParam)
    {
        ReadyRoomScreen screen = new(shell);
        PilotRecord pilot = PilotRoster.CurrentPilot;
        // A mission is selected and loaded only on arrival from the clan hall or the debrief.
        // pilot.Mission must index the campaign's missions.
        if ((wParam == ShellMessage.ClanHall || wParam == ShellMessage.Debrief) && pilot != null)
        {
            // Select the current mission chassis, and load the mission's
            // scenario and UI info.
            StarState.SelectStar(0, 0, 3, 1, MechLabSoundItem);
            shell.Scenario = PilotRoster.CampaignMissions[campaign][pilot.Mission].Scenario;
            MissionBriefingScreen.ShellApplyMissionUiInfo(shell.Scenario, true, false);
        }
        readyRoomMessage = wParam;
        StarState.SelectStar(1, 0, 0, 0, MechLabSoundItem);
        StarState.SelectStar(0, -1, -1, -1, -1);
        StarState.SetStarMech(0, null, null);
        shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);
        // Only the first four buttons (back, lab, star config, briefing) take clicks, unless the
        // pilot's callsign is "FREEBIRTHTOAD", which enables the mission buttons too.
        screen.menu = new ButtonMenu(shell.ButtonFont, Buttons[campaign],
            pilot != null && pilot.Callsign == "FREEBIRTHTOAD" ? Buttons[campaign].Length : 4);
        switch (campaign)
        {
            case 0:
                ShellVideo.Play(0, "awogrid1", 303, 329, 68, 0, null);
                        shell.Mouse.MoveCursorTo(shell.View, 435, 360);
                break;
            case 1:
                ShellVideo.Play(0, "ajfgrid1", 277, 341, 68, 0, null);
                // Plus the overlay video, on arrival from the clan hall.
                if (wParam == ShellMessage.ClanHall)
                    ShellVideo.Play(16, "ajfv8trd", 1, 108, 2, 0, null);
                break;
        }
        return screen;
    }

    public void Frame(float deltaTime)
    {
        int campaign = shell.SelectedCampaign;
        PilotRecord pilot = PilotRoster.CurrentPilot;
        ShellMessage action = ShellMessage.ScreenFrame;
        // The mission tips, once per visit from the clan hall, with quick
        // tips on and the overlay video finished.
        if (shell.QuickTips && !tipsShown && readyRoomMessage == ShellMessage.ClanHall && !ShellVideo.IsPlaying(16))
        {
            // tipsShown is cleared only in Done, so the tips appear once per visit.
            ShellDialog.ShowOk(ShellDialog.ReadyRoomTips(), null);
            tipsShown = true;
        }
        ShellMouse mouse = shell.Mouse;
        // Menu clicks are read only while no exit video is playing. During a transition they are
        // ignored.
        if (exitVideo == -1)
        {
            PlayReadyRoomGrid(campaign);
            int hit = menu.HitTest(mouse.X, mouse.Y);
            // A click counts only when the left button is pressed over a button.
            bool click = hit != -1 && mouse.LeftPressed;
            switch (click ? hit : -1)
            {
                case -1:
                    break;
                case 1:                                   // the mech lab
                    if (IsTrial(pilot))
                        ShellDialog.ShowMessage("Trial Protocol: X0769-Q|Keshik to determine appropriate|'Mech for trial.#Ok", null);
                    else
                    {
                        // The selected mech's transition video.
                        ShellVideo.SetFlags(0, 1073741824, 1073741824);
                        int chassis = StarState.GetStarMechChassis(-1);
                        // With no mech selected, a fixed chassis index is used.
                        if (chassis < 0) chassis = 7;
                        switch (campaign)
                        {
                            case 0: exitVideo = ShellVideo.Play(0, "awo" + StarState.MechChassis[chassis].Code + "tbl", 305, 185, 6, 0, null); break;
                            case 1: exitVideo = ShellVideo.Play(0, "ajf" + StarState.MechChassis[chassis].Code + "tbl", 276, 164, 6, 0, null); break;
                        }
                        readyRoomSound = new ShellSample(shell.gameObject, shell.Database.GetItem(MechLabSoundItem), "Mech lab");
                        readyRoomSound.SetVolume(50);
                        readyRoomSound.Start();
                        exitMessage = ShellMessage.MechBay;
                        // A Play result of -1 counts as no video. The sound has already started
                        // and is disposed with the screen.
                        if (exitVideo == -1)
                        {
                            // No transition video for this mech: straight in.
                            action = ShellMessage.MechBay;
                            exitMessage = ShellMessage.ScreenFrame;
                        }
                    }
                    break;
                case 2:                                   // the star config
                    if (IsTrial(pilot))
                        ShellDialog.ShowMessage("Your 'Mech has been|selected for you.|Prepare for Trial!#Ok", null);
                    else
                        action = ShellMessage.StarConfig;
                    break;
                case 0:                                   // back to the clan hall
                    switch (campaign)
                    {
                        case 0: action = ShellMessage.ClanHall; break;
                        // exitMessage stays as it was. When it is still ScreenFrame, slot 16
                        // ending leads to the overlay's exit video and then the clan hall.
                        case 1: exitVideo = 16; break;    // by way of the overlay's exit video
                    }
                    break;
                case 3:                                   // the briefing
                    Briefing(campaign);
                    break;
                default:                                  // a mission button: select it and brief it
                {
                    // Mission buttons start at slot 4, so slot 4 is mission 0. The choice is saved
                    // before the briefing plays.
                    pilot.Mission = hit - 4;
                    PilotRoster.Save();
                    shell.Scenario = PilotRoster.CampaignMissions[campaign][hit - 4].Scenario;
                    // The mission's chassis and UI info.
                    StarState.SelectStar(0, 0, 3, 1, MechLabSoundItem);
                    MissionBriefingScreen.ShellApplyMissionUiInfo(shell.Scenario, true, false);
                    Briefing(campaign);
                    break;
                }
            }
        }
        else if (ShellVideo.IsPlaying(exitVideo) == false)
        {
            if (exitMessage == ShellMessage.ScreenFrame)
            {
                // The overlay's exit video, then back to the clan hall.
                exitVideo = ShellVideo.Play(16, "ajfv8tru", 1, 108, 2, 0, null);
                exitMessage = ShellMessage.ClanHall;
            }
            else
            {
                // A transition has completed.
                action = exitMessage;
                exitVideo = -1;
                exitMessage = ShellMessage.ScreenFrame;
            }
        }

        // ScreenFrame means stay on this screen.
        if (action != ShellMessage.ScreenFrame) Done(action);
    }

    // Whether the pilot's selected mission is one of the trials.
    private static bool IsTrial(PilotRecord pilot) =>
        pilot != null && (uint)pilot.Clan < 2 && (uint)pilot.Mission < 17 &&
        PilotRoster.CampaignMissions[pilot.Clan][pilot.Mission].Trial;

    // Plays the briefing video, then moves on to the briefing.
    private void Briefing(int campaign)
    {
        switch (campaign)
        {
            case 0: exitVideo = ShellVideo.PlayInFreeSlot("awobrief", 105, MechLabSoundItem, 6, 0, null); break;
            case 1: exitVideo = ShellVideo.PlayInFreeSlot("ajfbrief", 107, 105, 6, 0, null); break;
        }
        // If the briefing video can't start, exitVideo stays -1 and the menu stays live.
        exitMessage = ShellMessage.Briefing;
    }

    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }

    private void Done(ShellMessage message)
    {
        // Done may come from Frame or from Interrupt, and it must tear down only once.
        if (done) return;
        done = true;
        ShellVideo.CloseAll();
        menu.Dispose();
        readyRoomSound?.Dispose();
        readyRoomSound = null;
        // The statics are reset so the next visit starts with no transition pending and the tips
        // offered again.
        tipsShown = false;
        exitVideo = -1;
        exitMessage = ShellMessage.ScreenFrame;
        shell.Unregister(this);
        shell.PostMessage(message, ShellMessage.ReadyRoom);
    }
}
