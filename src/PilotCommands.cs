using System.Collections.Generic;

public static class PilotCommands
{
    private static readonly List<(PilotCommand Command, int Arg)> s_pending = new List<(PilotCommand, int)>();

    public static void Issue(PilotCommand p_command, int p_arg)
    {
        // A replay is driven only by its recorded inputs, so local commands are dropped.
        if (Lockstep.Current == Lockstep.Mode.Replay) return;
        // In lockstep, commands wait for the step and are kept only for a local pilot, 32 at most.
        if (Lockstep.Active) { if (Lockstep.LocalSlot >= 0 && s_pending.Count < 32) s_pending.Add((p_command, p_arg)); return; }
        Combat.LocalMech?.RunCommand(p_command, p_arg);               // single player: straight away
        // Single player runs the command at once, and also queues it when the match driver sends
        // commands.
        if (NetMatchDriver.SendsCommands && s_pending.Count < 32) s_pending.Add((p_command, p_arg));
    }

    // Under net rules the setting is applied locally at once, and the
    // command is issued either way so it travels with the pilot's input.
    public static void SetAutoEject(bool p_on)
    {
        if (Combat.NetRules) Combat.AutoEject = p_on;
        Issue(PilotCommand.AutoEject, p_on ? 1 : 0);
    }

    public static List<(PilotCommand Command, int Arg)> Drain()
    {
        // Returns a copy and empties the queue.
        var d = new List<(PilotCommand, int)>(s_pending); s_pending.Clear(); return d;
    }

    public static void Clear() => s_pending.Clear();
}
