using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// The first screen: the main menu background, an intro chime followed by the looping menu music, the logo
/// video, and the menu buttons. Button 0 Trials, 1 and 2 the two clan halls (campaigns 0 and 1), 3 Exit after a
/// confirmation. A corner button opens the network lobby.
public sealed class MainMenuScreen : IShellScreen {
	const int BackgroundItem = 1;
	const int IntroSoundItem = 104; // the menu's intro sample
	const int MusicItem = 74;      // the menu music
	const string LogoVideo = "amwlogo1"; // the logo video
	const int LogoLeft = 111;
	const int LogoTop = 33;
	const int ButtonCount = 4;
	readonly ShellMain shell;
	ButtonMenu menu;
	ShellSample intro;
	ShellSample music;
	bool musicStarted;
	bool closed;
	// The corner button that opens the network lobby.
	GameObject netButton;

	MainMenuScreen(ShellMain shell) {
		this.shell = shell;
	}

	public static MainMenuScreen Draw(ShellMain shell) {
		MainMenuScreen screen = new MainMenuScreen(shell);
		StarState.SelectStar(1, 0, 0, 0, 100);
		screen.intro = new ShellSample(shell.gameObject, shell.Database.GetItem(IntroSoundItem), "Main menu intro");
		shell.View.LoadBackground(shell.Database, BackgroundItem);
		screen.menu = new ButtonMenu(shell.ButtonFont, Buttons, ButtonCount);
		ShellVideo.PlayInFreeSlot(LogoVideo, LogoLeft, LogoTop, 10, 0, null);
		screen.intro.SetVolume(120);
		screen.intro.Start();
		screen.netButton = NetLobbyScreen.CornerButton(screen.OpenNetLobby);
		ShellVersion.Show();
		// A lobby left parked comes straight back up.
		if (NetLobbyScreen.Parked) {
			screen.OpenNetLobby();
		}
		return screen;
	}

	public void Frame(float deltaTime) {
		// The menu music starts once the intro chime has played through.
		if (!musicStarted && !intro.IsPlaying) {
			music = new ShellSample(shell.gameObject, shell.Database.GetItem(MusicItem), "Main menu music");
			music.EnableLoop();
			music.Start();
			music.SetFade(500, 1000, 0, 30);
			musicStarted = true;
		} else if (musicStarted) {
			music.DoFade(deltaTime);
		}
		// The mouse-over check runs every frame
		ShellMouse mouse = shell.Mouse;
		int button = menu.HitTest(mouse.X, mouse.Y);
		// HitTest is negative off the buttons; nothing happens until the left button is pressed
		// over one.
		if (button < 0 || !mouse.LeftPressed) {
			return;
		}
		switch (button) {
			case 0:
				Go(ShellMessage.Trials, 2);
				break;
			case 1:
				Go(ShellMessage.LandingVideo, 0);
				break;
			case 2:
				Go(ShellMessage.LandingVideo, 1);
				break;
			case 3:
				ShellDialog.ShowMessage("Embrace cowardice?#Yes|No", result => {
					// The answer can arrive after the screen has closed, so closed is checked
					// again.
					if (result == 0 && !closed) {
						Go(ShellMessage.Quit, shell.SelectedCampaign);
					}
				});
				break;
		}
	}

	void OpenNetLobby() {
		if (closed) {
			return;
		}
		// Holding Ctrl drops the cached faction data, so it is read again.
		Keyboard keyboard = Keyboard.current;
		if (keyboard != null && keyboard.ctrlKey.isPressed) {
			NetFactions.ClearCache();
		}
		// A parked lobby is resumed as it was; an open one is left alone.
		if (NetLobbyScreen.Parked) {
			NetLobbyScreen.Resume();
		} else if (NetLobbyScreen.Open) {
			// Already open, so no second Block is added.
			return;
		} else {
			NetLobbyScreen.Show(null);
		}
		// The menu waits while the lobby is open.
		shell.Block(() => NetLobbyScreen.Open, null);
	}

	/// An unported destination only logs; the others send their message with the campaign — 0 Wolf, 1 JFC.
	void Go(ShellMessage message, int campaign) {
		// Set even when the destination isn't ported. Trials sets 2, and Exit passes whatever
		// campaign is already selected.
		shell.SelectedCampaign = campaign;
		if (!ShellMain.IsPorted(message)) {
			Debug.Log($"MainMenuScreen: {Buttons[MenuIndex(message, campaign)].Text.TrimStart('~')} -> {message} (campaign {campaign}) isn't ported yet");
			return;
		}
		Done(message);
	}

	/// <summary>
	/// Maps a message back to its button for the log: Trials 0, Quit 3, otherwise 1 for campaign 0
	/// and 2 for any other.
	/// </summary>
	static int MenuIndex(ShellMessage message, int campaign) {
		if (message == ShellMessage.Trials) {
			return 0;
		}
		return message == ShellMessage.Quit ? 3 : (campaign == 0 ? 1 : 2);
	}

	public void Interrupt(ShellMessage message) {
		Done(message);
	}

	void Done(ShellMessage message) {
		// Guards against a second close, so an Interrupt and a click in the same frame post only
		// one message.
		if (closed) {
			return;
		}
		closed = true;
		ShellVideo.CloseAll();
		if (netButton != null) {
			UnityEngine.Object.Destroy(netButton);
		}
		netButton = null;
		ShellVersion.Hide();
		menu?.Dispose();
		menu = null;
		music?.Dispose();
		music = null;
		intro?.Dispose();
		intro = null;
		musicStarted = false;
		shell.Unregister(this);
		shell.PostMessage(message, ShellMessage.MainMenu);
	}

	// The captions start with a '~' marker, which the log message strips.
	static readonly MenuButton[] Buttons = {
		new MenuButton(219, 294, 426, 419, 320, 395, "~TRIALS OF GRIEVANCE"),
		new MenuButton(427, 245, 634, 373, 525, 374, "~WOLF CLAN HALL"),
		new MenuButton(10, 197, 200, 370, 124, 374, "~JADE FALCON CLAN HALL"),
		new MenuButton(0, 450, 639, 479, 320, 455, "~EXIT"),
	};
}
