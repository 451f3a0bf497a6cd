/*
 * Moves and rotates the simulation node SimNodes finds for a Unity transform, converting integer
 * positions and Euler angles to fixed-point values; it does nothing when that lookup returns null.
 */
using UnityEngine;

public static class SimObject
{
    public const float UnitsPerMetre = 100f;

    public static void MoveObj(Transform p_obj, int p_x, int p_y, int p_z)
    {
        SimNodes.Of(p_obj)?.MoveLocal(FixVec.FromUnits(p_x, p_y, p_z));
    }

    public static void RotateObj(Transform p_obj, int p_angleX, int p_angleY, int p_angleZ)
    {
        SimNodes.Of(p_obj)?.RotateLocal(SimRotation.Euler(p_angleX, p_angleY, p_angleZ), Angles(p_angleX, p_angleY, p_angleZ));
    }

    public static Quaternion Angles(int p_angleX, int p_angleY, int p_angleZ)
    {
        return Fixed.Rotation(p_angleX, p_angleY, p_angleZ);
    }
}
