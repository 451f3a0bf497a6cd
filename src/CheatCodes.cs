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
}
