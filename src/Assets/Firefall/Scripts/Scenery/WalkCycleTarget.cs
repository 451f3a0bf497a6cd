using MWImporter;
using UnityEngine;

/// <summary>
/// A walking mech: its torso, the first-person camera point, whether the player drives it, and the
/// inputs its walk cycle follows. It turns by the heading input, walks forward and back by the throttle
/// at its MEK's speed, and twists its torso by the torso input.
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

    /// <summary>Metres a second at full throttle.</summary>
    public float speed;

    /// <summary>Degrees a second at full heading input: the project's own, as no mech file holds a turn rate.</summary>
    private const float TurnRate = 90f;

    private void Start()
    {
        // The mech SceneLoad loaded: its MEK's second int (MWMEKFile's NumMovingLegParts) is its top speed in kph, as
        // MechConfig and the mech lab read it.
        GPSParams mech = GetComponent<GPSParams>();
        if (mech != null)
            speed = MWArchive.Instance.Load<MWMEKFile>("MEK/" + mech.configName + ".MEK").NumMovingLegParts / 3.6f;
    }

    /// <summary>The torso input is in degrees a second: x twists, y pitches.</summary>
    private void Update()
    {
        float delta = Time.deltaTime;
        transform.Rotate(0f, mechControls.inputHeading * TurnRate * delta, 0f);
        transform.position += transform.forward * (mechControls.throttleInput * speed * delta);
        if (torso != null)
            torso.localEulerAngles += new Vector3(mechControls.torsoInput.y, mechControls.torsoInput.x, 0f) * delta;
    }
}
