using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

//  Maps device input onto the named sinks the simulation reads.
//
//  PollFrame samples the devices each Unity frame. Tick runs at each simulation step and turns
//  what was sampled into sink values. Axes are fixed point, with a device range of -65536 to 65536.
//  Bindings come from ControlBindings.
public static class InputMap {
  //  A sink is a value the simulation reads: a held key, a pressed key, or an axis that eases
  //  towards what it is told.
  private sealed class Sink {
    public string Name;
    public SinkKind Kind;

    public int Rest;
    public int Min;
    public int Max;
    public int RampShift;
    public int OutputShift;

    public int Value;
  }

  private enum SinkKind {
    Axis,
    Button,
    Press
  }

  private sealed class Axis {
    public Sink Output;

    //  Some outputs ease towards a position the keys steer; some are a position themselves, which
    //  already is the motion for unit by unit input.
    public bool RateIsPosition;
    public int OwnRate; //  Eased per step.
    public int Position;
    public int Range; //  Of the output.
    public int MinFixed; //  The output minimum, pre shifted.
    public int OutputShift;
    public int Rest;
    public int RampShift;

    public Sink PlusHeld;
    public Sink MinusHeld;
    public Sink SetHeld;
    public Sink ResetHeld;

    //  Set while keys steer the axis this step.
    public bool Driven;

    public int Rate {
      get { return RateIsPosition ? Position : OwnRate; }
      set {
        if (RateIsPosition) Position = value;
        else OwnRate = value;
      }
    }
  }

  private sealed class Input {
    public string Path;
    public int Mods;
    public InputControl Control;
    public List<Input> Siblings;
    public bool Held;
    public bool Previous;
    public bool Tapped; //  A press since the last step.
    public bool FrameDown;
    public bool FrameTapped;
    public float FrameValue;
  }

  private sealed class AnalogBinding {
    public Axis Axis;
    public int Sign = 1;
    public Input Input; //  Null for a binding only keys steer.
    public int LastValue;
    public bool MenuOnly;

    public bool HasChannel {
      get { return Input != null; }
    }
  }

  private sealed class DiscreteBinding {
    public Sink Output;
    public Input Input;
    public bool Edge;
    public bool Previous;
    public bool MenuOnly;
  }

  private sealed class GameKeyBinding {
    public int Action;
    public Input Input;
    public bool FrameHeld;
  }

  private static Sink S(string p_name, SinkKind p_kind, int p_rest, int p_min, int p_max, int p_ramp, int p_shift) {
    return new Sink { Name = p_name, Kind = p_kind, Rest = p_rest, Min = p_min, Max = p_max, RampShift = p_ramp, OutputShift = p_shift };
  }

  private static Sink B(string p_name) {
    return new Sink { Name = p_name, Kind = SinkKind.Button };
  }

  private static Sink P(string p_name) {
    return new Sink { Name = p_name, Kind = SinkKind.Press };
  }

  private static readonly Sink[] Sinks = {
    //  Torso and movement.
    S("torso_tilt", SinkKind.Axis, 0, -60, 60, 4, 0), B("torso_tilt_plus"), B("torso_tilt_minus"), B("torso_tilt_reset"),
    S("torso_pan", SinkKind.Axis, 0, -140, 140, 3, 0), B("torso_pan_plus"), B("torso_pan_minus"), B("torso_pan_set"), B("torso_pan_reset"),
    S("throttle", SinkKind.Axis, 0, -120, 1082, 6, 16), S("legs_pan_delta", SinkKind.Axis, 0, -1024, 1024, 7, 0),

    //  Pressable, read and cleared by the simulation.
    B("jumpjet_enabled"), B("jumpjet_fire_left"), B("jumpjet_fire_right"), B("jumpjet_fire_forward"), B("jumpjet_fire_backward"),
    B("throttle_plus"), B("throttle_minus"), B("throttle_set"),
    B("weapon_fire"), P("weapon_cycle"), B("weapon_fire_group"),
    B("weapon_fire_group_1"), B("weapon_fire_group_2"), B("weapon_fire_group_3"), B("weapon_fire_group_4"), B("weapon_fire_group_5"),
    P("weapon_cycle_group"), P("toggle_group_fire"), B("weapon_fire_all"),
    B("legs_pan_minus"), B("legs_pan_plus"),
    P("advance_nav"), P("previous_nav"), P("reset_nav"),
    P("advance_target"), P("previous_target"), P("reset_target"),
    P("target_reticle"), P("target_friendly"), P("nearest_enemy"), P("target_last_shot"),
    P("inspect_target"),
    P("advance_gamepiece"), P("previous_gamepiece"), P("reset_gamepiece"),
    P("advance_gamething"), P("previous_gamething"), P("reset_gamething"),
    P("self_destruct"), P("autopilot"),

    //  Pilot view.
    S("pilot_tilt", SinkKind.Axis, 0, -60, 60, 5, 0), B("pilot_tilt_plus"), B("pilot_tilt_minus"), B("pilot_tilt_reset"),
    S("pilot_pan", SinkKind.Axis, 0, -70, 70, 5, 0), B("pilot_pan_plus"), B("pilot_pan_minus"), B("pilot_pan_reset"),
    B("glance_left"), B("glance_right"), B("glance_up"), B("glance_down"),

    //  Eyepoint, tracking camera and zoom.
    S("eyepoint_tilt", SinkKind.Axis, 0, -16, 16, 4, 0), B("eyepoint_tilt_plus"), B("eyepoint_tilt_minus"), B("eyepoint_tilt_reset"),
    S("eyepoint_pan_delta", SinkKind.Axis, 0, -72, 72, 4, 0), B("eyepoint_pan_plus"), B("eyepoint_pan_minus"), B("eyepoint_pan_reset"),
    S("eyepoint_slide_delta", SinkKind.Axis, 0, -3600, 3600, 6, 0), B("eyepoint_slide_plus"), B("eyepoint_slide_minus"),
    S("track_distance_delta", SinkKind.Axis, 0, -3600, 3600, 6, 0), B("track_distance_plus"), B("track_distance_minus"),
    S("track_height_delta", SinkKind.Axis, 0, -3600, 3600, 6, 0), B("track_height_plus"), B("track_height_minus"),
    S("zoom_factor", SinkKind.Axis, 1, 1, 4, 6, 0), B("zoom_factor_plus"), B("zoom_factor_minus"), B("zoom_factor_reset"),

    //  Menu, read even while gameplay input is disabled.
    S("menu_item", SinkKind.Axis, 0, -1, 1, 4, 0), B("menu_item_reset"),
    S("menu_value", SinkKind.Axis, 0, -1, 1, 4, 0), B("menu_value_reset"),
    P("menu_enter"), P("menu_abort"),
  };

  private static readonly List<Axis> axes = new List<Axis>();
  private static readonly List<AnalogBinding> analogBindings = new List<AnalogBinding>();
  private static readonly List<DiscreteBinding> discreteBindings = new List<DiscreteBinding>();
  private static readonly List<GameKeyBinding> gameKeyBindings = new List<GameKeyBinding>();
  private static readonly List<Input> inputs = new List<Input>();

  private static int frameMods;
  private static bool loaded;

  public static bool GameplayInputEnabled = true;

  //  The simulation clock at the last step.
  private static int lastClock;

  private static double nextResolve;

  //  A virtual pointer moved by mouse motion, read as the mouse position axes.
  private static Vector2 mousePosition;

  //  While set, torso_pan is driven by UpdateFreeTorsoPan instead of its axis.
  public static bool FreeTorsoPan = false;

  //  Half the range the free torso pan wraps around.
  private const int FreeSpinRate = 11796480;

  //  A device reading this close to centre does not move its output.
  private const float DeadZone = 0.125f;

  /// <summary>
  /// Runs before scene load, so statics do not carry over between play sessions when the domain is
  /// not reloaded.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics() {
    loaded = false;
    GameplayInputEnabled = true;
    FreeTorsoPan = false;
  }

  //  Used by game code.
  public static int Get(string p_name) {
    Sink l_sink = FindSink(p_name);

    return l_sink != null ? l_sink.Value : 0;
  }

  //  What the next step will read: a bound device axis that keys do not steer overrides the
  //  stored value, only while gameplay input is enabled.
  public static int Peek(string p_name) {
    Sink l_sink = FindSink(p_name);
    if (l_sink == null)
      return 0;

    int l_value = l_sink.Value;

    // Before loading, with gameplay input off, or while free torso pan is on, the stored value is
    // what the step will read.
    if (!loaded || !GameplayInputEnabled || (FreeTorsoPan && l_sink.Name == "torso_pan"))
      return l_value;

    foreach (AnalogBinding l_binding in analogBindings) {
      Axis l_axis = l_binding.Axis;
      if (!ReferenceEquals(l_axis.Output, l_sink) || !l_binding.HasChannel || l_binding.MenuOnly)
        continue;

      if (l_axis.Driven) return l_sink.Value;

      // The same mapping as the write in UpdateInputs. When several channels bind the sink, the
      // last one wins.
      long l_position = Math.Max(-65536, Math.Min(65536, AxisValue(l_binding.Input) * l_binding.Sign)) + 65536;
      l_position = l_axis.Range * l_position / 2 + l_axis.MinFixed;
      l_value = (int)(l_position >> l_axis.OutputShift);
    }

    return l_value;
  }

  public static bool Has(string p_name) {
    return FindSink(p_name) != null;
  }

  //  Writing a sink drives no device.
  public static void Set(string p_name, int p_value) {
    Sink l_sink = FindSink(p_name);
    if (l_sink != null)
      l_sink.Value = p_value;
  }

  public static void Load() {
    axes.Clear();
    analogBindings.Clear();
    discreteBindings.Clear();
    gameKeyBindings.Clear();
    inputs.Clear();

    foreach (Sink l_sink in Sinks)
      l_sink.Value = l_sink.Kind == SinkKind.Axis ? l_sink.Rest << 16 >> l_sink.OutputShift : 0;

    mousePosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
    frameMods = 0;

    Dictionary<string, ControlBindings.ActionBindings> l_bindings = ControlBindings.Current;

    foreach (ControlBindings.Action l_action in ControlBindings.Actions) {
      ControlBindings.ActionBindings l_actionBindings = ControlBindings.Get(l_bindings, l_action);

      foreach (ControlBindings.Binding l_binding in l_actionBindings.slots) {
        if (l_binding == null || l_binding.IsEmpty) continue;

        // Axis inputs get no modifiers, so held modifiers never block an axis.
        Input l_input = AddInput(l_binding.path, l_action.Kind == ControlBindings.Kind.Axis ? 0 : l_binding.mods);

        if (l_action.Kind == ControlBindings.Kind.Axis)
          BindAxis(l_action, l_input, l_actionBindings.invert);
        else
          BindButton(l_action, l_input);
      }
    }

    ResolveInputs();

    GameKeys.Load();

    loaded = true;
    lastClock = SimClock.Current;
  }

  private static Input AddInput(string p_path, int p_mods) {
    Input l_input = new Input { Path = p_path, Mods = p_mods };

    // Inputs on the same path share one Siblings list, which Pressed uses to settle modifier
    // overlaps.
    foreach (Input l_previous in inputs) {
      if (l_previous.Path != p_path) continue;

      l_input.Siblings = l_previous.Siblings;
      break;
    }

    if (l_input.Siblings == null) l_input.Siblings = new List<Input>();

    l_input.Siblings.Add(l_input);
    inputs.Add(l_input);

    return l_input;
  }

  private static void BindAxis(ControlBindings.Action p_action, Input p_input, bool p_invert) {
    for (int l_i = 0; l_i < p_action.Sinks.Length; l_i++) {
      string l_name = p_action.Sinks[l_i];
      bool l_negative = l_name.StartsWith("-", StringComparison.Ordinal);
      if (l_negative) l_name = l_name.Substring(1);

      Sink l_sink = FindSink(l_name);
      if (l_sink == null || l_sink.Kind != SinkKind.Axis) continue;

      // A leading "-" on the sink name and the action's invert flag each flip the sign. Both
      // together cancel.
      analogBindings.Add(new AnalogBinding {
        Axis = GetAxis(l_sink),
        Input = p_input,
        Sign = l_negative != p_invert ? -1 : 1,
        MenuOnly = l_sink.Name.StartsWith("menu_", StringComparison.Ordinal)
      });
    }
  }

  private static void BindButton(ControlBindings.Action p_action, Input p_input) {
    for (int l_i = 0; l_i < p_action.Sinks.Length; l_i++) {
      Sink l_sink = FindSink(p_action.Sinks[l_i]);
      if (l_sink == null) continue;

      discreteBindings.Add(new DiscreteBinding {
        Output = l_sink,
        Input = p_input,
        Edge = l_sink.Kind == SinkKind.Press,
        MenuOnly = l_sink.Name.StartsWith("menu_", StringComparison.Ordinal)
      });

      //  A plus or minus key also binds the axis it steps, so keys can steer it.
      int l_split = p_action.Sinks[l_i].IndexOf("_plus", StringComparison.Ordinal);
      if (l_split < 0) l_split = p_action.Sinks[l_i].IndexOf("_minus", StringComparison.Ordinal);
      if (l_split < 0) continue;

      string l_root = p_action.Sinks[l_i].Substring(0, l_split);
      // The root may name the axis itself (throttle_plus) or its _delta form (legs_pan_plus to
      // legs_pan_delta).
      Sink l_delta = FindSink(l_root) ?? FindSink(l_root + "_delta");
      if (l_delta != null) AddKeysBinding(l_delta);
    }

    if (p_action.GameKey > 0)
      gameKeyBindings.Add(new GameKeyBinding {
        Action = p_action.GameKey,
        Input = p_input
      });
  }

  private static void AddKeysBinding(Sink p_sink) {
    // Any existing binding for the axis already runs the key steering in UpdateInputs, so no
    // second is added.
    foreach (AnalogBinding l_binding in analogBindings)
      if (ReferenceEquals(l_binding.Axis.Output, p_sink)) return;

    analogBindings.Add(new AnalogBinding {
      Axis = GetAxis(p_sink),
      MenuOnly = p_sink.Name.StartsWith("menu_", StringComparison.Ordinal)
    });
  }

  //  Devices may be added later, so unresolved controls are looked up again once a second.
  private static void ResolveInputs() {
    foreach (Input l_input in inputs) {
      // Resolved again when unresolved or when its device has been removed.
      if (l_input.Control == null || !l_input.Control.device.added)
        l_input.Control = ControlBindings.Resolve(l_input.Path);
    }

    nextResolve = Time.unscaledTimeAsDouble + 1;
  }

  private static Sink FindSink(string p_name) {
    foreach (Sink l_sink in Sinks)
      if (string.Equals(l_sink.Name, p_name, StringComparison.OrdinalIgnoreCase)) return l_sink;

    return null;
  }

  private static Axis GetAxis(Sink p_sink) {
    foreach (Axis l_axis in axes)
      if (ReferenceEquals(l_axis.Output, p_sink)) return l_axis;

    Axis l_new = new Axis {
      Output = p_sink, RateIsPosition = p_sink.Name.Contains("_delta"),
      Range = p_sink.Max - p_sink.Min, MinFixed = p_sink.Min << 16, OutputShift = p_sink.OutputShift,
      RampShift = p_sink.RampShift
    };
    // Rest is placed on the position scale, where -65536..65536 spans Min..Max. Subtraction binds
    // tighter than shift, so this is ((Rest << 16) - MinFixed) << 1. For zoom_factor (rest 1, min
    // 1, max 4) it gives -65536, the bottom end; for torso_tilt (rest 0, -60..60) it gives 0.
    l_new.Rest = ((p_sink.Rest << 16) - l_new.MinFixed << 1) / l_new.Range - 65536;
    l_new.Position = l_new.Rest;

    // Plus and minus keys are named without _delta, set and reset keys with the full sink name.
    string l_root = p_sink.Name.Replace("_delta", "");
    l_new.PlusHeld = FindSink(l_root + "_plus");
    l_new.MinusHeld = FindSink(l_root + "_minus");
    l_new.SetHeld = FindSink(p_sink.Name + "_set");
    l_new.ResetHeld = FindSink(p_sink.Name + "_reset");

    axes.Add(l_new);
    return l_new;
  }

  private static bool Held(Sink p_sink) {
    return p_sink != null && p_sink.Value != 0;
  }

  //  Keys steer an axis: reset centres it, set holds it where the output is, and plus and minus
  //  ramp the rate towards either end. Returns whether keys steered it.
  private static bool UpdateAxisFromKeys(AnalogBinding p_binding, int p_deltaTime) {
    Axis l_axis = p_binding.Axis;
    // Starting from Driven keeps a later binding of the same axis from clearing what an earlier
    // one steered.
    bool l_steered = l_axis.Driven;

    if (Held(l_axis.ResetHeld)) {
      if (p_binding.HasChannel) CenterAxis(p_binding.Input);

      l_axis.Rate = 0;
      l_axis.Position = l_axis.Rest;
      l_steered = true;
    } else if (Held(l_axis.SetHeld)) {
      l_axis.Rate = 0;
      l_axis.Position = PositionOf(l_axis);
      l_steered = true;
    }

    // Driven is set by an earlier binding of the same axis this step. Plus and minus therefore
    // ramp an axis once per step, however many bindings share it.
    if (!l_axis.Driven) {

      if (Held(l_axis.PlusHeld)) {
        if (l_axis.Rate < 0) l_axis.Rate = 0;
        // The multiply happens before the shift, so each step adds deltaTime * 3 * 2^RampShift.
        // The rate is capped at 32768, half the position span. Flipping direction first zeroes the
        // rate, so a reversal starts from rest instead of unwinding.
        l_axis.Rate = Math.Min(l_axis.Rate + (p_deltaTime * 3 << l_axis.RampShift), 32768);
        l_axis.Position = Math.Min(l_axis.Position + l_axis.Rate, 65536);
        l_steered = true;
      }

      if (Held(l_axis.MinusHeld)) {
        if (l_axis.Rate > 0) l_axis.Rate = 0;
        l_axis.Rate = Math.Max(l_axis.Rate - (p_deltaTime * 3 << l_axis.RampShift), -32768);
        l_axis.Position = Math.Max(l_axis.Position + l_axis.Rate, -65536);
        l_steered = true;
      }

      // For a _delta axis Rate is the position itself. Clearing it puts the output back at 0,
      // which is the rest of every _delta sink here.
      if (!l_steered) l_axis.Rate = 0;
    }

    l_axis.Driven = l_steered;
    return l_steered;
  }

  private static int PositionOf(Axis p_axis) {
    if (p_axis.Range == 0) return int.MinValue;

    // Inverse of the output mapping in UpdateInputs. torso_tilt at 30 << 16 gives (1966080 +
    // 3932160) * 2 - 7864320 = 3932160, / 120 = 32768. A zero range has no inverse, so
    // int.MinValue is returned.
    long l_position = ((((long) p_axis.Output.Value << p_axis.OutputShift) - p_axis.MinFixed) * 2 - 65536L * p_axis.Range) / p_axis.Range;
    return (int) l_position;
  }

  //  The devices are sampled here each frame; Tick uses what was sampled.
  public static void PollFrame() {
    if (!loaded) return;

    if (Time.unscaledTimeAsDouble >= nextResolve) ResolveInputs();

    //  While the console blocks input, the devices are not read.
    bool l_blocking = DevConsole.Blocking;

    // While blocking, the pointer stays put and no modifiers count.
    float l_wheel = l_blocking ? 0f : PollMouseMotion();
    frameMods = l_blocking ? 0 : ControlBindings.ModsHeld();
    foreach (Input l_input in inputs) {
      InputControl l_control = l_input.Control;
      bool l_live = !l_blocking && l_control != null && l_control.device.added;

      // The wheel inputs never read as held, only as a tap in a frame the wheel turned that way.
      if (l_input.Path == "<Mouse>/scroll/up") {
        l_input.FrameDown = false;
        l_input.FrameTapped = l_wheel > 0f;
      } else if (l_input.Path == "<Mouse>/scroll/down") {
        l_input.FrameDown = false;
        l_input.FrameTapped = l_wheel < 0f;
      } else {
        l_input.FrameDown = l_live && l_control.IsPressed();
        l_input.FrameTapped = l_live && l_control is ButtonControl l_button && l_button.wasPressedThisFrame;
      }
      // Accumulated across frames, so a tap shorter than one step still reaches the next Tick.
      l_input.Tapped |= l_input.FrameTapped;
      l_input.FrameValue = l_live && l_control is AxisControl l_axisControl ? l_axisControl.ReadValue() : 0f;
    }
  }

  //  As host, joiner or recorder, game keys are raised each frame in PollGameKeys rather than at
  //  the step.
  private static bool KeysPerFrame {
    get { return Lockstep.Current == Lockstep.Mode.Host || Lockstep.Current == Lockstep.Mode.Joiner || Lockstep.Current == Lockstep.Mode.Record; }
  }

  //  In a network match with the local mech lost, outside movie playback, only the dead keys are
  //  read.
  public static bool DeadInMatch {
    get { return NetMatch.Active && Debris.LocalMechLost && !Lockstep.Movie; }
  }

  //  Ctrl+Q quits the mission; space cycles the tracked player.
  private static void PollDeadKeys() {
    bool l_cycle = false;
    bool l_quit = false;

    foreach (InputDevice l_device in InputSystem.devices) {
      // Every attached keyboard is checked, not only the current one.
      if (!(l_device is Keyboard l_board) || !l_board.added) continue;

      l_cycle |= l_board.spaceKey.wasPressedThisFrame;
      l_quit |= l_board.qKey.wasPressedThisFrame && l_board.ctrlKey.isPressed;
    }

    if (l_quit) {
      MissionEnd.Quit();
      return;
    }

    if (l_cycle && (!NetMatchDriver.Regenerate || NetMatchDriver.Spectator))
      CockpitCamera.CycleTrackedPlayer(true, false);
  }

  public static void PollGameKeys() {
    if (loaded && DeadInMatch) {
      PollDeadKeys();
      return;
    }

    if (loaded && MissionEnd.Ended && Keyboard.current != null && (Keyboard.current.spaceKey.wasPressedThisFrame
        || (Keyboard.current.qKey.wasPressedThisFrame && Keyboard.current.ctrlKey.isPressed)))
      GameKeys.Run(79);

    if (!loaded || !KeysPerFrame) return;

    int l_mods = frameMods;

    foreach (GameKeyBinding l_key in gameKeyBindings) {
      bool l_held = Pressed(l_key.Input, l_mods, true);
      // Per-frame edge, kept in FrameHeld apart from the step state in Input.
      bool l_press = l_held && !l_key.FrameHeld;
      l_key.FrameHeld = l_held;

      if (l_press && GameplayInputEnabled && !SimMenus.KeyTaken(l_key.Input.Control))
        GameKeys.Run(l_key.Action);
    }
  }

  public static void Tick() {
    if (!loaded) return;

    int l_now = SimClock.Current;
    // In simulation clock units. Load sets lastClock, so the first step after loading does not see
    // a large delta.
    int l_deltaTime = l_now - lastClock;

    lastClock = l_now;

    UpdateInputs(l_deltaTime);
  }

  private static void UpdateInputs(int p_deltaTime) {
    //  Reset and set keys settle their axes.
    foreach (AnalogBinding l_binding in analogBindings) {
      Axis l_axis = l_binding.Axis;

      if (Held(l_axis.ResetHeld)) {
        if (l_binding.HasChannel) CenterAxis(l_binding.Input);

        l_axis.Position = l_axis.Rest;
        l_axis.Rate = 0;
        // Cleared so the next device reading counts as a change and takes over the axis.
        l_binding.LastValue = 0;
      } else if (Held(l_axis.SetHeld)) {
        l_axis.Rate = 0;
        l_axis.Position = PositionOf(l_axis);
        // Moving the mouse pointer to match keeps the mouse reading from undoing the set.
        if (l_binding.HasChannel) MoveAxis(l_binding.Input, l_axis.Position * l_binding.Sign);
      }

      // Driven is cleared here, ahead of the write loop, so each step decides afresh whether keys
      // steer.
      l_axis.Driven = false;
    }

    //  Reset non persistent discrete sinks before reading devices.
    foreach (Sink l_sink in Sinks)
      if (l_sink.Kind != SinkKind.Axis) l_sink.Value = 0;

    //  Sample bound inputs.
    int l_mods = frameMods;

    foreach (Input l_input in inputs) {
      l_input.Previous = l_input.Held;
      // Pressed reads Tapped, so Tapped may only be cleared after this.
      l_input.Held = Pressed(l_input, l_mods) && !SimMenus.KeyTaken(l_input.Control);
      //  A tap belongs to the step that reads it.
      l_input.Tapped = false;
    }

    //  Write discrete inputs, edge inputs read the transition.
    foreach (DiscreteBinding l_binding in discreteBindings) {
      if (!GameplayInputEnabled && !l_binding.MenuOnly) continue;

      bool l_held = l_binding.Input.Held;

      // OR so any held binding sets the sink. An edge binding writes only on the step after a
      // released one, so a Press sink reads 1 for a single step.
      if (!l_binding.Edge || !l_binding.Previous)
        l_binding.Output.Value |= l_held ? 1 : 0;

      l_binding.Previous = l_held;
    }

    //  Write axes from keys or devices. While the free torso pan is on, torso_pan sits out and
    //  UpdateFreeTorsoPan drives it.
    bool l_freeTorso = FreeTorsoPan && GameplayInputEnabled;
    foreach (AnalogBinding l_binding in analogBindings) {
      if (!GameplayInputEnabled && !l_binding.MenuOnly) continue;

      Axis l_axis = l_binding.Axis;

      // torso_pan is written once, after this loop, by UpdateFreeTorsoPan.
      if (l_freeTorso && l_axis.Output.Name == "torso_pan") continue;

      //  Keys first; a device drives the axis only while no key steers it.
      if (!UpdateAxisFromKeys(l_binding, p_deltaTime) && l_binding.HasChannel) {
        int l_value = AxisValue(l_binding.Input) * l_binding.Sign;

        // A device moves the axis only when its reading changes. An unchanged stick then leaves a
        // key-set position alone. For _delta axes Rate equals Position, so they always follow the
        // device.
        if (l_binding.LastValue != l_value)
          l_axis.Position = l_value;
        else if (l_axis.Rate == l_axis.Position)
          l_axis.Position = l_value;

        l_binding.LastValue = l_value;
      }

      // Position to output: clamp to ±65536, shift to 0..131072, scale by Range/2 and add MinFixed
      // to land on Min..Max in 16.16, then drop OutputShift bits. Throttle at position 0: 65536 *
      // 1202 / 2 - (120 << 16) = 31522816, >> 16 = 481.
      long l_position = Math.Max(-65536, Math.Min(65536, l_axis.Position)) + 65536;
      l_position = l_axis.Range * l_position / 2 + l_axis.MinFixed;
      l_axis.Output.Value = (int) (l_position >> l_axis.OutputShift);
    }

    if (l_freeTorso) UpdateFreeTorsoPan(p_deltaTime);

    //  Game keys raise here on the step, unless they are raised per frame.
    if (!GameplayInputEnabled || KeysPerFrame || DeadInMatch) return;

    foreach (GameKeyBinding l_key in gameKeyBindings)
      if (l_key.Input.Held && !l_key.Input.Previous && !SimMenus.KeyTaken(l_key.Input.Control))
        GameKeys.Run(l_key.Action);
  }

  //  The free torso pan: keys and bound axes add to torso_pan, which wraps around; reset returns
  //  it and the pointer to centre.
  private static void UpdateFreeTorsoPan(int p_deltaTime) {
    Sink l_sink = FindSink("torso_pan");
    Axis l_axis = GetAxis(l_sink);

    if (Held(l_axis.ResetHeld)) {
      mousePosition.x = Screen.width / 2f;
      l_sink.Value = 0;
      return;
    }

    long l_delta = 0;

    // Long arithmetic: FreeSpinRate times a delta of 183 or more would overflow int. A held key
    // turns FreeSpinRate, half the wrap range, per 181 clock units.
    if (Held(l_axis.PlusHeld)) l_delta += (long) FreeSpinRate * p_deltaTime / 181;
    if (Held(l_axis.MinusHeld)) l_delta -= (long) FreeSpinRate * p_deltaTime / 181;

    foreach (AnalogBinding l_binding in analogBindings) {
      if (!ReferenceEquals(l_binding.Axis, l_axis) || !l_binding.HasChannel) continue;

      if (l_binding.Input.Path == "<Mouse>/position/x") {
        float l_width = Math.Max(Screen.width, 1);
        // The pointer's offset from centre, as a fraction of width, times the output range. It is
        // recentred so the next step reads only new motion. Width 1000, pointer at 600, Range 280:
        // 0.1 * 280 * 65536 = 28 << 16.
        l_delta += (long) ((mousePosition.x - l_width / 2f) / l_width * l_axis.Range * 65536f) * l_binding.Sign;
        mousePosition.x = l_width / 2f;
      } else
        l_delta += (long) AxisValue(l_binding.Input) * l_binding.Sign * FreeSpinRate / 65536 * p_deltaTime / 181;
    }

    // 23592960 is twice FreeSpinRate and 360 << 16. C# % keeps the sign of the dividend, so both
    // corrections are needed to land in (-11796480, 11796480].
    long l_folded = (l_sink.Value + l_delta) % 23592960L;
    if (l_folded > 11796480L) l_folded -= 23592960L;
    else if (l_folded <= -11796480L) l_folded += 23592960L;
    l_sink.Value = (int) l_folded;
  }

  //  An input is pressed while its modifiers are held, unless a sibling on the same control that
  //  needs more of the held modifiers takes the press.
  private static bool Pressed(Input p_input, int p_mods, bool p_frame = false) {
    InputControl l_control = p_input.Control;

    //  Down now, or tapped since the last read.
    if (!p_input.FrameDown && !(p_frame ? p_input.FrameTapped : p_input.Tapped)) return false;
    if (l_control == null) {
      //  Without a control only the wheel inputs can be pressed.
      if (p_input.Path != "<Mouse>/scroll/up" && p_input.Path != "<Mouse>/scroll/down") return false;
    } else if (l_control.device is Keyboard && CheatCodes.Entering) {
      return false;
    }

    // Modifiers the control itself supplies do not count, so a bound Ctrl key is not its own Ctrl
    // modifier. The input needs all of its Mods among the rest.
    int l_extra = p_mods & ~ControlBindings.ModOfControl(l_control);
    if ((p_input.Mods & ~l_extra) != 0) return false;

    foreach (Input l_sibling in p_input.Siblings) {
      if (ReferenceEquals(l_sibling, p_input)) continue;
      if ((l_sibling.Mods & ~l_extra) != 0) continue;
      // A sibling whose modifiers are also held and form a strict superset takes the press. With Q
      // and Ctrl+Q bound and Ctrl held, plain Q reads not pressed.
      if ((l_sibling.Mods & p_input.Mods) == p_input.Mods && l_sibling.Mods != p_input.Mods) return false;
    }

    return true;
  }

  private static int AxisValue(Input p_input) {
    float l_value;

    if (p_input.Path == "<Mouse>/position/x") {
      l_value = mousePosition.x * 2f / Math.Max(Screen.width, 1) - 1f;
    } else if (p_input.Path == "<Mouse>/position/y") {
      // The pointer y grows as the mouse moves down, so moving up reads positive.
      l_value = 1f - mousePosition.y * 2f / Math.Max(Screen.height, 1);
    } else {
      if (!(p_input.Control is AxisControl l_control) || !l_control.device.added) return 0;

      l_value = p_input.FrameValue;
      // A button reads 0..1. It is spread to -1..1 so a released trigger reads full negative.
      if (l_control is ButtonControl) l_value = l_value * 2f - 1f;

      // The dead zone is cut out and the rest stretched back to full scale. A reading of 0.5 gives
      // 0.375 / 0.875 = 0.4286, about 28086.
      float l_span = Mathf.Max(0f, Mathf.Abs(l_value) - DeadZone) / (1f - DeadZone);
      l_value = Mathf.Sign(l_value) * l_span;
    }

    return (int) (Mathf.Clamp(l_value, -1f, 1f) * 65536f);
  }

  private static float PollMouseMotion() {
    Mouse l_mouse = Mouse.current;
    if (l_mouse == null) return 0f;

    float l_wheel = ControlBindings.WheelThisFrame();
    Vector2 l_motion = l_mouse.delta.ReadValue();
    mousePosition.x = Mathf.Clamp(mousePosition.x + l_motion.x, 0f, Screen.width);
    mousePosition.y = Mathf.Clamp(mousePosition.y - l_motion.y, 0f, Screen.height);

    return l_wheel;
  }

  private static void CenterAxis(Input p_input) {
    if (p_input.Path == "<Mouse>/position/y") {
      mousePosition.y = Screen.height / 2f;
    } else if (p_input.Path == "<Mouse>/position/x") {
      mousePosition.x = Screen.width / 2f;
    }
  }

  //  A set key moves a mouse position axis to the commanded place, which the mouse input then
  //  reads as if the player had put it there.
  private static void MoveAxis(Input p_input, int p_value) {
    float l_value = Mathf.Clamp(p_value / 65536f, -1f, 1f);

    if (p_input.Path == "<Mouse>/position/x") {
      mousePosition.x = (l_value + 1f) * Screen.width / 2f;
    } else if (p_input.Path == "<Mouse>/position/y") {
      mousePosition.y = (1f - l_value) * Screen.height / 2f;
    }
  }

  //  One entry per key in the order the device names them in its button short names.
  private static readonly Key[] KeyStateKeys = BuildKeyStateKeys();

  public static Key KeyOfShortName(string p_name) {
    InputDevices.Enumerate(false);
    InputDeviceInfo l_info = InputDevices.Get(0);
    if (l_info?.ButtonShortNames == null) return Key.None;

    // Bounded by both arrays. A leading '*' on a short name is ignored.
    for (int l_i = 0; l_i < l_info.ButtonShortNames.Length && l_i < KeyStateKeys.Length; l_i++) {
      if (string.Equals(l_info.ButtonShortNames[l_i]?.TrimStart('*'), p_name, StringComparison.OrdinalIgnoreCase))
        return KeyStateKeys[l_i];
    }

    return Key.None;
  }

  private static Key[] BuildKeyStateKeys() {
    // Slots not filled below stay Key.None, the enum default.
    Key[] l_keys = new Key[121];

    Key[] l_literal = {
      Key.Escape, Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
      Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0, Key.Minus,
      Key.Equals, Key.Backspace, Key.Tab, Key.Q, Key.W, Key.E, Key.R, Key.T,
      Key.Y, Key.U, Key.I, Key.O, Key.P, Key.LeftBracket, Key.RightBracket,
      Key.Enter, Key.LeftCtrl, Key.A, Key.S, Key.D, Key.F, Key.G, Key.H,
      Key.J, Key.K, Key.L, Key.Semicolon, Key.Quote, Key.Backquote, Key.LeftShift,
      Key.Backslash, Key.Z, Key.X, Key.C, Key.V, Key.B, Key.N, Key.M, Key.Comma,
      Key.Period, Key.Slash, Key.RightShift, Key.NumpadMultiply, Key.LeftAlt,
      Key.Space, Key.CapsLock, Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6,
      Key.F7, Key.F8, Key.F9, Key.F10, Key.NumLock, Key.ScrollLock,
      Key.Numpad7, Key.Numpad8, Key.Numpad9, Key.NumpadMinus,
      Key.Numpad4, Key.Numpad5, Key.Numpad6, Key.NumpadPlus,
      Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad0, Key.NumpadPeriod,
      Key.PrintScreen, Key.NumpadEnter, Key.OEM1, Key.F11, Key.F12,
      Key.NumpadDivide
    };
    Array.Copy(l_literal, l_keys, l_literal.Length);

    l_keys[93] = Key.Home;
    l_keys[94] = Key.UpArrow;
    l_keys[95] = Key.PageUp;
    l_keys[96] = Key.LeftArrow;
    l_keys[97] = Key.RightArrow;
    l_keys[98] = Key.End;
    l_keys[99] = Key.DownArrow;
    l_keys[100] = Key.PageDown;
    l_keys[101] = Key.Insert;
    l_keys[102] = Key.Delete;
    l_keys[111] = Key.RightCtrl;
    l_keys[112] = Key.RightAlt;

    return l_keys;
  }
}
