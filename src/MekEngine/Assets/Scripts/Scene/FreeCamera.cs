/*
 * Moves a fly camera from mouse and keyboard input each frame, using unscaled time so it still
 * moves when the game's time scale is zero. Start reads yaw and pitch from the current rotation,
 * and Place or PlaceBehind can overwrite them. Update then builds the rotation from those two
 * angles, so changing the transform rotation directly has no lasting effect.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Fly camera driven by mouse and keyboard on unscaled time.
/// </summary>
public sealed class FreeCamera : MonoBehaviour
{
    [SerializeField]
    private float speed = 30f;

    [SerializeField]
    private float lookRate = 0.15f;

    /// <summary>
    /// Screen area in GUI coordinates, with the origin at the top left, where right-drag and scroll
    /// input is ignored.
    /// </summary>
    public Rect IgnoreRect;
    private float yaw;
    private float pitch;
    public float Speed
    {
        get { return speed; }
    }

    public void Place(Vector3 p_position, float p_heading, float p_pitch)
    {
        transform.position = p_position;
        yaw = p_heading;
        pitch = Mathf.Clamp(p_pitch, -89f, 89f);
        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    public void PlaceBehind(Vector3 p_target, float p_heading)
    {
        // Rotating the back vector by the heading puts the camera behind the target, facing the
        // same way as the heading.
        Vector3 look = Quaternion.Euler(0f, p_heading, 0f) * Vector3.back;
        // Example: 25 units back and 12 units up from the target, tilted down 20 degrees.
        Place(p_target + look * 25f + Vector3.up * 12f, p_heading, 20f);
    }

    private void Start()
    {
        Vector3 e = transform.eulerAngles;
        yaw = e.y;
        // eulerAngles reports pitch in 0..360, so 350 becomes -10 to fit the ±89 clamp.
        pitch = e.x > 180f ? e.x - 360f : e.x;
    }

    private void Update()
    {
        var mouse = Mouse.current;
        var keyboard = CheatCodes.GameKeyboard;
        // Without a mouse and a keyboard the camera does not move.
        if (mouse == null || keyboard == null)
        {
            return;
        }
        Vector2 mp = mouse.position.ReadValue();
        // Mouse y counts up from the bottom of the screen, so it is flipped to match IgnoreRect.
        Vector2 guiPoint = new Vector2(mp.x, Screen.height - mp.y);
        bool ignore = IgnoreRect.Contains(guiPoint);

        if (mouse.rightButton.isPressed && !ignore)
        {
            Vector2 d = mouse.delta.ReadValue();
            yaw += d.x * lookRate;
            pitch = Mathf.Clamp(pitch - d.y * lookRate, -89f, 89f);
        }

        float scroll = mouse.scroll.ReadValue().y;
        if (scroll != 0f && !ignore)
        {
            // Each scroll event multiplies or divides speed by 1.2, so from 30 one notch up gives
            // 36, limited to 1..5000.
            speed = Mathf.Clamp(speed * (scroll > 0f ? 1.2f : 1f / 1.2f), 1f, 5000f);
        }

        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);

        Vector3 move = Vector3.zero;
        if (keyboard.wKey.isPressed) move += Vector3.forward;
        if (keyboard.sKey.isPressed) move += Vector3.back;
        if (keyboard.aKey.isPressed) move += Vector3.left;
        if (keyboard.dKey.isPressed) move += Vector3.right;
        if (keyboard.eKey.isPressed) move += Vector3.up;
        if (keyboard.qKey.isPressed) move += Vector3.down;

        float boost = speed * (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed ? 5f : 1f);
        // TransformDirection makes WASD/QE follow the camera's facing. Holding Shift multiplies
        // speed by 5.
        transform.position += transform.TransformDirection(move) * boost * Time.unscaledDeltaTime;
    }
}
