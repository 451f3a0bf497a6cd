/*
 * Builds and caches a numbered list of input devices with display names, short names and per-axis
 * and per-button labels. The keyboard and mouse come from fixed tables, while each joystick or
 * gamepad gets its labels from the controls the Input System reports. Enumerate fills the cache
 * and Get reads from it, so Get returns null until Enumerate has run, and again after Free. A
 * joystick's axis and button layout comes from Caps, and MatchName then picks which layout family
 * it belongs to.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// A configurable device: its names and the names of its axes and buttons.
public sealed class InputDeviceInfo {
	public string ShortName;
	public string DisplayName;
	public string MatchName; // joystick, tracker, sidewind, fltstick, tmaster: the layout files' key
	public int AxisCount;
	public int ButtonCount;
	/// <summary>
	/// These are parallel arrays indexed by axis or button number. They can be longer than
	/// AxisCount or ButtonCount, and slots past the count may be null.
	/// </summary>
	public string[] AxisNames;
	public string[] AxisShortNames;
	public string[] ButtonNames;
	public string[] ButtonShortNames;

	/// <summary>
	/// Reading past either end of the array, or from a null array, gives null instead of throwing,
	/// so callers can ask for any index.
	/// </summary>
	public static string Name(string[] names, int index) {
		return names != null && index >= 0 && index < names.Length ? names[index] : null;
	}
}

/// Keyboard, mouse, and every joystick or gamepad the Input System reports.
public static class InputDevices {
	/// <summary>
	/// These caps size the joystick arrays: two fixed axes plus up to four optional ones fill
	/// MaxAxes exactly, and MaxButtons leaves room for four hat directions after the buttons.
	/// </summary>
	const int MaxJoysticks = 14;
	const int MaxAxes = 6;
	const int MaxButtons = 32;
	/// <summary>
	/// Indexed by keyboard button number, in the same order as KeyNames. Some entries are empty
	/// strings.
	/// </summary>
	static readonly string[] KeyShortNames = {
		"*Esc",
		"*One",
		"*Two",
		"*Three",
		"*Four",
		"*Five",
		"*Six",
		"*Seven",
		"*Eight",
		"*Nine",
		"*Zero",
		"Minus",
		"Equal",
		"*Backspace",
		"Tab",
		"*Q",
		"*W",
		"*E",
		"*R",
		"*T",
		"Y",
		"*U",
		"*I",
		"*O",
		"*P",
		"LeftBracket",
		"RightBracket",
		"Enter",
		"LeftControl",
		"*A",
		"*S",
		"D",
		"*F",
		"G",
		"H",
		"J",
		"*K",
		"*L",
		"*Semicolon",
		"*Quote",
		"*BackQuote",
		"LeftShift",
		"*BackSlash",
		"Z",
		"*X",
		"*C",
		"*V",
		"*B",
		"*N",
		"*M",
		"Comma",
		"Period",
		"*Slash",
		"RightShift",
		"GreyStar",
		"",
		"Space",
		"CAPSLock",
		"*F1",
		"*F2",
		"*F3",
		"*F4",
		"*F5",
		"*F6",
		"*F7",
		"*F8",
		"*F9",
		"*F10",
		"NUMLock",
		"ScrollLock",
		"Home",
		"UpArrow",
		"PageUp",
		"GreyMinus",
		"LeftArrow",
		"Keypad5",
		"RightArrow",
		"GreyPlus",
		"End",
		"DownArrow",
		"PageDown",
		"Insert",
		"Delete",
		"SYSREQ",
		"KeypadEnter",
		"LeftBackSlash",
		"*F11",
		"F12",
		"GreySlash",
		"PA1",
		"F13",
		"F14",
		"F15",
		"GreyHome",
		"GreyUpArrow",
		"GreyPageUp",
		"GreyLeftArrow",
		"GreyRightArrow",
		"GreyEnd",
		"GreyDownArrow",
		"GreyPageDown",
		"GreyInsert",
		"GreyDelete",
		"F21",
		"F22",
		"F23",
		"F24",
		"UNNAMED_1",
		"EraseEOF",
		"",
		"CopyPlay",
		"RightCtrl",
		"",
		"CRSel",
		"",
		"EXSel",
		"UNAMED_2",
		"Clear",
		"Shift",
		"Control",
		"",
	};
	/// <summary>
	/// The long names, kept in the same order as KeyShortNames so one index names the same key in
	/// both tables.
	/// </summary>
	static readonly string[] KeyNames = {
		"Escape Key",
		"Number One",
		"Number Two",
		"Number Three",
		"Number Four",
		"Number Five",
		"Number Six",
		"Number Seven",
		"Number Eight",
		"Number Nine",
		"Number Zero",
		"Minus (-) Key",
		"Equal (=) Key",
		"Backspace Key",
		"Tab Key",
		"Q Key",
		"W Key",
		"E Key",
		"R Key",
		"T Key",
		"Y Key",
		"U Key",
		"I Key",
		"O Key",
		"P Key",
		"Left Bracket ([) Key",
		"Right Bracket (]) Key",
		"Enter (CR) Key",
		"Left Control Key",
		"A Key",
		"S Key",
		"D Key",
		"F Key",
		"G Key",
		"H Key",
		"J Key",
		"K Key",
		"L Key",
		"Semicolon (;) Key",
		"Quote (\") Key",
		"Back Quote (`) Key",
		"Left Shift Key",
		"Back Slash (\\) Key",
		"Z Key",
		"X Key",
		"C Key",
		"V Key",
		"B Key",
		"N Key",
		"M Key",
		"Comma (,) Key",
		"Period (.) Key",
		"Slash (/) Key",
		"Right Shift Key",
		"Grey Star (*) Key",
		"Left Alt Key",
		"Spacebar",
		"CAPS Lock Key",
		"F1 Key",
		"F2 Key",
		"F3 Key",
		"F4 Key",
		"F5 Key",
		"F6 Key",
		"F7 Key",
		"F8 Key",
		"F9 Key",
		"F10 Key",
		"NUM Lock Key",
		"Scroll Lock Key",
		"Home Key",
		"Up Arrow Key",
		"Page Up Key",
		"Grey Minus (-) Key",
		"Left Arrow Key",
		"Keypad 5 Key",
		"Right Arrow Key",
		"Grey Plus (+) Key",
		"End Key",
		"Down Arrow Key",
		"Page Down Key",
		"Insert Key",
		"Delete Key",
		"SYSREQ Key",
		"Keypad Enter Key",
		"Left Back Slash (\\) Key",
		"F11 Key",
		"F12 Key",
		"Grey Slash (/) Key",
		"PA1 Key",
		"F13 Key",
		"F14 Key",
		"F15 Key",
		"Grey Home Key",
		"Grey Up Arrow Key",
		"Grey Page Up Key",
		"Grey Left Arrow Key",
		"Grey Right Arrow Key",
		"Grey End Key",
		"Grey Down Arrow Key",
		"Grey Page Down Key",
		"Grey Insert Key",
		"Grey Delete Key",
		"F21 Key",
		"F22 Key",
		"F23 Key",
		"F24 Key",
		"UNNAMED Key",
		"Erase EOF Key",
		"",
		"Copy Play Key",
		"Right Control Key",
		"Right Alt Key",
		"CR Sel Key",
		"",
		"EX Sel Key",
		"UNAMED_2 Key",
		"Clear Key",
		"Any Shift Key",
		"Any Control Key",
		"Any Alt Key",
	};
	static readonly string[] MouseAxisNames = {"Mouse Down/Up Movement", "Mouse Left/Right Movement"};
	static readonly string[] MouseAxisShortNames = {"Down/Up", "Left/Right"};
	/// <summary>
	/// FillMouse reports three buttons, so only the first three entries are reached through
	/// ButtonCount.
	/// </summary>
	static readonly string[] MouseButtonNames = {"Left button", "Middle button", "Right button", null};
	static readonly string[] MouseButtonShortNames = {"LeftBtn", "MiddleBtn", "RightBtn"};

	/// <summary>
	/// A reduced view of a joystick's controls. The Z, R, U and V flags say only how many extra
	/// axes it has, not which physical controls they are.
	/// </summary>
	struct JoystickCaps {
		public bool hasZ;
		public bool hasR;
		public bool hasU;
		public bool hasV;
		public bool hasPov;
		public int buttons;
	}

	/// <summary>
	/// Null until Enumerate runs, and set back to null by Free and at subsystem registration.
	/// </summary>
	static List<InputDeviceInfo> devices;

	// Cleared at startup, so a list from an earlier play session isn't reused.
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() {
		devices = null;
	}

	/// <summary>
	/// Returns the cached count unless reset is true or nothing is cached yet. In those cases it
	/// rebuilds the whole list, so indices handed out earlier can point to different devices
	/// afterwards.
	/// </summary>
	public static int Enumerate(bool reset) {
		if (devices != null && !reset) {
			return devices.Count;
		}
		// The keyboard is always index 0 and the mouse index 1, so joysticks start at index 2. For
		// example, the third joystick found sits at index 4 and is named "joystick3".
		devices = new List<InputDeviceInfo> {FillKeyboard(), FillMouse()};
		int joysticks = 0;
		foreach (InputDevice device in InputSystem.devices) {
			if (joysticks >= MaxJoysticks) {
				break;
			}
			// Other device kinds are skipped and don't use up a joystick number. At most 14
			// joysticks are listed, which gives 16 entries in all.
			if (device is Joystick || device is Gamepad) {
				devices.Add(FillJoystick(device, joysticks));
				joysticks++;
			}
		}
		return devices.Count;
	}

	public static InputDeviceInfo Get(int index) {
		return devices != null && index >= 0 && index < devices.Count ? devices[index] : null;
	}

	public static void Free() {
		devices = null;
	}

	static InputDeviceInfo FillKeyboard() {
		return new InputDeviceInfo {
			AxisCount = 0, ButtonCount = 121, ShortName = "keyboard", DisplayName = "Keyboard", MatchName = "keyboard",
			ButtonNames = KeyNames, ButtonShortNames = KeyShortNames,
		};
	}

	static InputDeviceInfo FillMouse() {
		return new InputDeviceInfo {
			AxisCount = 2, ButtonCount = 3, ShortName = "mouse", DisplayName = "Mouse", MatchName = "mouse",
			AxisNames = MouseAxisNames, AxisShortNames = MouseAxisShortNames,
			ButtonNames = MouseButtonNames, ButtonShortNames = MouseButtonShortNames,
		};
	}

	/// <summary>
	/// Starts with the caps, then fills the axes and buttons in a fixed order. A gamepad ends with
	/// 6 axes and 14 buttons: 10 buttons plus 4 hat directions.
	/// </summary>
	static InputDeviceInfo FillJoystick(InputDevice device, int index) {
		JoystickCaps caps = Caps(device);
		string[] axisNames = new string[MaxAxes];
		string[] axisShortNames = new string[MaxAxes];
		string[] buttonNames = new string[MaxButtons + 4];
		string[] buttonShortNames = new string[MaxButtons + 4];
		string product = device.description.product;
		InputDeviceInfo info = new InputDeviceInfo {
			DisplayName = string.IsNullOrEmpty(product) ? $"Joystick {index + 1}" : product,
			ShortName = $"joystick{index + 1}",
			AxisNames = axisNames,
			AxisShortNames = axisShortNames,
			ButtonNames = buttonNames,
			ButtonShortNames = buttonShortNames,
		};
		// This has to run before the axis names are set, because the Z axis is labelled head roll
		// for a tracker and throttle for every other layout.
		info.MatchName = MatchName(info.DisplayName, caps);
		axisNames[0] = "Down/Up Movement";
		axisShortNames[0] = "Down/Up";
		axisNames[1] = "Left/Right Movement";
		axisShortNames[1] = "Left/Right";
		// Optional axes are packed after the two fixed ones. A device that has R but not Z puts
		// the rudder at slot 2.
		int axis = 2;
		if (caps.hasZ) {
			if (info.MatchName == "tracker") {
				axisNames[axis] = "Left/Right Head Roll";
				axisShortNames[axis] = "HeadRoll";
			} else {
				axisNames[axis] = "Throttle Control";
				axisShortNames[axis] = "Throttle";
			}
			axis++;
		}
		if (caps.hasR) {
			axisNames[axis] = "Rudder Movement";
			axisShortNames[axis] = "Rudder";
			axis++;
		}
		if (caps.hasU) {
			axisNames[axis] = "5th axis Movement";
			axisShortNames[axis] = "5thAxis";
			axis++;
		}
		if (caps.hasV) {
			axisNames[axis] = "6th axis Movement";
			axisShortNames[axis] = "6thAxis";
			axis++;
		}
		info.AxisCount = axis;
		int button = 0;
		for (; button < caps.buttons; button++) {
			buttonNames[button] = $"Button {button + 1}";
			buttonShortNames[button] = $"Button{button + 1}";
		}
		// Hat directions come straight after the last real button. With 8 buttons, Hat Up is index
		// 8 and ButtonCount comes to 12.
		if (caps.hasPov) {
			buttonNames[button] = "Hat Up"; buttonShortNames[button++] = "HatUp";
			buttonNames[button] = "Hat Right"; buttonShortNames[button++] = "HatRight";
			buttonNames[button] = "Hat Down"; buttonShortNames[button++] = "HatDown";
			buttonNames[button] = "Hat Left"; buttonShortNames[button++] = "HatLeft";
		}
		info.ButtonCount = button;
		return info;
	}

	/// <summary>
	/// A gamepad is given fixed caps without looking at its controls. Any other device must be a
	/// Joystick, which Enumerate guarantees by its filter.
	/// </summary>
	static JoystickCaps Caps(InputDevice device) {
		JoystickCaps caps = new JoystickCaps();
		// A gamepad gets every axis, a hat and ten buttons.
		if (device is Gamepad) {
			caps.hasZ = caps.hasR = caps.hasU = caps.hasV = caps.hasPov = true;
			caps.buttons = 10;
			return caps;
		}
		Joystick joystick = (Joystick)device;
		int axes = 0;
		foreach (InputControl child in device.children) {
			// ButtonControl derives from AxisControl in the Input System, so the button test must
			// come first. Otherwise every button would also be counted as an axis.
			if (child is ButtonControl) {
				caps.buttons++;
			} else if (child is AxisControl) {
				axes++;
			}
		}
		// Only the button count is clamped. Axes beyond the fourth are ignored by the flags below.
		caps.buttons = Mathf.Min(caps.buttons, MaxButtons);
		// The count alone sets the flags, in the order Z, R, U, V. For example, three axis
		// children give Z, R and U.
		caps.hasZ = axes > 0;
		caps.hasR = axes > 1;
		caps.hasU = axes > 2;
		caps.hasV = axes > 3;
		caps.hasPov = joystick.hatswitch != null;
		return caps;
	}

	/// Which of the shipped layout sets this device could populate, by its name or its controls.
	static string MatchName(string displayName, JoystickCaps caps) {
		// The checks run in order and the first match wins, and string.Contains here is
		// case-sensitive. A name match decides at once, while the control-based patterns are only
		// tried for names that didn't match an earlier check.
		if (displayName.Contains("Tracker")) {
			return "tracker";
		}
		// For example, Z, R, a hat and exactly 8 buttons give "sidewind" whatever the device is
		// called. A gamepad's fixed 10 buttons fit none of these patterns, so it falls through to
		// "joystick" unless its name matches.
		if (displayName.Contains("SideWinder") || (caps.hasZ && caps.hasR && caps.hasPov && caps.buttons == 8)) {
			return "sidewind";
		}
		if (displayName.Contains("Flightstick Pro") || (caps.hasZ && caps.hasPov && caps.buttons == 4)) {
			return "fltstick";
		}
		if (displayName.Contains("Thrustmaster") || (caps.hasR && caps.hasPov && caps.buttons == 4)) {
			return "tmaster";
		}
		return "joystick";
	}
}
