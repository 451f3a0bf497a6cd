using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// The player's control bindings, by action: each action has two slots, each an Input System control path
/// ("&lt;Keyboard&gt;/t") with the modifier keys held with it. They are kept in controls.json in the SIM folder;
/// Current is what is in force, Clone gives a copy to edit and Save makes a copy the one in force.
/// </summary>
public static class ControlBindings
{
    private const int ModShift = 1;
    private const int ModCtrl = 2;
    private const int ModAlt = 4;

    private const int SlotCount = 2;

    /// <summary>Whether an action's controls give a position (an axis) or are pressed (a button).</summary>
    public enum Kind
    {
        Button,
        Axis,
    }

    /// <summary>A bindable action, by the id the bindings are kept under: the input sinks its controls drive
    /// (a leading '-' drives an axis the other way), the game key it raises (0 for none), and the controls it
    /// has until the player binds others.</summary>
    public sealed class Action
    {
        public string Id;
        public Kind Kind;
        public string[] Sinks = new string[0];
        public int GameKey;
        public Binding[] Defaults = new Binding[0];
    }

    [Serializable]
    public sealed class Binding
    {
        public string path = "";
        public int mods;

        public bool IsEmpty { get { return string.IsNullOrEmpty(path); } }
    }

    [Serializable]
    public sealed class ActionBindings
    {
        public string id;
        public Binding[] slots;
        public bool invert;
    }

    [Serializable]
    private sealed class Saved
    {
        public List<ActionBindings> actions = new List<ActionBindings>();
    }

    /// <summary>The actions the bindings are for: the voice keys, then the simulation's, each with the sinks
    /// InputMap has of its name, or the game key it raises.</summary>
    public static readonly Action[] Actions =
    {
        new Action { Id = "voice_talk" },
        new Action { Id = "voice_broadcast" },

        Axis("throttle_axis", "throttle"),
        Axis("turn_axis", "legs_pan_delta"),
        Axis("torso_pan_axis", "torso_pan"),
        Axis("torso_tilt_axis", "torso_tilt"),
        Axis("pilot_pan_axis", "pilot_pan"),
        Axis("pilot_tilt_axis", "pilot_tilt"),

        Button("throttle_plus", Key.W), Button("throttle_minus", Key.S), Button("throttle_set"),
        Button("legs_pan_minus", Key.A), Button("legs_pan_plus", Key.D),
        Button("torso_pan_minus", Key.LeftArrow), Button("torso_pan_plus", Key.RightArrow),
        Button("torso_tilt_plus", Key.UpArrow), Button("torso_tilt_minus", Key.DownArrow),
        new Action { Id = "torso_center", Sinks = new[] { "torso_pan_reset", "torso_tilt_reset" }, Defaults = new[] { Bind(Key.C, 0) } },
        Button("jumpjet_enabled", Key.J),
        Button("jumpjet_fire_left"), Button("jumpjet_fire_right"), Button("jumpjet_fire_forward"), Button("jumpjet_fire_backward"),

        Button("weapon_fire", Key.Enter), Button("weapon_cycle", Key.Backspace), Button("weapon_fire_group"),
        Button("weapon_fire_group_1", Key.Digit1), Button("weapon_fire_group_2", Key.Digit2), Button("weapon_fire_group_3", Key.Digit3),
        Button("weapon_fire_group_4", Key.Digit4), Button("weapon_fire_group_5", Key.Digit5),
        Button("weapon_cycle_group", Key.G), Button("toggle_group_fire", Key.G, ModShift), Button("weapon_fire_all", Key.Enter, ModShift),

        Button("advance_nav", Key.N), Button("previous_nav", Key.N, ModShift), Button("reset_nav", Key.N, ModCtrl),
        Button("advance_target", Key.T), Button("previous_target", Key.T, ModShift), Button("reset_target", Key.T, ModCtrl),
        Button("target_reticle", Key.R), Button("target_friendly", Key.Y), Button("nearest_enemy", Key.E),
        Button("target_last_shot", Key.Q), Button("inspect_target", Key.I),
        Button("advance_gamepiece", Key.Period), Button("previous_gamepiece", Key.Comma), Button("reset_gamepiece", Key.Slash),
        Button("advance_gamething", Key.K), Button("previous_gamething", Key.K, ModShift), Button("reset_gamething", Key.K, ModCtrl),
        Button("self_destruct", Key.D, ModCtrl), Button("autopilot", Key.A, ModCtrl),

        Button("pilot_tilt_plus", Key.Numpad8), Button("pilot_tilt_minus", Key.Numpad2), Button("pilot_tilt_reset", Key.Numpad5),
        Button("pilot_pan_plus", Key.Numpad6), Button("pilot_pan_minus", Key.Numpad4), Button("pilot_pan_reset", Key.Numpad5),
        Button("glance_left", Key.Z), Button("glance_right", Key.X), Button("glance_up"), Button("glance_down"),
        Button("eyepoint_tilt_plus"), Button("eyepoint_tilt_minus"), Button("eyepoint_tilt_reset"),
        Button("eyepoint_pan_plus"), Button("eyepoint_pan_minus"), Button("eyepoint_pan_reset"),
        Button("eyepoint_slide_plus"), Button("eyepoint_slide_minus"),
        Button("track_distance_plus", Key.PageDown), Button("track_distance_minus", Key.PageUp),
        Button("track_height_plus", Key.Home), Button("track_height_minus", Key.End),
        Button("zoom_factor_plus", Key.Equals), Button("zoom_factor_minus", Key.Minus), Button("zoom_factor_reset"),

        Button("menu_enter", Key.Enter), Button("menu_abort", Key.Escape), Button("menu_item_reset"), Button("menu_value_reset"),
        Axis("menu_item_axis", "menu_item"), Axis("menu_value_axis", "menu_value"),

        Game("power", GameKeys.Power, Key.P), Game("override_shutdown", GameKeys.OverrideShutdown, Key.O),
        Game("eject", GameKeys.Eject, Key.E, ModCtrl), Game("masc", GameKeys.Masc, Key.M),
        Game("jettison_ammo", GameKeys.Jettison, Key.J, ModCtrl), Game("punch_in_heading", GameKeys.PunchInAutoHeading, Key.H),
        Game("feet_to_torso", GameKeys.FeetToTorso, Key.C, ModShift), Game("ams", GameKeys.Ams, Key.M, ModShift),
        Game("auto_eject", GameKeys.AutoEject, Key.E, ModShift),
        Game("weapon_group_1", GameKeys.WeaponGroup, Key.Digit1, ModShift), Game("weapon_group_2", GameKeys.WeaponGroup + 1, Key.Digit2, ModShift),
        Game("weapon_group_3", GameKeys.WeaponGroup + 2, Key.Digit3, ModShift), Game("weapon_group_4", GameKeys.WeaponGroup + 3, Key.Digit4, ModShift),
        Game("weapon_group_5", GameKeys.WeaponGroup + 4, Key.Digit5, ModShift),
        Game("cockpit_view", GameKeys.CockpitView, Key.F1), Game("track_view", GameKeys.TrackView, Key.F2),
        Game("free_eye_view", GameKeys.FreeEyeView, Key.F3), Game("drop_view", GameKeys.DropView, Key.F4),
        Game("satellite_view", GameKeys.SatelliteView, Key.F5), Game("ordinance_view", GameKeys.OrdinanceView, Key.F6),
        Game("next_player", GameKeys.NextPlayer, Key.F7), Game("previous_player", GameKeys.PreviousPlayer, Key.F7, ModShift),
        Game("own_player", GameKeys.OwnPlayer, Key.F8),
        Game("systems_status", GameKeys.SystemsStatus, Key.F9), Game("command_computer", GameKeys.CommandComputer, Key.F10),
    };

    private static Action Axis(string p_id, string p_sink)
    {
        return new Action { Id = p_id, Kind = Kind.Axis, Sinks = new[] { p_sink } };
    }

    /// <summary>A button driving the sink of its own name, on the key given (none when Key.None).</summary>
    private static Action Button(string p_id, Key p_key = Key.None, int p_mods = 0)
    {
        return new Action { Id = p_id, Sinks = new[] { p_id }, Defaults = p_key == Key.None ? new Binding[0] : new[] { Bind(p_key, p_mods) } };
    }

    private static Action Game(string p_id, int p_gameKey, Key p_key, int p_mods = 0)
    {
        return new Action { Id = p_id, GameKey = p_gameKey, Defaults = new[] { Bind(p_key, p_mods) } };
    }

    private static Binding Bind(Key p_key, int p_mods)
    {
        return new Binding { path = KeyPath(p_key), mods = p_mods };
    }

    private static Dictionary<string, ActionBindings> current;

    private static string FilePath { get { return GameFiles.SimFile("controls.json"); } }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        current = null;
    }

    /// <summary>The bindings in force: controls.json's, an action without any there having its default controls.</summary>
    public static Dictionary<string, ActionBindings> Current
    {
        get
        {
            if (current == null)
            {
                current = new Dictionary<string, ActionBindings>();
                foreach (ActionBindings bindings in Load())
                {
                    if (!string.IsNullOrEmpty(bindings.id))
                    {
                        current[bindings.id] = Complete(bindings);
                    }
                }
                foreach (Action action in Actions)
                {
                    if (!current.ContainsKey(action.Id))
                    {
                        current[action.Id] = Complete(new ActionBindings { id = action.Id, slots = Clone(action.Defaults) });
                    }
                }
            }
            return current;
        }
    }

    private static List<ActionBindings> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                Saved saved = JsonUtility.FromJson<Saved>(File.ReadAllText(FilePath));
                if (saved != null && saved.actions != null)
                {
                    return saved.actions;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            Debug.LogWarning("ControlBindings: " + FilePath + " could not be read: " + e.Message);
        }
        return new List<ActionBindings>();
    }

    /// <summary>Writes the bindings to controls.json and puts them in force.</summary>
    public static void Save(Dictionary<string, ActionBindings> bindings)
    {
        current = Clone(bindings);
        Saved saved = new Saved();
        saved.actions.AddRange(current.Values);
        try
        {
            File.WriteAllText(FilePath, JsonUtility.ToJson(saved, true));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("ControlBindings: " + FilePath + " could not be written: " + e.Message);
        }
    }

    /// <summary>A deep copy: editing it leaves the original as it was.</summary>
    public static Dictionary<string, ActionBindings> Clone(Dictionary<string, ActionBindings> bindings)
    {
        Dictionary<string, ActionBindings> copy = new Dictionary<string, ActionBindings>();
        foreach (KeyValuePair<string, ActionBindings> pair in bindings)
        {
            copy[pair.Key] = new ActionBindings { id = pair.Value.id, slots = Clone(pair.Value.slots), invert = pair.Value.invert };
        }
        return copy;
    }

    private static Binding[] Clone(Binding[] p_slots)
    {
        Binding[] copy = new Binding[p_slots.Length];
        for (int i = 0; i < copy.Length; i++)
        {
            Binding from = p_slots[i];
            copy[i] = new Binding { path = from != null ? from.path : "", mods = from != null ? from.mods : 0 };
        }
        return copy;
    }

    /// <summary>An action's bindings in the set, added with empty slots when the set has none.</summary>
    public static ActionBindings Get(Dictionary<string, ActionBindings> bindings, Action action)
    {
        if (!bindings.TryGetValue(action.Id, out ActionBindings found))
        {
            found = Complete(new ActionBindings { id = action.Id });
            bindings[action.Id] = found;
        }
        return found;
    }

    private static ActionBindings Complete(ActionBindings bindings)
    {
        Binding[] slots = new Binding[SlotCount];
        for (int i = 0; i < SlotCount; i++)
        {
            slots[i] = bindings.slots != null && i < bindings.slots.Length && bindings.slots[i] != null ? bindings.slots[i] : new Binding();
        }
        bindings.slots = slots;
        return bindings;
    }

    /// <summary>A key's control path.</summary>
    public static string KeyPath(Key key)
    {
        string name = key.ToString();
        if (key >= Key.Digit0 && key <= Key.Digit9)
        {
            name = name.Substring(5);
        }
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>The control a path names on the devices attached: a keyboard key or a mouse button; null for
    /// any other path (the mouse's position and wheel are read by InputMap itself).</summary>
    public static InputControl Resolve(string p_path)
    {
        int slash = p_path.IndexOf('/');
        if (slash < 0)
        {
            return null;
        }
        string device = p_path.Substring(0, slash);
        string control = p_path.Substring(slash + 1);
        if (device == "<Keyboard>" && Keyboard.current != null)
        {
            string name = control.Length > 0 && char.IsDigit(control[0]) ? "Digit" + control : control;
            return Enum.TryParse(name, true, out Key key) && key != Key.None ? Keyboard.current[key] : null;
        }
        if (device == "<Mouse>" && Mouse.current != null)
        {
            switch (control)
            {
                case "leftButton": return Mouse.current.leftButton;
                case "rightButton": return Mouse.current.rightButton;
                case "middleButton": return Mouse.current.middleButton;
            }
        }
        return null;
    }

    /// <summary>The modifier keys held now, as a binding's mods.</summary>
    public static int ModsHeld()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return 0;
        }
        return (keyboard.shiftKey.isPressed ? ModShift : 0) | (keyboard.ctrlKey.isPressed ? ModCtrl : 0)
            | (keyboard.altKey.isPressed ? ModAlt : 0);
    }

    /// <summary>The modifier a control is itself (a shift, ctrl or alt key), so that holding it does not
    /// count as a modifier held with it.</summary>
    public static int ModOfControl(InputControl p_control)
    {
        if (!(p_control is KeyControl key))
        {
            return 0;
        }
        switch (key.keyCode)
        {
            case Key.LeftShift:
            case Key.RightShift:
                return ModShift;
            case Key.LeftCtrl:
            case Key.RightCtrl:
                return ModCtrl;
            case Key.LeftAlt:
            case Key.RightAlt:
                return ModAlt;
            default:
                return 0;
        }
    }

    /// <summary>The mouse wheel's turn this frame: above zero up, below zero down.</summary>
    public static float WheelThisFrame()
    {
        return Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
    }

    /// <summary>A binding as the settings show it: its modifiers and the control's name; empty when unbound.</summary>
    public static string Describe(Binding binding)
    {
        if (binding == null || string.IsNullOrEmpty(binding.path))
        {
            return "";
        }
        string control = binding.path.Substring(binding.path.LastIndexOf('/') + 1);
        control = char.ToUpperInvariant(control[0]) + control.Substring(1);
        return ((binding.mods & ModCtrl) != 0 ? "Ctrl+" : "") + ((binding.mods & ModAlt) != 0 ? "Alt+" : "")
            + ((binding.mods & ModShift) != 0 ? "Shift+" : "") + control;
    }
}
