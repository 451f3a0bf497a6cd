/*
 * Runs a two-layout menu screen, where the campaign index (0 or 1) picks the button set,
 * background, videos and sounds. Draw builds the screen, starts its looping videos and ambience,
 * and after a new pilot registration either plays a welcome sample at once or flags it for later.
 * Frame hit-tests the mouse and either finishes at once with a message or starts an exit video,
 * waiting until it stops before finishing. Sound and exit-video state live in static fields shared
 * across instances. Done tears everything down once and hands the chosen message back to the
 * shell.
 */
using UnityEngine;

namespace ArmoredCoreOne.Shell
{
    public sealed class ClanHallScreen : IShellScreen
    {
        /// <summary>
        /// Row index is the campaign; any campaign other than 0 or 1 throws
        /// IndexOutOfRangeException here and in Backgrounds. Button order matters because Frame's
        /// switch treats index 0 to 4 as cadet training, archive, ready room, register and exit.
        /// </summary>
        private static readonly MenuButton[][] Buttons = new MenuButton[][]
        {
            new MenuButton[]
            {
                new MenuButton(185, 280, 240, 400, 197, 327, "CADET TRAINING"),
                new MenuButton(320, 300, 470, 400, 246, 371, "ARCHIVE HOLOPROJECTOR"),
                new MenuButton(20, 245, 90, 411, 25, 307, "READY ROOM"),
                new MenuButton(95, 385, 180, 479, 80, 455, "REGISTER"),
                new MenuButton(0, 0, 639, 40, 320, 15, "~EXIT")
            },
            new MenuButton[]
            {
                new MenuButton(66, 167, 152, 303, 69, 187, "CADET TRAINING"),
                new MenuButton(160, 290, 375, 322, 110, 340, "ARCHIVE HOLOPROJECTOR"),
                new MenuButton(523, 154, 636, 332, 450, 200, "READY ROOM"),
                new MenuButton(397, 385, 492, 466, 397, 443, "REGISTER"),
                new MenuButton(0, 0, 639, 40, 320, 15, "~EXIT")
            }
        };

        /// <summary>
        /// Database item for the background, indexed by campaign like Buttons.
        /// </summary>
        private static readonly int[] Backgrounds = new int[] { 11, 18 };

        private const int WelcomeItem = 105;
        private const int WolfAmbienceItem = 79;
        private const int ButtonCount = 5;

        /// <summary>
        /// Static so a deferred welcome and the sounds outlive the instance that created them;
        /// StopSounds disposes and clears both.
        /// </summary>
        private static ShellSample ambience;
        private static ShellSample welcome;
        private static bool welcomePending;

        private readonly ShellMain shell;
        private ButtonMenu menu;
        private bool done;

        /// <summary>
        /// -1 means no exit video is running and input is accepted; otherwise Frame waits for this
        /// video to stop. If exitMessage is still ScreenFrame when the video stops, Frame starts a
        /// second video first and only posts on the next stop.
        /// </summary>
        private static int exitVideo = -1;
        private static ShellMessage exitMessage = ShellMessage.ScreenFrame;

        private ClanHallScreen(ShellMain shell)
        {
            this.shell = shell;
        }

        /// <summary>
        /// Unity calls this on subsystem registration, so the statics start fresh even when domain
        /// reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            welcome = null;
            ambience = null;
            welcomePending = false;
            exitVideo = -1;
            exitMessage = ShellMessage.ScreenFrame;
        }

        public static ClanHallScreen Draw(ShellMain shell, int campaign, ShellMessage wParam)
        {
            ClanHallScreen self = new ClanHallScreen(shell);

            if (wParam == ShellMessage.PilotRoster)
            {
                StarState.SelectStar(0, 0, 3, 1, 100);
                StarState.SetStarMech(0, null, PilotRoster.CurrentPilot?.Callsign);

                if (PilotRoster.NewPilotRegistered)
                {
                    // Campaign 1 defers the welcome until the videos in slots 2 and 3 have stopped
                    // (checked in Frame). Clearing the flag makes it play once per registration.
                    if (campaign == 0)
                    {
                        welcome = new ShellSample(shell.gameObject, shell.Database.GetItem(WelcomeItem), "Welcome");
                        welcome.SetVolume(127);
                    }
                    else
                    {
                        welcomePending = true;
                    }

                    PilotRoster.NewPilotRegistered = false;
                }
            }

            self.menu = new ButtonMenu(shell.ButtonFont, Buttons[campaign], ButtonCount);

            switch (campaign)
            {
                case 0:
                    ShellVideo.Play(0, "awoball", 91, 380, 10);
                    ShellVideo.Play(1, "awoarcht", 328, 332, 74);
                    ShellVideo.Play(2, "awolite1", 0, 280, 74);
                    ShellVideo.Play(3, "awolite2", 158, 300, 74);
                    ShellVideo.Play(4, "awolite3", 580, 275, 74);
                    ambience = new ShellSample(shell.gameObject, shell.Database.GetItem(WolfAmbienceItem), "Wolf hall");
                    ambience.SetVolume(50);
                    ambience.EnableLoop();
                    break;

                case 1:
                    // Which side clips play depends on the message that opened the screen; any
                    // other message starts neither.
                    if (wParam == ShellMessage.CadetTraining)
                    {
                        ShellVideo.Play(2, "ajf8orl1", 0, 0, 2);
                    }
                    else if (wParam == ShellMessage.ReadyRoom)
                    {
                        ShellVideo.Play(3, "ajf8orr1", 404, 1, 2);
                    }
                    else if (wParam == ShellMessage.PilotRoster)
                    {
                        ShellVideo.Play(2, "ajf8orl1", 0, 0, 66);
                        ShellVideo.Play(3, "ajf8orr1", 404, 1, 2);
                    }

                    ShellVideo.Play(1, "ajfarcht", 220, 280, 74);
                    ShellVideo.Play(0, "ajfball", 400, 384, 74);
                    break;
            }

            shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);
            // Null-conditional because ambience is only created for campaign 0 and welcome only
            // after a registration.
            ambience?.Start();
            welcome?.Start();

            return self;
        }

        public void Frame(float deltaTime)
        {
            ShellMouse mouse = shell.Mouse;
            ShellMessage message = ShellMessage.ScreenFrame;

            // Deferred welcome from Draw, started once both side videos are idle.
            if (welcomePending && !ShellVideo.IsPlaying(2) && !ShellVideo.IsPlaying(3))
            {
                welcome = new ShellSample(shell.gameObject, shell.Database.GetItem(WelcomeItem), "Welcome");
                welcome.SetVolume(127);
                welcome.Start();
                welcomePending = false;
            }

            int campaign = shell.SelectedCampaign;

            if (exitVideo == -1)
            {
                int button = menu.HitTest(mouse.X, mouse.Y);

                if (button >= 0 && mouse.LeftPressed)
                {
                    switch (button)
                    {
                        case 0:
                            switch (campaign)
                            {
                                case 0: message = ShellMessage.CadetTraining; break;
                                case 1:
                                    // Here exitVideo is set to slot 2 directly rather than a value
                                    // returned by Play, so the wait covers the side video already
                                    // in that slot. Trace: the slot stops, the second stage plays
                                    // "ajf8torl" with exitMessage CadetTraining, and when that
                                    // stops, Frame finishes with CadetTraining.
                                    ShellVideo.Close(0);
                                    exitVideo = 2;
                                    break;
                            }
                            break;

                        case 1:
                            // exitMessage is set before the video starts, so when the
                            // holoprojector clip stops Frame skips the second stage and posts
                            // Archive directly.
                            exitMessage = ShellMessage.Archive;
                            StopSounds();
                            ShellVideo.Close(0);

                            switch (campaign)
                            {
                                case 0:
                                    exitVideo = ShellVideo.Play(1, "awoholop", 332, 232, 2);
                                    break;
                                case 1:
                                    exitVideo = ShellVideo.Play(1, "ajfholop", 209, 202, 2);
                                    break;
                            }
                            break;

                        case 2:
                            // Pilots at mission 16 or above get a dialog instead. The return skips
                            // the final Done, and the dialog callback calls Done with EndingVideo.
                            if (PilotRoster.CurrentPilot != null && PilotRoster.CurrentPilot.Mission >= 16)
                            {
                                ShellDialog.ShowMessage("This pilot has|already won the game.#Finale", _ => Done(ShellMessage.EndingVideo));
                                return;
                            }

                            switch (campaign)
                            {
                                case 0: message = ShellMessage.ReadyRoom; break;
                                // Same two-stage wait as cadet training, using slot 3 and
                                // "ajf8torr", and ending in ReadyRoom.
                                case 1: exitVideo = 3; break;
                            }
                            break;

                        case 3:
                            message = ShellMessage.PilotRoster;
                            break;

                        case 4:
                            message = ShellMessage.MainMenu;
                            break;
                    }
                }
            }
            else if (!ShellVideo.IsPlaying(exitVideo))
            {
                if (exitMessage == ShellMessage.ScreenFrame)
                {
                    // First stage ended: this switch handles only slots 2 and 3, and
                    // PlayInFreeSlot's result becomes the video to wait on next.
                    StopSounds();
                    ShellVideo.Close(0);

                    switch (exitVideo)
                    {
                        case 2:
                            exitVideo = ShellVideo.PlayInFreeSlot("ajf8torl", 0, 0, 2);
                            exitMessage = ShellMessage.CadetTraining;
                            break;
                        case 3:
                            exitVideo = ShellVideo.PlayInFreeSlot("ajf8torr", 404, 1, 2);
                            exitMessage = ShellMessage.ReadyRoom;
                            break;
                    }
                }
                else
                {
                    // Second stage ended, so the static state is reset so that the next instance
                    // starts accepting input.
                    message = exitMessage;
                    exitVideo = -1;
                    exitMessage = ShellMessage.ScreenFrame;
                }
            }

            if (message != ShellMessage.ScreenFrame)
            {
                Done(message);
            }
        }

        public void Interrupt(ShellMessage message)
        {
            // Clears the shared exit state, so an interrupted transition does not carry into the
            // next instance.
            exitVideo = -1;
            exitMessage = ShellMessage.ScreenFrame;
            Done(message);
        }

        private static void StopSounds()
        {
            // Disposing and nulling lets later null-conditional calls skip sounds that are already
            // gone.
            ambience?.Dispose();
            ambience = null;

            welcome?.Dispose();
            welcome = null;
        }

        private void Done(ShellMessage message)
        {
            // Makes repeat calls no-ops, since Done can be reached from Frame, Interrupt or the
            // dialog callback.
            if (done)
            {
                return;
            }

            done = true;
            ShellVideo.CloseAll();
            menu.Dispose();
            StopSounds();
            shell.Unregister(this);

            // Registration goes through a campaign-specific fullscreen video, which is given both
            // PilotRoster and ClanHall. Every other message is posted straight to the shell with
            // ClanHall as the second argument.
            if (message == ShellMessage.PilotRoster)
            {
                switch (shell.SelectedCampaign)
                {
                    case 0:
                        ShellFullscreenVideo.Begin(shell, "aworgstr", ShellMessage.PilotRoster, ShellMessage.ClanHall, true);
                        break;
                    case 1:
                        ShellFullscreenVideo.Begin(shell, "ajfrgstr", ShellMessage.PilotRoster, ShellMessage.ClanHall, true);
                        break;
                }
            }
            else
            {
                shell.PostMessage(message, ShellMessage.ClanHall);
            }
        }
    }
}
