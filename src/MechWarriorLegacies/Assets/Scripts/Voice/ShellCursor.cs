using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The pointer drawn from the game's cursor shape, at the point of the system cursor.
/// While the pointer is over the panel the system cursor is hidden and the drawn one
/// shows; off the panel, the system cursor comes back.
/// </summary>
public sealed class ShellCursor : MonoBehaviour
{
    public const int ShapeItem = 25;
    public const int GblShapeItem = 27;
    public const int MercsShapeItem = 4;

    public static ShellCursor Create(ShellView view, MW2Database database, bool mercs = false)
    {
        // Returns null when the item is not a valid shape; callers must allow for that.
        byte[] item = database.GetItem(mercs ? MercsShapeItem : MechWarriorGames.IsGhostBearsLegacy ? GblShapeItem : ShapeItem);
        if (!VfxShape.IsValid(item, 0)) return null;
        var shape = VfxShape.Decode(item, 0, out int originX, out int originY);
        var image = ShellImage.Add(view.Pointer, shape, originX, originY, "Cursor");

        // Its own canvas so it draws above the menus.
        var canvas = image.gameObject.AddComponent<Canvas>();
        var cursor = image.gameObject.AddComponent<ShellCursor>();
        cursor.image = image;
        cursor.canvas = canvas;
        cursor.originX = originX;
        cursor.originY = originY;
        return cursor;
    }

    /// <summary>
    /// Shown, the drawn pointer is used and the system cursor is hidden; hidden, the
    /// system draws the pointer again.
    /// </summary>
    public bool Shown
    {
        get => shown;
        set
        {
            shown = value;
            image.gameObject.SetActive(value);
            // Hidden with Shown set to true, even off the panel; the next LateUpdate shows it
            // again there.
            Cursor.visible = !value;
        }
    }

    // --- State -----------------------------------------------------------------------

    private ShellImage image;
    private Canvas canvas;
    private int originX;
    private int originY;
    private bool shown = true;

    private void LateUpdate()
    {
        var mouse = Mouse.current;
        if (mouse == null || ShellView.Current == null) return;
        var pointer = ShellView.Current.ToShell(mouse.position.ReadValue());
        // The image follows the pointer even while hidden.
        image.MoveTo(pointer.x + originX, pointer.y + originY);

        if (!shown) return;
        bool onShell = pointer.x >= 0 && pointer.x < 640 && pointer.y >= 0 && pointer.y < 480;
        if (canvas.enabled != onShell) canvas.enabled = onShell;   // setting it dirties the canvas batch
        Cursor.visible = !onShell;
    }

    private void OnDestroy()
    {
        // The system cursor is always restored, whatever Shown was.
        Cursor.visible = true;
    }
}
