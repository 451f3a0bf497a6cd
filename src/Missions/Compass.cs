/*
 * Scrolls a compass strip's texture sideways with its parent's yaw; turning through width degrees
 * shifts the texture by one whole width.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class Compass : MonoBehaviour
{
    public float width = 360.0f;

    private Renderer renderer;

    private void Start()
    {
        renderer = gameObject.GetComponent<Renderer>();
    }
    private void Update()
    {
        renderer.material.mainTextureOffset = new Vector2(0.375f+(transform.parent.eulerAngles.y/width), 0.0f);
    }
}
