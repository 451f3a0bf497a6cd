using UnityEngine;

/// <summary>
/// A walking mech: its torso, the first-person camera point, whether the player drives it, and the
/// inputs its walk cycle follows.
/// </summary>
public class WalkCycleTarget : MonoBehaviour
{
    [System.Serializable]
    public class MechControls
    {
        public float inputHeading;
        public float throttleInput;
        public Vector2 torsoInput;
    }

    public MechControls mechControls = new MechControls();
    public Transform torso;
    public Transform firstPersonCam;
    public bool isPlayer;
}
