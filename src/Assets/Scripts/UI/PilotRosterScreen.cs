using UnityEngine;
using UnityEngine.UI;

// The pilot roster screen, one per clan: ten callsign slots down the left, and beside them either the chosen
// pilot's record (rank, honor, mission) or the list of won missions to replay. New Allegiance goes back to the
// main menu, Accept takes the chosen pilot on, Delete Mechwarrior clears the chosen slot.
public sealed class PilotRosterScreen : IShellScreen {
    /// <summary>
    /// One button set per campaign, indexed the same way as Backgrounds.
    /// </summary>
    private static readonly MenuButton[][] Buttons = { RosterButtons(), RosterButtons() };
    private static readonly int[] Backgrounds = { 17, 24 };  // Wolf / Jade Falcon

    const int SoundItem = 81;

    // the slot callsigns: the first at 92, one slot every 35 pixels
    const int CallsignLeft = 42;
    const int CallsignTop = 92;
    /// <summary>
    /// Slot i's callsign sits at 92 + 35 * i, so slot 3 is at 197. The callsign edit box in
    /// ClickSlot uses the same formula.
    /// </summary>
    const int SlotHeight = 35;

    private readonly ShellMain shell;
    private ButtonMenu menu;
    private ShellSample sound;
    private bool done;
    private static int rosterCampaign;
    private const int ButtonCount = 15;

    private static MenuButton[] RosterButtons() {
        var b = new MenuButton[ButtonCount];
        b[0] = new MenuButton(466, 450, 619, 474, 543, 455, "<~NEW ALLEGIANCE");
        // The 10 pilot slots.
        int[] top = { 83, 117, 152, 187, 222, 257, 292, 327, 362, 398 }, bottom = { 116, 151, 186, 221, 256, 291, 326, 361, 397, 432 }, label = { 91, 125, 160, 195, 230, 265, 300, 335, 370, 406 };
        for (int i = 0; i < 10; i++) b[1 + i] = new MenuButton(32, top[i], 297, bottom[i], 41, label[i], "");
        b[11] = new MenuButton(294, 450, 393, 474, 344, 455, "<~ACCEPT");
        b[12] = new MenuButton(20, 450, 221, 474, 121, 455, "<~DELETE MECHWARRIOR");
        // LAUNCH OLD MISSION and PILOT INFO share one spot, and the screen only ever enables one
        // of them at a time.
        b[13] = new MenuButton(373, 403, 562, 427, 468, 408, "<~LAUNCH OLD MISSION");
        b[14] = new MenuButton(418, 403, 517, 427, 468, 408, "<~PILOT INFO");
        return b;
    }

    // The mission list: the pilot's callsign, "Select Mission" and the titles of the missions already won.
    private static ScreenField[] MissionList() {
        var f = new ScreenField[18];
        f[0] = new ScreenField(468, 92, -1, DrawPilotCallsign, null, null);
        f[1] = new ScreenField(468, 200, -1, DrawRosterLabel, null, "~Select Mission");
        // Sixteen entries cover mission rows 0..15, so the final Retired row is never listed. Data
        // holds the row index.
        for (int i = 0; i < 16; i++) f[2 + i] = new ScreenField(418, ScreenField.Below(1, i == 0 ? 3 : 2), 100,
            DrawMissionListEntry,
            ClickMissionListEntry, i);
        return f;
    }

    private static ShellMain Shell => ShellMain.Instance;

    // The ten slots' callsigns at the screen's roster positions.
    private static void ShowPilotCallsigns() {
        int y = CallsignTop;
        for (int i = 0; i < 10; i++) {
            var pilot = rosterPilots[i];
            if (pilot.InUse != 0) {
                // The old label is destroyed first, because this runs again after a new callsign
                // and would otherwise stack a second label.
                if (pilot.Glyph != null) Object.Destroy(pilot.Glyph.gameObject);
                pilot.Glyph = ShellText.AddText(Shell.TitleFont, CallsignLeft, y, pilot.Callsign, null);
            }
            y += SlotHeight;
        }
    }

    private static void HidePilotCallsigns() {
        foreach (var pilot in rosterPilots) if (pilot?.Glyph != null) { Object.Destroy(pilot.Glyph.gameObject); pilot.Glyph = null; }
    }

    // Voids a roster slot and removes its callsign label.
    private static void ClearPilot(PilotRecord pilot) {
        pilot.InUse = 0; pilot.Callsign = "";
        if (pilot.Glyph != null) Object.Destroy(pilot.Glyph.gameObject);
        pilot.Glyph = null;
    }

    // exactly one slot of the clan is active
    private static void SetActivePilot(PilotRecord pilot) { foreach (var p in rosterPilots) p.Active = 0; pilot.Active = 1; }

    private static ShellImage DrawRosterLabel(ScreenField field) => ShellText.AddText(Shell.ButtonFont, field.Left, field.Top, (string)field.Data, null);

    private static ShellImage DrawMissionListEntry(ScreenField field) {
        int m = (int)field.Data;
        // Only rows below the pilot's Mission, the ones already won, get a label; the rest draw
        // nothing.
        return m >= PilotRoster.CurrentPilot.Mission ? null : ShellText.AddText(Shell.BodyFont, field.Left + field.Width / 2, field.Top, "~" + PilotRoster.CampaignMissions[rosterCampaign][m].Title, null);
    }

    private static ShellImage DrawPilotCallsign(ScreenField field) => ShellText.AddText(Shell.TitleFont, field.Left, field.Top, "~" + PilotRoster.CurrentPilot.Callsign, null);

    private static ShellImage DrawPilotRank(ScreenField field) => ShellText.AddText(Shell.TitleFont, field.Left, field.Top, "~" + PilotRoster.RankNames[PilotRoster.CurrentPilot.Rank], null);

    private static ShellImage DrawPilotHonor(ScreenField field) => ShellText.AddText(Shell.TitleFont, field.Left, field.Top, "~" + PilotRoster.CurrentPilot.Honor.ToString(), null);

    /// <summary>
    /// Mission indexes the campaign's 17 rows, so a pilot past the campaign shows "Retired".
    /// </summary>
    private static ShellImage DrawPilotMission(ScreenField field) => ShellText.AddText(Shell.TitleFont, field.Left, field.Top, "~" + PilotRoster.CampaignMissions[rosterCampaign][PilotRoster.CurrentPilot.Mission].Title, null);

    // marks a mission entry clickable; Frame handles the click
    private static void ClickMissionListEntry(ScreenField field) { }

    /// <summary>
    /// These hold references into PilotRoster.Pilots, so every change made here is what Save
    /// writes.
    /// </summary>
    private static readonly PilotRecord[] rosterPilots = new PilotRecord[10];  // the current clan's pilots (10 slots)

    private static readonly ScreenField[] PilotRecordFields = new ScreenField[] {  // the chosen pilot's callsign, rank, honor and mission
        new ScreenField(468, 92, -1, DrawPilotCallsign, null, null),
        new ScreenField(468, 209, -1, DrawRosterLabel, null, "~RANK"),
        new ScreenField(468, ScreenField.Below(1, 3), -1, DrawPilotRank, null, null),
        new ScreenField(468, ScreenField.Below(2, 2), -1, DrawRosterLabel, null, "~HONOR"),
        new ScreenField(468, ScreenField.Below(1, 3), -1, DrawPilotHonor, null, null),
        new ScreenField(468, ScreenField.Below(2, 2), -1, DrawRosterLabel, null, "~MISSION"),
        new ScreenField(468, ScreenField.Below(1, 3), -1, DrawPilotMission, null, null),
    };

    private static readonly ScreenField[] MissionListFields = MissionList();

    private PilotRosterScreen(ShellMain shell) { this.shell = shell; }

    [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { rosterCampaign = 0; missionListShown = wolfTipsShown = jadeFalconTipsShown = false; }
    private static bool missionListShown;

    // The quick tips dialog shows once per campaign per session.
    private static bool wolfTipsShown, jadeFalconTipsShown;

    public static PilotRosterScreen Draw(ShellMain shell, int campaign) {
        var s = new PilotRosterScreen(shell);
        rosterCampaign = campaign;
        shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);
        PilotRoster.Load();
        // The current pilot is chosen afresh from the loaded roster each time the screen opens.
        PilotRoster.CurrentPilot = null;

        // the Jade Falcon campaign uses roster slots 10..19; the first active, in-use pilot becomes the current one
        int clan = campaign == 1 ? 10 : 0;
        for (int i = 0; i < 10; i++) {
            var pilot = PilotRoster.Pilots[clan + i]; rosterPilots[i] = pilot;
            // Only the first active, in-use pilot keeps the flag. Any later active slot, or an
            // active slot not in use such as a deleted one, loses it.
            if (PilotRoster.CurrentPilot != null) pilot.Active = 0;
            else if (pilot.Active != 0) { if (pilot.InUse == 1) PilotRoster.CurrentPilot = pilot; else pilot.Active = 0; }
        }

        s.menu = new ButtonMenu(shell.ButtonFont, Buttons[campaign], ButtonCount);
        ShowPilotCallsigns();
        if (PilotRoster.CurrentPilot == null) { for (int i = 11; i <= 14; i++) s.menu.DisableButton(i); }  // no pilot chosen yet
        else {
            ScreenField.ShowFields(PilotRecordFields);
            s.menu.DisableButton(14);  // PILOT INFO: the chosen pilot's record is already on screen
            if (PilotRoster.CurrentPilot.Mission == 0) s.menu.DisableButton(13);  // nothing to replay before the first won mission
        }

        s.sound = new ShellSample(shell.gameObject, shell.Database.GetItem(SoundItem), "Roster");
        s.sound.SetVolume(30);
        s.sound.Start();
        shell.PilotChosen = false;
        return s;
    }

    public void Frame(float deltaTime) {
        var mouse = shell.Mouse;
        int button = menu.HitTest(mouse.X, mouse.Y);
        // the quick tips dialog on each campaign's first roster visit
        if (shell.ShowDialogs && (rosterCampaign == 1 && !jadeFalconTipsShown || rosterCampaign == 0 && !wolfTipsShown)) {
            // The flag is set when the dialog opens, not when it closes, so it opens only once.
            switch (rosterCampaign) {
                case 0: ShowQuickTipsDialog(0); wolfTipsShown = true; break;
                case 1: ShowQuickTipsDialog(1); jadeFalconTipsShown = true; break;
            }
        }
        var message = ShellMessage.ScreenFrame;
        if (mouse.LeftPressed) {
            if (missionListShown) {
                // The Mission test below repeats the drawing rule, so a click on an unlabelled
                // entry does nothing.
                var f = ScreenField.FindFieldAt(MissionListFields, mouse.X, mouse.Y);
                // only won missions can be replayed
                if (f != null && f.Click != null && PilotRoster.CurrentPilot.Mission > (int)f.Data) {
                    shell.Scenario = PilotRoster.CampaignMissions[shell.SelectedCampaign][(int)f.Data].Scenario;
                    StarState.SelectStar(0, 0, 3, 1, 100);
                    MissionBriefingScreen.ShellApplyMissionUiInfo(shell.Scenario, true, false);
                    StarState.SelectStar(1, 0, 0, 0, 100);
                    StarState.SelectStar(0, -1, -1, -1, -1);
                    StarState.SetStarMech(0, null, PilotRoster.CurrentPilot.Callsign);
                    message = ShellMessage.LaunchSim;
                }
            }
            // A button exit from the same click replaces a mission launch.
            var again = Again(button);
            if (again != ShellMessage.ScreenFrame) message = again;
        }
        if (message != ShellMessage.ScreenFrame) Done(message);  // an exit is final
    }

    private ShellMessage Again(int button) {
        switch (button) {
            case 0: PilotRoster.CurrentPilot = null; return ShellMessage.MainMenu;  // NEW ALLEGIANCE
            case 12:  // DELETE MECHWARRIOR
                // The !done check drops an answer that arrives after the screen has closed.
                if (PilotRoster.CurrentPilot != null) ShellDialog.ShowMessage("Terminate MechWarrior?#Yes|No", result => { if (result != 1 && !done) DeletePilot(); });
                else DeletePilot();
                break;
            case 1: case 2: case 3: case 4: case 5: case 6: case 7: case 8: case 9: case 10: return ClickSlot(button);
            case 11: if (PilotRoster.CurrentPilot != null) { shell.PilotChosen = true; return ShellMessage.ClanHall; } break;
            case 13:  // LAUNCH OLD MISSION: shows the mission list
                menu.DisableButton(13);
                menu.EnableButton(14);
                ScreenField.HideFields(PilotRecordFields);
                ScreenField.ShowFields(MissionListFields);
                missionListShown = true;
                break;
            case 14:  // PILOT INFO
                // PILOT INFO is enabled only from LAUNCH OLD MISSION, which itself needs a current
                // pilot, so CurrentPilot is set here.
                if (PilotRoster.CurrentPilot.Mission != 0) menu.EnableButton(13);
                menu.DisableButton(14);
                ScreenField.HideFields(MissionListFields);
                missionListShown = false;
                ScreenField.ShowFields(PilotRecordFields);
                break;
        }
        return ShellMessage.ScreenFrame;
    }


    // Voids the chosen slot and stays on the roster with no pilot chosen.
    private void DeletePilot() {
        // ClearPilot keeps Active and the counters. The next Draw clears Active on the now unused
        // slot.
        if (PilotRoster.CurrentPilot != null) ClearPilot(PilotRoster.CurrentPilot);
        PilotRoster.NewPilotRegistered = false;
        ScreenField.HideFields(PilotRecordFields);
        ScreenField.HideFields(MissionListFields);
        missionListShown = false;
        PilotRoster.CurrentPilot = null;
        for (int i = 11; i <= 14; i++) menu.DisableButton(i);
    }

    // An in-use slot picks that pilot; an empty slot asks for a callsign.
    private ShellMessage ClickSlot(int button) {
        var pilot = rosterPilots[button - 1];
        if (pilot.InUse != 0) {
            PilotRoster.CurrentPilot = pilot;
            SetActivePilot(pilot);  // on the select, before the accept tests
            if (shell.Mouse.DoubleClicked) { shell.PilotChosen = true; return ShellMessage.ClanHall; }  // a double click accepts
            menu.EnableButton(11);
            menu.EnableButton(12);
            if (pilot.Mission != 0) menu.EnableButton(13); else menu.DisableButton(13);
            menu.DisableButton(14);
            ScreenField.HideFields(MissionListFields);
            missionListShown = false;
            // Hiding and then showing makes the fields redraw from the newly chosen pilot.
            ScreenField.HideFields(PilotRecordFields);
            ScreenField.ShowFields(PilotRecordFields);
            return ShellMessage.ScreenFrame;
        }
        for (int i = 11; i <= 14; i++) menu.DisableButton(i);
        ScreenField.HideFields(MissionListFields);
        missionListShown = false;
        ScreenField.HideFields(PilotRecordFields);
        PilotRoster.CurrentPilot = null;
        // The slot stays out of use until a non-empty callsign comes back. The 14-character edit
        // limit keeps it within the 15 bytes Write stores.
        pilot.Callsign = "";

        // the callsign edit box in the slot, at most 14 characters
        ShellTextEdit.Begin(shell, shell.TitleFont, CallsignLeft, (button - 1) * SlotHeight + CallsignTop, pilot.Callsign, null, 14, 300, (_, text) => AfterCallsign(pilot, text));
        return ShellMessage.ScreenFrame;
    }

    private void AfterCallsign(PilotRecord pilot, string text) {
        if (done) return;  // the screen has already closed
        pilot.Callsign = text.ToUpperInvariant();  // callsigns are stored upper-case
        // An empty entry leaves the slot empty and no pilot chosen.
        if (pilot.Callsign.Length > 0) {
            // The int form of Random.Range excludes 32768, so honor runs from 1000 to 2000. For
            // example, 16384 gives 1500.
            PilotRoster.CurrentPilot = pilot;
            // a fresh record: in use, no missions or rank, honor random in [1000, 2000], the counters cleared
            pilot.InUse = 1; pilot.Mission = 0; pilot.Rank = 0; pilot.Honor = (int)(Random.Range(0, 32768) / 32767d * 1000d + 1000d);
            pilot.Kills = pilot.Hits = pilot.ShotsFired = pilot.Unk0x24 = 0;
            SetActivePilot(pilot);
            // Redraws all ten labels so the new callsign appears.
            ShowPilotCallsigns();
            menu.EnableButton(11);
            menu.EnableButton(12);
            ScreenField.ShowFields(PilotRecordFields);
            PilotRoster.NewPilotRegistered = true;
        }
        // a click that ended the edit is handled as a button click
        if (shell.Mouse.LeftDown) { var m = Again(menu.HitTest(shell.Mouse.X, shell.Mouse.Y)); if (m != ShellMessage.ScreenFrame) Done(m); }
    }

    public void Interrupt(ShellMessage message) => Done(message);

    private void Done(ShellMessage message) {
        // Every exit, whether a button, a launch or Interrupt, saves the roster once; later calls
        // do nothing.
        if (done) return;
        done = true;
        ScreenField.HideFields(MissionListFields);
        ScreenField.HideFields(PilotRecordFields);
        PilotRoster.Save();
        menu.Dispose(); sound.Dispose();
        HidePilotCallsigns();
        shell.Unregister(this);
        shell.PostMessage(message, ShellMessage.PilotRoster);  // posted last: a re-entrant roster reload isn't
        // clobbered by this frame's cleanup
    }

    // The quick tips dialog: play with or without quick tips, and whether to show this box again.
    void ShowQuickTipsDialog(int campaign) {
        var dlg = new ShellDialog.Template {
            caption = campaign != 1 ? "SIBKO IDENTITY REGISTRATION - CLAN WOLF" : "SIBKO IDENTITY REGISTRATION - CLAN JADE FALCON",
            x = 55, y = 60, width = 320, height = 146,
        }.Button(1, "OK", 139, 120, 50, 14, true);
        if (campaign != 1) {
            dlg.Text(-1, "Welcome to Clan Wolf, MechWarrior.  ", 49, 21, 192, 10)
               .Text(-1, "Since you are a new recruit, you are encouraged to select \"Play with QuickTips.\"  If, however, you have tasted combat and are ready to serve your Clan without further instruction, select, \"Play without QuickTips.\"  The shrieking Jade Falcons await you.", 19, 34, 286, 27);
        } else {
            dlg.Text(-1, "Welcome to Clan Jade Falcon, MechWarrior.  You must now face the false-hearted Wolves.  ", 54, 14, 243, 18)
               .Text(-1, "If you are untried in combat, select \"Play with QuickTips.\" If you are confident enough in your abilities to enter the war for the Inner Sphere without aid, select \"Play without QuickTips\" to embark on your sacred mission.", 19, 37, 282, 27);
        }
        dlg.Check(1000, "Play with QuickTips", 121, 69, 86, 9)
           .Check(1001, "Play without QuickTips", 121, 83, 87, 9)
           .Check(1002, "Do not show me this box again (QuickTips may be accessed from the Clan menu item)", 14, 101, 301, 8);
        ShellDialog.Open(dlg,
            dialog => { dialog.SetChecked(shell.QuickTips ? 1000 : 1001, true); },
            (dialog, id) => {
                switch (id) {
                    // 1000 and 1001 work as a pair: checking one unchecks the other.
                    case 1000: dialog.SetChecked(1001, !dialog.IsChecked(1000)); break;
                    case 1001: dialog.SetChecked(1000, !dialog.IsChecked(1001)); break;
                    // Checking 1002 turns ShowDialogs off, which also stops Frame from opening the
                    // tips.
                    case 1002: shell.ShowDialogs = !dialog.IsChecked(1002); break;
                    case 1: dialog.End(0); break;
                }
                // This runs after every click, so QuickTips always follows box 1000.
                shell.QuickTips = dialog.IsChecked(1000);
                return true;
            }, null);
    }
}
