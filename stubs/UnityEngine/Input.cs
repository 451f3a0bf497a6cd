// Stand-in for Unity's input: the legacy Input class and KeyCode, and the Input System package's Keyboard,
// Mouse, Gamepad and Joystick with the controls the game reads (in UnityEngine.InputSystem.Controls, as in
// Unity). Both read one state that the Player feeds a frame at a time (keys, mouse moves and clicks, typed text).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>What the Player fed this frame and what is held.</summary>
    internal static class InputState
    {
        internal static readonly HashSet<Key> Held = new HashSet<Key>();
        internal static readonly HashSet<Key> Down = new HashSet<Key>();
        internal static readonly HashSet<Key> Up = new HashSet<Key>();
        internal static readonly bool[] Buttons = new bool[3];
        internal static readonly bool[] ButtonsDown = new bool[3];
        internal static readonly bool[] ButtonsUp = new bool[3];
        internal static Vector2 MousePosition, MouseDelta, Scroll;
        internal static string Typed = "";
        private static readonly List<Action> s_NextFrame = new List<Action>();

        internal static void Reset()
        {
            Held.Clear(); Down.Clear(); Up.Clear(); s_NextFrame.Clear();
            for (int i = 0; i < 3; i++) Buttons[i] = ButtonsDown[i] = ButtonsUp[i] = false;
            MousePosition = MouseDelta = Scroll = Vector2.zero; Typed = "";
        }

        internal static void KeyDown(Key key) { if (Held.Add(key)) Down.Add(key); }
        internal static void KeyUp(Key key) { if (Held.Remove(key)) Up.Add(key); }
        /// <summary>Down this frame, up the next.</summary>
        internal static void Press(Key key) { KeyDown(key); s_NextFrame.Add(() => KeyUp(key)); }
        internal static void Move(float x, float y) { MouseDelta += new Vector2(x, y) - MousePosition; MousePosition = new Vector2(x, y); }
        internal static void ButtonDown(int b) { if (!Buttons[b]) { Buttons[b] = true; ButtonsDown[b] = true; } }
        internal static void ButtonUp(int b) { if (Buttons[b]) { Buttons[b] = false; ButtonsUp[b] = true; } }
        internal static void Click(float x, float y, int b) { Move(x, y); ButtonDown(b); s_NextFrame.Add(() => ButtonUp(b)); }
        internal static void Type(string text)
        {
            Typed += text;
            foreach (char c in text) Keyboard.current.RaiseText(c);
        }

        /// <summary>Clears what lasts one frame and applies the releases that were held over.</summary>
        internal static void EndFrame()
        {
            Down.Clear(); Up.Clear(); Typed = ""; MouseDelta = Scroll = Vector2.zero;
            for (int i = 0; i < 3; i++) ButtonsDown[i] = ButtonsUp[i] = false;
            Action[] later = s_NextFrame.ToArray();
            s_NextFrame.Clear();
            foreach (Action a in later) a();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static class Input
    {
        internal static Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z) return Key.A + (code - KeyCode.A);
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9) return Key.Digit1 + (code - KeyCode.Alpha1);
            if (code == KeyCode.Alpha0) return Key.Digit0;
            if (code >= KeyCode.F1 && code <= KeyCode.F12) return Key.F1 + (code - KeyCode.F1);
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) return Key.Numpad0 + (code - KeyCode.Keypad0);
            switch (code)
            {
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Quote: return Key.Quote;
                case KeyCode.Comma: return Key.Comma;
                case KeyCode.Minus: return Key.Minus;
                case KeyCode.Period: return Key.Period;
                case KeyCode.Slash: return Key.Slash;
                case KeyCode.Semicolon: return Key.Semicolon;
                case KeyCode.Equals: return Key.Equals;
                case KeyCode.LeftBracket: return Key.LeftBracket;
                case KeyCode.RightBracket: return Key.RightBracket;
                case KeyCode.Backslash: return Key.Backslash;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.RightAlt: return Key.RightAlt;
                case KeyCode.KeypadPlus: return Key.NumpadPlus;
                case KeyCode.KeypadMinus: return Key.NumpadMinus;
                case KeyCode.KeypadMultiply: return Key.NumpadMultiply;
                case KeyCode.KeypadDivide: return Key.NumpadDivide;
                case KeyCode.KeypadPeriod: return Key.NumpadPeriod;
                case KeyCode.Pause: return Key.Pause;
            }
            return Key.None;
        }

        private static int Button(KeyCode code) => code >= KeyCode.Mouse0 && code <= KeyCode.Mouse2 ? code - KeyCode.Mouse0 : -1;

        public static bool GetKey(KeyCode key) { int b = Button(key); return b >= 0 ? InputState.Buttons[b] : InputState.Held.Contains(ToKey(key)); }
        public static bool GetKeyDown(KeyCode key) { int b = Button(key); return b >= 0 ? InputState.ButtonsDown[b] : InputState.Down.Contains(ToKey(key)); }
        public static bool GetMouseButton(int button) => InputState.Buttons[button];
        public static bool GetMouseButtonDown(int button) => InputState.ButtonsDown[button];
        public static bool GetMouseButtonUp(int button) => InputState.ButtonsUp[button];
        public static Vector3 mousePosition => InputState.MousePosition;
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return InputState.MouseDelta.x * 0.1f;
                case "Mouse Y": return InputState.MouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return InputState.Scroll.y / 120f;
                case "Horizontal": return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1f : 0f);
            }
            return 0f;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public class InputControl
    {
        public string name { get; internal set; } = "";
        public string displayName => name;
        public InputDevice device { get; internal set; }
        /// <summary>The controls under this one (a device's own controls); none unless a device lists them.</summary>
        public IReadOnlyList<InputControl> children => m_Children;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        /// <summary>Actuated at least to the default press point (0.5): a held button, an axis pushed half way.</summary>
        public bool IsPressed(float buttonPressPoint = 0)
        {
            float point = buttonPressPoint > 0 ? buttonPressPoint : 0.5f;
            if (this is ButtonControl b) return buttonPressPoint <= 0 ? b.isPressed : b.ReadValue() >= point;
            if (this is AxisControl a) return Math.Abs(a.ReadValue()) >= point;
            if (this is Vector2Control v) return v.ReadValue().magnitude >= point;
            return false;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        public bool added => true;
        public InputDeviceDescription description { get; internal set; }
    }

    public struct InputDeviceDescription
    {
        public string product { get; set; }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard s_Current;
        public static Keyboard current => s_Current ?? (s_Current = new Keyboard());
        private readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
        public event Action<char> onTextInput;

        public Keyboard()
        {
            name = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key))) if (!m_Keys.ContainsKey(k)) m_Keys[k] = new KeyControl(k) { device = this };
            anyKey = new ButtonControl { name = "anyKey", device = this, m_Held = () => InputState.Held.Count > 0, m_Down = () => InputState.Down.Count > 0, m_Up = () => InputState.Up.Count > 0 };
            shiftKey = Either(Key.LeftShift, Key.RightShift, "shift");
            ctrlKey = Either(Key.LeftCtrl, Key.RightCtrl, "ctrl");
            altKey = Either(Key.LeftAlt, Key.RightAlt, "alt");
        }

        private ButtonControl Either(Key a, Key b, string n) => new ButtonControl
        {
            name = n, device = this,
            m_Held = () => InputState.Held.Contains(a) || InputState.Held.Contains(b),
            m_Down = () => InputState.Down.Contains(a) || InputState.Down.Contains(b),
            m_Up = () => InputState.Up.Contains(a) || InputState.Up.Contains(b),
        };

        internal void RaiseText(char c) => onTextInput?.Invoke(c);

        public KeyControl this[Key key] => m_Keys[key];
        public IEnumerable<KeyControl> allKeys => m_Keys.Values.Where(k => k.keyCode != Key.None);
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl spaceKey => m_Keys[Key.Space];
        public KeyControl enterKey => m_Keys[Key.Enter];
        public KeyControl numpadEnterKey => m_Keys[Key.NumpadEnter];
        public KeyControl escapeKey => m_Keys[Key.Escape];
        public KeyControl backspaceKey => m_Keys[Key.Backspace];
        public KeyControl upArrowKey => m_Keys[Key.UpArrow];
        public KeyControl downArrowKey => m_Keys[Key.DownArrow];
        public KeyControl leftArrowKey => m_Keys[Key.LeftArrow];
        public KeyControl rightArrowKey => m_Keys[Key.RightArrow];
        public KeyControl leftShiftKey => m_Keys[Key.LeftShift];
        public KeyControl rightShiftKey => m_Keys[Key.RightShift];
        public KeyControl leftAltKey => m_Keys[Key.LeftAlt];
        public KeyControl rightAltKey => m_Keys[Key.RightAlt];
        public KeyControl backquoteKey => m_Keys[Key.Backquote];
        public KeyControl aKey => m_Keys[Key.A];
        public KeyControl dKey => m_Keys[Key.D]; public KeyControl eKey => m_Keys[Key.E]; public KeyControl fKey => m_Keys[Key.F];
        public KeyControl qKey => m_Keys[Key.Q];
        public KeyControl sKey => m_Keys[Key.S]; public KeyControl tKey => m_Keys[Key.T];
        public KeyControl vKey => m_Keys[Key.V]; public KeyControl wKey => m_Keys[Key.W];
        public KeyControl f10Key => m_Keys[Key.F10];
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control { name = "position", m_Read = () => InputState.MousePosition };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta", m_Read = () => InputState.MouseDelta };
    }

    public class Mouse : Pointer
    {
        private static Mouse s_Current;
        public static Mouse current => s_Current ?? (s_Current = new Mouse { name = "Mouse" });
        public Mouse()
        {
            foreach (InputControl control in new InputControl[] { leftButton, rightButton, middleButton, forwardButton, backButton, scroll })
                control.device = this;
        }
        private static ButtonControl Button(int b, string n) => new ButtonControl { name = n, m_Held = () => InputState.Buttons[b], m_Down = () => InputState.ButtonsDown[b], m_Up = () => InputState.ButtonsUp[b] };
        public ButtonControl leftButton { get; } = Button(0, "leftButton");
        public ButtonControl rightButton { get; } = Button(1, "rightButton");
        public ButtonControl middleButton { get; } = Button(2, "middleButton");
        public ButtonControl forwardButton { get; } = new ButtonControl { name = "forwardButton" };
        public ButtonControl backButton { get; } = new ButtonControl { name = "backButton" };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll", m_Read = () => InputState.Scroll };
        public void WarpCursorPosition(Vector2 position) => InputState.Move(position.x, position.y);
    }

    /// <summary>No gamepad is attached to the Player.</summary>
    public class Gamepad : InputDevice
    {
    }

    /// <summary>No joystick is attached to the Player either.</summary>
    public class Joystick : InputDevice
    {
        public Vector2Control hatswitch { get; } = new Vector2Control();
    }

    public static class InputSystem
    {
        public static IReadOnlyList<InputDevice> devices => new InputDevice[] { Keyboard.current, Mouse.current };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal Func<float> m_Read = () => 0f;
        public override float ReadValue() => m_Read();
    }

    public class ButtonControl : AxisControl
    {
        internal Func<bool> m_Held = () => false, m_Down = () => false, m_Up = () => false;
        public ButtonControl() { m_Read = () => m_Held() ? 1f : 0f; }
        public bool isPressed => m_Held();
        public bool wasPressedThisFrame => m_Down();
        public bool wasReleasedThisFrame => m_Up();
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        internal KeyControl(Key key)
        {
            keyCode = key;
            name = key.ToString();
            m_Held = () => InputState.Held.Contains(key);
            m_Down = () => InputState.Down.Contains(key);
            m_Up = () => InputState.Up.Contains(key);
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Func<Vector2> m_Read = () => Vector2.zero;
        public override Vector2 ReadValue() => m_Read();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum InputUpdateType { None = 0, Dynamic = 1, Fixed = 2, BeforeRender = 4, Editor = 8, Manual = 16 }
}
