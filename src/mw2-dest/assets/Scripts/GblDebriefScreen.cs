using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ghost Bear's Legacy's debrief, after a mission flown from the mission computer or the combat simulator.
/// Prepare reads how the mission went from the sim's hand-off and moves the pilot on: a won campaign mission
/// takes the pilot to the next one (its win movies play before the screen), a lost one counts as failed; the
/// combat simulator changes nothing. The screen then types out the mission's debriefing, the scenario's
/// first four letters and DBFS after a success, DBFF otherwise, on the mission computer's screen, with the
/// mission's debrief voice from DBSOUND.MW2 after a win. Leaving plays the won mission's leave movies, then goes
/// back to the combat simulator, or to the mission computer, or to the main-menu room once the campaign is over.
/// </summary>
public sealed class GblDebriefScreen : IShellScreen
{
	private const int Background = 14;
	private const int TextLeft = 85;
	private const int TextTop = 27;
	private const int TextWidth = 469;
	private const int TextBottom = 403;
	private const int PageSlot = 7;
	private const int ExitSlot = 6;

	/// <summary>The first of the Bloodright trials: a pilot who failed a mission is done once past the ones before.</summary>
	private const int BloodrightTrials = 17;

	private static readonly MenuButton[] Buttons =
	{
		new MenuButton(2, 8, 90, 124, 0, 0, ""),
		new MenuButton(2, 119, 90, 235, 0, 0, ""),
	};

	private static bool won;
	private static bool fromSimulator;
	private static string scenario;
	private static GblShell.Mission debriefed;

	private readonly ShellMain shell;
	private readonly List<ShellPage> pages = new List<ShellPage>();
	private ButtonMenu menu;
	private ShellImage title;
	private ShellSample ambience;
	private ShellSample voice;
	private int page;
	private bool done;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		won = fromSimulator = false;
		scenario = null;
		debriefed = null;
	}

	private GblDebriefScreen(ShellMain shell) { this.shell = shell; }

	/// <summary>Takes the mission's result and moves the current pilot on; winMovies are the movies of a won
	/// campaign mission, to play before the screen.</summary>
	public static void Prepare(ShellMain shell, bool fromCombatSimulator, out string[] winMovies)
	{
		winMovies = null;
		fromSimulator = fromCombatSimulator;
		debriefed = null;
		GblPilot pilot = GblPilots.Current;
		int index = pilot != null ? pilot.Mission : -1;
		won = SimHandoff.MissionWon;
		if (won && !fromSimulator && GblShell.IsTrial(index) && Kills() == 0 && !GblShell.TrialWonWithoutKills(index))
			won = false;
		if (fromSimulator)
			scenario = shell.Scenario;
		else if (pilot != null && index < GblShell.Missions.Length)
		{
			debriefed = GblShell.Missions[index];
			scenario = debriefed.Scenario;
			if (won)
			{
				winMovies = debriefed.Win;
				pilot.Mission++;
			}
			else
				pilot.FailedMissions++;
			GblPilots.Save();
		}
		else
			scenario = null;
		shell.Scenario = scenario;
	}

	/// <summary>The player's mech and vehicle kills, from the career record.</summary>
	private static int Kills()
	{
		byte[] career = SimHandoff.CareerRecord;
		if (career == null || career.Length < 76) return 0;
		return BitConverter.ToUInt16(career, 30) + BitConverter.ToUInt16(career, 74);
	}

	/// <summary>The screen for what Prepare took; null when there is nothing to debrief.</summary>
	public static GblDebriefScreen Draw(ShellMain shell)
	{
		if (string.IsNullOrEmpty(scenario)) return null;
		GblDebriefScreen screen = new GblDebriefScreen(shell);
		string file = (scenario.Length >= 4 ? scenario.Substring(0, 4) : scenario.PadRight(4, '_'))
			+ (won ? "DBFS" : "DBFF");
		int top = TextTop + (shell.TitleFont != null ? shell.TitleFont.Height * 2 : 0);
		TextPages.LoadTextPages(screen.pages, TextLeft, top, TextWidth, TextBottom - top,
			file.ToUpperInvariant(), shell.BodyFont, "");
		if (screen.pages.Count == 0) return null;

		ShellVideo.CloseAll();
		shell.View.LoadBackground(shell.Database, Background);
		screen.menu = new ButtonMenu(shell.ButtonFont, Buttons, Buttons.Length);
		if (screen.pages.Count < 2) screen.menu.DisableButton(0);
		ShellVideo.Play(PageSlot, "wgbmc001", 2, 8, 65);
		ShellVideo.Play(ExitSlot, "wgbmc002", 2, 119, 65);
		if (shell.TitleFont != null)
			screen.title = ShellText.AddOverlayText(shell.TitleFont, TextLeft, TextTop,
				won ? "MISSION SUCCESSFUL" : "MISSION FAILED", null);
		screen.ambience = Sample(shell, shell.Database, 122, 50);
		if (screen.ambience != null)
		{
			screen.ambience.EnableLoop();
			screen.ambience.Start();
		}
		if (won && debriefed != null)
		{
			screen.voice = Sample(shell, GblShell.SoundDatabase, debriefed.DebriefVoice, 75);
			screen.voice?.Start();
		}
		screen.pages[0].Restart();
		return screen;
	}

	private static ShellSample Sample(ShellMain shell, MW2Database database, int item, int volume)
	{
		byte[] bytes = item > 0 ? database?.GetItem(item) : null;
		if (bytes == null) return null;
		ShellSample sample = new ShellSample(shell.gameObject, bytes, string.Format("GBL debrief {0:x}", item));
		sample.SetVolume(volume);
		return sample;
	}

	public void Frame(float deltaTime)
	{
		if (done) return;
		for (int i = 0; i < shell.Passes; i++)
			pages[page].TypeStep();
		pages[page].Flush();
		ShellMouse mouse = shell.Mouse;
		if (!mouse.LeftPressed) return;
		switch (menu.HitTest(mouse.X, mouse.Y))
		{
			case 0:
				pages[page].Hide();
				page = (page + 1) % pages.Count;
				pages[page].Restart();
				break;
			case 1:
				Leave();
				break;
		}
	}

	/// <summary>Where the debrief leads: the simulator it came from, the main-menu room once the pilot's
	/// campaign is over (its finale is there), else the mission computer for the next mission.</summary>
	private void Leave()
	{
		GblPilot pilot = GblPilots.Current;
		int next = fromSimulator ? GblShell.CombatSimulator
			: pilot == null || pilot.Mission >= GblShell.Missions.Length
				|| (pilot.FailedMissions != 0 && pilot.Mission >= BloodrightTrials) ? GblShell.MainMenu
			: GblShell.MissionComputer;
		Close();
		string[] leave = won && debriefed != null ? debriefed.Leave : new string[0];
		GblShell.PlayMovies(shell, leave, GblShell.Message(next), GblShell.Message(GblShell.Debrief));
	}

	public void Interrupt(ShellMessage message)
	{
		if (done) return;
		Close();
		shell.PostMessage(message, GblShell.Message(GblShell.Debrief));
	}

	private void Close()
	{
		done = true;
		ShellVideo.CloseAll();
		menu?.Dispose();
		menu = null;
		foreach (ShellPage shown in pages) shown.Dispose();
		pages.Clear();
		if (title != null) UnityEngine.Object.Destroy(title.gameObject);
		ambience?.Dispose();
		voice?.Dispose();
		ambience = voice = null;
		shell.Unregister(this);
	}
}
