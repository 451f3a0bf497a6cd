/*
 * Routes the expansion's shell messages to its screens and builds the room screens they open.
 * Dispatch turns a ShellMessage back into a transition number by subtracting MessageBase and opens
 * the matching room, roster, mission computer, simulator, debrief or movie. It returns false for
 * any other message. Rooms are GblRoomScreen instances built from static tables of buttons, anims,
 * sounds and chains, chosen for the main menu by the pilot's clamped stage. A room closes itself
 * and posts the next transition message, which comes back through Dispatch. Movie sequences and
 * the simulator origin live in static fields shared between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The GBL expansion's shell: title and main-menu rooms, the mission tables and the
/// routing between its screens (roster, mission computer, simulator, debrief, finale).
/// </summary>
public static class GblShell
{
	public const int TitleFontItem = 29;
	public const int ButtonFontItem = 34;
	public const int BodyFontItem = 34;

	/// <summary>
	/// Transition numbers. Message adds MessageBase to each one, and Dispatch subtracts it again.
	/// MainMenu can also arrive as ShellMessage.MainMenu, which Dispatch maps to 1.
	/// </summary>
	public const int MainMenu = 1;
	public const int Debrief = 3;
	public const int MissionComputer = 5;
	public const int CombatSimulator = 7;
	public const int Title = 8;
	public const int MechLab = 9;
	public const int Simulator = 10;
	public const int PilotRoster = 12;
	public const int Video = 15;
	public const int Ending = 16;
	public const int EasterEgg = 17;

	/// <summary>
	/// Offsets every transition into its own message range, e.g. Title (8) is posted as message
	/// 1288.
	/// </summary>
	private const int MessageBase = 1280;

	/// <summary>
	/// Internal transitions that callers never pass in: 64 draws the debrief after the victory
	/// movies, 65 advances the movie list, and 66 draws the roster once its intro video ends.
	/// </summary>
	private const int DebriefScreenAfterVideo = 64;
	private const int MovieDone = 65;
	private const int RosterScreen = 66;
	/// <summary>
	/// Number of pilot rows on the roster; RosterButtons steps each row's vertical coordinates by
	/// 35.
	/// </summary>
	private const int RosterRows = 10;

	public const int RankLimit = 8;

	/// <summary>
	/// The tried flag stops a failed open from being retried on every read of SoundDatabase.
	/// </summary>
	private static MW2Database soundDatabase;
	private static bool soundDatabaseTried;

	/// <summary>
	/// State of the one running movie sequence, shared by PlayMovies and NextMovie; a new
	/// PlayMovies call replaces whatever sequence is pending.
	/// </summary>
	private static string[] movieList;
	private static int movieIndex;
	private static ShellMessage movieNext;
	private static ShellMessage movieWParam;

	/// <summary>
	/// Example: Message(Debrief) yields message 1283.
	/// </summary>
	public static ShellMessage Message(int transition)
	{
		return (ShellMessage)(MessageBase + transition);
	}

	/// <summary>
	/// The two tables differ only in their second entry; every table index below refers to the
	/// table picked here for the current edition.
	/// </summary>
	public static Mission[] Missions
	{
		get { return GameEditions.IsTitanium(GameFiles.Edition) ? TitaniumMissions : DosMissions; }
	}

	/// <summary>DBSOUND.MW2, opened once on first use; null if it can't be opened.</summary>
	public static MW2Database SoundDatabase
	{
		get
		{
			// After one failed attempt this keeps returning null.
			if (soundDatabase != null || soundDatabaseTried) return soundDatabase;
			// Set before the attempt so that a thrown exception still counts as tried.
			soundDatabaseTried = true;
			try
			{
				soundDatabase = new MW2Database(GameFiles.Locate("DBSOUND.MW2"));
			}
			catch (Exception e)
			{
				Debug.LogWarning("GblShell: DBSOUND.MW2 could not be opened: " + e.Message);
			}
			return soundDatabase;
		}
	}

	/// <summary>
	/// Flags are masked by GblRoomScreen.PlayAnim before use. A Slot of 0 makes the room
	/// constructor give the anim the next sequential slot.
	/// </summary>
	public readonly struct Anim
	{
		public readonly string Name;
		public readonly int Left;
		public readonly int Top;
		public readonly int Flags;
		public readonly int Slot;   // 0 = next free slot
		public Anim(string name, int left, int top, int flags, int slot = 0)
		{ Name = name; Left = left; Top = top; Flags = flags; Slot = slot; }
	}

	/// <summary>
	/// Volume and FadeEnd of -1 leave the sample unchanged. Held sounds are loaded but only start
	/// through StartHeld. Dbsound reads the item from DBSOUND instead of the shell's database, and
	/// an Item of 0 or less yields no sample.
	/// </summary>
	public readonly struct Sound
	{
		public readonly int Item;
		public readonly int Volume;
		public readonly int FadeEnd;
		public readonly bool Loop;
		public readonly bool Held;
		public readonly bool Dbsound;
		public Sound(int item, int volume = -1, bool loop = false, bool held = false, bool dbsound = false, int fadeEnd = -1)
		{
			Item = item; Volume = volume; Loop = loop; Held = held; Dbsound = dbsound; FadeEnd = fadeEnd;
		}
	}

	/// <summary>
	/// Indexed by the pilot's Mission or by OldMission. Scenario is copied to shell.Scenario when
	/// the mission computer opens. Launch lists the movies played before the simulator starts.
	/// </summary>
	public sealed class Mission
	{
		public readonly string Scenario;
		public readonly string Name;
		public readonly string Prefix;
		public readonly int BriefVoice;
		public readonly int DebriefVoice;
		public readonly int Stage;
		public readonly string[] Launch;
		public readonly string[] Win;
		public readonly string[] Leave;
		public Mission(string scenario, string name, string prefix,
			int briefVoice, int debriefVoice, int stage,
			string[] launch, string[] win, string[] leave)
		{
			Scenario = scenario; Name = name; Prefix = prefix;
			BriefVoice = briefVoice; DebriefVoice = debriefVoice;
			Stage = stage;
			Launch = launch; Win = win; Leave = leave;
		}
	}
	/// <summary>
	/// Shared arrays: None means no movies, because Dispatch checks Launch.Length; Sep and Attach
	/// are single-movie lists reused by many entries.
	/// </summary>
	private static readonly string[] None = new string[0];
	private static readonly string[] Sep = { "sep" };
	private static readonly string[] Attach = { "attach" };
	/// <summary>
	/// IsTrial treats indexes 0 and 12 of this table as trials.
	/// </summary>
	private static readonly Mission[] DosMissions =
	{
		new Mission("bassscn1", "Trial on Alshain", "bass", 1, 23, 2, None, None, new[] { "to", "attach", "warp", "sep" }),
		new Mission("jessscn1", "Defend on Mannedorf", "jess", 2, 24, 2, None, None, None),
		new Mission("claiscn1", "Patrol on Mannedorf", "clai", 3, 25, 0, None, new[] { "mraid" }, new[] { "attach", "warp", "sep", "land" }),
		new Mission("newcscn1", "Trial on Alshain", "newc", 4, 26, 1, None, None, new[] { "to", "attach", "warp" }),
		new Mission("jeehscn1", "Defend on Chandler", "jeeh", 5, -1, 1, Sep, Attach, None),
		new Mission("tim_scn1", "Strike on Chandler", "tim_", 6, 28, 0, Sep, Attach, new[] { "warp", "sep", "land" }),
		new Mission("andyscn1", "Strike on Wolcott", "andy", 7, 29, 1, new[] { "to", "attach", "warp", "sep" }, Attach, None),
		new Mission("fostscn1", "Circle of Equals", "fost", 8, 30, 1, Sep, Attach, None),
		new Mission("hoffscn1", "Raid on Jeanette", "hoff", 9, -1, 1, Sep, Attach, None),
		new Mission("zackscn1", "Defend on Jumpship", "zack", 10, 32, 1, None, None, None),
		new Mission("seanscn1", "Trial of Possession", "sean", 11, 33, 1, Sep, Attach, new[] { "warp" }),
		new Mission("franscn1", "Defend on Alshain", "fran", 12, 34, 0, Sep, None, None),
		new Mission("asahscn1", "Trial on Alshain", "asah", 13, 35, 1, None, None, new[] { "to", "attach", "warp" }),
		new Mission("petescn1", "Underwater Strike", "pete", 14, 36, 1, Sep, Attach, None),
		new Mission("cathscn1", "Strike on Moritz", "cath", 15, 37, 1, Sep, None, None),
		new Mission("sachscn1", "Strike on Moritz 2", "sash", 16, 38, 1, None, Attach, None),
		new Mission("branscn1", "Destroy Orbital Platform", "bran", 17, 39, 0, Sep, new[] { "mend", "attach", "warp", "sep", "land" }, None),
		new Mission("gui1scn1", "Bloodright Trial 1", "gui1", 18, 40, 0, None, None, None),
		new Mission("gui2scn1", "Bloodright Trial 2", "gui2", 19, 41, 0, None, None, None),
		new Mission("gui3scn1", "Bloodright Trial 3", "gui3", 20, 42, 0, None, None, None),
		new Mission("gui4scn1", "Bloodright Trial 4", "gui4", 21, 43, 0, None, None, None),
		new Mission("guinscn1", "Final Bloodright Trial", "guin", 22, 44, 0, None, None, None),
	};
	private static readonly Mission[] TitaniumMissions =
	{
		new Mission("bassscn1", "Trial on Alshain", "bass", 1, 23, 2, None, None, new[] { "to", "attach", "warp", "sep" }),
		new Mission("davescn1", "Defend on Mannedorf", "dave", 2, 24, 2, None, None, None),
		new Mission("claiscn1", "Patrol on Mannedorf", "clai", 3, 25, 0, None, new[] { "mraid" }, new[] { "attach", "warp", "sep", "land" }),
		new Mission("newcscn1", "Trial on Alshain", "newc", 4, 26, 1, None, None, new[] { "to", "attach", "warp" }),
		new Mission("jeehscn1", "Defend on Chandler", "jeeh", 5, -1, 1, Sep, Attach, None),
		new Mission("tim_scn1", "Strike on Chandler", "tim_", 6, 28, 0, Sep, Attach, new[] { "warp", "sep", "land" }),
		new Mission("andyscn1", "Strike on Wolcott", "andy", 7, 29, 1, new[] { "to", "attach", "warp", "sep" }, Attach, None),
		new Mission("fostscn1", "Circle of Equals", "fost", 8, 30, 1, Sep, Attach, None),
		new Mission("hoffscn1", "Raid on Jeanette", "hoff", 9, -1, 1, Sep, Attach, None),
		new Mission("zackscn1", "Defend on Jumpship", "zack", 10, 32, 1, None, None, None),
		new Mission("seanscn1", "Trial of Possession", "sean", 11, 33, 1, Sep, Attach, new[] { "warp" }),
		new Mission("franscn1", "Defend on Alshain", "fran", 12, 34, 0, Sep, None, None),
		new Mission("asahscn1", "Trial on Alshain", "asah", 13, 35, 1, None, None, new[] { "to", "attach", "warp" }),
		new Mission("petescn1", "Underwater Strike", "pete", 14, 36, 1, Sep, Attach, None),
		new Mission("cathscn1", "Strike on Moritz", "cath", 15, 37, 1, Sep, None, None),
		new Mission("sachscn1", "Strike on Moritz 2", "sash", 16, 38, 1, None, Attach, None),
		new Mission("branscn1", "Destroy Orbital Platform", "bran", 17, 39, 0, Sep, new[] { "mend", "attach", "warp", "sep", "land" }, None),
		new Mission("gui1scn1", "Bloodright Trial 1", "gui1", 18, 40, 0, None, None, None),
		new Mission("gui2scn1", "Bloodright Trial 2", "gui2", 19, 41, 0, None, None, None),
		new Mission("gui3scn1", "Bloodright Trial 3", "gui3", 20, 42, 0, None, None, None),
		new Mission("gui4scn1", "Bloodright Trial 4", "gui4", 21, 43, 0, None, None, None),
		new Mission("guinscn1", "Final Bloodright Trial", "guin", 22, 44, 0, None, None, None),
	};

	/// <summary>
	/// The mission the mission computer opens on; -1 = the current pilot's mission.
	/// </summary>
	public static int OldMission = -1;

	/// <summary>A follower anim, started once the watched slot stops playing.</summary>
	public readonly struct Chain
	{
		/// <summary>
		/// Watch is the slot that is polled. The follower plays in Next.Slot, which is used exactly
		/// as given, without the constructor's sequential numbering.
		/// </summary>
		public readonly int Watch;
		public readonly Anim Next;
		public Chain(int watch, Anim next) { Watch = watch; Next = next; }
	}

	/// <summary>
	/// Eight names; RankShown limits the display to the first six in the DOS edition.
	/// </summary>
	public static readonly string[] RankNames =
	{ "Cadet", "Mechwarrior", "Star Commander", "Star Captain", "Star Colonel", "Nova Commander", "Galaxy Commander", "Wolf" };

	/// <summary>Ranks shown: 6 in DOS, 8 in Titanium.</summary>
	public static int RankShown { get { return GameEditions.IsTitanium(GameFiles.Edition) ? 8 : 6; } }

	public static bool IsTrial(int mission) { return mission == 0 || mission == 12; }

	/// <summary>
	/// True only for index 12, and only in the DOS edition.
	/// </summary>
	public static bool TrialWonWithoutKills(int mission)
	{ return mission == 12 && !GameEditions.IsTitanium(GameFiles.Edition); }

	/// <summary>
	/// True once the combat simulator is opened and false again when the mission computer opens. It
	/// suppresses launch movies and is passed to the debrief's Prepare.
	/// </summary>
	private static bool simFromCombatSimulator;

	/// <summary>
	/// Unity runs this at subsystem registration before the scene loads, so these fields start
	/// fresh even when the domain is not reloaded between play sessions.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		simFromCombatSimulator = false;
		OldMission = -1;
		soundDatabase = null;
		soundDatabaseTried = false;
	}

	/// <summary>Plays the movies one after another, then posts next; a skip stops the rest.</summary>
	public static void PlayMovies(ShellMain shell, string[] names, ShellMessage next, ShellMessage wParam)
	{
		movieList = names;
		movieIndex = 0;
		movieNext = next;
		movieWParam = wParam;
		// Starts the first movie at once; an empty list posts next immediately.
		NextMovie(shell);
	}

	private static void NextMovie(ShellMain shell)
	{
		// Ends when the list is gone, exhausted, or the last movie was skipped; movieIndex > 0
		// means at least one movie has played. Example: {"to","attach"} plays "to", then on
		// MovieDone plays "attach" unless "to" was skipped, then posts next.
		if (movieList == null || movieIndex >= movieList.Length || (movieIndex > 0 && ShellFullscreenVideo.LastSkipped))
		{
			movieList = null;
			shell.PostMessage(movieNext, movieWParam);
			return;
		}
		string name = movieList[movieIndex++];
		// Each movie ends with MovieDone, which Dispatch routes back here; wParam is carried
		// through unchanged.
		ShellFullscreenVideo.Play(shell, name, Message(MovieDone), movieWParam);
	}

	/// <summary>
	/// Returns ten row buttons at indexes 0–9, followed by the accept, delete, launch-old-mission
	/// and pilot-info buttons at indexes 10–13.
	/// </summary>
	private static MenuButton[] RosterButtons()
	{
		List<MenuButton> buttons = new List<MenuButton>();
		for (int row = 0; row < RosterRows; row++)
			buttons.Add(new MenuButton(32, 83 + row * 35, 297, 116 + row * 35, 41, 91 + row * 35, ""));
		buttons.Add(new MenuButton(294, 450, 393, 474, 344, 455, "<~ACCEPT"));
		buttons.Add(new MenuButton(20, 450, 221, 474, 121, 455, "<~DELETE MECHWARRIOR"));
		buttons.Add(new MenuButton(373, 403, 562, 427, 468, 408, "<~LAUNCH OLD MISSION"));
		buttons.Add(new MenuButton(418, 403, 517, 427, 468, 408, "<~PILOT INFO"));
		return buttons.ToArray();
	}

	/// <summary>Handles the GBL shell's messages; false if the message isn't one of them.</summary>
	public static bool Dispatch(ShellMain shell, ShellMessage message, ShellMessage wParam)
	{
		// Example: message 1287 gives 7 (CombatSimulator). Any message outside the table matches
		// no case and falls to default.
		int transition = message == ShellMessage.MainMenu ? MainMenu : (int)message - MessageBase;
		// May be null; MainMenu and MissionComputer send the player to the roster when it is.
		GblPilot pilot = GblPilots.Current;
		switch (transition)
		{
			case Title:
				// Background 1. Sound 81 loops and fades towards 30, and sound 126 plays at volume
				// 50. Only buttons 1 and 3 react.
				Room(shell, 1, TitleButtons, TitleAnims,
					new[] { new Sound(81, -1, true, false, false, 30), new Sound(126, 50) },
					delegate(GblRoomScreen screen, int button)
					{
						if (button == 1) screen.Go(PilotRoster);
						else if (button == 3) ConfirmQuit(screen);
					}, TitleChains);
				return true;
			case PilotRoster:
				// Clears the old-mission override so the mission computer falls back to the
				// pilot's own mission.
				OldMission = -1;
				// Plays the roster intro video, whose end posts the RosterScreen transition.
				ShellFullscreenVideo.Begin(shell, RosterIntro, Message(RosterScreen), message, false);
				return true;
			case RosterScreen:
				GblRosterScreen.Draw(shell, RosterButtons());
				return true;
			case MovieDone:
				NextMovie(shell);
				return true;
			case MainMenu:
				if (pilot == null)
				{
					shell.PostMessage(Message(PilotRoster), message);
					return true;
				}
				// Selects one of the three parallel per-stage tables, e.g. a stage of 5 becomes 2
				// and -1 becomes 0.
				int stage = Mathf.Clamp(pilot.Stage, 0, 2);
				// The intro sound loops at volume 10 for stage 0 and 40 otherwise. Sound 121 is
				// held at sample index 1, so HoverSound(0, 1) starts it the first time the mouse
				// is over the mission computer button.
				Room(shell, MainMenuBackgrounds[stage], MainMenuButtons[stage], MainMenuAnims[stage],
					new[] { new Sound(MainMenuIntroSounds[stage], stage == 0 ? 10 : 40, true), new Sound(MainMenuLoopSound, 100, false, true) },
					delegate(GblRoomScreen screen, int button)
					{
						switch (button)
						{
							case 0:
								// Example: Mission 22 always goes to the finale dialog, and so
								// does Mission 18 with one failure; Mission 16 with failures still
								// opens the computer.
								if (pilot.Mission < 22 && (pilot.FailedMissions == 0 || pilot.Mission < 17))
								{
									screen.Go(MissionComputer);
									return;
								}
								ShellDialog.ShowMessage("This pilot has|already won the game.#Finale",
									delegate(int result) { screen.Go(Ending); });
								break;
							case 1:
								ConfirmQuit(screen);
								break;
							case 2:
								screen.Go(PilotRoster);
								break;
							case 3:
								screen.Go(CombatSimulator);
								break;
							case 4:
								screen.Go(EasterEgg);
								break;
						}
					}).HoverSound(0, 1);
				// Shown only on the main menu; closing any room hides it again.
				ShellVersion.Show();
				return true;
			case MissionComputer:
				if (pilot == null)
				{
					shell.PostMessage(Message(PilotRoster), message);
					return true;
				}
				// Works out where the computer was entered from: the mech bay message maps to
				// MechLab, the main-menu message maps to 1, and anything else loses MessageBase.
				int cameFrom = wParam == ShellMessage.MechBay ? MechLab : wParam == ShellMessage.MainMenu ? MainMenu : (int)wParam - MessageBase;
				// Clamping keeps the index inside the table, e.g. 22 selects the last entry, 21.
				Mission mission = Missions[Mathf.Clamp(OldMission >= 0 ? OldMission : pilot.Mission, 0, Missions.Length - 1)];
				shell.Scenario = mission.Scenario;
				simFromCombatSimulator = false;
				// The star is set up only on arrival from the main menu, debrief or roster, with 3
				// after a debrief and 1 otherwise; returning from the mech lab leaves it as it
				// was.
				if (cameFrom == MainMenu || cameFrom == Debrief || cameFrom == PilotRoster)
					GblMissionComputerScreen.SetUpStar(pilot, mission, cameFrom == Debrief ? 3 : 1);
				GblMissionComputerScreen computer = GblMissionComputerScreen.Draw(shell, pilot, mission, cameFrom);
				// Draw may return null, and then nothing is registered.
				if (computer != null) shell.Register(computer);
				return true;
			case CombatSimulator:
				int simFrom = wParam == ShellMessage.MechBay ? MechLab : wParam == ShellMessage.MainMenu ? MainMenu : (int)wParam - MessageBase;
				simFromCombatSimulator = true;
				shell.Register(new GblCombatSimulatorScreen(shell, pilot, simFrom));
				return true;
			case Simulator:
				// Replays of an old mission return to the roster afterwards; normal missions go to
				// the debrief.
				ShellMessage after = OldMission >= 0 ? Message(PilotRoster) : Message(Debrief);
				// Launch movies play only for a real mission with a valid index and a non-empty
				// list; otherwise the simulator launches at once.
				if (!simFromCombatSimulator && pilot != null && pilot.Mission < Missions.Length && Missions[pilot.Mission].Launch.Length != 0)
					PlayMovies(shell, Missions[pilot.Mission].Launch, ShellMessage.LaunchSim, after);
				else
					shell.PostMessage(ShellMessage.LaunchSim, after);
				return true;
			case Debrief:
				GblDebrief(shell);
				return true;
			case Ending:
				// After the "mend" movie the main menu opens, with Ending passed as wParam.
				ShellFullscreenVideo.Play(shell, "mend", Message(MainMenu), Message(Ending));
				return true;
			case MechLab:
				// Mode 2 when opened from the combat simulator, otherwise 0. A zero wParam makes
				// the mech bay return to the mission computer.
				MechBayScreen.GblMode = wParam == Message(CombatSimulator) ? 2 : 0;
				shell.Register(MechBayScreen.Draw(shell, 0, wParam != 0 ? wParam : Message(MissionComputer)));
				return true;
			case EasterEgg:
				Debug.Log("GblShell: the easter egg (0x4b1a0) isn't ported yet");
				shell.PostMessage(Message(MainMenu), message);
				return true;
			case Video:
				shell.PostMessage(Message(PilotRoster), message);
				return true;
			case DebriefScreenAfterVideo:
				DebriefAfterVideo(shell, message);
				return true;
			default:
				return false;
		}
	}

	/// <summary>The debrief: a won mission's victory movies first, then the debrief screen.</summary>
	private static void GblDebrief(ShellMain shell)
	{
		string[] win;
		// Prepare supplies the victory movie list; null or empty skips straight to the debrief
		// screen.
		GblDebriefScreen.Prepare(shell, simFromCombatSimulator, out win);
		if (win != null && win.Length != 0)
		{
			PlayMovies(shell, win, GblShell.Message(DebriefScreenAfterVideo), GblShell.Message(Debrief));
			return;
		}
		DebriefAfterVideo(shell, GblShell.Message(Debrief));
	}

	private static void DebriefAfterVideo(ShellMain shell, ShellMessage message)
	{
		// If no debrief screen is drawn, the main menu opens instead.
		GblDebriefScreen screen = GblDebriefScreen.Draw(shell);
		if (screen != null) shell.Register(screen);
		else shell.PostMessage(GblShell.Message(MainMenu), message);
	}

	private static void ConfirmQuit(GblRoomScreen screen)
	{
		// Result 0 is the first choice, so only that answer quits.
		ShellDialog.ShowMessage("Embrace cowardice?#Yes|No",
			delegate(int result) { if (result == 0) screen.Quit(); });
	}

	/// <summary>
	/// Registers the room and returns it so that callers can chain HoverSound.
	/// </summary>
	private static GblRoomScreen Room(ShellMain shell, int background, MenuButton[] buttons, Anim[] anims,
		Sound[] sounds, Action<GblRoomScreen, int> clicked, Chain[] chains = null)
	{
		GblRoomScreen screen = new GblRoomScreen(shell, background, buttons, anims, sounds, clicked, chains);
		shell.Register(screen);
		return screen;
	}

	/// <summary>
	/// Explicit slots 1 and 3 are the slots that TitleChains watches.
	/// </summary>
	private static readonly Anim[] TitleAnims = {
		new Anim("aintro01", 118, 2, 2, 1), new Anim("aintro03", 99, 78, 6, 3),
	};

	/// <summary>aintro02/aintro04 chained to the end of aintro01/aintro03.</summary>
	private static readonly Chain[] TitleChains = {
		new Chain(1, new Anim("aintro02", 118, 2, 10, 2)),
		new Chain(3, new Anim("aintro04", 122, 256, 6, 4)),
	};

	/// <summary>
	/// Order matches the title delegate: index 1 opens the roster and index 3 asks to quit. Entries
	/// with -1 coordinates have no rectangle.
	/// </summary>
	private static readonly MenuButton[] TitleButtons = {
		new MenuButton(-1, -1, -1, -1, 320, 395, "~TRIALS OF GRIEVANCE"),
		new MenuButton(117, 71, 530, 419, 320, 318, "~REGISTRATION"),
		new MenuButton(-1, -1, -1, -1, 124, 374, "~JADE FALCON CLAN HALL"),
		new MenuButton(0, 420, 639, 479, 320, 455, "~EXIT"),
	};

	/// <summary>
	/// One list per stage, in the order the main-menu delegate switches on: 0 mission computer, 1
	/// exit, 2 register, 3 combat simulator, 4 easter egg.
	/// </summary>
	private static readonly MenuButton[][] MainMenuButtons =
	{
		new[] {
			new MenuButton(252, 244, 371, 377, 243, 350, "MISSION COMPUTER"),
			new MenuButton(67, 288, 114, 372, 84, 298, "~EXIT"),
			new MenuButton(149, 224, 219, 286, 153, 293, "REGISTER"),
			new MenuButton(443, 286, 481, 364, 406, 287, "COMBAT SIMULATOR"),
			new MenuButton(97, 239, 113, 263, 0, 0, ""),
		},
		new[] {
			new MenuButton(257, 179, 374, 248, 250, 255, "MISSION COMPUTER"),
			new MenuButton(491, 0, 639, 479, 595, 290, "~EXIT"),
			new MenuButton(-1, -1, -1, -1, 150, 200, ""),
			new MenuButton(0, 0, 147, 479, 13, 290, "COMBAT SIMULATOR"),
			new MenuButton(439, 259, 460, 276, 0, 0, ""),
		},
		new[] {
			new MenuButton(190, 97, 450, 306, 305, 304, "~MISSION COMPUTER"),
			new MenuButton(0, 420, 639, 479, 320, 455, "~EXIT"),
			new MenuButton(-1, -1, -1, -1, 150, 200, ""),
			new MenuButton(23, 121, 130, 376, 1, 156, "COMBAT SIMULATOR"),
			new MenuButton(472, 49, 500, 162, 0, 0, ""),
		},
	};

	/// <summary>
	/// These three arrays, like the button and anim tables, are indexed by the clamped pilot stage.
	/// </summary>
	private static readonly int[] MainMenuBackgrounds = { 11, 12, 13 };

	private static readonly int[] MainMenuIntroSounds = { 81, 123, 124 };

	/// <summary>The main menu's anims per pilot stage.</summary>
	private static readonly Anim[][] MainMenuAnims =
	{
		new[] { new Anim("agbcom01", 256, 359, 106), new Anim("agball01", 130, 200, 609),
			new Anim("agbcom02", 252, 244, 609), new Anim("agbcom03", 252, 244, 105),
			new Anim("agbcom04", 252, 244, 99), new Anim("agbchmc", 438, 295, 106) },
		new[] { new Anim("agbbr001", 132, 214, 74), new Anim("agbbr002", 252, 181, 74),
			new Anim("agbbr003", 419, 221, 74) },
		new[] { new Anim("agbtb001", 160, 90, 106), new Anim("agbtb002", 160, 90, 98),
			new Anim("agbtb003", 160, 90, 106), new Anim("agbtb004", 160, 90, 106), new Anim("agbtb005", 380, 382, 74) },
	};

	/// <summary>
	/// Loaded held with the main menu and started only by the hover on button 0.
	/// </summary>
	private const int MainMenuLoopSound = 121;

	private const string RosterIntro = "agball02";
}

/// <summary>One GBL room screen: a background image plus its anims/sounds and buttons.
/// Chains watch a playing slot and start their follower's anim once it stops.</summary>
public sealed class GblRoomScreen : IShellScreen
{
	/// <summary>VideoPlayFX flag bits passed through to the video player.</summary>
	private const int KnownFlags = 750;

	public readonly ShellMain Shell;
	/// <summary>
	/// Posted as wParam with whatever message the room sends when it closes.
	/// </summary>
	public ShellMessage From = GblShell.Message(GblShell.MainMenu);

	private readonly Action<GblRoomScreen, int> clicked;
	private ButtonMenu menu;
	private bool closed;
	/// <summary>
	/// Each chain fires once; chained records which chains have already started their follower.
	/// </summary>
	private readonly GblShell.Chain[] chains;
	private bool[] chained;
	/// <summary>
	/// Makes the hover sound start only once per room.
	/// </summary>
	private bool hovered;
	private readonly List<ShellImage> texts = new List<ShellImage>();
	/// <summary>
	/// Keyed by caller id so SetText can replace an earlier text.
	/// </summary>
	private readonly Dictionary<int, ShellImage> slotsText = new Dictionary<int, ShellImage>();
	/// <summary>
	/// Null entries are kept so that sample indexes stay aligned with the sounds array for
	/// StartHeld.
	/// </summary>
	private readonly List<ShellSample> samples = new List<ShellSample>();  // null = item absent from the database
	private int hoverButton = -1;
	private int hoverSample = -1;

	public GblRoomScreen(ShellMain shell, int background, MenuButton[] buttons,
		GblShell.Anim[] anims, GblShell.Sound[] sounds, Action<GblRoomScreen, int> clicked,
		GblShell.Chain[] chains = null)
	{
		Shell = shell;
		this.chains = chains;
		this.chained = chains == null ? null : new bool[chains.Length];
		this.clicked = clicked;
		shell.View.LoadBackground(shell.Database, background);
		menu = new ButtonMenu(shell.ButtonFont, buttons, buttons.Length);
		// Anims with Slot 0 take 1, 2, 3 in order, e.g. the three stage-1 main-menu anims use
		// slots 1 to 3; explicit slots do not advance the counter.
		int nextSlot = 1;
		foreach (GblShell.Anim anim in anims)
		{
			int slot = anim.Slot != 0 ? anim.Slot : nextSlot++;
			PlayAnim(slot, anim, 0);
		}
		// A null sounds array is treated as empty.
		foreach (GblShell.Sound snd in sounds ?? System.Array.Empty<GblShell.Sound>())
		{
			ShellSample sample = Sample(snd);
			samples.Add(sample);
			if (sample != null)
			{
				if (snd.Volume >= 0) sample.SetVolume(snd.Volume);
				if (snd.Loop) sample.EnableLoop();
				if (snd.FadeEnd >= 0) sample.SetFade(500, 1000, 0, snd.FadeEnd);
				// Held sounds stay stopped until StartHeld.
				if (!snd.Held) sample.Start();
			}
		}
	}

	/// <summary>Starts a held sound (one that wasn't started with the room) by its index.</summary>
	public void StartHeld(int index)
	{
		// Out-of-range indexes and absent samples are ignored.
		if (index >= 0 && index < samples.Count) samples[index]?.Start();
	}

	/// <summary>Starts the held sound at index the first time the mouse is over the button.</summary>
	public void HoverSound(int button, int index)
	{
		hoverButton = button;
		hoverSample = index;
	}

	public void PlayAnim(int slot, GblShell.Anim anim, int fps)
	{
		// Example: 106 & 750 stays 106; bit 8 is set, so bit 32 is cleared and the result is 74.
		// For 609 the mask gives 608, and bit 32 stays.
		int flags = anim.Flags & KnownFlags;
		if ((flags & 8) != 0) flags &= ~32;
		// Closing the slot first makes a replay restart rather than overlap.
		ShellVideo.Close(slot);
		ShellVideo.Play(slot, anim.Name, anim.Left, anim.Top, flags, fps);
	}

	public void AddText(VfxFont font, int left, int top, string text)
	{
		if (font != null) texts.Add(ShellText.AddOverlayText(font, left, top, text));
	}

	public void SetText(int id, VfxFont font, int left, int top, string text)
	{
		if (slotsText.TryGetValue(id, out ShellImage slot) && slot != null) UnityEngine.Object.Destroy(slot.gameObject);
		// A null font leaves a null entry under the id.
		slotsText[id] = font != null ? ShellText.AddOverlayText(font, left, top, text) : null;
	}

	private ShellSample Sample(GblShell.Sound sound)
	{
		// Non-positive items, a missing database or a missing item all yield null.
		if (sound.Item <= 0) return null;
		MW2Database source = sound.Dbsound ? GblShell.SoundDatabase : Shell.Database;
		byte[] data = source == null ? null : source.GetItem(sound.Item);
		return data == null ? null : new ShellSample(Shell.gameObject, data, string.Format("GBL {0} {1:x}", sound.Dbsound ? "DBSOUND" : "DATABASE", sound.Item));
	}

	public void Frame(float deltaTime)
	{
		// Once closed the room ignores frames.
		if (closed) return;
		foreach (ShellSample fading in samples) fading?.DoFade(deltaTime);
		// Polls each unfired chain and starts its follower as soon as the watched slot stops
		// playing.
		if (chains != null)
			for (int i = 0; i < chains.Length; i++)
				if (!chained[i] && !ShellVideo.IsPlaying(chains[i].Watch))
				{
					chained[i] = true;
					PlayAnim(chains[i].Next.Slot, chains[i].Next, 0);
				}
		ShellMouse mouse = Shell.Mouse;
		// Negative means the mouse is over no button.
		int button = menu.HitTest(mouse.X, mouse.Y);
		if (!hovered && hoverButton >= 0 && button == hoverButton)
		{
			hovered = true;
			StartHeld(hoverSample);
		}
		if (button >= 0 && mouse.LeftPressed) clicked(this, button);
	}

	public void Interrupt(ShellMessage message) { Done(message); }

	/// <summary>
	/// With instead, the room closes without posting any message and runs instead.
	/// </summary>
	public void Go(int transition, Action instead = null)
	{
		if (instead == null) Done(GblShell.Message(transition));
		else { Close(); instead(); }
	}

	public void Quit() { Done(ShellMessage.Quit); }

	private void Done(ShellMessage message)
	{
		// The guard means the first Done wins and later calls post nothing.
		if (closed) return;
		Close();
		Shell.PostMessage(message, From);
	}

	private void Close()
	{
		// Tears down videos, buttons, samples and texts, then unregisters the room from the shell.
		closed = true;
		ShellVersion.Hide();
		ShellVideo.CloseAll();
		menu?.Dispose();
		menu = null;
		foreach (ShellSample sample in samples) sample?.Dispose();
		samples.Clear();
		foreach (ShellImage text in texts) if (text != null) UnityEngine.Object.Destroy(text.gameObject);
		foreach (ShellImage text in slotsText.Values) if (text != null) UnityEngine.Object.Destroy(text.gameObject);
		texts.Clear();
		slotsText.Clear();
		Shell.Unregister(this);
	}
}
