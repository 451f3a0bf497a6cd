/*
 * Carries out window menu commands by id and shows the menu's own pages. Command switches on the
 * ids declared at the end of MercsMenu; an unknown id does nothing. Most commands call
 * closeMenuFunction before acting, and screen changes go out as messages through send.
 * MercsMenuScreen is the base for pages drawn onto the menu screen: Begin saves the palette, loads
 * a background with its palette and registers Tick with the shell, and Tick tears everything down
 * on a click or key. MercLordsScreen uses it to list the high scores.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The window menu's commands: new game, quit, save/load, the high-score and circuit pages,
/// cockpit controls, and the movies dialog.
/// </summary>
public static class MercsMenu
{
    public static void Command(ShellMain shell, int id, Action closeMenuFunction, Action<ShellMessage> send)
    {
        MercsGame game = MercsGame.Current;
        switch (id)
        {
            // New Mercenary: offers a save first unless the new-game screen is already up.
            case MercsMenu.NewMercenary:
                // No save is offered with no game, or when screen 49195 is already showing.
                if (game != null && game.CurrentScreen != 49195)
                {
                    ShellDialog.ShowMessage("Save game?#Yes|No", answer =>
                    {
                        closeMenuFunction();
                        if (answer == 0)
                        {
                            // Yes goes to screen 49198, which SaveLoad also opens, with
                            // SaveBeforeMainMenu set; No goes straight to 49195.
                            MercsSaveScreen.SaveBeforeMainMenu = true;
                            send(MercsShell.Message(49198));
                        }
                        else
                        {
                            send(MercsShell.Message(49195));
                        }
                    });
                }
                else
                {
                    closeMenuFunction();
                    send(MercsShell.Message(49195));
                }
                break;

            // Quit once confirmed.
            case MercsMenu.FleeToWindows:
                ShellDialog.ShowMessage("Sell Out?#Yes|No", answer =>
                {
                    // On No the dialog closes but the menu stays open.
                    if (answer != 0) return;
                    closeMenuFunction();
                    shell.View.ClearBackground();
                    send(ShellMessage.Quit);
                });
                break;

            case MercsMenu.SaveLoad:
                // Unlike the other commands, this one leaves closing the menu to the screen the
                // message opens.
                send(MercsShell.Message(49198));
                break;

            case MercsMenu.MercLords:
                closeMenuFunction();
                MercLordsScreen.Open(shell);
                break;

            case MercsMenu.FirstCircuit:
                closeMenuFunction();
                FirstCircuitScreen.Open(shell);
                break;

            // The command stays disabled while its screen is open.
            case MercsMenu.CockpitControls:
                closeMenuFunction();
                if (shell.WindowMenu != null) shell.WindowMenu.SetEnabled(MercsMenu.CockpitControls, false);
                ControlsScreen.Open(shell);
                // MenuDialogOpen is set only after ControlsScreen.Open has run.
                shell.MenuDialogOpen = true;
                break;

            case MercsMenu.CombatVariables:
                closeMenuFunction();
                UnityEngine.Debug.Log("MercsMenu: Combat Variables isn't ported yet");
                break;

            case MercsMenu.TechnicalHelp:
                UnityEngine.Debug.Log("MercsMenu: Technical Help (help.hlp) isn't ported yet");
                break;

            case MercsMenu.MoviePlayback:
                MovieDialog.Open();
                break;
        }
    }

    public const int NewMercenary = 40001;
    public const int FleeToWindows = 40003;
    public const int CockpitControls = 40011;
    public const int CombatVariables = 40084;
    public const int TechnicalHelp = 40085;
    public const int MoviePlayback = 40086;
    public const int SaveLoad = 40087;
    public const int MercLords = 40089;
    public const int FirstCircuit = 40088;
}

/// <summary>
/// A page opened from the menu over the menu screen: it swaps in its background and palette,
/// runs until a click or key, then removes its texts and restores the palette.
/// </summary>
public abstract class MercsMenuScreen
{
    protected ShellMain Shell;
    protected readonly List<ShellImage> Images = new List<ShellImage>();
    private ShellImage background;
    private UnityEngine.Color32[] palette;

    /// <summary>
    /// The palette is read before LoadPalette replaces it, so Tick can put it back; keys pressed
    /// earlier are flushed so they don't close the page at once.
    /// </summary>
    protected void Begin(ShellMain shell, int backgroundItem)
    {
        Shell = shell;
        palette = shell.View.GetPalette();
        background = shell.View.LoadPalette(shell.Database, MercsShell.Item(backgroundItem),
            shell.View.MenuScreen);
        ShellKeyboard.Flush();
        shell.RegisterMenuFunction(Tick);
    }

    protected ShellImage Text(VfxFont font, int left, int top, string text, byte[] colors)
    {
        ShellImage image = ShellText.AddTo(Shell.View.MenuScreen, font, left, top, text, colors);
        // Only images actually created are kept for ClearTexts.
        if (image != null) Images.Add(image);
        return image;
    }

    protected void ClearTexts()
    {
        foreach (ShellImage image in Images)
            if (image != null) UnityEngine.Object.Destroy(image.gameObject);
        Images.Clear();
    }

    /// <summary>
    /// While running, a page stays up until the left button is pressed or a key is waiting; when
    /// running is false it is torn down at once.
    /// </summary>
    private void Tick(bool running)
    {
        if (running)
        {
            Frame();
            if (!Shell.Mouse.LeftPressed && ShellKeyboard.PollKey() == 0) return;
        }
        Shell.UnregisterMenuFunction(Tick);
        // Texts are destroyed and the subclass Close runs before the background goes and the old
        // palette returns; the final flush drops any key still queued.
        ClearTexts();
        Close();
        if (background != null) UnityEngine.Object.Destroy(background.gameObject);
        background = null;
        if (palette != null) Shell.View.SetPalette(palette);
        ShellKeyboard.Flush();
    }

    protected virtual void Frame() {}
    protected virtual void Close() {}
}

/// <summary>
/// The high-score table: pilot, mercenary group, and funds at cash out for each entry, new
/// entries in their own color.
/// </summary>
public sealed class MercLordsScreen : MercsMenuScreen
{
    public static void Open(ShellMain shell)
    {
        MercLordsScreen screen = new MercLordsScreen();
        screen.Begin(shell, 26);
        // The pilot and group columns start at x 91 and 270; funds are right-aligned to x 570.
        const int pilot = 91;
        const int unit = 270;
        VfxFont small = MercsShell.Font(shell, 7);
        VfxFont font = MercsShell.Font(shell, 11);
        byte[] header = MercsShell.Colors(17);
        byte[] normal = MercsShell.Colors(220);
        if (small != null)
        {
            screen.Text(small, pilot, 150, "Pilot", header);
            screen.Text(small, unit, 150, "Mercenary Group", header);
            string title = "Funds at Cash Out";
            screen.Text(small, 570 - small.TextWidth(title), 150, title, header);
        }
        // Without the large font the headers stay but no entries are drawn; a click or key still
        // closes the page.
        if (font == null) return;
        int top = 182;
        foreach (MercsHighScores.Entry entry in MercsHighScores.Load())
        {
            // Entries marked New use color 220; the rest share the header color.
            byte[] color = entry.New ? normal : header;
            screen.Text(font, pilot, top, entry.Pilot, color);
            screen.Text(font, unit, top, entry.Unit, color);
            string funds = MercsFunds.Format(entry.Funds);
            screen.Text(font, 570 - font.TextWidth(funds), top, funds, color);
            // Rows start at y 182 and are 16 pixels apart.
            top += 16;
        }
    }
}
