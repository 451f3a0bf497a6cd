/*
 * Shows a campaign's archive. Draw loads the campaign background, starts the archive sound and
 * hands page reading to an ArchiveReader built from that campaign's document and button layout.
 * Frame then polls the reader until it reports something other than Archive. Done can be reached
 * from Frame or from Interrupt, but it runs once. It tears down the reader and the sound,
 * unregisters the screen and posts the next destination. Quit passes through unchanged, the
 * reader's back and exit both go to the message the screen was opened with, and any other message
 * is forwarded as it is.
 */
using UnityEngine;

public sealed class ArchiveScreen : IShellScreen
{
    private const int SoundItem = 103;

    /// <summary>
    /// Indexed by campaign, like Names and Buttons, so campaign has to be 0 or 1.
    /// </summary>
    private static readonly int[] Backgrounds = { 12, 19 };
    private static readonly string[] Names = { "ARCHWO.MW2", "ARCHJF.MW2" };

    private static readonly MenuButton[][] Buttons =
    {
        new[]
        {
            new MenuButton(0, 440, 639, 479, 320, 455, "~EXIT"),
            new MenuButton(405, 372, 479, 405, 449, 354, "~PREV PAGE"),
            new MenuButton(480, 372, 556, 405, 511, 408, "~NEXT PAGE"),
            new MenuButton(67, 358, 120, 410, 92, 408, "~BACK")
        },
        new[]
        {
            new MenuButton(0, 440, 639, 479, 320, 455, "~EXIT"),
            new MenuButton(405, 364, 479, 397, 449, 346, "~PREV PAGE"),
            new MenuButton(480, 364, 556, 397, 511, 400, "~NEXT PAGE"),
            new MenuButton(67, 358, 120, 410, 92, 400, "~BACK")
        }
    };

    /// <summary>
    /// Static, so the sample outlives the screen instance; Done disposes it and sets it back to
    /// null.
    /// </summary>
    public static ShellSample Sound { get; private set; }

    private static ShellMessage returnMessage;

    private readonly ShellMain shell;
    private ArchiveReader reader;
    private bool done;

    private ArchiveScreen(ShellMain shell)
    {
        this.shell = shell;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Sound = null;
        returnMessage = ShellMessage.None;
    }

    public static ArchiveScreen Draw(ShellMain shell, int campaign, ShellMessage wParam)
    {
        ArchiveScreen screen = new ArchiveScreen(shell);
        shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);
        Sound = new ShellSample(shell.gameObject, shell.Database.GetItem(SoundItem), "Archive");
        Sound.SetVolume(50);
        Sound.Start();
        screen.reader = new ArchiveReader(Names[campaign], shell.BodyFont, 1, true, null, null, Buttons[campaign], 1);
        returnMessage = wParam;
        return screen;
    }

    public void Frame(float deltaTime)
    {
        ShellMessage action = reader.Run();
        if (action != ShellMessage.Archive)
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
        // Frame and Interrupt can both reach Done, and this flag keeps the reader and the sound
        // from being disposed twice and the next message from being posted twice.
        if (done)
        {
            return;
        }
        done = true;

        reader.Dispose();
        Sound?.Dispose();
        Sound = null;
        shell.Unregister(this);
        if (message == ShellMessage.Quit)
        {
            shell.PostMessage(ShellMessage.Quit, ShellMessage.Archive);
            return;
        }
        if (message == ShellMessage.ReaderBack || message == ShellMessage.ReaderExit)
        {
            shell.PostMessage(returnMessage, ShellMessage.Archive);
            return;
        }
        shell.PostMessage(message, ShellMessage.Archive);
    }
}
