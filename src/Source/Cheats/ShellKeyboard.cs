using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using InputKey = UnityEngine.InputSystem.Key;

public static class ShellKeyboard
{
    static readonly Queue<int> keys = new Queue<int>();
    static Keyboard hooked;

    /// <summary>
    /// Backspace, Return and Escape use their ASCII control codes.
    /// </summary>
    public const int Backspace = 8;
    public const int Return = 13;
    public const int Escape = 27;
    public const int Tilde = 126;
    public const int NonCharacter = 256;
    public const int PageUp = 196;
    public const int PageDown = 197;
    public const int End = 195;
    public const int Home = 194;
    public const int Left = 201;
    public const int Up = 198;
    public const int Right = 200;
    public const int Down = 199;
    public const int Insert = 192;
    public const int Delete = 193;

    // The key taken from the queue by the last PollKey call: a character code
    // or one of the command key codes above, 0 when none was waiting.
    public static int Key { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Statics can outlive a play session when domain reload is off, so the handler is detached
        // from the old keyboard here; otherwise a second session would queue every character
        // twice.
        keys.Clear();
        if (hooked != null)
            hooked.onTextInput -= OnText;
        hooked = null;
        Key = 0;
    }

    // Queues this frame's keys. Characters arrive through text input and
    // command keys through the buttons.
    public static void Read()
    {
        Keyboard keyboard = CheatCodes.GameKeyboard;
        if (keyboard == null)
            return;
        // Follow a change of game keyboard, moving the text handler so only one device feeds the
        // queue.
        if (hooked != keyboard)
        {
            if (hooked != null)
                hooked.onTextInput -= OnText;
            keyboard.onTextInput += OnText;
            hooked = keyboard;
        }
        if (keyboard.backspaceKey.wasPressedThisFrame)
            keys.Enqueue(Backspace);
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            keys.Enqueue(Return);
        if (keyboard.escapeKey.wasPressedThisFrame)
            keys.Enqueue(Escape);
        // Modifiers are skipped so holding Shift for a capital letter does not also queue a
        // NonCharacter.
        foreach (KeyControl control in keyboard.allKeys)
            if (control != null && control.wasPressedThisFrame && !Typed(control) && !Modifier(control.keyCode))
                keys.Enqueue(Code(control.keyCode));
    }

    static int Code(InputKey key)
    {
        switch (key)
        {
        case InputKey.PageUp: return PageUp;
        case InputKey.PageDown: return PageDown;
        case InputKey.End: return End;
        case InputKey.Home: return Home;
        case InputKey.LeftArrow: return Left;
        case InputKey.UpArrow: return Up;
        case InputKey.RightArrow: return Right;
        case InputKey.DownArrow: return Down;
        case InputKey.Insert: return Insert;
        case InputKey.Delete: return Delete;
        // Every other command key collapses to NonCharacter, which reports a press without saying
        // which key.
        default: return NonCharacter;
        }
    }

    // Takes the next queued key into Key and returns 0 when there was none,
    // 3 for Escape and 1 for any other key.
    public static int PollKey()
    {
        Key = keys.Count > 0 ? keys.Dequeue() : 0;
        if (Key == 0)
            return 0;
        return Key == Escape ? 3 : 1;
    }

    public static void Flush()
    {
        keys.Clear();
        Key = 0;
    }

    static void OnText(char c)
    {
        // Control characters and DEL are dropped because Backspace, Return and Escape are already
        // queued from their buttons in Read.
        if (c < ' ' || c == (char)127 || CheatCodes.Entering)
            return;
        keys.Enqueue(c);
    }

    // A key counts as typed when it is one of the keys read directly above,
    // Space, or its label is a single printable glyph; those are not queued
    // again as command keys.
    static bool Typed(KeyControl control)
    {
        if (control.keyCode == InputKey.Backspace || control.keyCode == InputKey.Enter ||
            control.keyCode == InputKey.NumpadEnter || control.keyCode == InputKey.Escape)
            return true;
        // && binds tighter than ||, so Space counts as typed whatever its label is.
        return !string.IsNullOrEmpty(control.displayName) && control.displayName.Length == 1 &&
            control.displayName[0] >= ' ' || control.keyCode == InputKey.Space;
    }

    static bool Modifier(InputKey key)
    {
        return key == InputKey.LeftShift || key == InputKey.RightShift || key == InputKey.LeftCtrl ||
            key == InputKey.RightCtrl || key == InputKey.LeftAlt || key == InputKey.RightAlt ||
            key == InputKey.LeftMeta || key == InputKey.RightMeta || key == InputKey.CapsLock ||
            key == InputKey.NumLock;
    }
}
