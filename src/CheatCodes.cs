using System;
using UnityEngine.InputSystem;

/// <summary>
/// The cheat codes' keyboard side: a code is typed with Ctrl, Alt and Shift held down, and while they are the
/// typed keys belong to the code, not to the game's text fields and controls.
/// </summary>
public static class CheatCodes
{
	/// <summary>The keyboard the game reads its keys from.</summary>
	public static Keyboard GameKeyboard
	{
		get { return Keyboard.current; }
	}

	/// <summary>Whether a code is being typed: Ctrl, Alt and Shift are all held.</summary>
	public static bool Entering
	{
		get
		{
			Keyboard keyboard = Keyboard.current;
			return keyboard != null && keyboard.ctrlKey.isPressed && keyboard.altKey.isPressed && keyboard.shiftKey.isPressed;
		}
	}

	/// <summary>The codes the console takes, lower case.</summary>
	public static readonly string[] Codes = { "blorb", "enemaenema", "mightymouse", "lairdo", "zombie", "valvato", "dorcs" };

	/// <summary>Runs one of <see cref="Codes"/>: a switch flips and the message saying its new state comes back
	/// (p_print takes any further lines).
	/// Network play runs on fixed rules, so no code takes there.</summary>
	public static string Run(string p_code, Action<string> p_print)
	{
		if (Combat.NetRules)
		{
			return "No cheats in network play";
		}

		DifficultyCfg rules = Combat.Difficulty;
		switch (p_code)
		{
			case "blorb":
				rules.Invulnerable = !rules.Invulnerable;
				return OnOff("Invulnerability", rules.Invulnerable);
			case "enemaenema":
				rules.UnlimitedAmmo = !rules.UnlimitedAmmo;
				return OnOff("Unlimited ammunition", rules.UnlimitedAmmo);
			case "mightymouse":
				MechPilot.InfiniteJumpFuel = !MechPilot.InfiniteJumpFuel;
				return OnOff("Unlimited jump fuel", MechPilot.InfiniteJumpFuel);
			case "lairdo":
				MechPilot.LairdoCheat = !MechPilot.LairdoCheat;
				rules.HeatTracking = !MechPilot.LairdoCheat;
				return OnOff("Heat tracking", rules.HeatTracking);
			case "zombie":
				MechPilot.ZombieCheat = !MechPilot.ZombieCheat;
				return OnOff("Zombie enemies", MechPilot.ZombieCheat);
			case "valvato":
				MechPilot.ValvatoCheat = !MechPilot.ValvatoCheat;
				return OnOff("Star commands for every mech of your side", MechPilot.ValvatoCheat);
			case "dorcs":
				Dorcs.Show();
				return "The Dorcs";
			default:
				return null;
		}
	}

	private static string OnOff(string p_what, bool p_on)
	{
		return p_what + (p_on ? " on" : " off");
	}
}
