using System;
using UnityEngine;

/// The network lobby as the shell's menus see it: the corner button that opens it, whether it is open, and
/// whether one was left parked (still connected, out of sight) to be resumed. The lobby itself, its connection
/// and its match launch are not part of this build: Show says so and leaves it closed.
public static class NetLobbyScreen {
	const int Margin = 4;

	/// Whether the lobby is up.
	public static bool Open { get; private set; }

	/// Whether a lobby was put aside to come back to.
	public static bool Parked { get; private set; }

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() {
		Open = false;
		Parked = false;
	}

	/// A bevelled NETWORK button in the panel's top-right corner that runs the action when clicked. Destroying
	/// the object takes it away.
	public static GameObject CornerButton(Action p_clicked) {
		ShellView view = ShellView.Current;
		ShellMain shell = ShellMain.Instance;
		VfxFont font = shell != null ? shell.BodyFont : null;
		if (view == null || font == null) {
			return null;
		}
		const string caption = "NETWORK";
		int width = ShellChrome.Width(font, caption) + 12;
		int height = font.Height + 8;
		VfxImage image = new VfxImage(width, height, ShellChrome.ButtonFace);
		ShellChrome.Bevel(image, 0, 0, width, height, false);
		ShellChrome.Label(image, font, caption, 6, 4, ShellChrome.Text);
		ShellImage shown = ShellImage.Add(view.Overlay, image, ShellView.Width - Margin - width, Margin, "Net lobby button");
		Button button = shown.gameObject.AddComponent<Button>();
		button.area = new RectInt(ShellView.Width - Margin - width, Margin, width, height);
		button.clicked = p_clicked;
		return shown.gameObject;
	}

	/// Brings a parked lobby back.
	public static void Resume() {
		if (!Parked) {
			return;
		}
		Parked = false;
		Show(null);
	}

	/// Opens the lobby on a lobby server (null: the last one).
	public static void Show(string p_address) {
		Debug.Log("NetLobbyScreen: the network lobby isn't ported yet");
	}

	/// The corner button's click, read from the shell's mouse.
	sealed class Button : MonoBehaviour {
		public RectInt area;
		public Action clicked;

		void Update() {
			ShellMain shell = ShellMain.Instance;
			if (shell == null || !shell.Mouse.LeftPressed || !area.Contains(new Vector2Int(shell.Mouse.X, shell.Mouse.Y))) {
				return;
			}
			clicked?.Invoke();
		}
	}
}
