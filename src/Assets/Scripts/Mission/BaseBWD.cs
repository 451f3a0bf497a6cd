using UnityEngine;

/// <summary>
/// The "Manager" object's record of the mission being played: its BWD name, and how the
/// debriefing that follows it reads (which debriefing file, and the status text it shows).
/// </summary>
public class BaseBWD : MonoBehaviour
{
    public string baseBWD;
    public string deBriefSuffix;
    public string missionStatus;
}
