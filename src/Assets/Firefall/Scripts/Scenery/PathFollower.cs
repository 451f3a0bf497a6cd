/*
 * Moves an object along a list of path nodes. Each node gives a position, an Euler rotation and
 * the seconds to spend on a segment. Start places the object on node 0 and picks a first target.
 * Update then interpolates from the stored start pose (pos, rot) toward the target (nextPosition,
 * nextEuler) by elapsed time over timeToNext. When a segment ends, Update advances index and
 * retargets. With ObjectParams.parentID of -1 the object is detached and moves in world space,
 * adding node rotations as increments; otherwise it moves between nodes in its parent's local
 * space. The loop field decides what follows the last node.
 */
using MWImporter.BWD;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

public class PathFollower : MonoBehaviour
{
    [SerializeField]
    public BWDPtbl.PathNode[] nodes;
    public float timeToNext;
    /// <summary>
    /// Seconds spent in the current segment; overshoot past timeToNext is carried into the next
    /// segment rather than dropped.
    /// </summary>
    float timePassed;
    /// <summary>
    /// Node whose segment is running; once it equals nodes.Length, Update does nothing more.
    /// </summary>
    public int index;
    public int length;
    public string name;
    public float subtract;
    public int cycles;
    private Quaternion rot;
    private Vector3 pos;
    private ObjectParams op;
    /// <summary>
    /// End behaviour: 1 restarts from the last reached pose toward node 0, 2 snaps back to node 0
    /// and heads for node 1, and 0 or any other value stops on the last node.
    /// </summary>
    public int loop = 0;

    private Vector3 originalPosition;
    private Quaternion originalRotation;
    /// <summary>
    /// Keeps only the digit characters, in order; for example "node12a3" gives "123".
    /// </summary>
    private string GetNumbers(string input)
    {
        return new string(input.Where(c => char.IsDigit(c)).ToArray());
    }
    public float[] timeToNexts;
    public Vector3[] rotations;
    public Vector3[] positions;
    private Vector3 nextEuler = Vector3.zero;
    private Vector3 nextPosition = Vector3.zero;
    public Vector3 nextRotation = Vector3.zero;
    public float totalTime;
    public int testIndex = 1;
    Transform childTrans;
    /// <summary>
    /// Only the exact value "rotate" makes world mode face the direction of travel; any other value
    /// turns by the node rotations instead.
    /// </summary>
    public string rotate = string.Empty;
    // Start is called before the first frame update
    void Start()
    {
        childTrans = gameObject.GetComponentInChildren<Transform>();
        var nodeTimes = new System.Collections.Generic.List<float>();
        var nodeRotations = new System.Collections.Generic.List<Vector3>();
        var nodePositions = new System.Collections.Generic.List<Vector3>();
        subtract = nodes[0].timeToNext;
        rotations = new Vector3[nodes.Length];
        timeToNexts = nodeTimes.ToArray();
        rotations = nodeRotations.ToArray();
        positions = nodePositions.ToArray();
        index = 0;
        timePassed = 0f;
        length = nodes.Length;
        op = gameObject.GetComponent<ObjectParams>();
        // The child audio source stays off while Start moves the object onto node 0 and is
        // switched back on at the end of Start.
        var asrc = gameObject.GetComponentInChildren<AudioSource>();
        if (asrc != null)
        {
            asrc.enabled = false;
        }
        originalPosition = transform.localPosition;
        originalRotation = transform.rotation;
        // Copies each node's time, rotation and position into the public arrays and sums the
        // times; with times 2, 3 and 5, totalTime becomes 10. totalTime is added to and never
        // reset.
        for (int i = 0; i < nodes.Length; i++)
        {
            nodeTimes.Add(nodes[i].timeToNext);
            totalTime += nodes[i].timeToNext;
            nodeRotations.Add(nodes[i].euler);
            nodePositions.Add(nodes[i].position);
        }
        timeToNexts = nodeTimes.ToArray();
        rotations = nodeRotations.ToArray();
        positions = nodePositions.ToArray();
        if (op.parentID == -1)    //if the parentid is -1, arrange all the nodes relative to the ship. Otherwise, we use an existing parent as a root.
        {
            if(childTrans != null)
            {
                if(rotate == "rotate")
                {
                    childTrans.localRotation = Quaternion.Euler(nodes[0].euler);
                }
            }
            transform.position = nodes[0].position;
            // The node rotation is composed onto the existing rotation, not assigned.
            transform.rotation *= Quaternion.Euler(nodes[0].euler);
            pos = transform.position;
            rot = transform.rotation;
            // Unparenting keeps the world pose, and later world-space moves no longer follow any
            // parent.
            transform.parent = null;
            timeToNext = nodes[0].timeToNext;
            // In world mode the first target is node 0 itself, so the object holds still for
            // nodes[0].timeToNext while turning by nodes[0].euler once more on top of the rotation
            // just applied.
            nextPosition = nodes[0].position;
            nextEuler = rot.eulerAngles + nodes[0].euler;
        }
        else
        {
            // Parented mode: the first segment runs from node 0 to node 1 over node 0's duration.
            transform.localPosition = nodes[0].position;
            transform.localRotation *= Quaternion.Euler(nodes[0].euler);
            rot = transform.localRotation;
            pos = transform.localPosition;
            timeToNext = nodes[0].timeToNext;
            nextPosition = nodes[1].position;
            nextEuler = nodes[1].euler;
        }
        if(asrc != null)
        {
            asrc.enabled = true;
        }
      
    }

    // Update is called once per frame
    void Update()
    {
		if (index < nodes.Length)
        {
            timePassed += Time.deltaTime;
            // Lerp and Slerp clamp this to 0..1, so a frame that overshoots lands exactly on the
            // target.
            float portion = timePassed / timeToNext;
            if (op.parentID == -1)
            {
                transform.position = Vector3.Lerp(pos, nextPosition, portion);
                if (rotate == "rotate")
                {                   
                    // Faces the remaining travel direction. A zero vector (already at the target,
                    // or world mode's stationary first segment) leaves the rotation unchanged,
                    // because LookRotation needs a non-zero direction.
                    var dir = (nextPosition - transform.position);
                    if (dir == Vector3.zero)
                    {
                    }
                    else
                    {
                        // The node's euler is applied as an offset after facing. The turn eases by
                        // a Time.deltaTime fraction per frame, so it lags and need not finish with
                        // the segment.
                        var look = Quaternion.LookRotation(dir) * Quaternion.Euler(nodes[index].euler);
                        Debug.DrawLine(transform.position, transform.position + dir, Color.green);
                        transform.rotation = Quaternion.Lerp(transform.rotation, look, Time.deltaTime * 1);
                    }

                   
                }
                else
                {
                    // Here the turn is driven by portion, so it ends together with the move.
                    transform.rotation = Quaternion.Slerp(Quaternion.Euler(rot.eulerAngles), Quaternion.Euler(nextEuler), portion);
                }
            }
            else
            {
                transform.localPosition = Vector3.Lerp(pos, nextPosition, portion);
                transform.localRotation = Quaternion.Lerp(Quaternion.Euler(rot.eulerAngles), Quaternion.Euler(nextEuler), portion);
            }
            nextRotation = nodes[index].euler;
            if (timePassed >= timeToNext)
            {
                index++;
                // Subtracting keeps the overshoot: with timeToNext 2 and timePassed 2.03, the next
                // segment starts 0.03 s in.
                timePassed -= timeToNext;

                if (index == nodes.Length)
                {
                    switch (loop)
                    {
                        case 0:

                            break;
                        // Starts the next pass from the last target toward node 0. In world mode
                        // the local pose equals the world pose, because Start removed the parent.
                        case 1:
                            index = 0;
                            transform.localPosition = nextPosition;
                            transform.localRotation = Quaternion.Euler(nextEuler);
                            pos = transform.localPosition;
                            rot = transform.localRotation;
                            nextEuler = nodes[0].euler;
                            nextPosition = nodes[0].position;
                            timeToNext = nodes[0].timeToNext;
                        // Returning keeps these targets; the retargeting below would otherwise
                        // overwrite them from the current pose.
                        return;

                        // Repeats Start's parented setup. Node 0's rotation is composed onto the
                        // current local rotation, so it accumulates each pass.
                        case 2:
                            index = 0;
                            transform.localPosition = nodes[0].position;
                            transform.localRotation *= Quaternion.Euler(nodes[0].euler);
                            rot = transform.localRotation;
                            pos = transform.localPosition;
                            timeToNext = nodes[0].timeToNext;
                            nextPosition = nodes[1].position;
                            nextEuler = nodes[1].euler;
                        return;
                        default:

                        break;
                    }
                }
                if (index < nodes.Length)
                {
                    if (op.parentID == -1) //same as above
                    {
                        // World mode starts each segment from the actual current pose and adds the
                        // node's euler to the current angles.
                        pos = transform.position;
                        rot = transform.rotation;
                        nextEuler = rot.eulerAngles + nodes[index].euler;
                        nextPosition = nodes[index].position;
                        timeToNext = nodes[index].timeToNext;
                    }
                    else
                    {
                        // Parented mode targets the node after index, or the same node when on the
                        // last one, so the final segment holds still. With three nodes: 0→1, 1→2,
                        // then 2→2.
                        int nextIndex = index + 1;
                        if (nextIndex == nodes.Length)
                        {
                            nextIndex = index;
                        }

                        // Snapping to the previous target removes any gap left by the last frame's
                        // interpolation.
                        transform.localPosition = nextPosition;
                        transform.localRotation = Quaternion.Euler(nextEuler);
                        pos = transform.localPosition;
                        rot = transform.localRotation;
                        nextEuler = nodes[nextIndex].euler;
                        nextPosition = nodes[nextIndex].position;
                        // Duration comes from the node being left, not the one approached.
                        timeToNext = nodes[index].timeToNext;
                        
                    }
                }
            }

        }
    }
    /// <summary>
    /// With repeat it performs the same reset as loop mode 2; without it, it starts a segment from
    /// the current local pose toward node index, over that node's duration.
    /// </summary>
    void AnimateLocalLoop(bool repeat)
    {
    
        if (repeat)
        {
            transform.localPosition = nodes[0].position;
            transform.localRotation *= Quaternion.Euler(nodes[0].euler);
            rot = transform.localRotation;
            pos = transform.localPosition;
            timeToNext = nodes[0].timeToNext;
            nextPosition = nodes[1].position;
            nextEuler = nodes[1].euler;
        }
        else
        {
            pos = transform.localPosition;
            rot = transform.localRotation;
            nextEuler = nodes[index].euler;
            nextPosition = nodes[index].position;
            timeToNext = nodes[index].timeToNext;
        }
    }
  
}
