/*
 * Holds the message ids for the Mercs screens and routes each posted message to the code that
 * opens that screen. Dispatch first records the screen move on MercsGame.Current. It then opens a
 * screen itself, plays a video, hands off to the World scene, or asks MercsScreens, and returns
 * false only for Quit. Item and Font map resource numbers for the edition in play and cache loaded
 * fonts.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MercsShell
{
    public const int Frame = 0xc004;
    public const int Debrief = 0xc00a, NoviceMechLab = 0xc010, LaunchSim = 0xc011, Dock = 0xc012;
    public const int ContractOffer = 0xc013, MissionCommand = 0xc016, MechBayHotspot = 0xc018;
    public const int Office = 0xc01a, MechBay = 0xc01b, Starport = 0xc01c;
    public const int MechFactory = 0xc01d, ArmsDealer = 0xc01e, Inventory = 0xc01f, Finances = 0xc020, OfficeComputer = 0xc021, Personnel = 0xc022;
    public const int Contracts = 0xc024, DutyRoster = 0xc025, News = 0xc026, Repair = 0xc028;
    public const int InstantAction = 0xc029, MainMenu = 0xc02b, SaveLoad = 0xc02e, Customize = 0xc02f;
    public const int WeaponGroups = 0xc030, NoviceMissions = 0xc031, MechOps = 0xc032;
    public const int TakeOffVideo = 0xc033, LandingVideo = 0xc034, LandingVideo2 = 0xc035, Dropship = 0xc036;
    public const int Broke = 0xc037, Credits = 0xc038, Salvage = 0xc039;
    public const int Quit = 0xc002;
    public const int ExitToWindows = 0xc001;
    public const int ButtonFontItem = 7, BodyFontItem = 11, TitleFontItem = 6;

    public static ShellMessage Message(int message) { return (ShellMessage)message; }

    /// <summary>
    /// Clears the font cache at subsystem registration so fonts from an earlier session are not
    /// reused.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => fonts.Clear();

    /// <summary>Maps one screen's catalogue order to the resource item for the edition being played.</summary>
    public static int Item(int item)
    {
        // For the Titanium edition, items 40 and 41 swap and every item from 47 on moves up by
        // one: 47 becomes 48, while 46 stays 46.
        if (!GameEditions.IsTitanium(GameFiles.Edition)) return item;
        if (item == 40) return 41;
        if (item == 41) return 40;
        return item < 47 ? item : item + 1;
    }

    static readonly Dictionary<int, VfxFont> fonts = new();
    public static VfxFont Font(ShellMain shell, int item)
    {
        if (fonts.TryGetValue(item, out var cached)) return cached;
        var data = shell.Database.GetItem(item);
        var font = data == null ? null : new VfxFont(data);
        // A missing font is cached as null too, so it is not looked up again.
        return fonts[item] = font;
    }

    // Identity colour table; entry 1 selects the text colour.
    public static byte[] Colors(int one) { var c = ShellText.IdentityExcept(0, 255); c[1] = (byte)one; return c; }

    /// <summary>Routes screen messages. wParam is the screen that opened the current one.</summary>
    public static bool Dispatch(ShellMain shell, ShellMessage message, ShellMessage wParam)
    {
        var m = (int)message;
        var from = (int)wParam;
        var game = MercsGame.Current;
        // Most messages become the current screen, with wParam as the previous one. Save/load,
        // quit, the videos, the sim launch, Broke and 0xc0ff leave CurrentScreen alone, so it
        // still names a screen to resume.
        if (game != null && m != Quit && m != SaveLoad && m != 0xc0ff && m != LaunchSim
            && m != TakeOffVideo && m != LandingVideo && m != LandingVideo2 && m != Broke)
        {
            game.PreviousScreen = from;
            game.CurrentScreen = m;
        }
        // For SaveLoad only PreviousScreen moves, and MercsSaveGame.Save writes that as the screen
        // to resume.
        if (game != null && m == SaveLoad) game.PreviousScreen = from;
        switch (m)
        {
            case MainMenu: MercsMainMenu.Open(shell); break;
            case Starport:
                if (game != null) game.PreviousScreen = from;
                MercsStarport.Open(shell, from); break;
            case Office: MercsOffice.Open(shell, from); break;
            case MechBay: MercsMechBay.Open(shell); break;
            case OfficeComputer: MercsOfficeComputer.Open(shell); break;
            case TakeOffVideo: ShellFullscreenVideo.Play(shell, "mto", (ShellMessage)MissionCommand, (ShellMessage)MissionCommand); break;
            case LandingVideo: ShellFullscreenVideo.Play(shell, "mland", (ShellMessage)Starport, (ShellMessage)Starport); break;
            case LandingVideo2: ShellFullscreenVideo.Play(shell, "mland2", (ShellMessage)Starport, (ShellMessage)Starport); break;
            case Broke:
                ShellDialog.ShowMessage("You cannot afford even the cheapest mech|Your unit disbands in disgrace!#Ok", _ =>
                {
                    MercsHighScores.Record(game);
                    ShellFullscreenVideo.Play(shell, "mpoorw", (ShellMessage)MainMenu, (ShellMessage)Starport);
                });
                break;
            case LaunchSim:
                // LaunchSim is recorded as the current screen before the handoff is written and
                // the World scene loads.
                game.CurrentScreen = LaunchSim;
                MercsHandoff.Write(shell, game);
                UnityEngine.SceneManagement.SceneManager.LoadScene("World");
                break;
            case 0xc0ff: MercsMovies.Step(shell); break;
            case Quit: return false;
            default:
                // An id with no case and no registered opener bounces back. It is posted to from
                // with itself as wParam, or to the main menu when from is 0 or the same id, so a
                // message never reopens itself.
                if (MercsScreens.Open(shell, m, from)) break;
                Debug.Log($"MercsShell: 0x{m:x} isn't ported yet; back to 0x{from:x}");
                if (from != 0 && from != m) shell.PostMessage(wParam, message); else shell.PostMessage(Message(MainMenu), message);
                break;
        }
        return true;
    }
}
