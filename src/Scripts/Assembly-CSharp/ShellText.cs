using UnityEngine;

/// <summary>
/// A line of text in a shell font, drawn into its own image on one of the view's layers: AddText puts it with
/// the screen's glyphs (ClearGlyphs takes those away), AddOverlayText over them. A leading '~' centres the text
/// on x. The colour table maps each glyph byte to a palette index; 255 is left clear.
/// </summary>
public static class ShellText
{
	/// <summary>The glyphs' own colours, their background (0) left clear.</summary>
	public static readonly byte[] DefaultColors = IdentityExcept(0, 255);

	/// <summary>A colour table that keeps every index but one.</summary>
	public static byte[] IdentityExcept(int index, int value)
	{
		byte[] colors = new byte[256];
		for (int i = 0; i < colors.Length; i++)
		{
			colors[i] = (byte)i;
		}
		colors[index] = (byte)value;
		return colors;
	}

	public static ShellImage AddText(VfxFont font, int x, int y, string text, byte[] colors)
	{
		return AddTo(ShellView.Current.Glyphs, font, x, y, text, colors);
	}

	public static ShellImage AddOverlayText(VfxFont font, int x, int y, string text, byte[] colors = null)
	{
		return AddTo(ShellView.Current.Overlay, font, x, y, text, colors);
	}

	/// <summary>The text as an image in the layer; null without a font or text.</summary>
	public static ShellImage AddTo(RectTransform layer, VfxFont font, int x, int y, string text, byte[] colors)
	{
		if (font == null || string.IsNullOrEmpty(text))
		{
			return null;
		}
		if (text[0] == '~')
		{
			text = text.Substring(1);
			x -= font.TextWidth(text) / 2;
		}
		VfxImage image = new VfxImage(Mathf.Max(font.TextWidth(text), 1), font.Height);
		int at = 0;
		foreach (char c in text)
		{
			at += font.Draw(image, at, 0, c, colors ?? DefaultColors);
		}
		return ShellImage.Add(layer, image, x, y, text);
	}
}
