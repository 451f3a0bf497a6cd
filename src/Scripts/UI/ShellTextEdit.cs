using System;
using UnityEngine;

/// <summary>
/// A one-line text field typed in at a shell pixel: printable keys add to the text while it stays within its
/// length and width, Backspace takes the last character off, Enter accepts (result 1) and Esc gives the text
/// back as it was (result 0). The shell's screens wait while it is open.
/// </summary>
public sealed class ShellTextEdit : MonoBehaviour
{
    public const int Accepted = 1;
    public const int Cancelled = 0;

    private VfxFont font;
    private int left;
    private int top;
    private byte[] colors;
    private int maxLength;
    private int width;
    private string original;
    private string text;
    private Action<int, string> done;
    private ShellImage shown;
    private bool editing;

    public static void Begin(ShellMain shell, VfxFont font, int x, int y, string text, byte[] colors,
        int maxLength, int width, Action<int, string> done)
    {
        ShellTextEdit edit = new GameObject("Text edit").AddComponent<ShellTextEdit>();
        edit.font = font;
        edit.left = x;
        edit.top = y;
        edit.colors = colors;
        edit.maxLength = maxLength;
        edit.width = width;
        edit.original = text ?? "";
        edit.text = edit.original;
        edit.done = done;
        edit.editing = true;
        ShellKeyboard.Flush();
        edit.Draw();
        shell.Block(() => edit.editing, null);
    }

    private void Update()
    {
        while (editing && ShellKeyboard.PollKey() != 0)
        {
            int key = ShellKeyboard.Key;
            if (key == ShellKeyboard.Return)
            {
                End(Accepted, text);
            }
            else if (key == ShellKeyboard.Escape)
            {
                End(Cancelled, original);
            }
            else if (key == ShellKeyboard.Backspace)
            {
                if (text.Length > 0)
                {
                    text = text.Substring(0, text.Length - 1);
                    Draw();
                }
            }
            else if (key >= ' ' && key < 127 && text.Length < maxLength
                && (font == null || font.TextWidth(text + (char)key) <= width))
            {
                text += (char)key;
                Draw();
            }
        }
    }

    private void Draw()
    {
        if (shown != null)
        {
            Destroy(shown.gameObject);
        }
        shown = ShellText.AddOverlayText(font, left, top, text + "_", colors);
    }

    private void End(int result, string value)
    {
        editing = false;
        if (shown != null)
        {
            Destroy(shown.gameObject);
        }
        shown = null;
        Destroy(gameObject);
        done?.Invoke(result, value);
    }
}
