using System;
using Smacker;
using UnityEngine;
using UnityEngine.UI;

/// A menu's background or detail movie that loops endlessly at (left, top) in the given layer, drawn with the
/// shell's palette. A movie that can't be opened is logged and left out. The image doesn't take mouse hits.
public sealed class LoopingMovie : IDisposable {
	readonly SmackerPlayer player;
	readonly RawImage screen;
	readonly ShellView view;

	public LoopingMovie(RectTransform layer, string name, int left, int top) {
		view = ShellView.Current;
		string path = GameFiles.Video(name);
		try {
			// On failure, player and screen stay null, and Update and Dispose then do nothing.
			player = new SmackerPlayer(SmackerFile.Open(GameFs.ReadAllBytes(path)), true, false, System.IO.Path.GetFileName(path));
		} catch (Exception ex) {
			Debug.LogWarning($"LoopingMovie: {path} could not be opened: {ex.Message}");
			return;
		}
		// Placed at the original's top-left pixel position.
		GameObject go = new GameObject($"Looping movie ({name})", typeof(RectTransform), typeof(RawImage));
		RectTransform rect = (RectTransform) go.transform;
		rect.SetParent(layer, false);
		ShellView.Place(rect, left, top, player.File.Width, player.Texture.height);
		screen = go.GetComponent<RawImage>();
		screen.raycastTarget = false;
		player.Palette = view.Palette;
		// Drawn with the palette before the texture is first assigned.
		player.Redraw();
		screen.texture = player.Texture;
		// Removed again in Dispose, so the view stops redrawing a disposed player.
		view.PaletteChanged += player.Redraw;
	}

	public void Update() {
		if (player == null) {
			return;
		}
		// Unscaled time keeps the movie playing while the time scale is 0.
		player.Tick(Time.unscaledDeltaTime);
		screen.texture = player.Texture;
	}

	public void Dispose() {
		if (player == null) {
			return;
		}
		if (view != null) {
			view.PaletteChanged -= player.Redraw;
		}
		if (screen != null) {
			UnityEngine.Object.Destroy(screen.gameObject);
		}
		player.Dispose();
	}
}
