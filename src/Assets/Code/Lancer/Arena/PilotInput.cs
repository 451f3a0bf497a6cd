using System.Collections.Generic;

/// <summary>
/// Everything one pilot did during one sim tick: the steering axes, every button, and any gameplay
/// commands fired that tick. Built either from the local keyboard/mouse or from a remote player's
/// network packet — driving the mech from one of these is identical either way.
/// </summary>
public sealed class PilotInput
{
    /// <summary>
    /// One slot per entry of Axes, in that order, which is also the order they travel on the wire.
    /// </summary>
    public readonly int[] AxisValues = new int[Axes.Length];
    public readonly List<(PilotCommand Command, int Arg)> Commands = new();
    public ulong ButtonBits; // bit i pressed; see Buttons. Bit 63 is voice, the rest are below.

    /// <summary>The same axes and buttons, but none of the discrete gameplay commands.</summary>
    public PilotInput WithoutCommands()
    {
        // The Commands list is not copied, so the copy starts with no commands.
        var copy = new PilotInput { ButtonBits = ButtonBits };
        System.Array.Copy(AxisValues, copy.AxisValues, AxisValues.Length);
        return copy;
    }

    /// <summary>
    /// Button bits follow the order of Buttons, so inserting an entry mid-list moves every later
    /// bit on both ends of the wire; its 39 entries use bits 0 to 38, which must stay below this
    /// bit.
    /// </summary>
    private const int VoiceBit = 63;

    // The steering axes, named the way PlayerSteering names them.
    private static readonly string[] Axes =
        { "torso_tilt", "torso_pan", "throttle", "legs_pan_delta" };

    // The buttons worth carrying. Plain booleans, pressed or not.
    private static readonly string[] Buttons =
    {
        "jumpjet_enabled", "jumpjet_fire_left", "jumpjet_fire_right",
        "jumpjet_fire_forward", "jumpjet_fire_backward",
        "weapon_fire", "weapon_cycle",
        "weapon_fire_group", "weapon_fire_group_1", "weapon_fire_group_2",
        "weapon_fire_group_3", "weapon_cycle_group", "toggle_group_fire", "weapon_fire_all",
        "legs_pan_minus", "legs_pan_plus",
        "advance_nav", "previous_nav", "reset_nav",
        "advance_target", "previous_target", "reset_target",
        "target_reticle", "target_friendly", "nearest_enemy", "target_last_shot", "inspect_target",
        "advance_gamepiece", "previous_gamepiece", "reset_gamepiece",
        "advance_gamething", "previous_gamething", "reset_gamething",
        "self_destruct", "autopilot", "next_objective", "reverse",
        "weapon_fire_group_4", "weapon_fire_group_5",
    };

    public static PilotInput Capture(MechPilot mech) => Capture(mech, take: true);

    /// <summary>Holds the captured torso pan within the mech's twist limit and publishes the
    /// clamped value back to the input map.</summary>
    private static void ClampTorsoAim(MechPilot mech, PilotInput captured)
    {
        int limit = mech.MaxTorsoTwist;
        int raw = captured.AxisValues[1];
        // With a limit of 300, a raw pan of 450 becomes 300 and -450 becomes -300.
        int clamped = System.Math.Max(-limit, System.Math.Min(limit, raw));
        // An aim already within the limit is left alone and nothing is published back.
        if (clamped == raw) return;
        captured.AxisValues[1] = clamped;
        InputMap.Set("torso_pan", clamped);
        InputMap.Set("torso_pan_set", 1);
    }

    public static PilotInput Capture(MechPilot mech, bool take)
    {
        var p = new PilotInput();
        // The shared local steering is created on first use.
        var steering = PlayerSteering.Local ??= new PlayerSteering(true);
        for (int i = 0; i < Axes.Length; i++)
            p.AxisValues[i] = steering[Axes[i]];

        // A torso that cannot twist freely is held to its limit.
        if (mech != null && mech.MaxTorsoTwist > 0 && !mech.FreeTorsoTwist)
            ClampTorsoAim(mech, p);

        for (int i = 0; i < Buttons.Length; i++)
        {
            if (steering[Buttons[i]] != 0) p.ButtonBits |= 1UL << i;

            // Taking consumes momentary buttons; reverse, and anything the input map holds,
            // stay set.
            if (take && Buttons[i] != "reverse" && !InputMap.Has(Buttons[i]))
                steering[Buttons[i]] = 0;
        }

        if (VoiceBus.Transmitting) p.ButtonBits |= 1UL << VoiceBit;

        p.Commands.AddRange(PilotCommands.Drain());
        return p;
    }

    /// <summary>Just the steering axes and buttons, ignoring any queued commands.</summary>
    public static PilotInput Of(PlayerSteering steering)
    {
        // Unlike Capture, this clamps nothing, consumes nothing and never sets the voice bit.
        var p = new PilotInput();
        for (int i = 0; i < Axes.Length; i++)
            p.AxisValues[i] = steering[Axes[i]];

        for (int i = 0; i < Buttons.Length; i++)
            if (steering[Buttons[i]] != 0) p.ButtonBits |= 1UL << i;

        return p;
    }

    /// <summary>Feeds this into MechPilot the same way the player does a Capture: steering values plus commands.</summary>
    public void ApplyTo(MechPilot mech)
    {
        var steering = mech.Steering;
        for (int i = 0; i < Axes.Length; i++)
            steering[Axes[i]] = AxisValues[i];

        for (int i = 0; i < Buttons.Length; i++)
            steering[Buttons[i]] = (ButtonBits & (1UL << i)) != 0 ? 1 : 0;

        mech.VoiceTransmitting = (ButtonBits & (1UL << VoiceBit)) != 0;

        foreach (var (command, arg) in Commands)
            mech.RunCommand(command, arg);
    }

    public void Write(NetProtocol.Writer w)
    {
        // Axes travel as raw 32-bit patterns and Read casts them back, so -5 goes out as
        // 0xFFFFFFFB and returns as -5.
        foreach (int value in AxisValues) w.U32((uint)value);
        // The count is a single byte, so at most 255 commands are sent, and the loop stops at the
        // same cap so the count matches what follows.
        w.U64(ButtonBits).U8((byte)System.Math.Min(Commands.Count, 255));
        for (int i = 0; i < Commands.Count && i < 255; i++)
            w.U8((byte)Commands[i].Command).U32((uint)Commands[i].Arg);
    }

    public static PilotInput Read(NetProtocol.Reader r)
    {
        var p = new PilotInput();
        for (int i = 0; i < p.AxisValues.Length; i++) p.AxisValues[i] = (int)r.U32();
        p.ButtonBits = r.U64();
        int commands = r.U8();
        // Stops adding commands once the reader reports a failure.
        for (int i = 0; i < commands && r.Ok; i++)
            p.Commands.Add(((PilotCommand)r.U8(), (int)r.U32()));

        return p;
    }

    public static readonly PilotInput Empty = new();
}

/// <summary>
/// One bundle of per-pilot input for a single sim tick. The host builds one of these each tick from
/// whoever is in the match and broadcasts it; everyone, host included, then steps the world using
/// the same bundle.
/// </summary>
public sealed class Bundle
{
    /// <summary>One slot per joiner index; a null slot carries no input.</summary>
    public PilotInput[] Inputs = System.Array.Empty<PilotInput>();
    /// <summary>The step this bundle belongs to.</summary>
    public int Step;
    /// <summary>A bit mask over the slots, carried after the inputs.</summary>
    public int LeftMask;

    public void Write(NetProtocol.Writer w)
    {
        int mask = 0;
        // The mask is one byte, so only the first eight slots are sent; slots 0 and 2 filled give
        // mask 5.
        for (int i = 0; i < Inputs.Length && i < 8; i++)
            if (Inputs[i] != null) mask |= 1 << i;

        // The length is written as it stands, but Read caps the count at 8 to match the mask.
        w.U32((uint)Step).U8(Inputs.Length).U8(mask);
        for (int i = 0; i < Inputs.Length && i < 8; i++)
            Inputs[i]?.Write(w);
        // Only the low eight bits of LeftMask fit in this byte.
        w.U8(LeftMask);
    }

    public byte[] ToArray()
    {
        var w = new NetProtocol.Writer();
        Write(w);
        return w.ToArray();
    }

    public static Bundle Read(NetProtocol.Reader r)
    {
        var b = new Bundle { Step = (int)r.U32() };
        int count = System.Math.Min((int)r.U8(), 8);
        int mask = r.U8();
        b.Inputs = new PilotInput[count];
        for (int i = 0; i < count; i++)
            if ((mask & (1 << i)) != 0) b.Inputs[i] = PilotInput.Read(r);
        b.LeftMask = r.U8();
        return b;
    }

    public static Bundle Read(byte[] data) => Read(new NetProtocol.Reader(data, 0, data.Length));
}
