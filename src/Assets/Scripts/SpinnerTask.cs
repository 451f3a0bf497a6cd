/*
 * Rotates this object continuously so that it turns through spin degrees every time seconds.
 */
using UnityEngine;

public class SpinnerTask : MonoBehaviour
{
    public Vector3 spin;
    public float time;
    private float t;

    private Quaternion rot;
    private Vector3 newRot;

    void Start()
    {
        // Inverts time so Update can multiply by it; spin (0,90,0) with time 2 gives 45 degrees
        // per second, and this holds only if Start runs once.
        time = 1f / time;
        rot = this.transform.rotation;
        newRot = rot.eulerAngles + spin;
        WrapNewRot();
    }

    void Update()
    {
        this.transform.Rotate(spin * Time.deltaTime * time);
    }

    /// <summary>
    /// Brings each axis of newRot into 0–360 by whole turns; a value of exactly 360 stays as it is.
    /// </summary>
    void WrapNewRot()
    {
        while(newRot.x > 360)
        {
            newRot.x -= 360;
        }
        while (newRot.y > 360)
        {
            newRot.y -= 360;
        }
        while (newRot.z > 360)
        {
            newRot.z -= 360;
        }

        while (newRot.x < 0)
        {
            newRot.x += 360;
        }
        while (newRot.y < 0)
        {
            newRot.y += 360;
        }
        while (newRot.z < 0)
        {
            newRot.z += 360;
        }
    }
}
