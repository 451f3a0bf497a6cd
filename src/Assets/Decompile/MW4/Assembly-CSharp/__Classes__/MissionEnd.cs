/*
 * Tracks how a mission finishes and, once per frame in Update, decides whether to offer a network
 * respawn, show an exit prompt, or leave the simulation. When the local mech is lost, or the
 * mission is resolved or abandoned, Update sets deadlines on SimClock: s_speechFlushTime for
 * flushing queued speech, and either s_regenerateTime or s_endTime. Later frames act once the
 * clock passes those deadlines. Begin clears all state for a new mission, Resolve marks success
 * and reopens the end check, and Regenerated restores view and input after a respawn. Quit does
 * its work at most once until Begin clears its latch; it saves career and salvage data, then hands
 * control back to the net match, the application, a self test or the shell.
 */
using UnityEngine;



public static class MissionEnd
{
    private const string RegeneratePrompt = "Press SPACEBAR to regenerate, or CTRL-Q to exit.";

    /// <summary>
    /// SimClock deadline after which the respawn prompt appears; zero means no respawn is pending.
    /// </summary>
    private static int s_regenerateTime;

    /// <summary>
    /// SimClock deadline after which Update calls Quit; zero means no quit is scheduled.
    /// </summary>
    private static int s_endTime;
    /// <summary>
    /// SimClock deadline for one speech-queue flush; zero means none is pending.
    /// </summary>
    private static int s_speechFlushTime;
    public static bool TimerStopped;

    public static bool FledToWindows;

    /// <summary>
    /// Latch that stops Quit from running its body twice; in the code shown, only Begin clears it.
    /// </summary>
    private static bool s_quit;

    public static bool RegenerateOffered
    {
        get;
        private set;
    }

    public static bool Resolved
    {
        get;
        private set;
    }

    public static bool Ended
    {
        get;
        private set;
    }

    /// <summary>
    /// Runs at subsystem registration so that no static state carries over between play sessions
    /// when domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Begin();
    }

    public static void Begin()
    {
        Ended = Resolved = false;
        s_endTime = s_speechFlushTime = 0;
        TimerStopped = FledToWindows = false;
        s_quit = false;
        RegenerateOffered = false;
        s_regenerateTime = 0;
        SceneModel.ForceMissionSuccess = false;
        MissionSpeech.Locked = false;
    }

    /// <summary>
    /// Clearing Ended and s_endTime lets the next Update run the end check again, where Resolved
    /// takes the branch that schedules a quit.
    /// </summary>
    public static void Resolve()
    {
        Resolved = true;
        Ended = false;
        s_endTime = 0;
    }

    /// <summary>
    /// Undoes the view and input changes made when the mech was lost, and clears every deadline and
    /// end flag except the Quit latch, so Update watches for the next loss.
    /// </summary>
    public static void Regenerated()
    {
        SystemSettings.SetWireframe(0);
        SystemSettings.SetInfrared(false);

        CockpitCamera.Regenerated();
        CockpitCamera.SetViewMode(0);

        InputMap.Set("pilot_tilt_reset", 1);
        InputMap.Set("pilot_pan_reset", 1);
        InputMap.Set("zoom_factor_reset", 1);

        MissionSpeech.Locked = false;
        s_speechFlushTime = 0;

        if (RegenerateOffered)
        {
            TimedOverlays.Hide("Press SPACEBAR to regenerate, or CTRL-Q to exit.");
        }
        RegenerateOffered = false;
        s_regenerateTime = 0;
        s_endTime = 0;
        Ended = Resolved = false;

        CockpitCamera.Spectating = false;
    }

    public static void Update()
    {
        int now = SimClock.Current;

        // The flush fires once; resetting the deadline to zero disarms it.
        if (s_speechFlushTime > 0 && now > s_speechFlushTime)
        {
            MissionSpeech.FlushSpeechQueue(true);
            s_speechFlushTime = 0;
        }

        // A pending respawn takes precedence over the other checks. If the mission was resolved or
        // abandoned while waiting, the player quits instead of being offered the prompt.
        if (s_regenerateTime > 0)
        {
            if (now > s_regenerateTime)
            {
                s_regenerateTime = 0;
                Ended = true;

                if (Resolved || FledToWindows)
                {
                    Quit();
                }
                else
                {
                    RegenerateOffered = true;
                    TimedOverlays.ShowInGameMessage("Press SPACEBAR to regenerate, or CTRL-Q to exit.", 1, 362000, 100);
                }
            }
        }
        else if (s_endTime == 0 && !Ended)
        {
            // Net match with respawn and the local mech lost: the camera follows another player
            // and flushing and the prompt are scheduled. Example: now=10000 flushes after 10264
            // and prompts after 11086.
            if (NetMatch.Active && NetMatchDriver.Regenerate && !NetMatchDriver.Spectator && Debris.LocalMechLost && !Resolved && !FledToWindows)
            {
                CockpitCamera.CycleTrackedPlayer(false, true);
                SystemSettings.SetWireframe(0);
                SystemSettings.SetInfrared(false);

                s_speechFlushTime = now + 264;
                s_regenerateTime = now + 1086;
            }
            else if (NetMatch.Active && Debris.LocalMechLost && !Resolved && !FledToWindows)
            {
                // Net match without respawn, or as spectator: the mission ends at once in spectate
                // mode and no quit is scheduled, so the player leaves through the prompt.
                Ended = true;
                CockpitCamera.Spectating = true;
                TimedOverlays.ShowInGameMessage("Press CTRL-Q to exit...", 1, 5430, 100);
            }
            else if (Resolved || FledToWindows || Debris.LocalMechLost)
            {
                // The camera switches to another player only when the mech was lost, not on
                // success or abandonment.
                if (!Resolved && !FledToWindows)
                {
                    CockpitCamera.CycleTrackedPlayer(false, true);
                }
                Ended = true;

                s_speechFlushTime = now + 264;
                // A nonzero s_endTime sends later frames to the final branch. Example: now=5000
                // quits on the first frame whose clock exceeds 6820.
                s_endTime = now + 1820;
                TimedOverlays.ShowInGameMessage("Press CTRL-Q to exit...", 1, 5430, 100);
            }
        }
        else if (s_endTime > 0 && now > s_endTime)
        {
            Ended = true;
            Quit();
        }
    }

    public static void Quit()
    {
        if (s_quit)
        {
            return;
        }

        // During a replay, Quit returns before the latch is set, so a later call can still go
        // through.
        if (Lockstep.Replaying)
        {
            return;
        }

        s_quit = true;

        // A net match hands control back without any local saving; the latch stays set.
        if (NetMatch.Active)
        {
            NetMatch.Return();
            return;
        }

        if (Combat.World != null)
        {
            Combat.Career.Save();
        }

        Combat.World?.WriteMissionResult();
        MercsSalvageCapture.Write();
        MercsSalvageCapture.WriteDamage();

        // Abandoned missions and command-line runs save the sound settings and exit the
        // application.
        if (FledToWindows || SimCommandLine.Active)
        {
            SoundConfig.Save();
            Application.Quit();
            return;
        }

        // A true result means the self test took over; otherwise control returns to the shell.
        if (Lockstep.StartSelfTest())
        {
            return;
        }

        ShellMain.ReturnFromSim();
    }
}
