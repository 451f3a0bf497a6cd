using UnityEngine;

/// <summary>
/// An in-game knob panel for tuning the water caustics: the values are applied every frame,
/// and the context menu saves, reloads or resets the current edition's caustics file.
/// </summary>
public sealed class CausticsTuner : MonoBehaviour
{
    [Tooltip("The edition whose look is being edited: the loaded map's. Each edition saves to its own file.")]
    [SerializeField] private string editing;

    [SerializeField] private CausticsConfig.Settings look = new CausticsConfig.Settings();

    private GameEdition? shown;

    private void Update()
    {
        // Track the game's edition live: when it changes, the panel switches to that
        // edition's look.
        var edition = CausticsConfig.Edition;
        // shown starts null, so the first frame always loads. The clone gives the panel its own
        // Settings, which then becomes Current itself every frame, so inspector edits, Reload and
        // Reset take effect with no further step.
        if (shown != edition)
        {
            shown = edition;
            editing = edition.ToString();
            look = CausticsConfig.Current.Clone();
        }
        CausticsConfig.Current = look;
    }

    [ContextMenu("Save to this edition's caustics file")]
    private void Save()
    {
        CausticsConfig.Save(look);
        Debug.Log("CausticsTuner: saved " + CausticsConfig.FilePath);
    }

    [ContextMenu("Reload this edition's caustics file")]
    private void Reload()
    {
        look = CausticsConfig.Load() ?? new CausticsConfig.Settings();
    }

    [ContextMenu("Reset to defaults")]
    private void ResetLook()
    {
        look = new CausticsConfig.Settings();
    }
}
