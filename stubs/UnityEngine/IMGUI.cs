// Stand-in for Unity's immediate-mode GUI, written from the game's calls: GUI, GUILayout, GUIStyle, GUISkin,
// GUIUtility, Event, TextEditor, and the Cursor. Each frame, after LateUpdate, OnGUI runs once for every event the
// Player's input makes that frame (mouse down and up, typed characters and key presses, key releases, drags,
// scrolling; each after a Layout pass), then for Layout and Repaint, with Event.current set, as Unity does. Nothing
// is drawn. A GUI.Button with its own rect is pressed by a click inside it (down and up in it), and a GUI.TextField
// or TextArea takes typed characters and Backspace while it has the keyboard (clicked into, or given it by
// FocusControl). GUILayout places its controls in plain rows (see GUILayout), so they are clicked the same way.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    /// <summary>The Player draws no cursor: the state is kept and given back.</summary>
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        internal static void Reset() { visible = true; lockState = CursorLockMode.None; }
    }

    /// <summary>A GUI event; mousePosition is in GUI space (pixels from the top-left).</summary>
    public sealed class Event
    {
        public Event() { }
        public Event(Event other)
        {
            type = other.type; mousePosition = other.mousePosition; delta = other.delta; button = other.button;
            keyCode = other.keyCode; character = other.character;
        }

        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; fixedHeight = other.fixedHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); focused = other.focused.Copy();
        }

        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        /// <summary>A style of the built-in skin.</summary>
        internal static GUIStyle Builtin(TextAnchor alignment, bool wordWrap)
        {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle s = new GUIStyle { alignment = alignment, wordWrap = wordWrap, richText = true };
            s.normal.textColor = s.hover.textColor = s.focused.textColor = text;
            return s;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = GUIStyle.Builtin(TextAnchor.UpperLeft, true);
        public GUIStyle box { get; set; } = GUIStyle.Builtin(TextAnchor.UpperCenter, false);
        public GUIStyle button { get; set; } = GUIStyle.Builtin(TextAnchor.MiddleCenter, false);
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_Kind;
        internal readonly float m_Value;
        internal GUILayoutOption(string kind, float value) { m_Kind = kind; m_Value = value; }
    }

    /// <summary>The state of a text field with the keyboard.</summary>
    public class TextEditor
    {
        internal int m_Cursor;
        public string text { get; set; } = "";
        /// <summary>Puts the caret after the last character.</summary>
        public void MoveTextEnd() { m_Cursor = text?.Length ?? 0; }
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> s_States = new Dictionary<(Type, int), object>();

        /// <summary>The control with the keyboard; 0 for none.</summary>
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";

        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_States.TryGetValue((t, controlID), out object state))
                s_States[(t, controlID)] = state = Activator.CreateInstance(t);
            return state;
        }

        internal static void Reset()
        {
            s_States.Clear();
            keyboardControl = 0;
            systemCopyBuffer = "";
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_Skin;
        private static string s_NextName;
        private static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
        private static Rect? s_Pressed;

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin
        {
            get => s_Skin ?? (s_Skin = new GUISkin { name = "GameSkin" });
            set => s_Skin = value;
        }

        /// <summary>What each OnGUI pass starts from, as Unity resets it.</summary>
        internal static void BeginPass()
        {
            color = Color.white;
            s_NextName = null;
        }

        internal static void Reset()
        {
            s_Skin = null;
            s_Names.Clear();
            s_Pressed = null;
            BeginPass();
        }

        internal static int ControlId(string identity)
        {
            // FNV-1a: the same id for the same control in every pass.
            uint h = 2166136261;
            foreach (char c in identity) { h ^= c; h *= 16777619; }
            return (int)(h | 1);
        }

        private static string TakeName()
        {
            string name = s_NextName;
            s_NextName = null;
            return name;
        }

        public static void SetNextControlName(string name) => s_NextName = name;
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; return; }
            int id = ControlId(name);
            s_Names[id] = name;
            GUIUtility.keyboardControl = id;
        }
        public static string GetNameOfFocusedControl() =>
            s_Names.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";

        public static void Label(Rect position, string text) => TakeName();
        public static void Label(Rect position, string text, GUIStyle style) => TakeName();
        public static void Box(Rect position, string text) => TakeName();
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow() { }

        /// <summary>True on the release of a left click that went down and up inside the rect.</summary>
        public static bool Button(Rect position, string text)
        {
            TakeName();
            Event e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                s_Pressed = position;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && s_Pressed == position)
            {
                s_Pressed = null;
                e.Use();
                return position.Contains(e.mousePosition);
            }
            return false;
        }

        public static string TextField(Rect position, string text) => EditText(position, text, false);
        public static string TextArea(Rect position, string text, GUIStyle style) => EditText(position, text, true);

        /// <summary>A click inside gives the field the keyboard; with it, typed characters are added at the end and
        /// Backspace takes the last one off.</summary>
        private static string EditText(Rect position, string text, bool multiline)
        {
            text = text ?? "";
            string name = TakeName();
            int id = ControlId(name ?? "field " + position);
            if (name != null) s_Names[id] = name;
            Event e = Event.current;
            if (e == null) return text;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && (multiline || e.character != '\n') && (e.character >= ' ' || e.character == '\n'))
                {
                    text += e.character;
                    e.Use();
                }
                TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
                editor.text = text;
                editor.MoveTextEnd();
            }
            return text;
        }

        // ---- the frame: OnGUI for each event --------------------------------------------------------------

        private static Dictionary<Key, KeyCode> s_KeyCodes;

        private static KeyCode ToKeyCode(Key key)
        {
            if (s_KeyCodes == null)
            {
                s_KeyCodes = new Dictionary<Key, KeyCode>();
                foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
                {
                    Key k = Input.ToKey(code);
                    if (k != Key.None && !s_KeyCodes.ContainsKey(k)) s_KeyCodes[k] = code;
                }
            }
            return s_KeyCodes.TryGetValue(key, out KeyCode c) ? c : KeyCode.None;
        }

        /// <summary>The events the Player's input made this frame, in GUI space.</summary>
        private static List<Event> InputEvents()
        {
            var events = new List<Event>();
            Vector2 mouse = new Vector2(InputState.MousePosition.x, Screen.height - InputState.MousePosition.y);
            Event Make(EventType type) => new Event { type = type, mousePosition = mouse };

            for (int b = 0; b < 3; b++)
                if (InputState.ButtonsDown[b]) { Event e = Make(EventType.MouseDown); e.button = b; events.Add(e); }
            foreach (char c in InputState.Typed) { Event e = Make(EventType.KeyDown); e.character = c; events.Add(e); }
            foreach (Key k in InputState.Down.OrderBy(k => k)) { Event e = Make(EventType.KeyDown); e.keyCode = ToKeyCode(k); events.Add(e); }
            for (int b = 0; b < 3; b++)
                if (InputState.ButtonsUp[b]) { Event e = Make(EventType.MouseUp); e.button = b; events.Add(e); }
            foreach (Key k in InputState.Up.OrderBy(k => k)) { Event e = Make(EventType.KeyUp); e.keyCode = ToKeyCode(k); events.Add(e); }
            Vector2 d = InputState.MouseDelta;
            if (d != Vector2.zero)
            {
                int held = Array.IndexOf(InputState.Buttons, true);
                Event e = Make(held >= 0 ? EventType.MouseDrag : EventType.MouseMove);
                e.delta = new Vector2(d.x, -d.y);
                e.button = Math.Max(held, 0);
                events.Add(e);
            }
            if (InputState.Scroll != Vector2.zero)
            {
                // A wheel notch (120) is three lines, down positive.
                Event e = Make(EventType.ScrollWheel);
                e.delta = new Vector2(InputState.Scroll.x, -InputState.Scroll.y) / 40f;
                events.Add(e);
            }
            return events;
        }

        private static void Pass(Event e)
        {
            Event.current = e;
            BeginPass();
            GUILayout.BeginPass(e);
            Engine.CallOnGUI();
            Event.current = null;
        }

        /// <summary>OnGUI for each of the frame's input events, then for Layout and Repaint.</summary>
        internal static void Frame()
        {
            foreach (Event e in InputEvents())
            {
                EventType type = e.type;
                Pass(new Event(e) { type = EventType.Layout });
                Pass(e);
                // A click that no control took takes the keyboard away, as in Unity.
                if (type == EventType.MouseDown && e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
                if (type == EventType.MouseUp) s_Pressed = null;
            }
            Vector2 mouse = new Vector2(InputState.MousePosition.x, Screen.height - InputState.MousePosition.y);
            Pass(new Event { type = EventType.Layout, mousePosition = mouse });
            Pass(new Event { type = EventType.Repaint, mousePosition = mouse });
        }

#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            Engine.GUIFrame = Frame;
            Engine.Resetting += () => { Reset(); GUIUtility.Reset(); Cursor.Reset(); GUILayout.Reset(); };
        }
#pragma warning restore CA2255
    }

    /// <summary>Automatic layout, as Unity's Layout pass measures and the pass after it places: controls stand in rows
    /// of 20 pixels with 2 between, across their area (the screen, a BeginArea rect or a window); in a horizontal group
    /// they stand side by side, a control with a Width option that wide and the others sharing what is left equally.
    /// Buttons, toggles and toolbars are pressed by a click as GUI.Button is, text fields take typing as GUI.TextField
    /// does; sliders are not dragged.</summary>
    public static class GUILayout
    {
        private const float Row = 20f, Spacing = 2f;

        private sealed class Group
        {
            public Rect rect;
            public bool horizontal;
            public float x, y;
            public int index, flexible, count;
            public float fixedWidth;
        }

        private static readonly Stack<Group> s_Groups = new Stack<Group>();
        private static readonly List<Group> s_Measured = new List<Group>(), s_Measuring = new List<Group>();
        private static int s_Horizontals;

        /// <summary>Each pass starts at the screen's top left; a Layout pass measures the horizontal groups, and the passes
        /// after it place by what it measured.</summary>
        internal static void BeginPass(Event e)
        {
            if (e.type == EventType.Layout)
            {
                s_Measuring.Clear();
            }
            else if (s_Measuring.Count > 0)
            {
                s_Measured.Clear();
                s_Measured.AddRange(s_Measuring);
            }
            s_Groups.Clear();
            s_Horizontals = 0;
        }

        internal static void Reset()
        {
            s_Measured.Clear();
            s_Measuring.Clear();
            s_Groups.Clear();
        }

        private static Group Current => s_Groups.Count > 0 ? s_Groups.Peek() : Push(new Rect(0, 0, Screen.width, Screen.height), false);

        private static Group Push(Rect rect, bool horizontal)
        {
            var group = new Group { rect = rect, horizontal = horizontal, x = rect.x, y = rect.y };
            if (horizontal)
            {
                group.index = s_Horizontals++;
                if (Event.current != null && Event.current.type == EventType.Layout) s_Measuring.Add(group);
            }
            s_Groups.Push(group);
            return group;
        }

        /// <summary>The next control's rect in the group it stands in.</summary>
        private static Rect Next(GUILayoutOption[] options)
        {
            Group group = Current;
            float? width = null;
            foreach (GUILayoutOption option in options ?? new GUILayoutOption[0])
                if (option.m_Kind == "width") width = option.m_Value;
            if (!group.horizontal)
            {
                var rect = new Rect(group.rect.x, group.y, width ?? group.rect.width, Row);
                group.y += Row + Spacing;
                return rect;
            }
            if (width == null) group.flexible++;
            else group.fixedWidth += width.Value;
            Group measured = group.index < s_Measured.Count ? s_Measured[group.index] : null;
            float share = measured == null || measured.flexible == 0 ? Row
                : (group.rect.width - measured.fixedWidth - Spacing * (measured.count - 1)) / measured.flexible;
            var placed = new Rect(group.x, group.rect.y, width ?? share, Row);
            group.x += placed.width + Spacing;
            group.count++;
            return placed;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);

        public static void BeginArea(Rect screenRect, GUIStyle style) => Push(screenRect, false);
        public static void EndArea() { if (s_Groups.Count > 0) s_Groups.Pop(); }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            Group parent = Current;
            Push(new Rect(parent.rect.x, parent.y, parent.rect.width, Row), true);
        }

        public static void EndHorizontal()
        {
            if (s_Groups.Count > 0) s_Groups.Pop();
            Current.y += Row + Spacing;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options) => Next(options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Next(options);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(options), text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Button(Next(options), text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text, options);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            Rect bar = Next(options);
            float width = bar.width / Math.Max(texts.Length, 1);
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Button(new Rect(bar.x + i * width, bar.y, width, bar.height), texts[i])) selected = i;
            return selected;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Next(options);
            return value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(Next(options), text);

        /// <summary>Runs the window's function for its contents, laid out in the window's rect, and gives the rect back.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Push(screenRect, false);
            func?.Invoke(id);
            EndArea();
            return screenRect;
        }
    }
}
