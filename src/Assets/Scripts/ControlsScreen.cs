using System;
using System.Collections.Generic;

/// <summary>
/// The cockpit controls screen of Mercenaries' window menu (MercsMenu.CockpitControls): a row for each action
/// ControlBindings holds, showing the key in its first slot; "&lt;" clears it, "&gt;" takes the next key pressed.
/// OK saves the bindings where ControlBindings keeps them and puts them in force, Cancel drops the changes; either
/// way the menu's command is enabled again.
/// </summary>
public static class ControlsScreen
{
    private const int IdCancel = 2;
    private const int ValueBase = 100;
    private const int ClearBase = 1000;
    private const int BindBase = 2000;
    private const float RowHeight = 15;

    public static void Open(ShellMain shell)
    {
        ControlBindings.Action[] actions = ControlBindings.Actions;
        Dictionary<string, ControlBindings.ActionBindings> keys = ControlBindings.Clone(ControlBindings.Current);
        VoiceDialog.KeyCatcher catcher = VoiceDialog.KeyCatcher.Create();
        // At most ten rows show at once; the others scroll.
        float view = Math.Min(actions.Length, 10) * RowHeight;
        ShellDialog.Template box = new ShellDialog.Template { caption = "COCKPIT CONTROLS", x = 100, y = 40, width = 220, height = view + 36 }
            .BeginScroll(8, view);
        for (int row = 0; row < actions.Length; row++)
        {
            float top = row * RowHeight;
            box.Text(-1, actions[row].Id, 10, top + 2, 90, 10)
                .Text(ValueBase + row, "", 104, top + 2, 64, 10)
                .Button(ClearBase + row, "<", 172, top, 16, 12)
                .Button(BindBase + row, ">", 192, top, 16, 12);
        }
        box.EndScroll()
            .Button(ShellDialog.IdOk, "OK", 52, view + 16, 50, 14, true)
            .Button(IdCancel, "&Cancel", 118, view + 16, 50, 14);

        ShellDialog.Open(
            box,
            dialog =>
            {
                for (int row = 0; row < actions.Length; row++) Show(dialog, keys, actions, row);
                catcher.Caught = (row, path) =>
                {
                    if (path != null) Bind(keys, actions[row], path);
                    Show(dialog, keys, actions, row);
                };
            },
            (dialog, id) =>
            {
                if (id == ShellDialog.IdOk)
                {
                    ControlBindings.Save(keys);
                    dialog.End(0);
                }
                else if (id == IdCancel)
                {
                    dialog.End(1);
                }
                else if (id >= BindBase && id < BindBase + actions.Length)
                {
                    catcher.Wait(id - BindBase);
                    dialog.SetText(ValueBase + id - BindBase, "Press a key...");
                }
                else if (id >= ClearBase && id < ClearBase + actions.Length)
                {
                    Bind(keys, actions[id - ClearBase], "");
                    Show(dialog, keys, actions, id - ClearBase);
                }
                return true;
            },
            result =>
            {
                catcher.Close();
                shell.MenuDialogOpen = false;
                if (shell.WindowMenu != null) shell.WindowMenu.SetEnabled(MercsMenu.CockpitControls, true);
            });
    }

    /// <summary>The action's first slot takes the control, without modifiers; an empty path unbinds it.</summary>
    private static void Bind(Dictionary<string, ControlBindings.ActionBindings> keys, ControlBindings.Action action, string path)
    {
        ControlBindings.Binding slot = ControlBindings.Get(keys, action).slots[0];
        slot.path = path;
        slot.mods = 0;
    }

    private static void Show(ShellDialog dialog, Dictionary<string, ControlBindings.ActionBindings> keys, ControlBindings.Action[] actions, int row)
    {
        string key = ControlBindings.Describe(ControlBindings.Get(keys, actions[row]).slots[0]);
        dialog.SetText(ValueBase + row, key.Length > 0 ? key : "None");
    }
}
