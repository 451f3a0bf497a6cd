/*
 * Runs the cadet training screen. Draw records the incoming message, loads the campaign
 * background, offers only the CLAN HALL button and starts the intro video in slot 0 and the
 * trainer video in slot 3. Frame adds the six mission buttons and the looping ambience once the
 * intro ends, and replays trainer takes after an idle count. A click becomes either ClanHall or a
 * chosen training scenario, and for a scenario the exit video in slot 16 has to finish before
 * LaunchSim is posted. The state lives in statics shared across visits, and Done resets most of it
 * so the next Draw starts over.
 */
using UnityEngine;

public sealed class CadetTrainingScreen : IShellScreen
{
    private const int AmbienceItem = 76;
    /// <summary>
    /// Counted in shell passes, and only while the trainer video in slot 3 is not playing.
    /// </summary>
    private const int IdleCountdown = 20000;

    /// <summary>
    /// Button 0 is CLAN HALL; buttons 1..6 are added with ids equal to their index and select
    /// TrainingScenarios[campaign][id - 1].
    /// </summary>
    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(5, 149, 57, 440, 18, 203, "CLAN HALL"),
        new MenuButton(450, 13, 629, 37, 540, 18, "<~NAV COMPUTER"),
        new MenuButton(450, 38, 629, 62, 540, 43, "<~MECH HANDLING"),
        new MenuButton(450, 63, 629, 87, 540, 68, "<~WEAPONS USAGE"),
        new MenuButton(450, 88, 629, 112, 540, 93, "<~HUNTING"),
        new MenuButton(450, 113, 629, 137, 540, 118, "<~INSPECTION"),
        new MenuButton(450, 138, 629, 162, 540, 143, "<~TRIAL")
    };

    private static readonly int[] Backgrounds = { 13, 20 };

    // [campaign][mission]
    public static readonly string[][] TrainingScenarios =
    {
        new[] { "tnw1SCN1", "tnw2SCN1", "tnw3SCN1", "tnw4SCN1", "tnw5SCN1", "tnw6SCN1" },
        new[] { "tnj1SCN1", "tnj2SCN1", "tnj3SCN1", "tnj4SCN1", "tnj5SCN1", "tnj6SCN1" }
    };

    private static int trainerTake;
    /// <summary>
    /// -1 means not started: the first pass drops it below zero, which reloads it with
    /// IdleCountdown.
    /// </summary>
    private static int trainerIdleCountdown = -1;
    /// <summary>
    /// Handle of the exit video in slot 16, or -1 while none is running; while it is set, input is
    /// ignored.
    /// </summary>
    private static int trainingExitVideo = -1;
    private static bool trainingButtonsShown;
    private static bool trainingTipsShown;
    private static ShellSample trainingAmbience;
    private static ShellMessage trainingMessage;

    private readonly ShellMain shell;
    private ButtonMenu menu;
    private bool done;

    private CadetTrainingScreen(ShellMain shell)
    {
        this.shell = shell;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        trainerTake = 0;
        trainerIdleCountdown = -1;
        trainingExitVideo = -1;
        trainingButtonsShown = trainingTipsShown = false;
        trainingAmbience = null;
        trainingMessage = ShellMessage.None;
    }

    public static CadetTrainingScreen Draw(ShellMain shell, int campaign, ShellMessage wParam)
    {
        CadetTrainingScreen screen = new CadetTrainingScreen(shell);
        trainingMessage = wParam;
        // A count of 1 means only CLAN HALL exists until the intro video ends.
        screen.menu = new ButtonMenu(shell.ButtonFont, Buttons, 1);
        shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);
        switch (campaign)
        {
            case 0:
                ShellVideo.Play(0, "awotrnwn", 453, 0, 66);
                ShellVideo.Play(3, "awotrnwa", 72, 224, 2);
                break;
            case 1:
                ShellVideo.Play(0, "ajftrnwn", 416, 0, 66);
                ShellVideo.Play(3, "ajftrnwa", 72, 224, 2);
                break;
        }
        return screen;
    }

    public void Frame(float deltaTime)
    {
        int campaign = shell.SelectedCampaign;
        ShellMessage action = ShellMessage.ScreenFrame;

        // Tips are shown once per visit, only when arriving from the clan hall and only after the
        // mission buttons have appeared.
        if (shell.QuickTips && !trainingTipsShown && trainingMessage == ShellMessage.ClanHall
            && trainingButtonsShown)
        {
            ShellDialog.ShowOk(ShellDialog.CadetTrainingTips(), null);
            trainingTipsShown = true;
        }

        if (!trainingButtonsShown && !ShellVideo.IsPlaying(0))
        {
            trainingButtonsShown = true;
            for (int mission = 1; mission < Buttons.Length; mission++)
            {
                menu.AddButton(Buttons[mission], mission);
            }
            trainingAmbience = new ShellSample(shell.gameObject, shell.Database.GetItem(AmbienceItem), "Training");
            trainingAmbience.SetVolume(50);
            trainingAmbience.EnableLoop();
            trainingAmbience.Start();
        }

        // After a take starts, that same pass drops the count to -1 and reloads 20000. Later
        // passes break while slot 3 plays, so the count only runs down between takes.
        for (int pass = 0; pass < shell.Passes; pass++)
        {
            if (ShellVideo.IsPlaying(3))
            {
                break;
            }
            // trainerTake alternates the b and a takes: a value of 0 plays b first and flips it to
            // 1, so the next take is a.
            if (trainerIdleCountdown == 0)
            {
                switch (campaign)
                {
                    case 0:
                        ShellVideo.Play(3, trainerTake != 0 ? "awotrnwa" : "awotrnwb", 72, 224, 2);
                        trainerTake = 1 - trainerTake;
                        break;
                    case 1:
                        ShellVideo.Play(3, trainerTake != 0 ? "ajftrnwa" : "ajftrnwb", 72, 224, 2);
                        trainerTake = 1 - trainerTake;
                        break;
                }
            }
            if (--trainerIdleCountdown < 0)
            {
                trainerIdleCountdown = IdleCountdown;
            }
        }

        ShellMouse mouse = shell.Mouse;
        if (trainingExitVideo == -1)
        {
            int hit = menu.HitTest(mouse.X, mouse.Y);
            // CLAN HALL can always be hit, since Draw already added it.
            if (hit == 0)
            {
                if (mouse.LeftPressed)
                {
                    action = ShellMessage.ClanHall;
                }
            }
            else if (hit != -1 && mouse.LeftPressed)
            {
                // Picking a mission sets the scenario, stops the ambience and plays the exit
                // video; LaunchSim waits until that video ends.
                shell.Scenario = TrainingScenarios[campaign][hit - 1];
                MissionBriefingScreen.ShellApplyMissionUiInfo(shell.Scenario, false, false);
                trainingAmbience?.Dispose();
                trainingAmbience = null;
                switch (campaign)
                {
                    case 0:
                        trainingExitVideo = ShellVideo.Play(16, "awotrndr", 560, 168, 2);
                        break;
                    case 1:
                        trainingExitVideo = ShellVideo.Play(16, "ajftrndr", 540, 168, 2);
                        break;
                }
            }
        }
        else if (!ShellVideo.IsPlaying(trainingExitVideo))
        {
            // The exit video has ended, so the scenario chosen earlier is launched.
            trainingExitVideo = -1;
            action = ShellMessage.LaunchSim;
        }

        if (action != ShellMessage.ScreenFrame)
        {
            Done(action);
        }
    }

    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }

    private void Done(ShellMessage message)
    {
        if (done)
        {
            return;
        }
        done = true;

        // Statics are reset so that a later visit replays the intro, adds the buttons again and
        // shows the tips again; trainingMessage is set by the next Draw.
        ShellVideo.CloseAll();
        menu.Dispose();
        trainingAmbience?.Dispose();
        trainingAmbience = null;
        trainingTipsShown = false;
        trainerTake = 0;
        trainerIdleCountdown = -1;
        trainingExitVideo = -1;
        trainingButtonsShown = false;
        shell.Unregister(this);
        shell.PostMessage(message, ShellMessage.CadetTraining);
    }
}
