using System;

// The background talk of a busy room: one of the screen's chatter lines at a time, picked at random as the last
// one ends, as the mech factory's own chatter plays.  A line listed more than once comes up more often.
public sealed class MercsChatter : IDisposable
{
    private const int Volume = 15;

    private readonly ShellMain shell;
    private readonly int[] items;
    private ShellSample playing;

    public MercsChatter(MercsScreen screen, int[] items)
    {
        shell = screen.Shell;
        this.items = items;
    }

    public void Tick()
    {
        if (playing != null && playing.IsPlaying) return;
        playing?.Dispose();
        playing = null;
        if (items == null || items.Length == 0) return;
        int item = items[MercsRandom.Next() % items.Length];
        byte[] data = shell.Database.GetItem(MercsShell.Item(item));
        if (data == null) return;
        playing = new ShellSample(shell.gameObject, data, "Mercs chatter " + item);
        playing.SetVolume(Volume);
        playing.Start();
    }

    public void Dispose()
    {
        playing?.Dispose();
        playing = null;
    }
}
