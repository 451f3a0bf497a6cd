using UnityEngine;

/// <summary>The legacy scripts' "Manager" object: they find it by name, and read nothing off it.</summary>
public sealed class GraphicsOptions : MonoBehaviour
{
}
