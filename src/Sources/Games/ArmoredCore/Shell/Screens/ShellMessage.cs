/// <summary>
/// The shell's messages: where a screen goes next, posted to ShellMain's queue with the message of the screen
/// it came from. The numbers follow the Mercenaries shell's (MercsShell: 0xc004 a frame with nothing to do,
/// 0xc002 quit, 0xc02b the main menu), so a message means the same to either shell; Ghost Bear's Legacy adds
/// its own from 1280 (GblShell.Message).
/// </summary>
public enum ShellMessage
{
    /// <summary>No message: a reset value.</summary>
    None = 0,
    Quit = 0xc002,
    /// <summary>Nothing this frame: a screen stays where it is.</summary>
    ScreenFrame = 0xc004,
    Debrief = 0xc00a,
    LaunchSim = 0xc011,
    MechBay = 0xc01b,
    /// <summary>The mech lab's own name for itself as where a screen came from.</summary>
    Mechs = MechBay,
    MainMenu = 0xc02b,
    LandingVideo = 0xc034,
    Trials = 0xc040,
    PilotRoster = 0xc041,
    ClanHall = 0xc042,
    CadetTraining = 0xc043,
    Archive = 0xc044,
    /// <summary>The archive reader's results: back a page, and out of the reader.</summary>
    ReaderBack = 0xc045,
    ReaderExit = 0xc046,
    ReadyRoom = 0xc047,
    StarConfig = 0xc048,
    Briefing = 0xc049,
    EndingVideo = 0xc04a,
}
