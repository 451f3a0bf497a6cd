using UnityEngine;

/// <summary>
/// One MechWarrior of Ghost Bear's Legacy's roster: the name, the campaign mission reached (an index into
/// GblShell.Missions; past the last once the campaign is won), the missions failed on the way, and the star
/// the pilot last took out, with how many starmates rode in it. Kept by GblPilots.
/// </summary>
public sealed class GblPilot
{
    public string Name = "";
    public int Mission;
    public int FailedMissions;
    public int Starmates;
    public CustomStar Star;

    /// <summary>
    /// Where the pilot stands between missions, that of the mission reached: it picks the main-menu room,
    /// and whether the star is chosen freely (0) or kept to the pilot's own mechs.
    /// </summary>
    public int Stage
    {
        get
        {
            GblShell.Mission[] missions = GblShell.Missions;
            return missions[Mathf.Clamp(Mission, 0, missions.Length - 1)].Stage;
        }
    }
}
