using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The mouse in shell pixels: position, buttons held, and the presses and releases of
/// this read. Position and buttons are only taken while the pointer is over the panel.
/// </summary>
public sealed class ShellMouse
{
    // ---- State --------------------------------------------------------------

    public int X, Y;
    public bool LeftDown, RightDown, MiddleDown;
    public bool LeftPressed, RightPressed, MiddlePressed;
    public bool RightReleased;
    public bool DoubleClicked;

    // ---- Read ---------------------------------------------------------------

    public void Read(ShellView view)
    {
        // The held state before this read, from which presses and releases are derived.
        bool l = LeftDown, r = RightDown, m = MiddleDown;
        var mouse = Mouse.current;
        if (mouse != null && view != null)
        {
            var p = view.ToShell(mouse.position.ReadValue());
            // Off the panel, position and buttons keep their last values, so a release made there
            // is seen only once the pointer returns.
            if (p.x >= 0 && p.x < 640 && p.y >= 0 && p.y < 480)
            {
                X = p.x; Y = p.y;
                LeftDown = mouse.leftButton.isPressed;
                RightDown = mouse.rightButton.isPressed;
                MiddleDown = mouse.middleButton.isPressed;
            }
        }
        LeftPressed = LeftDown && !l;
        RightPressed = RightDown && !r;
        MiddlePressed = MiddleDown && !m;
        RightReleased = !RightDown && r;
        DoubleClicked = false;
        if (LeftDown && !l)
        {
            // A second left press within 0.2 seconds of the last counted one is a double click.
            float now = Time.unscaledTime;
            // lastClickTime moves only on presses that were not double clicks. Presses at 0, 0.15
            // and 0.3 seconds give one double click, at 0.15; the press at 0.3 starts a new count.
            if (now - lastClickTime <= 0.20f) DoubleClicked = true; else lastClickTime = now;
        }
    }

    /// <summary>
    /// Negative infinity makes sure the first press is never a double click.
    /// </summary>
    private float lastClickTime = float.NegativeInfinity;

    // ---- PressButton --------------------------------------------------------

    /// <summary>
    /// Presses a button as if the mouse had: 0 left, 1 middle, 2 right.
    /// </summary>
    public void PressButton(int button)
    {
        switch (button)
        {
            // Sets the held state too, so the next Read sees the button as already down and
            // reports no second press.
            case 0: LeftDown = LeftPressed = true; break;
            case 1: MiddleDown = MiddlePressed = true; break;
            case 2: RightDown = RightPressed = true; break;
        }
    }

    // ---- MoveCursorTo -------------------------------------------------------

    /// <summary>
    /// Moves the system cursor to the given shell pixel and takes it as the position.
    /// </summary>
    public void MoveCursorTo(ShellView view, int x, int y)
    {
        var mouse = Mouse.current;
        if (mouse == null || view == null) return;
        mouse.WarpCursorPosition(view.ToScreen(x, y));
        // The position is taken at once instead of waiting for the warp to show up in the next
        // read.
        X = x;
        Y = y;
    }

    // ---- Sync ---------------------------------------------------------------

    /// <summary>
    /// Takes the buttons held from the mouse as they are now and clears the presses
    /// and releases.
    /// </summary>
    public void Sync()
    {
        var mouse = Mouse.current;
        if (mouse == null) return;
        LeftDown = mouse.leftButton.isPressed;
        RightDown = mouse.rightButton.isPressed;
        MiddleDown = mouse.middleButton.isPressed;
        // Clearing the edges keeps a button that is held now from counting as a fresh press.
        LeftPressed = RightPressed = MiddlePressed = RightReleased = DoubleClicked = false;
    }
}
