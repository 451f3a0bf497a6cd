/*
 * Runs the combat simulator shell screen. The constructor loads sounds, background, menu, scenario
 * and looping videos. Frame runs each tick to animate the blinking lights, hit-test the mouse
 * against the five buttons and act on clicks. The arrows cycle the chassis of star 0's first mech
 * through Step. Done tears everything down once, restores the star saved on entry when leaving by
 * exit or quit, saves the roster and passes the message back to the shell.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public sealed class GblCombatSimulatorScreen : IShellScreen
{
	const string CheatAll = "PNCHP";
	const string CheatElemental = "KNSSKB@R^";
	/// <summary>
	/// Number of chassis the arrows cycle through; the constructor sets it from the first mech's
	/// pilot name and caps it at the chassis table length.
	/// </summary>
	public static int ChassisCount = 29;
	const int Background = 9;
	const int PlanetSlot = 0, BlinkB = 15, LaunchSlot = 16, BlinkA = 17, BlinkC = 18;
	const int ExitSlot = 24, MechSlot = 25;
	/// <summary>
	/// Hit areas in order: launch, exit, mech lab, next, previous; Frame's switch relies on these
	/// indexes.
	/// </summary>
	static readonly MenuButton[] Buttons =
	{
		new MenuButton(473,  9, 608, 80), new MenuButton(408, 402, 496, 426),
		new MenuButton(178, 406, 242, 430), new MenuButton(242, 406, 263, 430, 172, 414),
		new MenuButton(154, 406, 178, 430, 172, 414),
	};
	static readonly string[] Scenarios =
		{ "jackscn1", "chedscn1", "edamscn1", "provscn1", "goudscn1", "colbscn1",
		  "goatscn1", "whizscn1", "swisscn1" };
	/// <summary>
	/// Static, so the scenario persists between visits; it is only re-rolled when arriving with
	/// previous 1 or 10.
	/// </summary>
	static int scenarioIndex;
	const string MechLabText = " MECH LAB      ";
	const int TextX = 172, TextY = 414;
	static readonly byte[] PlainColors = ShellText.IdentityExcept(0, 255);
	static readonly byte[] LitColors = Lit();
	/// <summary>
	/// The lit table differs from the plain one only in entry 1.
	/// </summary>
	static byte[] Lit() { byte[] a = ShellText.IdentityExcept(0, 255); a[1] = 90; return a; }
	/// <summary>
	/// Copy of star 0 taken when entered with previous 1, restored by Done on exit or quit.
	/// </summary>
	static CustomStar savedStar;
	readonly ShellMain shell;
	readonly GblPilot pilot;
	ButtonMenu menu;
	ShellSample launchSound, ambience;
	ShellImage starText;
	int shownChassis;
	bool textLit;
	/// <summary>
	/// hovered starts true so the first frame with no button under the mouse resets the exit frame
	/// and the text.
	/// </summary>
	bool blink; bool hovered = true; bool done;

	/// <summary>
	/// Runs at subsystem registration, before the first scene loads, so static state starts fresh
	/// each run.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() { ChassisCount = 29; scenarioIndex = 0; savedStar = null; }

	public GblCombatSimulatorScreen(ShellMain shell, GblPilot pilot, int previous)
	{
		this.shell = shell; this.pilot = pilot;
		CustomStar first=StarState.GetStar(0);
		string cheat=first.Mechs[0].Pilot??"";
		// The comparison ignores case, and a null pilot counts as an empty name.
		ChassisCount=String.Equals(cheat,CheatAll,StringComparison.OrdinalIgnoreCase)?31:String.Equals(cheat,CheatElemental,StringComparison.OrdinalIgnoreCase)?30:29;
		ChassisCount=Math.Min(ChassisCount,StarState.MechChassis.Length);
		if (previous == 1) savedStar = StarState.GetStar(0).Copy();
		if (previous == 1) SaveRoster();
		launchSound = Sample(80); ambience = Sample(122);
		ShellVideo.CloseAll(); shell.View.LoadBackground(shell.Database, Background);
		menu = new ButtonMenu(shell.ButtonFont, Buttons, Buttons.Length);
		// Random.value lies in 0 to 1, so the truncated product divided by 10 gives 0 to 8, one of
		// the nine scenarios; for example 0.5 gives 44 / 10 = 4.
		if (previous == 1 || previous == 10) { scenarioIndex = (int)(UnityEngine.Random.value * 89f) / 10; }
		shell.Scenario=Scenarios[scenarioIndex];
		MissionBriefingScreen.ShellApplyMissionUiInfo(shell.Scenario,previous==1,false);
		StarState.SelectStar(0,-1,-1,-1,-1);shownChassis=StarState.GetStarMechChassis(0);
		DrawStarText(false); StarState.SelectStar(0,-1,1,1,-1); PlayMech();
		ShellVideo.Play(BlinkA,"wgbcs001",344,129,609); ShellVideo.Play(BlinkB,"wgbcs010",370,284,609);
		ShellVideo.Play(BlinkC,"wgbcs002",337,127,609);
		Run(BlinkA); Run(BlinkB);
		ShellVideo.Play(20,"wgbcs005",59,237,72); ShellVideo.Play(21,"wgbcs006",540,133,72);
		ShellVideo.Play(22,"wgbcs007",139,36,72); ShellVideo.Play(23,"wgbcs008",325,35,72);
		ShellVideo.Play(LaunchSlot,"wgbcs004",473,9,65); ShellVideo.Play(ExitSlot,"wgbcs009",408,402,65);
		ShellVideo.Play(19,"wgbcs003",154,406,68); ShellVideo.SetFrame(LaunchSlot,0); ShellVideo.Show(LaunchSlot);
		ShellVideo.SetFrame(ExitSlot,0); ShellVideo.Show(ExitSlot);
		if (ambience != null) { ambience.SetVolume(70); ambience.EnableLoop(); ambience.Start(); }
		if (launchSound != null) launchSound.SetVolume(50);
	}

	ShellSample Sample(int item)
	{
		// A missing database or item gives a null sample, so each use of these sounds checks for
		// null.
		byte[] data = shell.Database == null ? null : shell.Database.GetItem(item);
		return data == null ? null
			: new ShellSample(shell.gameObject, data, "GBL combat simulator " + item.ToString("x"));
	}

	static void Run(int slot) { ShellVideo.Show(slot); ShellVideo.SetFlags(slot, 1, 0); }
	static void Stop(int slot) { ShellVideo.SetFlags(slot, 1, 1); ShellVideo.SetFlags(slot, 32, 32); }

	void PlayMech()
	{
		ShellVideo.Close(MechSlot); int chassis = StarState.GetStarMechChassis(0);
		// An out-of-range chassis, including -1, leaves the mech slot closed.
		if (chassis < 0 || chassis >= StarState.MechChassis.Length) return;
		ShellVideo.Play(MechSlot, "agbcs" + StarState.MechChassis[chassis].Code, 103, 238, 72, 20); Run(MechSlot);
	}

	void DrawStarText(bool lit, string text = null)
	{
		// The previous overlay is destroyed first, so only one exists; with no body font none is
		// drawn.
		if (starText != null) UnityEngine.Object.Destroy(starText.gameObject);
		starText = null; if (shell.BodyFont == null) return;
		if (text == null) text=shownChassis<0||shownChassis>=StarState.MechChassis.Length?MechLabText:StarState.MechChassis[shownChassis].Name;
		starText = ShellText.AddOverlayText(shell.BodyFont, TextX, TextY, text, lit?LitColors:PlainColors);
	}

	public void Frame(float deltaTime)
	{
		if (done) return;
		if (!ShellVideo.IsPlaying(PlanetSlot)) ShellVideo.Play(PlanetSlot,"aplan01c",156,52,74);
		// Alternates blink videos: when A and B both stop, C runs; when C stops, A and B run
		// again.
		if (!blink && !ShellVideo.IsPlaying(BlinkA) && !ShellVideo.IsPlaying(BlinkB))
		{
			Stop(BlinkA); Stop(BlinkB); Run(BlinkC); blink = true;
		}
		else if (blink && !ShellVideo.IsPlaying(BlinkC))
		{
			blink = false; Stop(BlinkC); Run(BlinkA); Run(BlinkB);
		}
		ShellMouse mouse = shell.Mouse; bool click = mouse.LeftPressed;
		// action stays -1 unless a click picks a button: 10 is launch, 1 exit, 9 mech lab.
		int hit = menu.HitTest(mouse.X, mouse.Y); int action = -1;
		switch (hit)
		{
		case 0: // Launch
			if (click) { ShellVideo.SetFrame(LaunchSlot, 1); ShellVideo.Show(LaunchSlot);
				if (launchSound != null) launchSound.Start(); action = 10; }
			break;
		case 1: // Exit
			if (!hovered) { ShellVideo.SetFrame(ExitSlot, 1); ShellVideo.Show(ExitSlot); hovered = true; }
			if (click) action = 1;
			break;
		case 2: // MECH LAB
			if (!hovered || textLit) { shownChassis = -1; DrawStarText(true, MechLabText); hovered = textLit = true; }
			if (click) { StarState.SelectStar(0,-1,-1,-1,-1);
				action = 9; }
			break;
		case 3: case 4: // next/previous
			if (!hovered || textLit) { shownChassis = StarState.GetStarMechChassis(0); DrawStarText(true); hovered = textLit = true; }
			if (click) Step(hit == 3 ? 1 : -1);
			break;
		default:
			// Guarded by hovered, so leaving the buttons resets the exit frame and draws unlit
			// text only once.
			if (hovered) { ShellVideo.SetFrame(ExitSlot, 0); ShellVideo.Show(ExitSlot);
				shownChassis = StarState.GetStarMechChassis(0); DrawStarText(false); hovered = textLit = false; }
			break;
		}
		if (action >= 0) Done(GblShell.Message(action));
	}

	void Step(int direction)
	{
		int size = ChassisCount;
		int index = shownChassis;
		// Tries successive chassis until SetStarMech returns non-zero, at most size + 3 times.
		// Going forward past the last index gives -1 with an empty variant. Going back from 0
		// gives -1 (empty), and the next try gives -2, which becomes size - 1, e.g. 28 when size
		// is 29.
		for (int guard = 0; guard <= size + 2; ++guard)
		{
			index += direction;
			string variant;
			if (direction > 0 && index >= size) { index = -1; variant = ""; }
			else if (direction < 0 && index == -1) variant = "";
			else
			{
				if (index == -2) index = size - 1;
				variant = StarState.MechChassis[index].Prefix;
			}
			StarState.SelectStar(0,-1,-1,-1,-1);
			if (StarState.SetStarMech(0, variant, null) != 0) break;
		}
		// Reads back whichever chassis ended up set, even if no attempt succeeded.
		shownChassis = StarState.GetStarMechChassis(0); DrawStarText(true); PlayMech();
	}

	void SaveRoster() { if (pilot != null) GblPilots.Save(); }
	public void Interrupt(ShellMessage message) { Done(message); }

	void Done(ShellMessage message)
	{
		// done stops a second teardown from Interrupt, and makes Frame return early afterwards.
		if (done) return; done = true; ShellVideo.CloseAll(); if (menu != null) menu.Dispose(); menu = null;
		if (launchSound != null) launchSound.Dispose(); if (ambience != null) ambience.Dispose();
		if (starText != null) UnityEngine.Object.Destroy(starText.gameObject);
		// Exit or quit restores the saved size, count, tonnage and up to three mechs, then drops
		// the copy; other messages keep the simulator's edits.
		if (message == GblShell.Message(1) || message == ShellMessage.Quit)
		{
			if (savedStar != null)
			{ StarState.SelectStar(0,-1,savedStar.Size,savedStar.Count,savedStar.Tonnage);
				for (int i=0;i<savedStar.Count&&i<3;++i)
					StarState.SetStarMech(i,savedStar.Mechs[i].Variant,savedStar.Mechs[i].Pilot); savedStar = null; }
		}
		SaveRoster();
		shell.Unregister(this); shell.PostMessage(message, GblShell.Message(7));
	}
}
