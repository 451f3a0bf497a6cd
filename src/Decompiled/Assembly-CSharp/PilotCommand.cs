/// <summary>
/// The gameplay commands a pilot issues besides steering: run by MechPilot.RunCommand, straight away
/// in single player or carried with the pilot's input in a network match (one byte each).
/// </summary>
public enum PilotCommand
{
	PowerUp,
	PowerDown,
	Jettison,
	ToggleMasc,
	PunchInAutoHeading,
	OverrideShutdown,
	FeetToTorso,
	Eject,
	ResetTargeting,
	SetWeaponGroup,
	ToggleAms,
	AutoEject,
	StarOrder
}
