using UnityEngine;

/// <summary>
/// The mech as the cockpit scripts read it: MechPilot gives its state at the step, CockpitMechRender
/// the same values blended between steps for drawing.
/// </summary>
public interface ICockpitMech
{
    int PowerState { get; }
    int PlayerFlags { get; }
    int Flags { get; set; }

    int Heat { get; }
    int DeltaHeat { get; }
    int Autopilot { get; }
    int SelectedWeapon { get; }
    int JumpFuel { get; }
    MechConfig Config { get; }
    int SpeedValue { get; }
    int VelocityLength { get; }

    Vector3Int Velocity { get; }

    int Height { get; }
    int GroundHeight { get; }

    Vector3Int Position { get; }
    int ObjectY { get; }
    int TorsoTwist { get; }
    int TorsoPitch { get; }
    int HeadingFixed { get; }

    TargetInfo Target { get; }
    TargetInfo Route { get; }
    int AimRange { get; }
    int Throttle { get; }
}
