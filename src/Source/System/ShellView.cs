using System;
using UnityEngine;
using UnityEngine.UI;

/// The shell's 640x480 panel on its canvas: the palette everything is drawn with, the background picture, and the
/// layers the screens draw into, bottom to top: movies in their slots, text glyphs, overlay text, the full-screen
/// movie, a menu page, dialogs, the window menu and the pointer. Shell pixels run right and down from the panel's
/// top-left; the panel is scaled to fit the screen, so ToShell and ToScreen map between the two.
public sealed class ShellView : MonoBehaviour {
	public const int Width = 640;
	public const int Height = 480;

	/// The view created last; null once it is gone.
	public static ShellView Current { get; private set; }

	public RectTransform Videos { get; private set; }
	public RectTransform Glyphs { get; private set; }
	public RectTransform Overlay { get; private set; }
	public RectTransform Movie { get; private set; }
	public RectTransform MenuScreen { get; private set; }
	public RectTransform Dialogs { get; private set; }
	public RectTransform Menus { get; private set; }
	public RectTransform Pointer { get; private set; }

	/// The 256 colours every shell image is drawn with. The array stays the same; SetPalette changes its entries.
	public Color32[] Palette { get; } = new Color32[256];

	/// Raised when the palette changes, after the shell's images are redrawn with it.
	public event Action PaletteChanged;

	RectTransform panel;
	// The background: palette indices the size of the panel, drawn under everything else.
	VfxImage background;
	ShellImage backgroundImage;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() {
		Current = null;
	}

	void Awake() {
		Current = this;
		for (int i = 0; i < Palette.Length; i++) {
			Palette[i] = new Color32(0, 0, 0, 255);
		}
		panel = Layer("Panel", (RectTransform) transform);
		panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
		panel.sizeDelta = new Vector2(Width, Height);
		background = new VfxImage(Width, Height, 0);
		backgroundImage = ShellImage.Add(panel, background, 0, 0, "Background");
		Videos = Layer("Videos", panel);
		Glyphs = Layer("Glyphs", panel);
		Overlay = Layer("Overlay", panel);
		Movie = Layer("Movie", panel);
		MenuScreen = Layer("Menu screen", panel);
		Dialogs = Layer("Dialogs", panel);
		Menus = Layer("Menus", panel);
		Pointer = Layer("Pointer", panel);
	}

	void OnDestroy() {
		if (Current == this) {
			Current = null;
		}
	}

	/// A child that covers its parent.
	static RectTransform Layer(string name, RectTransform parent) {
		RectTransform rect = (RectTransform) new GameObject(name, typeof(RectTransform)).transform;
		rect.SetParent(parent, false);
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = rect.offsetMax = Vector2.zero;
		return rect;
	}

	/// Places a rect in a layer at the shell pixels left, top, width by height.
	public static void Place(RectTransform rect, int left, int top, int width, int height) {
		rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
		rect.pivot = new Vector2(0f, 1f);
		rect.anchoredPosition = new Vector2(left, -top);
		rect.sizeDelta = new Vector2(width, height);
	}

	/// The panel's rect on the screen, in pixels from the bottom-left.
	Rect ScreenRect() {
		Vector3[] corners = new Vector3[4];
		panel.GetWorldCorners(corners);
		return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
	}

	/// The shell pixel under a screen point; outside the panel it lies outside 0-639, 0-479.
	public Vector2Int ToShell(Vector2 screen) {
		Rect r = ScreenRect();
		return new Vector2Int(Mathf.FloorToInt((screen.x - r.xMin) * Width / r.width),
			Mathf.FloorToInt((r.yMax - screen.y) * Height / r.height));
	}

	/// The screen point at the middle of a shell pixel.
	public Vector2 ToScreen(int x, int y) {
		Rect r = ScreenRect();
		return new Vector2(r.xMin + (x + 0.5f) * r.width / Width, r.yMax - (y + 0.5f) * r.height / Height);
	}

	public Color32[] GetPalette() {
		return (Color32[]) Palette.Clone();
	}

	/// Takes the colours and redraws every shell image with them.
	public void SetPalette(Color32[] palette) {
		Array.Copy(palette, Palette, Math.Min(palette.Length, Palette.Length));
		foreach (ShellImage image in GetComponentsInChildren<ShellImage>(true)) {
			image.Refresh();
		}
		PaletteChanged?.Invoke();
	}

	/// A PCX item of the database: its palette becomes the shell's and its picture goes into the layer at the
	/// top-left. Null when the item is missing.
	public ShellImage LoadPalette(MW2Database database, int item, RectTransform layer) {
		byte[] data = database.GetItem(item);
		if (data == null || data.Length < 128 + 768) {
			Debug.LogWarning($"ShellView: item {item} is not a picture");
			return null;
		}
		VfxImage picture = VfxPcx.Decode(data);
		Color32[] palette = new Color32[256];
		VfxPcx.Palette(data, palette);
		ShellImage image = ShellImage.Add(layer, picture, 0, 0, "Picture " + item);
		SetPalette(palette);
		return image;
	}

	/// A PCX item of the database as the background, with its palette.
	public void LoadBackground(MW2Database database, int item) {
		byte[] data = database.GetItem(item);
		if (data == null || data.Length < 128 + 768) {
			Debug.LogWarning($"ShellView: background item {item} is not a picture");
			return;
		}
		VfxImage picture = VfxPcx.Decode(data);
		Array.Fill(background.Pixels, 0);
		Copy(picture, background, 0, 0, false);
		Color32[] palette = new Color32[256];
		VfxPcx.Palette(data, palette);
		SetPalette(palette);
	}

	public void ClearBackground() {
		Array.Fill(background.Pixels, 0);
		backgroundImage.Refresh();
	}

	/// Takes every text glyph off the screen.
	public void ClearGlyphs() {
		foreach (Transform child in Glyphs) {
			Destroy(child.gameObject);
		}
	}

	/// A copy of the background's pixels in a box, to be put back with DrawImage.
	public VfxImage SaveRegion(int left, int top, int width, int height) {
		VfxImage saved = new VfxImage(width, height, 0);
		for (int y = 0; y < saved.Height; y++) {
			for (int x = 0; x < saved.Width; x++) {
				int sx = left + x, sy = top + y;
				if (sx >= 0 && sy >= 0 && sx < Width && sy < Height) {
					saved.Pixels[y * width + x] = background.Pixels[sy * Width + sx];
				}
			}
		}
		return saved;
	}

	/// Draws an image into the background at a shell pixel; its transparent pixels leave the background be.
	public void DrawImage(VfxImage image, int left, int top) {
		Copy(image, background, left, top, true);
		backgroundImage.Refresh();
	}

	static void Copy(VfxImage from, VfxImage to, int left, int top, bool skipTransparent) {
		for (int y = 0; y < from.Height; y++) {
			int ty = top + y;
			if (ty < 0 || ty >= to.Height) {
				continue;
			}
			for (int x = 0; x < from.Width; x++) {
				int tx = left + x;
				int index = from.Pixels[y * from.Width + x];
				if (tx < 0 || tx >= to.Width || skipTransparent && index == VfxImage.Transparent) {
					continue;
				}
				to.Pixels[ty * to.Width + tx] = index;
			}
		}
	}
}
