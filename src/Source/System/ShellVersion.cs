using UnityEngine;

/// The build's version in the bottom-right corner of the menu screens, in the shell's body font.
public static class ShellVersion {
	const int Margin = 4;

	static ShellImage label;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() {
		label = null;
	}

	public static void Show() {
		Hide();
		ShellMain shell = ShellMain.Instance;
		VfxFont font = shell != null ? shell.BodyFont : null;
		if (font == null || ShellView.Current == null) {
			return;
		}
		string text = "v" + Application.version;
		label = ShellText.AddOverlayText(font, ShellView.Width - Margin - font.TextWidth(text), ShellView.Height - Margin - font.Height, text);
	}

	public static void Hide() {
		if (label != null) {
			Object.Destroy(label.gameObject);
		}
		label = null;
	}
}
