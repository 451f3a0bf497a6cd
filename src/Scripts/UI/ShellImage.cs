using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One picture of palette indices shown on the shell's panel at a shell pixel: a RawImage with the picture
/// coloured through the view's palette. Refresh colours it again after its pixels or the palette changed.
/// </summary>
public sealed class ShellImage : MonoBehaviour
{
    private VfxImage image;
    private Texture2D texture;
    private RawImage raw;

    public int Width { get { return image.Width; } }
    public int Height { get { return image.Height; } }

    /// <summary>Adds the picture to a layer with its top-left at left, top.</summary>
    public static ShellImage Add(RectTransform parent, VfxImage image, int left, int top, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        ShellView.Place(rect, left, top, image.Width, image.Height);
        ShellImage shown = go.AddComponent<ShellImage>();
        shown.image = image;
        shown.texture = image.CreateTexture(name);
        shown.raw = go.GetComponent<RawImage>();
        shown.raw.raycastTarget = false;
        shown.raw.texture = shown.texture;
        shown.Refresh();
        return shown;
    }

    public void MoveTo(int left, int top)
    {
        ShellView.Place((RectTransform)transform, left, top, image.Width, image.Height);
    }

    /// <summary>Colours the picture again with the view's palette.</summary>
    public void Refresh()
    {
        ShellView view = ShellView.Current;
        if (texture == null || view == null)
        {
            return;
        }
        image.Colorize(texture, view.Palette);
    }

    private void OnDestroy()
    {
        if (texture != null)
        {
            Destroy(texture);
        }
        texture = null;
    }
}
