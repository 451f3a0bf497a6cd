/// The views the mech's own states ask the cockpit camera for, as CockpitCamera numbers its view modes.
public static class CockpitViewMode
{
    // While the pilot ejects, the view stays in the cockpit.
    public const int CockpitView = CockpitCamera.ViewCockpit;

    // A destroyed mech is seen from outside, as the tracking camera shows it.
    public const int PreviewView = CockpitCamera.ViewTrack;
}
