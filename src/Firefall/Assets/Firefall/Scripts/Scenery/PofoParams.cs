/*
 * Tags an object with the mech body part it represents, numbered from Head 0 to LeftLeg 9, with
 * None as -1.
 */
using UnityEngine;

public class PofoParams : MonoBehaviour
{
   public enum BodyPart
    {
        None = -1,
        Head = 0, 
        RightTorso =1,
        CenterTorso = 2, 
        LeftTorso = 3, 
        RightArm = 4,
        LeftArm = 5,
        RightJumpJet = 6,
        LeftJumpJet = 7,
        RightLeg = 8,
        LeftLeg = 9,
    }

    public BodyPart bodyPart;

}
