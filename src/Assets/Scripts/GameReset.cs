using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Drops a session's static state, so that one game's cached state cannot linger into another game's run.
public static class GameReset {
	// Types whose static state is kept across a change of game.
	static readonly HashSet<string> Kept = new HashSet<string> {
		"GameFiles", "AudioConfig", "GraphicsConfig", "SoundConfig", "SystemSettings", "DisplayBrightness",
		"InputDevices", "Mods", "ShellKeyboard", "NetMatch", "MeshDump", "TextureDump",
	};

	public static void ForgetGame() {
		// GameFiles is in Kept, so its edition is dropped here explicitly.
		GameFiles.ForgetEdition();
		foreach (var type in typeof(GameReset).Assembly.GetTypes())
			if (!Kept.Contains(type.Name)) {
				// DeclaredOnly: each type runs only its own parameterless ResetStatics, never an
				// inherited one.
				var reset = type.GetMethod("ResetStatics",
					BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
					null, Type.EmptyTypes, null);
				// Only methods Unity also runs at play mode start count.
				if (reset == null || reset.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() == null)
					continue;
				// Invoke wraps failures, hence InnerException; one failing type does not stop the
				// rest.
				try { reset.Invoke(null, null); }
				catch (Exception e) { Debug.LogError("GameReset: " + type.Name + ": " + (e.InnerException ?? e)); }
			}
	}
}
