/*
 * Draws a square outline of TargetBoxSize.size around the target with a five-point LineRenderer,
 * keeping the square facing the main camera and its line about four screen pixels thick at any
 * distance.
 */
using Vectrosity;
using UnityEngine;

public class TargetBoxReticleDrawer : MonoBehaviour
{
    public Transform target;
    public LineRenderer lr;
    private float size;
    public Camera cam;

    private Vector3 initialScale;

    void Start()
    {
        TargetBoxSize tgtBoxSize = target.gameObject.GetComponent<TargetBoxSize>();
        if(tgtBoxSize != null)
        {
            // lr and size are filled only when the target has TargetBoxSize; otherwise lr keeps
            // its Inspector value and size stays 0.
            lr = this.gameObject.GetComponent<LineRenderer>();
            size = tgtBoxSize.size;
        }else
        {
            Debug.LogError("No TargetBoxSize script on " + target.gameObject.name);
        }

        initialScale = new Vector3(0.01f, 0.01f, 0.01f);

        if (cam == null)
            cam = Camera.main;
    }

    public float objectScale = 1.0f;

    void Update()
    {
        if(target != null)
        {
            transform.position = target.position;
            // Facing the camera first makes RotateCoord place the corners in a plane that faces
            // the viewer.
            transform.LookAt(Camera.main.transform.position);

            //bottom left
            Vector3 pos = target.position + RotateCoord(size * 0.5f, size * -0.5f, 0);
            lr.SetPosition(0, pos);

            //top left
            pos = target.position + RotateCoord(size * 0.5f, size * 0.5f, 0);
            lr.SetPosition(1, pos);

            //top right
            pos = target.position + RotateCoord(size * -0.5f, size * 0.5f, 0);
            lr.SetPosition(2, pos);
            
            //bottom right
            pos = target.position + RotateCoord(size * -0.5f, size * -0.5f, 0);
            lr.SetPosition(3, pos);

            //bottom left
            pos = target.position + RotateCoord(size * 0.5f, size * -0.5f, 0);
            // Repeating the first corner as a fifth point closes the square.
            lr.SetPosition(4, pos);

            Vector3 targetPos = Camera.main.WorldToScreenPoint(transform.position);
            Vector3 newTargetPos = new Vector3(targetPos.x, targetPos.y + 4, targetPos.z);

            // targetPos.z keeps the depth, so both points map back to the target's distance, and
            // their separation is the world length that four pixels span there.
            Vector3 worldTargetPos = Camera.main.ScreenToWorldPoint(targetPos);
            Vector3 worldNewtargetPos = Camera.main.ScreenToWorldPoint(newTargetPos);
            float width = (worldTargetPos - worldNewtargetPos).magnitude;
            //this is the projected normal distance corresponding to 4 "pixels" on screen

            lr.SetWidth(width, width);
        }
    }

    private Vector3 RotateCoord(float x, float y, float z)
    {
        return transform.rotation * new Vector3(x, y, z);
    }
}
