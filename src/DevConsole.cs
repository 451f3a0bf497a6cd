/*
 * Keeps one hidden console object alive across scenes, created after the first scene loads and
 * toggled by the backquote key. Escape closes it, or opens it while CheatCodes.Entering is set.
 * While open, it draws a dark panel with the last twelve output lines and a text field with
 * up/down history recall. On Enter it runs a command: sky lux per time-of-day phase, fog saving
 * and a fog editor window, a HUD glitch test, help, or else a cheat code. Open and Blocking tell
 * other code to leave keys alone, and after closing, Blocking stays true until Escape and
 * backquote are both released.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// In-game console: lighting and fog commands, a fog editor window and the cheat codes
/// </summary>
public sealed class DevConsole : MonoBehaviour
{
	/// <summary>
	/// Caps the output buffer in Print and sets the panel height.
	/// </summary>
	private const int MaxLines = 12;
	/// <summary>
	/// Name given to the input field, used both to focus it and to tell whether it has focus.
	/// </summary>
	private const string InputControl = "DevConsoleInput";
	/// <summary>
	/// Set by Close and cleared by Update once neither key is held, so the key that closed the
	/// console is not seen by gameplay.
	/// </summary>
	private static bool s_closing;

	public static bool Open { get; private set; }

	public static bool Blocking
	{
		get { return Open || (s_closing && Keyboard.current != null && (Keyboard.current.escapeKey.isPressed || Keyboard.current.backquoteKey.isPressed)); }
	}

	/// <summary>
	/// Runs before scene load, so the statics start false even when the domain is not reloaded
	/// between play sessions.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		Open = false;
		s_closing = false;
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void Create()
	{
		// Hidden from the hierarchy and kept by DontDestroyOnLoad, so one instance serves every
		// scene.
		GameObject go = new GameObject("Dev Console") { hideFlags = HideFlags.HideInHierarchy };
		DontDestroyOnLoad(go);
		go.AddComponent<DevConsole>();
	}

	private void Update()
	{
		Keyboard keyboard = Keyboard.current;
		if (keyboard == null)
		{
			return;
		}

		// Cleared before the toggle check, so a fresh press in the same frame can set it again
		// through Close.
		if (s_closing && !keyboard.escapeKey.isPressed && !keyboard.backquoteKey.isPressed)
		{
			s_closing = false;
		}

		// Backquote wins over Escape when both arrive in one frame.
		if (keyboard.backquoteKey.wasPressedThisFrame)
		{
			if (Open)
			{
				Close();
			}
			else
			{
				Show();
			}
		}
		else if (keyboard.escapeKey.wasPressedThisFrame)
		{
			if (Open)
			{
				Close();
			}
			else if (CheatCodes.Entering)
			{
				Show();
			}
		}
	}

	private readonly List<string> lines = new List<string>();
	/// <summary>
	/// Commands as entered, trimmed; a command equal to the last one is not stored twice.
	/// </summary>
	private readonly List<string> history = new List<string>();
	// Up/down recall, and the line being typed rides at its tail until used
	private string typed = "";
	/// <summary>
	/// Index into history; history.Count means the typed line.
	/// </summary>
	private int historyAt;
	private string input = "";
	private GUIStyle outputStyle;

	private void Show()
	{
		Open = true;
		s_closing = false;
		input = "";
		// Recall starts at the typed line, and the focus flag is consumed by the next OnGUI.
		historyAt = history.Count;
		focus = true;
		consoleCursorVisible = Cursor.visible;
		consoleCursorLock = Cursor.lockState;
		Cursor.visible = true;
		Cursor.lockState = CursorLockMode.None;
	}

	private void Close()
	{
		// The fog window restores its cursor first, then the console restores the state saved on
		// opening, so the console's saved state is what remains.
		ShowFog(false);
		Open = false;
		s_closing = true;
		GUIUtility.keyboardControl = 0; // The query keys must not reach the gameplay for a frame
		Cursor.visible = consoleCursorVisible;
		Cursor.lockState = consoleCursorLock;
	}

	// Steps through the history; the typed line waits at the end, still editable
	private void Recall(int p_step)
	{
		// Worked steps: with three entries and historyAt 3, up saves the typed line and shows
		// history[2]; down from 3 clamps to 3 and shows the typed line again.
		if (history.Count == 0)
		{
			return;
		}

		if (historyAt == history.Count)
		{
			typed = input; // The line in progress, saved for the way back down
		}

		historyAt = Mathf.Clamp(historyAt + p_step, 0, history.Count);
		input = historyAt == history.Count ? typed : history[historyAt];
		TextEditor te = (TextEditor) GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
		te.text = input;
		te.MoveTextEnd(); // The caret too: the text field keeps its own copy and takes its caret from that
	}

	private void OnGUI()
	{
		if (!Open)
		{
			return;
		}

		Event ev = Event.current;
		if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
		{
			// Escape is eaten here so the field ignores it; Update does the closing.
			ev.Use();
			return;
		}

		// The backquote key: the toggle itself - a Use() event never reaches the field it was pressed in.
		if (ev.type == EventType.KeyDown && Keyboard.current != null && Keyboard.current.backquoteKey.isPressed)
		{
			ev.Use();
			return;
		}

		bool inField = GUI.GetNameOfFocusedControl() == InputControl;
		// Enter works even with focus elsewhere. An empty or whitespace line is still passed to
		// Run, which ignores it.
		if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
		{
			if (input.Trim().Length > 0 && (history.Count == 0 || history[history.Count - 1] != input.Trim()))
			{
				history.Add(input.Trim());
			}

			historyAt = history.Count;
			Run(input);
			input = "";
			ev.Use();
		}

		// Up/down are only the recall's while the field has them: the fog window's sliders read them as nudges
		if (inField && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.UpArrow || ev.keyCode == KeyCode.DownArrow))
		{
			Recall(ev.keyCode == KeyCode.UpArrow ? -1 : 1);
			ev.Use();
		}

		float line = 20f;
		// 20 * 13 + 12 = 272 pixels, for twelve output lines, the input line and margins; fogRect
		// starts at y 280, just below.
		float height = line * (MaxLines + 1) + 12f;
		GUI.color = new Color(0f, 0f, 0f, 0.8f);
		GUI.DrawTexture(new Rect(0f, 0f, Screen.width, height), Texture2D.whiteTexture);
		GUI.color = Color.white;
		if (outputStyle == null)
		{
			// Built lazily because GUI.skin can only be read inside OnGUI. The focused and hover
			// colors copy the normal one so the output never changes color.
			outputStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerLeft, wordWrap = false, fixedHeight = 0f };
			outputStyle.focused.textColor = outputStyle.hover.textColor = outputStyle.normal.textColor;
		}

		// One block, not a label per line
		GUI.TextArea(new Rect(6f, 4f, Screen.width - 12, MaxLines * line), string.Join("\n", lines.ToArray()), outputStyle);
		GUI.SetNextControlName(InputControl);
		input = GUI.TextField(new Rect(6f, 4f + MaxLines * line, Screen.width - 12, line + 2f), input);
		// Focus is requested only once the named field has been drawn.
		if (focus)
		{
			GUI.FocusControl(InputControl);
			focus = false;
		}

		// The fog window, alive while it is up
		if (fogShown)
		{
			// The window closes itself when the mission goes away.
			if (WorldEnvironment.Current == null || !WorldEnvironment.Current.HasMission)
			{
				ShowFog(false);
				return;
			}

			GUI.color = new Color(1f, 1f, 1f, 0.95f);
			// The window id is this component's instance id, and the layout grows fogRect's zero
			// height to fit the content.
			fogRect = GUILayout.Window(GetInstanceID(), fogRect, FogWindow, "Fog");
			GUI.color = Color.white;
		}
	}

	// The same cursor release the console itself makes - the freelook must not spin behind the window
	private void ShowFog(bool p_shown)
	{
		// Repeated calls do nothing, so the cursor state saved on first opening is never
		// overwritten.
		if (p_shown == fogShown)
		{
			return;
		}

		fogShown = p_shown;
		if (p_shown)
		{
			cursorWasVisible = Cursor.visible;
			cursorWasLock = Cursor.lockState;
			Cursor.visible = true;
			Cursor.lockState = CursorLockMode.None;
		}
		else
		{
			Cursor.visible = cursorWasVisible;
			Cursor.lockState = cursorWasLock;
		}
	}

	private Rect fogRect = new Rect(20f, 280f, 340f, 0f);
	private bool focus;
	private bool fogShown;
	private bool consoleCursorVisible;
	private CursorLockMode consoleCursorLock;
	private bool cursorWasVisible;
	private CursorLockMode cursorWasLock;

	private void FogWindow(int p_id)
	{
		WorldEnvironment env = WorldEnvironment.Current;
		// Negative entry values stand for the scene's base value, which the sliders show until
		// edited.
		MissionLighting.Entry e = env.FogEntry;
		bool edited = false;

		// Distance: 0 turns the haze off
		float dist = e.FogDistance >= 0f ? e.FogDistance : env.BaseFogDistance;
		edited |= FogSlider(dist > 0f ? string.Format("Distance {0:0} m", dist) : "Distance: no fog", ref dist, 0f, 50000f);
		if (edited)
		{
			// Example: a slider value of 1234 stores 1250.
			e.FogDistance = Mathf.Round(dist / 50f) * 50f; // 50 m steps
		}

		// Color: off keeps the mission's (the sky's) own color
		bool custom = GUILayout.Toggle(e.HasFogColor, " Custom color (off: the sky's)");
		if (custom != e.HasFogColor)
		{
			e.HasFogColor = custom;
			edited = true;
		}

		if (custom)
		{
			float r = e.FogColor.r * 255f, g = e.FogColor.g * 255f, b = e.FogColor.b * 255f;
			float brightness = e.FogBrightness;
			bool colorEdited = FogSlider(string.Format("Red {0:0}", r), ref r, 0f, 255f);
			colorEdited |= FogSlider(string.Format("Green {0:0}", g), ref g, 0f, 255f);
			colorEdited |= FogSlider(string.Format("Blue {0:0}", b), ref b, 0f, 255f);
			if (colorEdited)
			{
				// Example: red at 127.6 stores 128 / 255.
				e.FogColor = new Color(Mathf.Round(r) / 255f, Mathf.Round(g) / 255f, Mathf.Round(b) / 255f); // Whole 0-255 steps
			}

			if (FogSlider(string.Format("Brightness {0:0.00}", brightness), ref brightness, 0f, 2f))
			{
				// Example: 0.456 stores 0.46.
				e.FogBrightness = Mathf.Round(brightness * 100f) / 100f; // 0.01 steps
				colorEdited = true;
			}

			edited |= colorEdited;
		}

		if (env.FogHasHeight)
		{
			float height = e.FogHeight >= 0f ? e.FogHeight : env.BaseFogHeight;
			// The range reaches twice the base height, and at least 5000: a base of 3000 gives
			// 6000.
			if (FogSlider(string.Format("Height {0:0} m", height), ref height, 0f, Mathf.Max(5000f, env.BaseFogHeight * 2f)))
			{
				e.FogHeight = Mathf.Round(height); // 1 m steps
				edited = true;
			}
		}

		// Shown only where the scene's own fog carries a sky density
		if (env.FogHasSkyDensity)
		{
			float density = e.SkyFogDensity >= 0f ? e.SkyFogDensity : env.BaseSkyFogDensity;
			if (FogSlider(string.Format("Sky fog {0:0.######}", density), ref density, 0f, Mathf.Max(env.BaseSkyFogDensity * 4f, 0.01f)))
			{
				e.SkyFogDensity = density;
				edited = true;
			}
		}

		// All edits in one pass are applied with a single ApplyFog call.
		if (edited)
		{
			env.ApplyFog();
		}

		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Save"))
		{
			// SaveFog's text is printed either way, with "Saved " only on success.
			Print(env.SaveFog(out string info) ? "Saved " + info : info);
		}

		if (GUILayout.Button("Reset"))
		{
			env.ResetFog();
		}

		if (GUILayout.Button("Close"))
		{
			ShowFog(false);
		}

		GUILayout.EndHorizontal();
		GUI.DragWindow();
	}

	/// <summary>
	/// Returns true only when the slider moved this pass, writing the new value back.
	/// </summary>
	private static bool FogSlider(string p_label, ref float p_value, float p_min, float p_max)
	{
		GUILayout.Label(p_label);
		float value = GUILayout.HorizontalSlider(p_value, p_min, p_max);
		if (value == p_value)
		{
			return false;
		}

		p_value = value;
		return true;
	}

	private void Print(string p_line)
	{
		lines.Add(p_line);
		// The oldest line is dropped once the buffer passes twelve.
		if (lines.Count > MaxLines)
		{
			lines.RemoveAt(0);
		}
	}

	private void Run(string p_command)
	{
		// An empty separator array splits on whitespace, so blank input prints nothing.
		string[] args = p_command.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
		if (args.Length == 0)
		{
			return;
		}

		Print("> " + p_command.Trim());
		WorldEnvironment env = WorldEnvironment.Current;
		// Commands match case-insensitively.
		string command = args[0].ToLowerInvariant();
		switch (command)
		{
			case "settod":
				// The phase must parse as a whole number from 0 to 3.
				if (args.Length != 2 || !int.TryParse(args[1], out int phase) || phase < 0 || phase > 3)
				{
					Print("Usage: SetTOD n (0-3)");
				}
				else if (env == null || !env.HasMission)
				{
					Print("No mission loaded");
				}
				else
				{
					Print(string.Format("Sky lux {0:0.###}", env.SetPhaseSkyLux(phase)));
				}

				break;

			case "savetod":
				if (env == null || !env.HasMission)
				{
					Print("No mission loaded");
				}
				else
				{
					Print(env.SaveSkyLux(out string savedFile) ? "Saved " + savedFile : savedFile);
				}

				break;

			case "fog":
				if (env == null || !env.HasMission)
				{
					Print("No mission loaded");
				}
				else
				{
					ShowFog(true);
				}

				break;

			case "savefog":
				if (env == null || !env.HasMission)
				{
					Print("No mission loaded");
				}
				else
				{
					Print(env.SaveFog(out string savedFog) ? "Saved " + savedFog : savedFog);
				}

				break;

			case "glitch":
				if (args.Length == 2 && args[1].ToLowerInvariant() == "stats")
				{
					HudPage page = UnityEngine.Object.FindAnyObjectByType<HudPage>();
					Print(page == null ? "No HUD" : page.GlitchStats);
				}
				else if (args.Length == 2 && args[1].ToLowerInvariant() == "debug")
				{
					// The global counts as on at 0.5 or above, and each call flips it.
					bool on = Shader.GetGlobalFloat("_HudGlitchDebug") < 0.5f;
					Shader.SetGlobalFloat("_HudGlitchDebug", on ? 1f : 0f);
					Print(on ? "HUD glitch debug on" : "HUD glitch debug off");
				}
				else
				{
					float secs = 3f;
					// With no argument the glitch lasts 3 seconds. More than two words, or a
					// second word that is not a non-negative number, prints the usage.
					if (args.Length > 2 || (args.Length == 2 && (!float.TryParse(args[1], out secs) || secs < 0f)))
					{
						Print("Usage: Glitch [seconds] (default 3, 0 stops)");
					}
					else if (Cockpit.Current == null)
					{
						Print("No cockpit");
					}
					else
					{
						Cockpit.TestArcGlitch(secs);
						Print(string.Format("HUD glitch for {0:0.##}s", secs));
					}
				}

				break;

			case "help":
				Print("SetTOD n, SaveTOD, Fog, SaveFog, Glitch [seconds|debug|stats], Help");
				Print("Cheats: " + string.Join(", ", CheatCodes.Codes));
				break;

			default:
				string cheat = args[0].ToLowerInvariant();
				// Exact match on the lowercased word, so only lowercase entries of
				// CheatCodes.Codes can match.
				if (Array.IndexOf(CheatCodes.Codes, cheat) >= 0)
				{
					string message = CheatCodes.Run(cheat, Print);
					if (message != null)
					{
						Print(message);
					}
				}
				else
				{
					Print("Unknown command: " + args[0]);
				}

				break;
		}
	}
}
