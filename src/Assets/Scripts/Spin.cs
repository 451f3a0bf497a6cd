/*
 * Turns this object about the world up axis, scaled by frame time.
 */
using UnityEngine;

public class Spin : MonoBehaviour
{
    void Update()
    {
        this.transform.RotateAround(Vector3.up, -1.0f * Time.deltaTime);
    }
}
