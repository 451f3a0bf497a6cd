/*
 * Shows a map's SoccerField in the Unity editor: it loads the model by map code on Awake or Load
 * and writes it back with Save. Gizmos outline the wall box, every goal and the spawn sphere.
 * Model points reach the scene through ToWorld, which scales them and then places them under Root.
 * Floor heights come from the terrain, while the ceiling and goal sizes come from the model.
 */
using UnityEngine;

// In-editor view of a map's SoccerField model.
public sealed class SoccerFieldEditable : MonoBehaviour
{
    public string       mapCode = "AZTE";
    /// <summary>
    /// Starts as an empty model so gizmos have data before Awake or Load replaces it.
    /// </summary>
    public SoccerField  field   = new SoccerField();

    void Awake()
    {
        field = SoccerField.Load(mapCode);
    }

    public void Load()
    {
        field = SoccerField.Load(mapCode);
    }

    public void Save()
    {
        field.Save(mapCode);
        Debug.Log("SoccerFieldEditable: saved " + SoccerField.PathOf(mapCode));
    }

    // -----------------------------------------------------------------
    // Coordinate spaces.
    //
    // The model holds positions in centimetres, in the arena's local space.
    // A scene unit is 100 of those.
    // -----------------------------------------------------------------
    public Transform Root
    {
        get
        {
            // SimShapeObject.Root wins when set. Otherwise the first SceneModel's transform is
            // used, and with neither the conversions use scale alone.
            if (SimShapeObject.Root != null) return SimShapeObject.Root;
            SceneModel s = FindFirstObjectByType<SceneModel>();
            return s != null ? s.transform : null;
        }
    }

    public Vector3 ToWorld(Vector3 p_units)
    {
        Transform r = Root;
        // The point is scaled before it is transformed. With no root, (250, 0, -100) becomes (2.5,
        // 0, -1).
        return r != null ? r.TransformPoint(p_units / 100f) : p_units / 100f;
    }

    public Vector3 ToUnits(Vector3 p_world)
    {
        Transform r = Root;
        return (r != null ? r.InverseTransformPoint(p_world) : p_world) * 100f;
    }

    public Vector3 UnitsDirection(Vector3 p_axis)
    {
        Transform r = Root;
        // Only the transformed direction is normalized. Without a root, p_axis is returned at its
        // own length.
        return r != null ? r.TransformDirection(p_axis).normalized : p_axis;
    }

    // ------------------------------------------------------------------
    // Ground.
    //
    // The floor is sampled from the terrain at the spawn point.
    // ------------------------------------------------------------------
    public float Ground(float p_x, float p_z)
    {
        // The x and z values are passed as given, with y at 0. With no terrain, the height is 0.
        return Combat.Terrain != null ? Combat.Terrain.GetTerrainHeight(new Vector3(p_x, 0f, p_z)) : 0f;
    }

    public float Floor
    {
        get { return Ground(this.field.spawnX, this.field.spawnZ); }
    }

    void OnDrawGizmos()
    {
        if (field == null) return;

        float floor   = Floor;
        float ceiling = field.ceiling;

        Gizmos.color = Color.yellow;

        // The corners go around the rectangle in order, so each neighbouring pair is an edge and
        // not a diagonal.
        Vector3[] corners = new Vector3[] {
            new Vector3(field.wallMinX, 0f, field.wallMinZ),
            new Vector3(field.wallMaxX, 0f, field.wallMinZ),
            new Vector3(field.wallMaxX, 0f, field.wallMaxZ),
            new Vector3(field.wallMinX, 0f, field.wallMaxZ)
        };

        for (int i = 0; i < 4; i++)
        {
            Vector3 a = corners[i];
            // The modulo closes the loop: at i = 3 the edge runs back to corner 0.
            Vector3 b = corners[(i + 1) % 4];
            a.y = b.y = floor;
            Gizmos.DrawLine(ToWorld(a), ToWorld(b));

            a.y = b.y = ceiling;
            Gizmos.DrawLine(ToWorld(a), ToWorld(b));

            // A post at corner i joins floor and ceiling, so the four passes give all four posts.
            Vector3 bottom = corners[i];
            Vector3 top = corners[i];
            bottom.y = floor;
            top.y = ceiling;
            Gizmos.DrawLine(ToWorld(bottom), ToWorld(top));
        }

        if (field.goals != null)
        {
            foreach (SoccerField.Goal g in field.goals)
            {
                if (g == null) continue;

                // Team 1 is drawn cyan, and every other team value is drawn red.
                Gizmos.color = g.defendingTeam == 1 ? Color.cyan : Color.red;

                // The goal line across the field, and the mouth of the goal
                // up to the crossbar.
                Vector3 la, lb, mouthA, mouthB;
                GoalEnds(g, out la, out lb, out mouthA, out mouthB);
                la.y = lb.y = mouthA.y = mouthB.y = floor;
                Gizmos.DrawLine(ToWorld(la), ToWorld(lb));

                Vector3 topA = mouthA, topB = mouthB;
                // The posts and crossbar rise g.Crossbar above the terrain floor, not above zero.
                topA.y = topB.y = floor + g.Crossbar;
                Gizmos.DrawLine(ToWorld(mouthA), ToWorld(topA));
                Gizmos.DrawLine(ToWorld(mouthB), ToWorld(topB));
                Gizmos.DrawLine(ToWorld(topA), ToWorld(topB));
                Gizmos.DrawLine(ToWorld(mouthA), ToWorld(mouthB));
            }
        }

        Gizmos.color = Color.white;
        // When the radius is 0 or less, 300 model units are used.
        float radius = field.radius > 0f ? field.radius : 300f;
        Gizmos.DrawWireSphere(ToWorld(new Vector3(
            field.spawnX,
            floor + field.spawnHeight + radius,
            field.spawnZ)), radius / 100f);
    }

    // Endpoints of a goal: the line spanning the full wall, and the mouth.
    public void GoalEnds(SoccerField.Goal p_goal, out Vector3 p_lineA,
        out Vector3 p_lineB, out Vector3 p_mouthA, out Vector3 p_mouthB)
    {
        // With width 700 and center 0, the mouth spans -350 to 350 along the goal line.
        float half = p_goal.width * .5f;

        // For an OnX goal, line is an x value, so the line crosses z from wall to wall. Otherwise
        // the axes swap. All y values are left at 0 for the caller to set.
        if (p_goal.OnX)
        {
            p_lineA = new Vector3(p_goal.line, 0f, field.wallMinZ);
            p_lineB = new Vector3(p_goal.line, 0f, field.wallMaxZ);
            p_mouthA = new Vector3(p_goal.line, 0f, p_goal.center - half);
            p_mouthB = new Vector3(p_goal.line, 0f, p_goal.center + half);
        }
        else
        {
            p_lineA = new Vector3(field.wallMinX, 0f, p_goal.line);
            p_lineB = new Vector3(field.wallMaxX, 0f, p_goal.line);
            p_mouthA = new Vector3(p_goal.center - half, 0f, p_goal.line);
            p_mouthB = new Vector3(p_goal.center + half, 0f, p_goal.line);
        }
    }
}
