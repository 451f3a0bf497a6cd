using UnityEngine;
using UnityEngine.InputSystem;

// A movie played alone, full screen, wherever the shell is: the intro and
// the mission briefings, ended by a click, a key, or the film's end.

public sealed class ShellFullscreenVideo : IShellScreen
{
    static ShellMessage videoMessage = ShellMessage.ScreenFrame;
    static ShellMessage videoWParam = ShellMessage.ScreenFrame;

	readonly ShellMain shell;
	readonly bool skippable;

	// While a movie started by Play runs, the window stays out of sight.
	public static bool DrawFmv { get; private set; }

	private ShellFullscreenVideo(ShellMain shell) { this.shell = shell; }

	[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics()
	{
		DrawFmv = false;
		LastSkipped = false;
		videoWParam = videoMessage = ShellMessage.ScreenFrame;
	}

	// Whether the last movie was cut short by a click or a key.
	public static bool LastSkipped { get; private set; }

	private ShellFullscreenVideo(ShellMain shell, bool skippable)
	    : this(shell)
	{
		this.skippable = skippable;
	}

	// Starts the movie and the screen over it; false when the movie fails
	// to play, the message posted at once so the caller's flow goes on.
	public static bool Begin(ShellMain shell, string name, ShellMessage message,
	                         ShellMessage wParam, bool skippable = true)
	{
		LastSkipped = false;
		ShellVideo.CloseAll();
		if (ShellVideo.Play(0, name, 0, 0, 0x1000, 0) == -1)
		{
			shell.PostMessage(message, wParam);
			return false;
		}
		videoMessage = message;
		videoWParam = wParam;
		shell.Register(new ShellFullscreenVideo(shell, skippable));
		return true;
	}

	// The window out of sight, the message to be posted when the movie ends.
	public static bool Play(ShellMain shell, string name, ShellMessage message,
	                        ShellMessage wParam)
	{
		DrawFmv = true;
		if (!Begin(shell, name, message, wParam)) { DrawFmv = false; return false; }
		shell.WindowMenu?.SetShellEnabled(false, shell.QuickTips);
		return true;
	}

	public void Frame(float deltaTime)
	{
		if (!ShellVideo.IsPlaying(0)) { Finish(ShellMessage.ScreenFrame); return; }

		// A click or a key ends it, just as though the movie had run out.
		if (skippable)
		if (shell.Mouse.LeftPressed
		    || ShellKeyboard.PollKey() != 0)
		{
			LastSkipped = true;
			Finish(ShellMessage.ScreenFrame);
		}
	}

	public void Interrupt(ShellMessage message) { Finish(message); }

	void Finish(ShellMessage message)
	{
		ShellVideo.Close(0);
		shell.Unregister(this);
		// The movie's own message, unless another one interrupted it.
		shell.PostMessage(message == ShellMessage.ScreenFrame ? videoMessage
		    : message, videoWParam);
		videoWParam = videoMessage = ShellMessage.ScreenFrame;
		// The window's game commands, turned off by Play, come back as the shell's start gives them.
		if (DrawFmv) shell.WindowMenu?.SetShellEnabled(true, shell.QuickTips);
		DrawFmv = false;
	}
}
