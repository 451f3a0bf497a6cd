//  The game keys: actions a key raises once per press rather than a sink the simulation reads.
//
//  InputMap raises them by number (ControlBindings.Action.GameKey), at the step or, in a match or a
//  recording, once a frame. What changes the mech goes through PilotCommands so that it travels with
//  the pilot's input; views and the tracked player are the camera's own.
public static class GameKeys {
  public const int Power = 1;
  public const int OverrideShutdown = 2;
  public const int Eject = 3;
  public const int Masc = 4;
  public const int Jettison = 5;
  public const int PunchInAutoHeading = 6;
  public const int FeetToTorso = 7;
  public const int Ams = 8;

  //  Views and the tracked player: the keys a movie still answers to (Lockstep.MovieKey).
  public const int CockpitView = 9;
  public const int TrackView = 10;
  public const int FreeEyeView = 11;
  public const int DropView = 12;
  public const int SatelliteView = 13;
  public const int AutoEject = 14;

  //  The in-mission menus the keyboard opens: Systems Status and the Command Computer (SimMenus' ids 5 and 1).
  public const int SystemsStatus = 15;
  public const int CommandComputer = 16;
  public const int OrdinanceView = 19;
  public const int NextPlayer = 21;
  public const int PreviousPlayer = 22;
  public const int OwnPlayer = 23;

  //  Shift and a group key put the selected weapon in that group: the first group's key, then one a group.
  public const int WeaponGroup = 24;

  //  Space once the mission is over.
  public const int MissionOver = 79;

  //  The view the satellite key returns to.
  private static int s_returnView;

  [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics() {
    Load();
  }

  public static void Load() {
    s_returnView = -1;
  }

  public static void Run(int p_action) {
    if (Lockstep.Movie && !Lockstep.MovieKey(p_action)) return;

    switch (p_action) {
      case Power:
        MechPilot l_mech = Combat.LocalMech;
        if (l_mech != null)
          PilotCommands.Issue(l_mech.PowerState == 3 ? PilotCommand.PowerUp : PilotCommand.PowerDown, 0);
        break;
      case OverrideShutdown: PilotCommands.Issue(PilotCommand.OverrideShutdown, 0); break;
      case Eject: PilotCommands.Issue(PilotCommand.Eject, 0); break;
      case Masc: PilotCommands.Issue(PilotCommand.ToggleMasc, 0); break;
      case Jettison: PilotCommands.Issue(PilotCommand.Jettison, 0); break;
      case PunchInAutoHeading: PilotCommands.Issue(PilotCommand.PunchInAutoHeading, 0); break;
      case FeetToTorso: PilotCommands.Issue(PilotCommand.FeetToTorso, 0); break;
      case Ams: PilotCommands.Issue(PilotCommand.ToggleAms, 0); break;
      case AutoEject: PilotCommands.SetAutoEject(!Combat.AutoEject); break;
      case >= WeaponGroup and < WeaponGroup + 5: PilotCommands.Issue(PilotCommand.SetWeaponGroup, p_action - WeaponGroup); break;

      case CockpitView: SetView(CockpitCamera.ViewCockpit); break;
      case TrackView: SetView(CockpitCamera.ViewTrack); break;
      case FreeEyeView: SetView(CockpitCamera.ViewFreeEye); break;
      case DropView: SetView(CockpitCamera.ViewDrop); break;
      case OrdinanceView: SetView(CockpitCamera.ViewOrdinance); break;
      case SatelliteView:
        if (CockpitCamera.GetViewMode() == CockpitCamera.ViewSatellite) {
          SetView(s_returnView >= 0 ? s_returnView : CockpitCamera.ViewCockpit);
        } else {
          s_returnView = CockpitCamera.GetViewMode();
          CockpitCamera.SetViewMode(CockpitCamera.ViewSatellite);
        }
        break;

      case NextPlayer: CockpitCamera.CycleTrackedPlayer(true, false); break;
      case PreviousPlayer: CockpitCamera.CycleTrackedPlayer(false, false); break;
      case OwnPlayer: CockpitCamera.CycleTrackedPlayer(false, true); break;

      case SystemsStatus: SimMenus.ToggleMenu(5); break;
      case CommandComputer: SimMenus.ToggleMenu(1); break;

      case MissionOver:
        if (MissionEnd.Ended) MissionEnd.Quit();
        break;
    }
  }

  private static void SetView(int p_mode) {
    s_returnView = -1;
    CockpitCamera.SetViewMode(p_mode);
  }
}
