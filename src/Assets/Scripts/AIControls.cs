using UnityEngine;

/// <summary>Marks a mech the computer drives (its GPS control is CPU), as PlayerControls marks the player's.</summary>
public class AIControls : MonoBehaviour
{
}
