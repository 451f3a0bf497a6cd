using System;
using System.Collections.Generic;
using MWImporter;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The shell: the MonoBehaviour of the MainMenu scene, beside its ShellView on the shell's canvas.
/// <para>At the start it settles the game, the edition and the data folder: what gamefolder.txt kept last time
/// (GameFiles), or -game=, -edition= and -gamefolder=PATH on the command line. A folder that lacks what
/// GameFiles.Check asks for is refused: each problem is logged and the program ends. Then it opens DATABASE.MW2,
/// MW2.PRJ and the fonts, puts up the pointer and the window menu, and posts MainMenu.</para>
/// <para>Each frame it reads the mouse and the keyboard (none of it reaches the screens while a dialog or the
/// window menu has them), moves the movies on, runs the registered screens, then dispatches the messages they
/// posted, in the order they were posted: a screen leaves by posting where it goes next.</para>
/// </summary>
public sealed class ShellMain : MonoBehaviour
{
    // The classic game's font items in DATABASE.MW2. The code names none; they sit where Ghost Bear's Legacy
    // keeps its own (29 and 34) less the two its pointer shape moved up by (25 to 27, ShellCursor).
    private const int TitleFontItem = 27;
    private const int ButtonFontItem = 32;
    private const int BodyFontItem = 32;

    /// <summary>The smallest font item: a 16-byte header and the 256 glyph pointers.</summary>
    private const int FontHeaderBytes = 16 + 256 * 4;

    public static ShellMain Instance { get; private set; }

    public MW2Database Database { get; private set; }
    public PrjFile Prj { get; private set; }
    public ShellView View { get; private set; }
    public ShellMouse Mouse { get; } = new ShellMouse();
    public VfxFont TitleFont { get; private set; }
    public VfxFont ButtonFont { get; private set; }
    public VfxFont BodyFont { get; private set; }
    public ShellContextMenu WindowMenu { get; private set; }

    /// <summary>The scenario the briefing and the launch are for.</summary>
    public string Scenario { get; set; }

    /// <summary>0 Wolf, 1 Jade Falcon, 2 the Trials of Grievance.</summary>
    public int SelectedCampaign { get; set; }

    public bool QuickTips { get; set; } = true;
    public bool ShowDialogs { get; set; } = true;
    public bool PilotChosen { get; set; }
    public bool MenuDialogOpen { get; set; }

    /// <summary>How many characters typed-out text puts on a frame.</summary>
    public int Passes { get; set; } = 1;

    /// <summary>Where the shell's own switch sends each message it handles, with the message it came from.</summary>
    private static readonly Dictionary<ShellMessage, Action<ShellMain, ShellMessage>> Screens =
        new Dictionary<ShellMessage, Action<ShellMain, ShellMessage>>
        {
            { ShellMessage.MainMenu, (shell, from) => shell.Register(MainMenuScreen.Draw(shell)) },
            { ShellMessage.Quit, (shell, from) => Application.Quit() },
            { ShellMessage.Trials, (shell, from) => shell.Register(MissionBriefingScreen.Draw(shell, from)) },
            // The clan's landing movie (the code names none: awoland, ajfland), then its pilot roster.
            { ShellMessage.LandingVideo, (shell, from) => ShellFullscreenVideo.Begin(shell, shell.SelectedCampaign == 1 ? "ajfland" : "awoland", ShellMessage.PilotRoster, ShellMessage.LandingVideo) },
            { ShellMessage.PilotRoster, (shell, from) => shell.Register(PilotRosterScreen.Draw(shell, shell.SelectedCampaign)) },
            { ShellMessage.ClanHall, (shell, from) => shell.Register(ArmoredCoreOne.Shell.ClanHallScreen.Draw(shell, shell.SelectedCampaign, from)) },
            { ShellMessage.CadetTraining, (shell, from) => shell.Register(CadetTrainingScreen.Draw(shell, shell.SelectedCampaign, from)) },
            { ShellMessage.Archive, (shell, from) => shell.Register(ArchiveScreen.Draw(shell, shell.SelectedCampaign, from)) },
            // The Trials have no ready room: back to their own screen.
            { ShellMessage.ReadyRoom, (shell, from) => shell.Register(shell.SelectedCampaign == 2 ? MissionBriefingScreen.Draw(shell, from) : ReadyRoomScreen.Draw(shell, shell.SelectedCampaign, from)) },
            { ShellMessage.Briefing, (shell, from) => shell.Register(CampaignBriefingScreen.Draw(shell, shell.Scenario, shell.SelectedCampaign)) },
            // The mech lab, Mechs being its own name for itself as where a screen came from, and the star's configuration.
            { ShellMessage.MechBay, (shell, from) => shell.Register(MechBayScreen.Draw(shell, shell.SelectedCampaign, from)) },
            { ShellMessage.StarConfig, (shell, from) => shell.Register(StarConfigScreen.Draw(shell, shell.SelectedCampaign)) },
            { ShellMessage.LaunchSim, (shell, from) => shell.LaunchSim(from) },
            { ShellMessage.Debrief, (shell, from) => Debrief(shell, from) },
            // The ending movie (the code names none; Ghost Bear's Legacy and Mercenaries play mend), then the main menu.
            { ShellMessage.EndingVideo, (shell, from) => ShellFullscreenVideo.Play(shell, "mend", ShellMessage.MainMenu, ShellMessage.EndingVideo) },
        };

    /// <summary>The window menu's items that MercsMenu.Command runs in Mercenaries.</summary>
    private static readonly int[] MercsCommands =
    {
        MercsMenu.NewMercenary, MercsMenu.FleeToWindows, MercsMenu.CockpitControls, MercsMenu.CombatVariables, MercsMenu.TechnicalHelp,
        MercsMenu.MoviePlayback, MercsMenu.SaveLoad, MercsMenu.MercLords, MercsMenu.FirstCircuit,
    };

    /// <summary>Where the last launch came from, its campaign and scenario, and whether the shell comes back to them
    /// from the simulation.</summary>
    private static ShellMessage launchedFrom;
    private static int launchedCampaign;
    private static string launchedScenario;
    private static bool returning;

    private static List<int> songItems;

    private readonly List<IShellScreen> screens = new List<IShellScreen>();
    private readonly Queue<(ShellMessage message, ShellMessage wParam)> messages = new Queue<(ShellMessage, ShellMessage)>();
    private readonly List<(Func<bool> wait, Action then)> blocks = new List<(Func<bool>, Action)>();
    private readonly List<Action<bool>> menuFunctions = new List<Action<bool>>();
    private readonly List<AudioSource> heldMusic = new List<AudioSource>();
    private bool started;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Instance = null;
        songItems = null;
        launchedFrom = ShellMessage.None;
        launchedCampaign = 0;
        launchedScenario = null;
        returning = false;
    }

    /// <summary>Whether the shell has somewhere to send the message.</summary>
    public static bool IsPorted(ShellMessage message)
    {
        return Screens.ContainsKey(message);
    }

    private void Awake()
    {
        Instance = this;
        View = GetComponent<ShellView>();
        // The game is chosen before the scene's load callbacks, which read its folder (graphics.json, gameplay.json).
        if (!ChooseGame(Environment.GetCommandLineArgs()))
        {
            Application.Quit();
            enabled = false;
        }
    }

    private void Start()
    {
        // The gameplay switches of the game chosen.
        GameplayOptions.Load();
        Database = new MW2Database(GameFiles.Database);
        if (MWArchive.Instance.Prj == null)
        {
            MWArchive.Instance.Open(GameFiles.Prj);
        }
        Prj = MWArchive.Instance.Prj;
        // Mercenaries and Ghost Bear's Legacy have their own fonts (MercsShell's, GblShell's items), which their
        // dialogs and window menu take too.
        bool mercs = MechWarriorGames.Current == MechWarriorGame.Mercenaries, gbl = MechWarriorGames.IsGhostBearsLegacy;
        TitleFont = Font(mercs ? MercsShell.TitleFontItem : gbl ? GblShell.TitleFontItem : TitleFontItem);
        ButtonFont = Font(mercs ? MercsShell.ButtonFontItem : gbl ? GblShell.ButtonFontItem : ButtonFontItem);
        BodyFont = Font(mercs ? MercsShell.BodyFontItem : gbl ? GblShell.BodyFontItem : BodyFontItem);
        TextureDump.RunOnce();
        ShellVideo.CloseAll();
        ShellCursor.Create(View, Database);
        if (BodyFont != null)
        {
            WindowMenu = ShellContextMenu.Create(View, BodyFont, Command, mercs);
            WindowMenu.SetShellEnabled(true, QuickTips);
        }
        started = true;
        if (returning)
        {
            // Back from the simulation: the stars as they left, and the screen the launch came from.
            returning = false;
            SelectedCampaign = launchedCampaign;
            Scenario = launchedScenario;
            StarState.RestoreStars();
            if (!mercs)
            {
                PostMessage(launchedFrom, ShellMessage.LaunchSim);
                return;
            }
            // Mercenaries takes the mission's results and posts its debrief, or instant action's screen.
            MercsHandoff.Read(this, true);
            if (MercsGame.Current != null)
            {
                return;
            }
        }
        // Ghost Bear's Legacy opens on its title room.
        PostMessage(gbl ? GblShell.Message(GblShell.Title) : ShellMessage.MainMenu, ShellMessage.None);
    }

    /// <summary>
    /// Hands the mission to the simulation: the scenario's command line, the stars (saved for the way back, their
    /// templates written, their formations added to the command line), mw2prm.cfg; then the World scene. The shell
    /// comes back to <paramref name="from"/>.
    /// </summary>
    public void LaunchSim(ShellMessage from)
    {
        // A campaign's mission comes back through its debrief; its results are the mission's own to write.
        launchedFrom = from == ShellMessage.Briefing ? ShellMessage.Debrief : from;
        SimHandoff.MissionResults = null;
        launchedCampaign = SelectedCampaign;
        launchedScenario = Scenario;
        SimHandoff.CmdLine = Scenario + " -b=launch.scr";
        StarState.SaveStars();
        StarState.WriteStarFiles();
        SimHandoff.Write(launchedFrom);
        SceneManager.LoadScene("World");
    }

    /// <summary>The classic campaign's debrief: a mission won, by the sim's results, or skipped from the briefing
    /// takes the current pilot to the next mission, kept in the roster file; then the ready room, with the pilot's
    /// mission, or the ending for a pilot moved past the last one.</summary>
    private static void Debrief(ShellMain shell, ShellMessage from)
    {
        PilotRecord pilot = PilotRoster.CurrentPilot;
        bool won = from == ShellMessage.Briefing || SimHandoff.MissionWon;
        if (won && pilot != null && pilot.Mission + 1 < PilotRoster.CampaignMissions[shell.SelectedCampaign].Length)
        {
            pilot.Mission++;
            PilotRoster.Save();
        }
        bool ended = pilot != null && PilotRoster.CampaignMissions[shell.SelectedCampaign][pilot.Mission].Scenario == null;
        shell.PostMessage(ended ? ShellMessage.EndingVideo : ShellMessage.ReadyRoom, ShellMessage.Debrief);
    }

    /// <summary>The simulation is over: the shell again, at the screen the launch came from (Ghost Bear's Legacy's
    /// launch comes from its debrief); Mercenaries, which launches through MercsShell, at its debrief.</summary>
    public static void ReturnFromSim()
    {
        returning = launchedFrom != ShellMessage.None || MechWarriorGames.Current == MechWarriorGame.Mercenaries;
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>A network match is over: the shell again, at its main menu, which brings the parked lobby back
    /// (NetLobbyScreen).</summary>
    public static void ReturnFromNetMatch()
    {
        returning = false;
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>A movie has played out: the shell again, at its main menu.</summary>
    public static void ReturnFromMovie()
    {
        ReturnFromNetMatch();
    }

    /// <summary>
    /// Settles the game, the edition and the data folder from the command line (-game=NAME, -edition=KEY,
    /// -gamefolder=PATH) and, for what it doesn't give, from what GameFiles kept. A folder given is kept once it
    /// passes GameFiles.Check. False, with each problem logged, when the folder doesn't pass.
    /// </summary>
    public static bool ChooseGame(string[] args)
    {
        string game = null, edition = null, folder = null;
        foreach (string arg in args)
        {
            if (arg.StartsWith("-game=", StringComparison.OrdinalIgnoreCase)) game = arg.Substring(6);
            else if (arg.StartsWith("-edition=", StringComparison.OrdinalIgnoreCase)) edition = arg.Substring(9);
            else if (arg.StartsWith("-gamefolder=", StringComparison.OrdinalIgnoreCase)) folder = arg.Substring(12).Trim('"');
        }

        if (game != null)
        {
            if (!ParseGame(game, out MechWarriorGame chosen))
            {
                Debug.LogError("ShellMain: -game=" + game + " names no game (" + string.Join(", ", MechWarriorGames.All) + ")");
                return false;
            }
            MechWarriorGames.Current = chosen;
        }
        else if (GameFiles.LastGame != null)
        {
            MechWarriorGames.Current = GameFiles.LastGame.Value;
        }

        if (edition != null)
        {
            GameEdition? chosen = null;
            foreach (GameEdition e in GameEditions.All)
            {
                if (string.Equals(GameEditions.Key(e), edition, StringComparison.OrdinalIgnoreCase)) chosen = e;
            }
            if (chosen == null)
            {
                Debug.LogError("ShellMain: -edition=" + edition + " names no edition (" + string.Join(", ", GameEditions.All) + ")");
                return false;
            }
            GameFiles.SelectEdition(chosen.Value);
        }

        string root = folder ?? GameFiles.Root;
        List<string> problems = GameFiles.Check(root);
        if (problems.Count > 0)
        {
            foreach (string problem in problems)
            {
                Debug.LogError(problem == root
                    ? "ShellMain: no game folder at '" + root + "' (" + MechWarriorGames.Name(MechWarriorGames.Current) + ", " + GameFiles.Edition + ")"
                    : "ShellMain: the game folder '" + root + "' lacks " + problem);
            }
            return false;
        }
        if (folder != null)
        {
            GameFiles.SetRoot(folder);
        }
        return true;
    }

    /// <summary>A game by its name, or GBL for Ghost Bear's Legacy as gamefolder.txt writes it.</summary>
    private static bool ParseGame(string name, out MechWarriorGame game)
    {
        if (string.Equals(name, "GBL", StringComparison.OrdinalIgnoreCase))
        {
            game = MechWarriorGame.GhostBearsLegacy;
            return true;
        }
        return Enum.TryParse(name, true, out game) && Enum.IsDefined(typeof(MechWarriorGame), game);
    }

    /// <summary>A font item of the database; null when the item is no font.</summary>
    private VfxFont Font(int item)
    {
        byte[] data = Database.GetItem(item);
        if (data == null || data.Length < FontHeaderBytes || BitConverter.ToInt32(data, 8) <= 0)
        {
            Debug.LogWarning("ShellMain: item " + item + " is no font");
            return null;
        }
        return new VfxFont(data);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        Database?.Dispose();
    }

    private void Update()
    {
        if (!started)
        {
            return;
        }
        float deltaTime = Time.deltaTime;

        // A dialog or the open window menu takes the mouse and the keyboard.
        if (ShellDialog.OpenCount > 0 || (WindowMenu != null && WindowMenu.IsOpen))
        {
            Mouse.Sync();
            ShellKeyboard.Flush();
        }
        else
        {
            Mouse.Read(View);
            ShellKeyboard.Read();
            if (Mouse.RightReleased && WindowMenu != null)
            {
                WindowMenu.Show(Mouse.X, Mouse.Y);
            }
        }
        ShellVideo.Tick(deltaTime);

        if (!Blocked())
        {
            if (menuFunctions.Count > 0)
            {
                foreach (Action<bool> function in menuFunctions.ToArray())
                {
                    function(true);
                }
            }
            else
            {
                foreach (IShellScreen screen in screens.ToArray())
                {
                    if (screens.Contains(screen))
                    {
                        screen.Frame(deltaTime);
                    }
                }
            }
        }
        DispatchMessages();
    }

    /// <summary>Whether a Block still holds the screens; one whose wait is over runs its action and goes.</summary>
    private bool Blocked()
    {
        while (blocks.Count > 0)
        {
            (Func<bool> wait, Action then) = blocks[0];
            if (wait())
            {
                return true;
            }
            blocks.RemoveAt(0);
            then?.Invoke();
        }
        return false;
    }

    /// <summary>Holds the screens while the wait is true, then runs the action.</summary>
    public void Block(Func<bool> wait, Action then)
    {
        blocks.Add((wait, then));
    }

    public void Register(IShellScreen screen)
    {
        if (screen != null && !screens.Contains(screen))
        {
            screens.Add(screen);
        }
    }

    public void Unregister(IShellScreen screen)
    {
        screens.Remove(screen);
    }

    /// <summary>A page over the screens: it runs in their place, told true each frame, false when it must close.</summary>
    public void RegisterMenuFunction(Action<bool> function)
    {
        if (!menuFunctions.Contains(function))
        {
            menuFunctions.Add(function);
        }
    }

    public void UnregisterMenuFunction(Action<bool> function)
    {
        menuFunctions.Remove(function);
    }

    /// <summary>Queues a message, with the message of the screen it comes from.</summary>
    public void PostMessage(ShellMessage message, ShellMessage wParam)
    {
        messages.Enqueue((message, wParam));
    }

    /// <summary>The messages queued before this frame's dispatch began; those posted during it wait a frame.</summary>
    private void DispatchMessages()
    {
        for (int count = messages.Count; count > 0 && messages.Count > 0; count--)
        {
            (ShellMessage message, ShellMessage wParam) = messages.Dequeue();
            Dispatch(message, wParam);
        }
    }

    private void Dispatch(ShellMessage message, ShellMessage wParam)
    {
        if (message == ShellMessage.ScreenFrame || message == ShellMessage.None)
        {
            return;
        }
        foreach (Action<bool> function in menuFunctions.ToArray())
        {
            function(false);
        }
        // Mercenaries routes its own screens first; it leaves Quit to the shell.
        if (MechWarriorGames.Current == MechWarriorGame.Mercenaries && MercsShell.Dispatch(this, message, wParam))
        {
            return;
        }
        // Ghost Bear's Legacy its own too: its rooms and screens (1280 and up) and its main menu.
        if (MechWarriorGames.IsGhostBearsLegacy && GblShell.Dispatch(this, message, wParam))
        {
            return;
        }
        if (Screens.TryGetValue(message, out Action<ShellMain, ShellMessage> open))
        {
            open(this, wParam);
            return;
        }
        // Nowhere to go: back where it came from.
        Debug.Log("ShellMain: " + message + " isn't ported yet; back to " + wParam);
        PostMessage(wParam != ShellMessage.None && wParam != message && IsPorted(wParam) ? wParam : ShellMessage.MainMenu, message);
    }

    /// <summary>Closes the screens, each going to the message; with none up the message is posted.</summary>
    private void Leave(ShellMessage message)
    {
        if (screens.Count == 0)
        {
            PostMessage(message, ShellMessage.None);
            return;
        }
        foreach (IShellScreen screen in screens.ToArray())
        {
            screen.Interrupt(message);
        }
    }

    /// <summary>A window menu command; in Mercenaries its own items go to MercsMenu's commands.</summary>
    private void Command(int id)
    {
        if (MechWarriorGames.Current == MechWarriorGame.Mercenaries && Array.IndexOf(MercsCommands, id) >= 0)
        {
            MercsMenu.Command(this, id, WindowMenu.CloseAll, Leave);
            return;
        }
        switch (id)
        {
            case ShellContextMenu.VoiceSettings:
                VoiceDialog.Open();
                break;
            case ShellContextMenu.Graphics:
                GraphicsDialog.Open();
                break;
            case ShellContextMenu.Audio:
                AudioDialog.Open();
                break;
            case ShellContextMenu.Gameplay:
                GameplayDialog.Open();
                break;
            case ShellContextMenu.MoviePlayback:
                MovieDialog.Open();
                break;
            case ShellContextMenu.QuickTips:
                QuickTips = !QuickTips;
                WindowMenu.SetChecked(id, QuickTips);
                break;
            case ShellContextMenu.VoiceEnabled:
                VoiceConfig.Live.enabled = !VoiceConfig.Live.enabled;
                VoiceConfig.Save();
                WindowMenu.SetChecked(id, VoiceConfig.Live.enabled);
                break;
            case ShellContextMenu.VoiceRadioFilter:
                VoiceConfig.Live.radioFilter = !VoiceConfig.Live.radioFilter;
                VoiceConfig.Save();
                WindowMenu.SetChecked(id, VoiceConfig.Live.radioFilter);
                break;
            case ShellContextMenu.ChangeGame:
                // The game is chosen again from what gamefolder.txt and the command line give.
                GameReset.ForgetGame();
                SceneManager.LoadScene("MainMenu");
                break;
            case ShellContextMenu.FleeToWindows:
                Leave(ShellMessage.Quit);
                break;
            default:
                if (id >= ShellContextMenu.VoiceMic && id < ShellContextMenu.VoiceMic + ShellContextMenu.MicNames.Count)
                {
                    VoiceConfig.Live.inputDevice = ShellContextMenu.MicNames[id - ShellContextMenu.VoiceMic];
                    VoiceConfig.Save();
                    for (int i = 0; i < ShellContextMenu.MicNames.Count; i++)
                    {
                        WindowMenu.SetChecked(ShellContextMenu.VoiceMic + i, ShellContextMenu.VoiceMic + i == id);
                    }
                    break;
                }
                Debug.Log("ShellMain: window menu command " + id + " isn't ported yet");
                break;
        }
    }

    /// <summary>The database items that are XMIDI songs.</summary>
    public static List<int> SongItems()
    {
        if (songItems != null || Instance == null || Instance.Database == null)
        {
            return songItems ?? new List<int>();
        }
        songItems = new List<int>();
        MW2Database database = Instance.Database;
        for (int item = 1; item <= database.Count; item++)
        {
            byte[] data = database.GetItem(item);
            if (data != null && XmiSequence.Create(data, 0) != null)
            {
                songItems.Add(item);
            }
        }
        return songItems;
    }

    /// <summary>A song item of the database; null when it is none.</summary>
    public IShellSong CreateSong(int item)
    {
        return ShellMidiSequence.Create(Database.GetItem(item));
    }

    /// <summary>Holds the shell's background music (its looping sounds) while something else plays, and lets it
    /// go on after.</summary>
    public void HoldBackgroundMusic(bool hold)
    {
        if (hold)
        {
            foreach (AudioSource source in GetComponents<AudioSource>())
            {
                if (source.loop && source.isPlaying && !heldMusic.Contains(source))
                {
                    source.Pause();
                    heldMusic.Add(source);
                }
            }
            return;
        }
        foreach (AudioSource source in heldMusic)
        {
            if (source != null)
            {
                source.UnPause();
            }
        }
        heldMusic.Clear();
    }
}
