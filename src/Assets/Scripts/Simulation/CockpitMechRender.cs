using UnityEngine;

/// <summary>
/// The render pass reads from the sub-tick blend of the two retained snapshots (prev and
/// cur), so draws show a smooth curve instead of stepping at the simulation rate.
/// </summary>
public sealed class CockpitMechRender : ICockpitMech
{
    public readonly MechPilot Pilot;

    public CockpitMechRender(MechPilot p_pilot)
    {
        Pilot = p_pilot;
    }

    public int PowerState => Pilot.PowerState;
    public int PlayerFlags => Pilot.PlayerFlags;
    /// <summary>
    /// The setter writes straight through to the pilot, so this render view can change live flags.
    /// </summary>
    public int Flags
    {
        get => Pilot.Flags;
        set => Pilot.Flags = value;
    }

    /// <summary>
    /// Render-prefixed values are blended between snapshots; PowerState, DeltaHeat, Height and the
    /// rest read the live pilot unblended.
    /// </summary>
    public int Heat => Pilot.RenderHeat;
    public int DeltaHeat => Pilot.DeltaHeat;
    public int Autopilot => Pilot.Autopilot;
    public int SelectedWeapon => Pilot.SelectedWeapon;
    public int JumpFuel => Pilot.RenderJumpFuel;
    public MechConfig Config => Pilot.Config;
    public int SpeedValue => Pilot.RenderSpeedValue;
    /// <summary>
    /// Derived from the blended Velocity, so the length matches what is drawn this frame.
    /// </summary>
    public int VelocityLength => MechPilot.ApproximateVectorLength(Velocity.x, Velocity.y, Velocity.z);

    public Vector3Int Velocity => Pilot.RenderVelocity;

    public int Height => Pilot.Height;
    public int GroundHeight => Pilot.RenderGroundHeight;

    public Vector3Int Position => Pilot.RenderPosition;
    public int ObjectY => Pilot.RenderObjectY;
    public int TorsoTwist => Pilot.RenderTorsoTwist;
    public int TorsoPitch => Pilot.RenderTorsoPitch;
    public int HeadingFixed => Pilot.RenderHeadingFixed;

    public TargetInfo Target => Pilot.RenderTarget;
    public TargetInfo Route => Pilot.RenderRoute;
    public int AimRange => Pilot.RenderAimRange;
    public int Throttle => Pilot.RenderThrottle;
}
