/*
 * Manages the pilot roster: up to ten pilot rows taken from GblPilots.All with a marker on the
 * selected one, creation of a pilot by typing on the first empty row, deletion after a confirm
 * dialog, continuing as the selected pilot, and a list of earlier missions to replay. Draw builds
 * the screen and registers it last. Frame acts only on left clicks, checking the mission list's
 * hit rectangles before the button menu. Every change to the pilot list is saved at once with
 * GblPilots.Save, and Done tears down once and posts the chosen message together with Message(12).
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class GblRosterScreen : IShellScreen
{
    private readonly ShellMain shell;
    private ButtonMenu menu;
    private readonly MenuButton[] buttons;
    private int selected;
    private bool closed;
    private ShellSample ambience;
    /// <summary>
    /// Buttons 0-9 are pilot rows, 10 continues, 11 deletes, 12 shows the mission list and 13 hides
    /// it.
    /// </summary>
    private const int OldMissionButton = 12;
    private const int OldMissionBack = 13;
    /// <summary>
    /// Layout of the list: a title centered at 468,92 and two columns at x 338 and 488, each
    /// holding 11 rows 100 wide and centered 50 pixels in, which gives 22 rows.
    /// </summary>
    private const int ListTitleX = 468;
    private const int ListTitleY = 92;
    private const int ListHeaderY = 200;
    private const int ListRowWidth = 100;
    private const int ListColumnRows = 11;
    private static readonly int[] ListColumnX = { 338, 488 };
    private bool listShown;
    private readonly List<ShellImage> rows = new List<ShellImage>();
    private readonly List<ShellImage> listText = new List<ShellImage>();
    /// <summary>
    /// One rectangle is kept for every row, including rows with no text, so a rectangle's index
    /// equals its mission number.
    /// </summary>
    private readonly List<RectInt> listRows = new List<RectInt>();
    private GblRosterScreen(ShellMain shell, MenuButton[] buttons)
    {
        this.shell = shell;
        this.buttons = buttons;
        // -1 when there is no current pilot, and also when IndexOf cannot find it.
        selected = GblPilots.Current != null
            ? GblPilots.All.IndexOf(GblPilots.Current) : -1;
    }
    public static void Draw(ShellMain shell, MenuButton[] buttons)
    {
        GblRosterScreen screen = new GblRosterScreen(shell, buttons);
        shell.View.LoadBackground(shell.Database, 18);
        screen.menu = new ButtonMenu(shell.ButtonFont, buttons, buttons.Length);
        screen.UpdateOldMissionButtons();
        screen.DrawRows();
        byte[] music = shell.Database.GetItem(0x51);
        if (music != null)
        {
            screen.ambience = new ShellSample(shell.gameObject, music,
                "GBL roster");
            screen.ambience.EnableLoop();
            screen.ambience.Start();
        }
        shell.Register(screen);
    }
    /// <summary>
    /// Shows at most ten pilots with the mission number 1-based and capped at the mission count;
    /// Mission 3 reads "Mission 4", and with 22 missions Mission 22 still reads "Mission 22".
    /// </summary>
    private void DrawRows()
    {
        foreach (ShellImage row in rows)
        {
            if (row != null) Object.Destroy(row.gameObject);
        }
        rows.Clear();
        if (shell.BodyFont == null) return;
        for (int i = 0; i < 10 && i < GblPilots.All.Count; i++)
        {
            GblPilot pilot = GblPilots.All[i];
            string text = (i == selected ? "> " : "")
                + pilot.Name + "   Mission "
                + Mathf.Min(pilot.Mission + 1, GblShell.Missions.Length)
                    .ToString();
            rows.Add(ShellText.AddOverlayText(shell.BodyFont,
                buttons[i].TextX, buttons[i].TextY, text, null));
        }
    }
    /// <summary>
    /// Compared without regard to case; a new pilot with this name starts at mission 22.
    /// </summary>
    private const string CheatTheWatcher = "THEWATCHER";
    private static bool IsWatcher(GblPilot pilot)
    {
        return string.Equals(pilot.Name, CheatTheWatcher,
            System.StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A mission can be launched only below the pilot's progress and, for anyone but the watcher,
    /// below 17; with progress 20, mission 18 is blocked for a normal pilot.
    /// </summary>
    private static bool CanLaunch(GblPilot pilot, int mission)
    {
        return mission < pilot.Mission && (mission < 17 || IsWatcher(pilot));
    }
    /// <summary>
    /// The watcher sees every row but can still launch only below their progress, so a visible row
    /// can still be refused.
    /// </summary>
    private static bool RowShown(GblPilot pilot, int mission)
    {
        return IsWatcher(pilot) || (mission < pilot.Mission && mission < 17);
    }
    private GblPilot Selected
    {
        get
        {
            return selected >= 0 && selected < GblPilots.All.Count
                ? GblPilots.All[selected] : null;
        }
    }
    /// <summary>
    /// The list button is enabled only while the list is hidden and the selected pilot has
    /// progress; the back button is enabled only while the list is shown.
    /// </summary>
    private void UpdateOldMissionButtons()
    {
        GblPilot pilot = Selected;
        if (!listShown && pilot != null && pilot.Mission != 0)
        {
            menu.EnableButton(OldMissionButton);
        }
        else
        {
            menu.DisableButton(OldMissionButton);
        }
        if (listShown) menu.EnableButton(OldMissionBack);
        else menu.DisableButton(OldMissionBack);
    }
    private void ShowList()
    {
        HideList();
        GblPilot pilot = Selected;
        if (pilot == null || shell.BodyFont == null) return;
        listShown = true;
        VfxFont title = shell.TitleFont ?? shell.BodyFont;
        VfxFont header = shell.ButtonFont ?? shell.BodyFont;
        VfxFont body = shell.BodyFont;
        listText.Add(Centered(title, ListTitleX, ListTitleY, pilot.Name));
        GblShell.Mission[] missions = GblShell.Missions;
        for (int column = 0; column < 2; column++)
        {
            int left = ListColumnX[column];
            int center = left + 50;
            listText.Add(Centered(header, center, ListHeaderY, "Select Mission"));
            // The first row sits two header heights plus 15 below the header and each next row one
            // body height plus 2 lower; with a header height of 10 and a body height of 12 the
            // rows start at 235, 249 and so on.
            int rowY = ListHeaderY + 2 * header.Height + 15;
            for (int row = 0; row < ListColumnRows; row++)
            {
                int mission = column * ListColumnRows + row;
                if (row > 0) rowY += body.Height + 2;
                listRows.Add(new RectInt(left, rowY, ListRowWidth,
                    body.Height));
                if (mission < missions.Length && RowShown(pilot, mission))
                    listText.Add(Centered(body, center, rowY,
                        missions[mission].Name));
            }
        }
        UpdateOldMissionButtons();
    }
    private void HideList()
    {
        foreach (ShellImage text in listText)
        {
            if (text != null) Object.Destroy(text.gameObject);
        }
        listText.Clear();
        listRows.Clear();
        listShown = false;
        // The menu check matters because Done calls this after disposing the menu.
        if (menu != null) UpdateOldMissionButtons();
    }
    private static ShellImage Centered(VfxFont font, int center, int top,
        string text)
    {
        // Integer division centers the text; a width of 41 at center 100 starts at x 80.
        return ShellText.AddOverlayText(font,
            center - font.TextWidth(text) / 2, top, text, null);
    }
    private bool PickOldMission(int x, int y)
    {
        GblPilot pilot = Selected;
        if (!listShown || pilot == null) return false;
        for (int i = 0; i < listRows.Count; i++)
        {
            RectInt rect = listRows[i];
            // The first rectangle that contains the point decides; a hit on a blocked mission
            // returns false, so Frame then goes on to the menu hit test.
            if (x < rect.x || x >= rect.xMax || y < rect.y || y >= rect.yMax)
                continue;
            if (i >= GblShell.Missions.Length || !CanLaunch(pilot, i)) return false;
            GblPilots.Current = pilot;
            StarState.SetStarMech(0, null, pilot.Name);
            // Records the replay mission for later screens and posts message 5.
            GblShell.OldMission = i;
            Done(GblShell.Message(5));
            return true;
        }
        return false;
    }
    public void Frame(float deltaTime)
    {
        if (closed) return;
        ShellMouse mouse = shell.Mouse;
        if (mouse.LeftPressed && PickOldMission(mouse.X, mouse.Y)) return;
        int slot = menu.HitTest(mouse.X, mouse.Y);
        // Hover is ignored; only a left click on a button acts.
        if (slot < 0 || !mouse.LeftPressed) return;
        if (slot < 10)
        {
            if (slot < GblPilots.All.Count)
            {
                selected = slot;
                HideList();
                DrawRows();
            }
            else
            {
                // Editing happens at the text position of the first empty row, capped to row 9;
                // the callback checks closed because it may run after the screen has ended.
                MenuButton armed = buttons[Mathf.Min(GblPilots.All.Count, 9)];
                ShellTextEdit.Begin(shell, shell.BodyFont, armed.TextX,
                    armed.TextY, "", ShellText.DefaultColors, 15, 240,
                    (int result, string name) =>
                    {
                        // Only result 1 with a non-blank name adds a pilot, whose name is trimmed;
                        // the new pilot becomes the selected one and is saved.
                        if (result != 1 || closed || string.IsNullOrWhiteSpace(name)) return;
                        GblPilot pilot = new GblPilot
                        {
                            Name = name.Trim()
                        };
                        if (IsWatcher(pilot)) pilot.Mission = 22;
                        GblPilots.All.Add(pilot);
                        selected = GblPilots.All.Count - 1;
                        UpdateOldMissionButtons();
                        GblPilots.Save();
                        DrawRows();
                    });
            }
            return;
        }
        switch (slot)
        {
            case 10:
                if (selected < 0 || selected >= GblPilots.All.Count) return;
                GblPilots.Current = GblPilots.All[selected];
                StarState.SetStarMech(0, null, GblPilots.Current.Name);
                Done(GblShell.Message(1));
                break;
            case 11:
                if (selected < 0 || selected >= GblPilots.All.Count) return;
                // Result 0 is the first choice, "Yes"; the deleted pilot stops being current, and
                // the selection and list are cleared.
                ShellDialog.ShowMessage("Delete this MechWarrior?|Are you sure?#Yes|No",
                    (int result) =>
                    {
                        if (result != 0 || closed) return;
                        if (GblPilots.Current == GblPilots.All[selected])
                            GblPilots.Current = null;
                        GblPilots.All.RemoveAt(selected);
                        selected = -1;
                        GblPilots.Save();
                        HideList();
                        DrawRows();
                    });
                break;
            case 12:
                if (Selected != null && Selected.Mission != 0) ShowList();
                break;
            case 13:
                HideList();
                break;
            default:
                Debug.Log("GblShell: " + buttons[slot].Text.TrimStart('<', '~')
                    + " isn't ported yet");
                break;
        }
    }
    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }
    private void Done(ShellMessage message)
    {
        // Runs once: it closes the videos, menu, row overlays, list and music before unregistering
        // and posting the message.
        if (closed) return;
        closed = true;
        ShellVideo.CloseAll();
        menu?.Dispose();
        menu = null;
        foreach (ShellImage row in rows)
        {
            if (row != null) Object.Destroy(row.gameObject);
        }
        rows.Clear();
        HideList();
        ambience?.Dispose();
        ambience = null;
        shell.Unregister(this);
        shell.PostMessage(message, GblShell.Message(12));
    }
}
