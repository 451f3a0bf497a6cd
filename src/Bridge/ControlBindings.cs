using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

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

    /// <summary>A bindable action, by the id the bindings are kept under.</summary>
    public sealed class Action
    {
        public string Id;
    }

    [Serializable]
    public sealed class Binding
    {
        public string path = "";
        public int mods;
    }

    [Serializable]
    public sealed class ActionBindings
    {
        public string id;
        public Binding[] slots;
    }

    [Serializable]
    private sealed class Saved
    {
        public List<ActionBindings> actions = new List<ActionBindings>();
    }

    /// <summary>The actions the bindings are for.</summary>
    public static readonly Action[] Actions =
    {
        new Action { Id = "voice_talk" },
        new Action { Id = "voice_broadcast" },
    };

    private static Dictionary<string, ActionBindings> current;

    private static string FilePath { get { return GameFiles.SimFile("controls.json"); } }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        current = null;
    }

    /// <summary>The bindings in force: controls.json's, an action without any there having empty slots.</summary>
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
            ActionBindings slots = new ActionBindings { id = pair.Value.id, slots = new Binding[pair.Value.slots.Length] };
            for (int i = 0; i < slots.slots.Length; i++)
            {
                Binding from = pair.Value.slots[i];
                slots.slots[i] = new Binding { path = from != null ? from.path : "", mods = from != null ? from.mods : 0 };
            }
            copy[pair.Key] = slots;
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
