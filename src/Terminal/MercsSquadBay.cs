/*
 * Builds and runs a screen of station buttons that each lead to another screen. Open sets it up by
 * game mode, with different pictures and a different set of disabled buttons for campaign and free
 * battle. Before the screen registers, Open gives the player a mech when allowed, reads the
 * mission's starmate limit from the briefing file and unassigns starmates until the count fits.
 * Tick lights the picture under the pointer through Light and, on a click, checks the launch
 * conditions and hands off to the chosen screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>49206, the dropship screen: a picture frames each station, the one the pointer rests on drawing lit;
/// the funds show at the top, and the starmates assigned are trimmed to what the mission can carry.</summary>
public sealed class MercsDropship : MercsScreen
{
    const int Background = 44;
    // each station's button over its picture, then the exit button
    static readonly MenuButton[] Buttons =
    {
        new MenuButton(13, 7, 238, 97, 0, 0, ""), new MenuButton(13, 98, 238, 191, 0, 0, ""),
        new MenuButton(13, 192, 238, 286, 0, 0, ""), new MenuButton(13, 287, 238, 378, 0, 0, ""),
        new MenuButton(13, 379, 238, 469, 0, 0, ""), new MenuButton(13, 98, 238, 191, 0, 0, ""),
        new MenuButton(13, 192, 238, 286, 0, 0, ""), new MenuButton(13, 287, 238, 378, 0, 0, ""),
        new MenuButton(512, 426, 618, 471, 0, 0, ""),
    };

    /// <summary>
    /// Video handle of the exit picture; Tick shows its frame 1 when exit is pressed.
    /// </summary>
    int exit;
    ShellSample exitSound, click;
    // the picture video of each station, -1 where none is shown
    readonly int[] pictures = { -1, -1, -1, -1, -1, -1, -1, -1 };
    readonly List<ShellImage> funds = new List<ShellImage>();
    /// <summary>
    /// Station whose picture is lit now, -1 for none.
    /// </summary>
    int lit = -1;

    private MercsDropship(ShellMain shell) : base(shell, 49206) { }

    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        MercsDropship screen = new MercsDropship(shell);
        screen.Background(Background);
        screen.exitSound = screen.Sample(56, 30);
        screen.click = screen.Sample(52, 30);
        screen.Sample(63, 30, true, true); // loops while the screen is up
        screen.Video("lship", 350, 115, 8, 0);
        screen.Buttons(Buttons, -1, 7);
        screen.exit = screen.Video("dsbe", 525, 437, 33, 0);
        // Free battle uses buttons 5 to 7, whose rectangles repeat those of buttons 1 to 3, each
        // with its own picture.
        if (game.Mode == MercsGame.CareerMode.FreeBattle)
        {
            screen.pictures[5] = screen.Video("dsnmlab", 19, 104, 33, 0);
            screen.pictures[6] = screen.Video("dsnduty", 19, 198, 33, 0);
            screen.pictures[7] = screen.Video("dsnlnch", 19, 292, 33, 0);
            foreach (int disabled in new int[] { 0, 2, 3, 4 }) screen.Menu.DisableButton(disabled);
        }
        else if (game.Mode == MercsGame.CareerMode.Campaign)
        {
            screen.pictures[0] = screen.Video("dsbf", 19, 11, 33, 0);
            screen.pictures[1] = screen.Video("dsbi", 19, 104, 33, 0);
            screen.pictures[2] = screen.Video("dsbd", 19, 198, 33, 0);
            screen.pictures[3] = screen.Video("dsbr", 19, 292, 33, 0);
            screen.pictures[4] = screen.Video("dsbm", 19, 385, 33, 0);
            screen.Video("cashboxc", 474, 0, 33, 0); // the badge beside the funds
            foreach (int disabled in new int[] { 6, 5, 7 }) screen.Menu.DisableButton(disabled);
        }
        MercsFunds.Show(screen, shell, 15, screen.funds);
        // Free battle hands the player the first mech whenever there is one; campaign does it only
        // when exactly one mech exists.
        if (game.Mode == MercsGame.CareerMode.FreeBattle) AssignPlayerMech(game, game.Mechs.Count > 0);
        else if (game.Mode == MercsGame.CareerMode.Campaign) AssignPlayerMech(game, game.Mechs.Count == 1);
        game.MaxStarmates = StarmateLimit(game.Scenario);
        if (game.MaxStarmates < MercsDutyRoster.AssignedStarmates(game, true))
        {
            // Over the limit, the first aero pilot is unassigned once; then each pass of the while
            // loop takes the mech from the first non-player pilot holding one and recounts.
            // Example: a count of 4 against a limit of 2 takes two passes, in roster order.
            if (game.AeroPilots.Count > 0) game.AeroPilots[0].Assigned = false;
            while (game.MaxStarmates < MercsDutyRoster.AssignedStarmates(game, true))
                foreach (MercsPilot pilot in game.Pilots) if (!pilot.IsPlayer && pilot.Mech != -1)
                    {
                        MercsMech mech = MercsMechs.Find(game.Mechs, pilot.Mech);
                        // Mech and pilot each hold the other's id, so both sides are cleared; a
                        // mech missing from the list clears only the pilot side.
                        if (mech != null) mech.Pilot = -1;
                        pilot.Mech = -1;
                        // Ends the foreach after one removal so the count is checked again before
                        // the next.
                        break;
                    }
        }
        screen.Register();
    }

    /// <summary>Gives a player without a mech the first mech, taking it from the pilot who had it.</summary>
    static void AssignPlayerMech(MercsGame game, bool assign)
    {
        MercsPilot player = game.Pilots.Find(p => p.IsPlayer);
        // No change when there is no player, the player already has a mech, or the caller's
        // condition is false.
        if (player == null || player.Mech != -1 || !assign) return;
        // Callers pass true only when at least one mech exists, so index 0 is present.
        MercsMech mech = game.Mechs[0];
        // A piloted mech is taken over and its former pilot loses it, so two pilots never hold the
        // same mech.
        if (mech.Pilot != -1) { MercsPilot other = game.Pilots.Find(p => p.Id == mech.Pilot); if (other != null) other.Mech = -1; }
        mech.Pilot = player.Id;
        player.Mech = mech.Id;
    }

    /// <summary>The SDSC chunk of the scenario's "brf2" file: how many starmates the mission can carry.</summary>
    public static int StarmateLimit(string scenario)
    {
        if (string.IsNullOrEmpty(scenario)) return 4;
        // The file name uses at most four characters of the scenario: "ABCDEF" reads "ABCDbrf2",
        // "AB" reads "ABbrf2".
        byte[] brief = MercsFiles.Bwd((scenario.Length > 4 ? scenario.Substring(0, 4) : scenario) + "brf2");
        // Without the file the current limit is kept, or 3 when no game is active.
        if (brief == null) return MercsGame.Current != null ? MercsGame.Current.MaxStarmates : 3;
        int ordr = MercsBwd.Find(brief, "SDSC");
        // The count sits 20 bytes into the chunk, 12 bytes past its tag and size; with no SDSC
        // chunk the limit is 4.
        return ordr >= 0 ? BitConverter.ToInt32(brief, ordr + 20) : 4;
    }

    /// <summary>
    /// Lighting follows the pointer every tick, even without a click.
    /// </summary>
    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;
        int press = Hit();
        Light(press);
        if (!Clicked) return;
        switch (press)
        {
            default: return;
            case 0:
                // Stations 0, 1 and 3 lead elsewhere only outside free battle; in free battle such
                // a click does nothing.
                if (game.Mode != MercsGame.CareerMode.FreeBattle) { PlayThenGo(click, 49184); return; }
                break;
            case 1:
                if (game.Mode != MercsGame.CareerMode.FreeBattle) { PlayThenGo(click, 49183); return; }
                break;
            case 2:
                PlayThenGo(click, 49189); return;
            case 3:
                if (game.Mode != MercsGame.CareerMode.FreeBattle) { PlayThenGo(click, 49192); return; }
                break;
            case 4:           // launch: the player needs a mech, the mission its starmate count
                if (!MercsDutyRoster.PlayerHasMech(game)) { click?.Start(); ShellDialog.ShowMessage("Assign yourself a mech on the duty roster!#Ok"); return; }
                // The limit is the one Open stored. Free battle's launch on button 7 goes to the
                // same screen after the mech check alone.
                if (game.MaxStarmates < MercsDutyRoster.AssignedStarmates(game, true))
                { ShellDialog.ShowMessage(string.Format("You can assign only {0} starmates|for this mission#Ok", game.MaxStarmates)); return; }
                PlayThenGo(click, 49170); return;
            case 5:
                if (!MercsDutyRoster.PlayerHasMech(game)) { click?.Start(); ShellDialog.ShowMessage("Assign yourself a mech on the duty roster!#Ok"); return; }
                PlayThenGo(click, 49199); return;
            case 6: PlayThenGo(click, 49189); return;
            case 7:
                if (!MercsDutyRoster.PlayerHasMech(game)) { click?.Start(); ShellDialog.ShowMessage("Assign yourself a mech on the duty roster!#Ok"); return; }
                PlayThenGo(click, 49170); return;
            case 8:
                // Only this case breaks instead of returning; nothing follows the switch.
                ShellVideo.SetFrame(exit, 1);
                PlayThenGo(exitSound, 49174);
                break;
        }
    }

    /// <summary>Lights the picture behind the button under the pointer, darkens the one lit before.</summary>
    void Light(int button)
    {
        int station = button >= 0 && button < 8 ? button : -1;
        // In free battle stations 0, 3 and 4 never light.
        if (station >= 0 && Game.Mode == MercsGame.CareerMode.FreeBattle && station < 5 && station != 1 && station != 2) station = -1;
        if (station == lit) return;
        // The old picture returns to frame 0 before the new one takes frame 1, so at most one is
        // lit.
        if (lit >= 0) ShellVideo.SetFrame(pictures[lit], 0);
        lit = station;
        if (lit >= 0) ShellVideo.SetFrame(pictures[lit], 1);
    }

    protected override void OnClose() { MercsFunds.Clear(funds); }
}
