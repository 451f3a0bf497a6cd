using System.Collections.Generic;
using UnityEngine;

/// <summary>Shared base for the ported screens: one background,
/// the window's own button list, the sounds it starts, and the videos and
/// text overlays it put up.  Each derived screen loads what it needs, asks
/// through Hit() which button a click hit, and leaves through Go(),
/// after which everything it created is gone.
/// </summary>
public abstract class MercsScreen : IShellScreen
{
    public readonly ShellMain Shell;
    protected readonly int Self;
    protected ButtonMenu Menu;
    readonly List<ShellSample> samples = new();
    readonly List<ShellImage> texts = new();
    readonly List<int> videos = new();
    bool closed;
    int waitSlot = -1, waitMessage;
    ShellSample waitSample;

    protected MercsScreen(ShellMain shell, int self) { Shell = shell; Self = self; }
    protected MercsGame Game { get { return MercsGame.Current; } }

    /// <summary>Draws the window's background resource full screen.</summary>
    protected internal void Background(int item) { Shell.View.LoadBackground(Shell.Database, MercsShell.Item(item)); }

    /// <summary>Installs the window's button table.</summary>
    protected internal void Buttons(MenuButton[] table, int count = -1, int fontItem = MercsShell.ButtonFontItem) { Menu?.Dispose(); Menu = new ButtonMenu(MercsShell.Font(Shell, fontItem), table, count < 0 ? table.Length : count, MercsShell.Colors(22)); }

    /// <summary>Loads one of the window's WAV resources and keeps it for the
    /// screen's Frame().</summary>
    protected ShellSample Sample(int item, int volume, bool loop = false, bool start = false)
    {
        // Returns null when the resource is missing, so callers use ?. on samples.
        var data = Shell.Database.GetItem(MercsShell.Item(item));
        if (data == null) return null;
        var sample = new ShellSample(Shell.gameObject, data, "Mercs " + item.ToString("x"));
        sample.SetVolume(volume);
        if (loop) sample.EnableLoop();
        if (start) sample.Start();
        samples.Add(sample);
        return sample;
    }

    protected void Release(ShellSample sample)
    {
        if (sample == null) return;
        samples.Remove(sample);
        sample.Dispose();
    }

    /// <summary>Starts an .fla at a flags-informed position; fps sets its frame rate and from selects another edition's resources.  -1 if no slot is free.
    /// Without flags it is a button picture held on its frame, as the other screens pass them (33).</summary>
    protected int Video(string name, int left, int top, int flags = 33, int fps = 0, GameEdition? from = null) { var s = ShellVideo.PlayInFreeSlot(name, left, top, flags & ~32, fps, from); if (s >= 0) videos.Add(s); return s; }

    protected void CloseVideo(int slot) { if (slot < 0) return; ShellVideo.Close(slot); videos.Remove(slot); }

    /// <summary>Static text drawn over the card art with a VBF's glyph art.</summary>
    protected void Text(VfxFont font, int left, int top, string text, byte[] colors = null) { if (font != null && !string.IsNullOrEmpty(text)) texts.Add(ShellText.AddOverlayText(font, left, top, text, colors)); }

    protected void ClearTexts()
    {
        foreach (var text in texts) if (text != null) Object.Destroy(text.gameObject);
        texts.Clear();
    }

    protected ShellImage AddText(VfxFont font, int left, int top, string text, byte[] colors = null) { if (font == null || string.IsNullOrEmpty(text)) return null; var image = ShellText.AddOverlayText(font, left, top, text, colors); texts.Add(image); return image; }

    /// <summary>
    /// Takes the field by ref and nulls it, so repeated calls do nothing.
    /// </summary>
    protected void RemoveText(ref ShellImage text) { if (text == null) return; texts.Remove(text); Object.Destroy(text.gameObject); text = null; }

    /// <summary>Button under the click position this Update (-1 for none).</summary>
    protected int Hit() { return Menu == null ? -1 : Menu.HitTest(Shell.Mouse.X, Shell.Mouse.Y); }

    protected bool Clicked { get { return Shell.Mouse.LeftPressed; } }

    /// <summary>Leaves once slot's video has played out.</summary>
    protected void ThenGo(int slot, int message)
    {
        if (slot < 0 || !ShellVideo.IsPlaying(slot)) { Go(message); return; }
        waitSlot = slot;
        waitMessage = message;
    }

    /// <summary>Runs until this screen's sample finishes, then leaves.</summary>
    protected void PlayThenGo(ShellSample sample, int message)
    {
        if (sample == null) { Go(message); return; }
        sample.Start();
        waitSample = sample;
        waitMessage = message;
        Shell.Block(() => sample.IsPlaying, () => { waitSample = null; Go(waitMessage); });
    }

    public void Frame(float deltaTime)
    {
        // Counted on every frame, including after the screen has closed.
        MercsRandomMissions.PassCount++;
        if (closed) return;
        // While waiting for a video or a sample to finish, fades and Tick are skipped.
        if (waitSlot >= 0) { if (ShellVideo.IsPlaying(waitSlot)) return; waitSlot = -1; Go(waitMessage); return; }
        if (waitSample != null) return;
        foreach (var sample in samples) sample?.DoFade(deltaTime);
        Tick(deltaTime);
    }

    public void Interrupt(ShellMessage message) { Go((int)message); }

    /// <summary>Closes the screen and reports message with this
    /// window as wParam.</summary>
    public void Go(int message)
    {
        // Only the first Go takes effect. The message carries Self, which Dispatch reads as the
        // screen it came from.
        if (closed) return;
        Close();
        Shell.PostMessage(MercsShell.Message(message), MercsShell.Message(Self));
    }

    /// <summary>Closes the screen without posting a message.</summary>
    protected void Abandon()
    {
        if (closed) return;
        Close();
    }

    protected virtual void OnClose() { }
    protected abstract void Tick(float deltaTime);

    void Close()
    {
        // OnClose runs before the shared lists are cleared, so derived screens can still remove
        // their own overlays.
        closed = true;
        OnClose();
        ShellVersion.Hide();
        foreach (var slot in videos) ShellVideo.Close(slot);
        videos.Clear();
        ShellVideo.CloseAll();
        Menu?.Dispose();
        Menu = null;
        foreach (var sample in samples) sample?.Dispose();
        samples.Clear();
        ClearTexts();
        Shell.Unregister(this);
    }

    protected void Register() { Shell.Register(this); }
}
