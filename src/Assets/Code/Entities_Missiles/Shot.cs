/*
 * Keeps a pool of projectile slots in Shots.g_shots. During loading, AddBooyowThing records which
 * scene node draws each slot; BuildPendingShapes then clones one hidden drawable per recorded slot
 * and keeps the first template of each shot type, so FindFree can grow the pool later. Each
 * simulation step, UpdateAllShots ages every in-flight slot, and UpdateShot moves it along a
 * fixed-point segment, tests the proximity fuse, collisions and the ground, applies mech hits
 * through HitMech, steers guided shots, and ends them through DetonateShot, which returns the slot
 * to idle for reuse. A slot is in flight while Flags is non-zero, and a null g_shots[0] is checked
 * as meaning FirstShots has not run. BeginCapture and CatchUpCaptured advance shots handed out
 * during a capture by a tick count, and the tracked-shot fields carry the camera view of one
 * followed local missile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public static class Shots
{
    /// <summary>
    /// Set in Flags once a guided shot is close enough to its target; UpdateShot then treats a
    /// non-runaway shot as hitting at its start point. HitMech also ORs this bit into the part id
    /// passed to ApplyDamage.
    /// </summary>
    public const int ProximityFuse = 0x8000;

    /// <summary>
    /// TargetKind value for a shot guided at a player's mech; the same bit is also OR'd into Impact
    /// to mark what was hit.
    /// </summary>
    public const int TargetPlayer = 0x200;

    /// <summary>
    /// TargetKind value for a shot guided at a world thing; UpdateShot also ORs it into Impact for
    /// ground hits and unclassified shapes.
    /// </summary>
    public const int TargetGameThing = 0x400;

    /// <summary>
    /// The slot pool, indexed by slot number; its elements start null until FirstShots fills them.
    /// Between FirstShots calls it only grows, one slot at a time, through AppendSlot.
    /// </summary>
    public static Shot[] g_shots = new Shot[InitialSlots];

    /// <summary>
    /// Number of slots filled by the loading pass; Hashed counts every index below it whether or
    /// not the shot is in flight.
    /// </summary>
    private static int s_loadedSlots = InitialSlots;

    /// <summary>
    /// First built template per shot type, which BuildPendingShapes adds with TryAdd; Grow clones
    /// drawables for extra slots from it.
    /// </summary>
    private static readonly Dictionary<int, Template> s_templates = new Dictionary<int, Template>();

    /// <summary>
    /// Next slot index AddBooyowThing assigns; it advances whether or not anything is recorded for
    /// that slot.
    /// </summary>
    private static int g_nextShotRecord;

    /// <summary>
    /// -1 when none has fired.
    /// </summary>
    public static int LastLocalMissile = -1;

    /// <summary>
    /// Slot the camera follows, or -1; UpdateShot rewrites it on each step in which a Tracked shot
    /// moves.
    /// </summary>
    public static int TrackedShot = -1;

    public static bool HasTrackedView;

    public static Vector3 TrackedPosition;

    public static float TrackedHeading;

    /// <summary>
    /// One pending build per scene node, so several slots recorded with the same node share a
    /// single template.
    /// </summary>
    private static readonly Dictionary<Transform, PendingShape> s_pending = new Dictionary<Transform, PendingShape>();

    /// <summary>
    /// The same pending builds, in the order they were first recorded; BuildPendingShapes walks
    /// this list rather than the dictionary, so builds follow recording order.
    /// </summary>
    private static readonly List<PendingShape> s_pendingOrder = new List<PendingShape>();

    public static int SlotCount
    {
        get { return g_shots.Length; }
    }

    /// <summary>
    /// Types 3 and 4 always count as missiles; 9, 10 and 12 count only when WeaponDef.Titanium or
    /// MechWarriorGames.IsGhostBearsLegacy is set.
    /// </summary>
    public static bool IsMissile(int p_type)
    {
        return p_type == 3 || p_type == 4 || ((WeaponDef.Titanium || MechWarriorGames.IsGhostBearsLegacy) &&
            (p_type == 9 || p_type == 10 || p_type == 12));
    }

    /// <summary>
    /// Resets the pool to InitialSlots idle slots and clears the templates, pending builds, tracers
    /// and tracking state. The array is reallocated only if its length changed, but every slot
    /// object is replaced. s_loggedRadii is not cleared, so the radius log is still written at most
    /// once.
    /// </summary>
    public static void FirstShots()
    {
        if (g_shots.Length != InitialSlots)
        {
            g_shots = new Shot[InitialSlots];
        }

        s_loadedSlots = InitialSlots;
        s_templates.Clear();

        for (int i = 0; i < InitialSlots; i++)
        {
            g_shots[i] = new Shot();
            ResetShotSlot(i);
        }

        // Restarting the counter at 0 makes the next loading pass record its shapes from the first
        // slot onward.
        g_nextShotRecord = 0;
        BulletTracers.Clear();
        LastLocalMissile = -1;
        TrackedShot = -1;
        HasTrackedView = false;
        s_pending.Clear();
        s_pendingOrder.Clear();
    }

    /// <remarks>
    /// Type is set after.
    /// </remarks>
    public static void ResetShotSlot(int p_index)
    {
        // Returns a slot to idle by zeroing Flags and its flight state. Type, Shooter, Weapon,
        // Position, Object and the shape fields are kept, so FindFree can still hand the slot out
        // again for its type.
        Shot shot = g_shots[p_index];
        shot.Velocity = FixVec.Zero;
        shot.Steering = FixVec.Zero;
        shot.Runaway = false;
        shot.Age = shot.Lifetime = 0;
        shot.SwayPhase = 0;
        shot.Impact = -1;
        shot.Target = 0;
        shot.TargetKind = 0;
        shot.Flags = 0;
        shot.Unk0x3c = 0;
        shot.Damage = shot.Heat = 0;
        shot.Tracked = false;
        shot.DefFlags = 0;
        shot.AmsDistance = -1;
        shot.VolleyLight = false;
    }

    /// <summary>
    /// Size of the pool that FirstShots creates.
    /// </summary>
    private const int InitialSlots = 255;

    /// <remarks>
    /// Records the request and defers the build.
    /// </remarks>
    public static void AddBooyowThing(Transform p_node, WtbShape p_shape, Vector3 p_scale, Vector3 p_offset,
        int p_shotType)
    {
        // Loads the pool on first use.
        if (g_shots[0] == null)
        {
            FirstShots();
        }

        if (g_nextShotRecord < 0)
        {
            return;
        }

        // Past the end of the pool a slot is appended, and s_loadedSlots follows so that Hashed
        // still treats every recorded slot as loaded.
        if (g_nextShotRecord >= g_shots.Length)
        {
            AppendSlot();
            s_loadedSlots = g_shots.Length;
        }

        Shot shot = g_shots[g_nextShotRecord];
        // A slot that already has a drawable, or a call without a node, only consumes the index.
        // Otherwise the slot joins its node's pending build, which the first call for that node
        // creates with bounds from SimShapeObject.ShapeBounds; the shape, scale and offset of
        // later calls for the same node are ignored.
        if (shot.Object == null && p_node != null)
        {
            PendingShape pending;
            if (!s_pending.TryGetValue(p_node, out pending))
            {
                pending = new PendingShape { Node = p_node, Shape = p_shape, Scale = p_scale, Offset = p_offset };
                pending.Radius = SimShapeObject.ShapeBounds(p_shape, p_scale, p_offset, out pending.Center);
                s_pending[p_node] = pending;
                s_pendingOrder.Add(pending);
            }

            pending.Slots.Add(g_nextShotRecord);
            shot.Type = p_shotType;
            shot.Unk0x3c = 0;
        }

        g_nextShotRecord++;
    }

    /// <summary>
    /// Turns every pending build into a Template, clones one hidden drawable for each recorded
    /// slot, and then switches off the source node's colliders and renderers so only the clones
    /// draw. It runs after a load's AddBooyowThing calls and empties the pending lists when done.
    /// </summary>
    public static void BuildPendingShapes()
    {
        WeaponFx.Load();
        if (s_pending.Count > 0)
        {
            // Renderers for projectile lights and impact arcs are set up only when there is
            // something to build.
            ProjectileLightRenderer.Ensure();
            ImpactArcs.Ensure();
        }

        foreach (PendingShape pending in s_pendingOrder)
        {
            if (pending.Node == null)
            {
                continue;
            }

            // Band data on the source node is built and then suppressed; Fill gives each clone its
            // own ObjectBands instead.
            ShapeBands[] sourceBands = pending.Node.GetComponentsInChildren<ShapeBands>();
            foreach (ShapeBands src in sourceBands)
            {
                src.EnsureBuilt();
                src.Suppressed = true;
            }

            // The laser material is picked from the first recorded slot's type and written into
            // the source node before cloning, so Clone copies it into every clone's materials.
            if (pending.Slots.Count > 0 && IsLaser(g_shots[pending.Slots[0]].Type))
            {
                MakeEmissive(pending.Node, g_shots[pending.Slots[0]].Type);
            }

            // Only renderers enabled at this point are collected; this has to happen before the
            // loop further down disables them.
            MeshRenderer[] parts = Array.FindAll(pending.Node.GetComponentsInChildren<MeshRenderer>(),
                delegate(MeshRenderer p_part) { return p_part.enabled; });
            Template template = new Template
            {
                Node = pending.Node,
                Parts = parts,
                Bands = sourceBands,
                Shape = pending.Shape,
                Scale = pending.Scale,
                Offset = pending.Offset,
                Center = pending.Center,
                Radius = pending.Radius
            };
            foreach (int i in pending.Slots)
            {
                Fill(i, template);
                // TryAdd keeps the first template for a type, so a later node recorded under the
                // same type does not replace it for Grow.
                s_templates.TryAdd(g_shots[i].Type, template);
            }

            // The source node's colliders and collected renderers are switched off only after all
            // of its slots have their clones.
            foreach (Collider collider in pending.Node.GetComponentsInChildren<Collider>())
            {
                collider.enabled = false;
            }

            foreach (MeshRenderer part in parts)
            {
                part.enabled = false;
            }
        }

        s_pending.Clear();
        s_pendingOrder.Clear();
        LogTitaniumRadii();
    }

    /// <summary>
    /// Under Combat.NetRules, a type listed in TitaniumShotRadius takes its fixed radius from that
    /// table. Otherwise, and for unlisted types such as 11, the built shape's radius is used, which
    /// needs Object to be set.
    /// </summary>
    public static float LaunchRadius(Shot p_shot)
    {
        float radius;
        return Combat.NetRules && TitaniumShotRadius.TryGetValue(p_shot.Type, out radius)
            ? radius : p_shot.Object.Radius;
    }

    /// <summary>
    /// Logs every template radius as " { type, radiusf }," entries, in the same form as the
    /// TitaniumShotRadius initializer; "R" with the invariant culture prints a float that parses
    /// back to the same value. It skips under NetRules, without native Titanium, for
    /// MechWarriorGame.Mercenaries, and while no template exists.
    /// </summary>
    private static void LogTitaniumRadii()
    {
        if (s_loggedRadii || Combat.NetRules || !WeaponDef.NativeTitanium || MechWarriorGames.Current == MechWarriorGame.Mercenaries)
        {
            return;
        }

        if (s_templates.Count == 0)
        {
            return;
        }

        // The flag is set only after the template check, so a call made with no templates still
        // allows a later log.
        s_loggedRadii = true;

        List<int> types = new List<int>(s_templates.Keys);
        types.Sort();
        StringBuilder line = new StringBuilder("[TiBake] shot radii (" + GameFiles.Edition + "):");
        foreach (int t in types)
        {
            line.Append(string.Format(" {{ {0}, {1}f }},", t,
                s_templates[t].Radius.ToString("R", CultureInfo.InvariantCulture)));
        }

        Debug.Log(line.ToString());
    }

    /// <summary>
    /// Gives a slot its own hidden clone of the template node plus one band renderer per source
    /// ShapeBands. Each band matrix maps its ShapeBands transform into the node's local space,
    /// which is the frame Clone builds the parts in.
    /// </summary>
    private static void Fill(int p_slot, Template p_template)
    {
        SimShapeObject shape = new SimShapeObject(Clone(p_template.Node, p_template.Parts), p_template.Center, p_template.Radius);
        shape.Fast = true;
        shape.Show(false);

        Shot shot = g_shots[p_slot];
        shot.Object = shape;
        shot.Shape = p_template.Shape;
        shot.ShapeScale = p_template.Scale;
        shot.ShapeOffset = p_template.Offset;
        foreach (ShapeBands src in p_template.Bands)
        {
            Matrix4x4 local = p_template.Node.worldToLocalMatrix * src.transform.localToWorldMatrix;
            BandRenderer.Add(new ObjectBands(shape, local, src.Bands, src.Template, src.Prj, true, -1, false));
        }
    }

    /// <summary>
    /// Grows the pool by exactly one idle slot with no drawable and returns its index, which is the
    /// old length; each call copies the whole array.
    /// </summary>
    private static int AppendSlot()
    {
        int count = g_shots.Length;
        Shot[] grown = new Shot[count + 1];
        Array.Copy(g_shots, grown, count);
        grown[count] = new Shot();
        g_shots = grown;
        ResetShotSlot(count);
        return count;
    }

    /// <remarks>
    /// With no template yet the slot is left empty for a later FindFree to try again.
    /// </remarks>
    private static int Grow(int p_type, int p_visualType = -1)
    {
        // The template comes from p_type or, under NetRules, from p_visualType when p_type has
        // none; the new slot still gets p_type as its Type. Example: under NetRules with no
        // template for type 11 but one for visual type 9, the slot becomes a type-11 shot drawn
        // with a type-9 clone.
        Template template;
        if (!s_templates.TryGetValue(p_type, out template) &&
            !(Combat.NetRules && p_visualType >= 0 && s_templates.TryGetValue(p_visualType, out template)))
        {
            return -1;
        }

        // A template whose node has since been destroyed compares equal to null in Unity, so no
        // slot is added.
        if (template.Node == null)
        {
            return -1;
        }

        int slot = AppendSlot();
        g_shots[slot].Type = p_type;
        Fill(slot, template);
        return slot;
    }

    private static bool s_loggedRadii;

    /// <summary>
    /// Makes the pool at least p_types.Length long, with index i built for p_types[i], and idles
    /// every slot past that length; the array never shrinks. Example: with 255 slots and 258 types,
    /// Grow runs for p_types[255], [256] and [257]; with 250 types, slots 250 to 254 are reset.
    /// </summary>
    public static void MatchSlots(int[] p_types)
    {
        if (g_shots[0] == null)
        {
            return;
        }

        while (g_shots.Length < p_types.Length)
        {
            // When Grow finds no template, an empty slot is appended anyway, so the length still
            // rises and the loop ends.
            if (Grow(p_types[g_shots.Length]) < 0)
            {
                AppendSlot();
            }
        }

        for (int i = p_types.Length; i < g_shots.Length; i++)
        {
            ResetShotSlot(i);
        }
    }

    /// <summary>
    /// True for every slot the loading pass filled, and for any later slot only while it is in
    /// flight.
    /// </summary>
    public static bool Hashed(int p_index)
    {
        return p_index < s_loadedSlots || g_shots[p_index].Flags != 0;
    }

    /// <summary>
    /// Builds a new root under the node's parent with an identity local transform. For each part
    /// with a mesh it adds a child placed by the part's transform relative to the node, sharing the
    /// part's mesh and materials and copying its layer and shadow settings. Parts without a
    /// MeshFilter or mesh are skipped.
    /// </summary>
    private static Transform Clone(Transform p_node, MeshRenderer[] p_parts)
    {
        GameObject root = new GameObject(p_node.name + " shot");
        root.transform.SetParent(p_node.parent, false);

        Matrix4x4 toClone = p_node.worldToLocalMatrix;

        foreach (MeshRenderer part in p_parts)
        {
            MeshFilter source;
            if (!part.TryGetComponent(out source) || source.sharedMesh == null)
            {
                continue;
            }

            // Position, rotation and lossy scale are read out of this node-relative matrix, so a
            // sheared transform is only approximated.
            Matrix4x4 world = toClone * part.localToWorldMatrix;
            GameObject child = new GameObject(part.name);
            child.layer = part.gameObject.layer;
            child.transform.SetParent(root.transform, false);
            child.transform.localPosition = world.GetColumn(3);
            child.transform.localRotation = world.rotation;
            child.transform.localScale = world.lossyScale;

            child.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = part.sharedMaterials;
            renderer.shadowCastingMode = part.shadowCastingMode;
            renderer.receiveShadows = part.receiveShadows;
        }

        return root.transform;
    }

    /// <summary>
    /// Shot types 0, 1 and 2 get the laser material.
    /// </summary>
    private static bool IsLaser(int p_type)
    {
        return p_type >= 0 && p_type <= 2;
    }

    /// <summary>
    /// Creates one unlit HDRP material per laser type on first use and caches it in
    /// s_laserMaterials: type 0 is blue, 1 green and 2 red, each multiplied by LaserEmissiveBoost.
    /// It then replaces every material slot of every renderer under the node, inactive ones
    /// included.
    /// </summary>
    private static void MakeEmissive(Transform p_node, int p_type)
    {
        Material material = s_laserMaterials[p_type];
        if (material == null)
        {
            Color hdr = p_type == 0 ? new Color(0.05f, 0.05f, 1f) :
                p_type == 1 ? new Color(0.05f, 1f, 0.05f) : new Color(1f, 0.05f, 0.05f);
            hdr *= LaserEmissiveBoost;

            material = new Material(Shader.Find("HDRP/Unlit")) { name = "Laser " + p_type };
            material.SetColor("_UnlitColor", hdr);
            // Asks HDRP to update the material's keywords and passes after its colour was set from
            // script.
            UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
            s_laserMaterials[p_type] = material;
        }

        foreach (Renderer renderer in p_node.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = material;
            }

            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Shows or hides the mesh renderers of every built shot, inactive children included; slots
    /// without a drawable are skipped.
    /// </summary>
    public static void SetRendered(bool p_rendered)
    {
        if (g_shots[0] == null)
        {
            return;
        }

        foreach (Shot shot in g_shots)
        {
            if (shot?.Object?.Transform == null)
            {
                continue;
            }

            foreach (MeshRenderer part in shot.Object.Transform.GetComponentsInChildren<MeshRenderer>(true))
            {
                part.enabled = p_rendered;
            }
        }
    }

    /// <summary>
    /// Multiplier on the laser colour channels; values above one give HDR brightness.
    /// </summary>
    private const float LaserEmissiveBoost = 4f;
    private static readonly Material[] s_laserMaterials = new Material[3];

    /// <summary>
    /// While true, FindFree records every slot it hands out in s_captured for CatchUpCaptured.
    /// </summary>
    private static bool s_capturing;
    private static readonly List<int> s_captured = new List<int>();

    /// <summary>
    /// GuideMissileToTarget divides this by the steering gain to get the per-axis error above which
    /// a Titanium-guided shot turns runaway; a larger gain gives a smaller cap.
    /// </summary>
    private const long RunawaySteering = 1125899906842624L;

    /// <summary>
    /// Returns an idle slot of the type, or -1; during a capture the slot is also recorded so
    /// CatchUpCaptured can advance it.
    /// </summary>
    public static int FindFree(int p_type, int p_visualType = -1)
    {
        int slot = FindFreeSlot(p_type, p_visualType);
        if (s_capturing && slot >= 0)
        {
            s_captured.Add(slot);
        }

        return slot;
    }

    /// <summary>
    /// First scans for an idle slot of that type that has a drawable; only when none is free does
    /// it append one through Grow, which can still return -1.
    /// </summary>
    private static int FindFreeSlot(int p_type, int p_visualType)
    {
        if (g_shots[0] == null)
        {
            return -1;
        }

        for (int i = 0; i < SlotCount; i++)
        {
            Shot shot = g_shots[i];
            if (shot.Type == p_type && shot.Flags == 0 && shot.Object != null)
            {
                return i;
            }
        }

        return Grow(p_type, p_visualType);
    }

    /// <summary>
    /// Starts recording the slots handed out by FindFree; each call is paired with CatchUpCaptured,
    /// which ends the capture.
    /// </summary>
    public static void BeginCapture()
    {
        s_captured.Clear();
        s_capturing = true;
    }

    /// <summary>
    /// Advances each captured shot by p_ticks in steps of at most StepTicks and stops as soon as
    /// the shot ends. Example: 40 ticks run as steps of 18, 18 and 4, leaving 22, 4 and 0
    /// remaining.
    /// </summary>
    public static void CatchUpCaptured(int p_ticks)
    {
        s_capturing = false;
        foreach (int slot in s_captured)
        {
            Shot shot = g_shots[slot];
            int remaining = p_ticks;
            while (remaining > 0 && shot.Flags != 0 && shot.Object != null)
            {
                int step = Math.Min(remaining, SimClock.StepTicks);
                remaining -= step;
                // Age and Lifetime advance even when Unk0x3c holds the shot still.
                shot.Age += step;
                shot.Lifetime -= step;
                if (shot.Unk0x3c == 0)
                {
                    // Mechs are rewound by the ticks still to come, relative to the shooter, for
                    // the duration of the step; if they were rewound, the finally block restores
                    // them even when UpdateShot throws.
                    bool rewound = NetMatchDriver.RewindMechs(remaining, shot.Shooter);
                    try
                    {
                        UpdateShot(slot, step);
                    }
                    finally
                    {
                        if (rewound)
                        {
                            NetMatchDriver.RestoreMechs();
                        }
                    }
                }
            }
        }

        s_captured.Clear();
    }

    /// <summary>
    /// Runs once per simulation step: tracers update first, then every in-flight slot with a
    /// drawable ages by SimClock.Delta and, unless Unk0x3c is set, moves.
    /// </summary>
    public static void UpdateAllShots()
    {
        BulletTracers.UpdateAll();
        if (g_shots[0] == null)
        {
            return;
        }

        for (int i = 0; i < SlotCount; i++)
        {
            Shot shot = g_shots[i];
            if (shot.Flags != 0 && shot.Object != null)
            {
                shot.Age += SimClock.Delta;
                shot.Lifetime -= SimClock.Delta;
                if (shot.Unk0x3c == 0)
                {
                    UpdateShot(i, SimClock.Delta);
                }
            }
        }
    }

    /// <summary>
    /// Moves one shot for p_dt ticks and ends it on a hit, the ground or expiry; a surviving shot
    /// is guided and has its position and velocity committed. The checks run in this order: fuse or
    /// collision, soccer ball, hit handling, ground, lifetime.
    /// </summary>
    private static void UpdateShot(int p_index, int p_dt)
    {
        Shot shot = g_shots[p_index];
        int dt = p_dt;

        // A runaway shot is hidden and no longer moved or tested; it ends without an explosion
        // once its lifetime runs out.
        if (shot.Runaway)
        {
            shot.Object.Show(false);
            if (shot.Lifetime <= 0)
            {
                DetonateShot(p_index, false, shot.Position, shot.Position);
            }

            return;
        }

        int damageFlags = 0;
        FixVec start = shot.Position;
        FixVec velocity = shot.Velocity;
        // Steering acts as acceleration, and the position advances by the mean of the old and new
        // velocity. Example per axis: velocity 10, steering 2 and dt 18 give a step of 36, end =
        // start + (18 + 10) × 18 = start + 504, and a new velocity of 46; (10 + 46) / 2 × 18 is
        // also 504.
        FixVec step = new FixVec(shot.Steering.X * dt, shot.Steering.Y * dt, shot.Steering.Z * dt);
        FixVec end = new FixVec(start.X + (step.X / 2 + velocity.X) * dt, start.Y + (step.Y / 2 + velocity.Y) * dt,
            start.Z + (step.Z / 2 + velocity.Z) * dt);
        velocity += step;

        CollisionRay ray = CollisionRay.FromSegment(start, end);
        // Long segments build the ray in floating point, short ones in fixed point.
        if ((end - start).ApproxLength > 196608000L)
        {
            ray.BuildFloat();
        }
        else
        {
            ray.BuildFixed();
        }

        bool hit;
        CollisionShape hitShape = null;
        FixVec hitPoint = default;
        FixVec fxCamera = default;
        // A fused shot hits at its start point with no ray test; the hit shape is the target's
        // mech root or world thing shape and can be null.
        if ((shot.Flags & ProximityFuse) != 0)
        {
            hit = true;
            if (shot.TargetKind == TargetPlayer)
            {
                MechPilot mech = Combat.MechOf(shot.Target);
                hitShape = mech != null ? mech.RootShape : null;
            }
            else if (shot.TargetKind == TargetGameThing)
            {
                hitShape = Combat.World?.ThingShape(shot.Target);
            }

            hitPoint = fxCamera = start;
        }
        else
        {
            hit = ShapeCollision.TestSegmentCollision(ref ray, out hitShape, shot.Shooter);
            if (hit)
            {
                hitPoint = ray.End;
                FixVec direction = ray.Direction;
                // The effect camera point sits 100 times ray.Direction back from the hit point, on
                // the side the shot came from.
                fxCamera = hitPoint - new FixVec(direction.X * 100, direction.Y * 100, direction.Z * 100);
            }
        }

        FixVec fxAt;
        FixVec fxAvoid;
        // While a soccer match is active, an unfused shot whose path reaches the ball detonates at
        // the points SoccerMatch reports and skips all other hit handling.
        if (SoccerMatch.Active && (shot.Flags & ProximityFuse) == 0 &&
            SoccerMatch.ShotHitsBall(shot, start, hit ? hitPoint : end, out fxAt, out fxAvoid))
        {
            shot.Impact |= TargetPlayer;
            DetonateShot(p_index, true, fxAt, fxAvoid);
            return;
        }

        if (hit && hitShape != null)
        {
            // The shape's Kind picks the handling: bit 256 is a mech, the TargetPlayer bit a thing
            // damaged through DamageGameThing, and 5 in bits 4 to 7 a debris chunk; other kinds
            // only set an Impact bit. Combat.LastHitShooter is set first because HitMech reads it.
            int kind = hitShape.Kind;
            Combat.LastHitShooter = shot.Shooter;
            if ((kind & 256) != 0)
            {
                HitMech(shot, hitShape, velocity, ref damageFlags);
            }
            else if ((kind & TargetPlayer) != 0)
            {
                shot.Impact |= TargetPlayer;
                Combat.World?.DamageGameThing(shot.Shooter, hitShape, shot.Damage, hitPoint);
            }
            else if ((kind & 0xF0) == 0x50)
            {
                Debris.DamageChunk(hitShape.Owner, shot.Damage);
            }
            else if ((kind & TargetGameThing) != 0)
            {
                shot.Impact |= TargetPlayer;
            }
            else
            {
                shot.Impact |= TargetGameThing;
            }
        }
        else if (end.Y < 0)
        {
            // The ground is tested only below height 0, and without terrain the ground height is
            // 0.
            long ground = Combat.Terrain != null ? Combat.Terrain.GetTerrainHeight(end) : 0;
            // Under Titanium rules without Mercs, the shot has to sink 25 units (0x19 × 0x10000 in
            // 16.16) below the terrain height before it counts as a hit.
            if (end.Y < (WeaponDef.Titanium && !WeaponDef.Mercs ? ground - 0x19 * 0x10000 : ground))
            {
                hit = true;
                shot.Impact |= TargetGameThing;
                // The ray is clipped at the ground height, and its new end becomes both the hit
                // point and the effect point.
                ray.ClipToGround(ground);
                hitPoint = fxCamera = ray.End;
            }
        }

        if (hit)
        {
            DetonateShot(p_index, true, hitPoint, fxCamera, hitShape);
            return;
        }

        // An expired shot ends at its new position without an explosion.
        if (shot.Lifetime <= 0)
        {
            DetonateShot(p_index, false, end, end);
            return;
        }

        // Guidance runs after the hit tests and before velocity is stored, so it steers from the
        // velocity held at the start of this step; the new Steering applies from the next step.
        if (shot.TargetKind != 0 && shot.Age > 0)
        {
            GuideMissileToTarget(shot, end, dt);
        }

        // The position is committed even if guidance has just made the shot runaway or fused it;
        // those take effect on the next step.
        shot.Position = end;
        shot.Object.SetPosition(end.ToFloat());
        shot.Velocity = velocity;
        // A followed shot refreshes the camera state every step; the heading is Fixed.Heading's
        // 16.16 degrees as a float.
        if (shot.Tracked)
        {
            TrackedShot = p_index;
            TrackedPosition = end.ToFloat();
            TrackedHeading = Fixed.Heading(velocity.X, velocity.Z) / 65536f;
            HasTrackedView = true;
        }
    }

    /// <summary>
    /// Applies a mech hit: marks Impact, handles DefFlags bit 128 by marking the mech Narced,
    /// updates career counters, and then adds heat and damage.
    /// </summary>
    private static void HitMech(Shot p_shot, CollisionShape p_hit, FixVec p_velocity, ref int p_damageFlags)
    {
        int playerId = p_hit.Owner;
        MechPilot mech = Combat.MechOf(playerId);
        p_shot.Impact |= 256;

        // Type 7 also adds 4096 to Impact.
        if (p_shot.Type == 7)
        {
            p_shot.Impact |= 4096;
        }

        if ((p_shot.DefFlags & 128) != 0)
        {
            if (mech != null)
            {
                mech.Narced = true;
            }

            // Unless IsGhostBearsLegacy is set, a local shooter hears cockpit sound 36 and a local
            // target hears 37.
            if (!MechWarriorGames.IsGhostBearsLegacy)
            {
                if (p_shot.Shooter == Combat.LocalPlayerId)
                {
                    MissionSpeech.PlayCockpitSound(36, -1);
                }
                else if (playerId == Combat.LocalPlayerId)
                {
                    MissionSpeech.PlayCockpitSound(37, -1);
                }
            }
        }

        if (mech != null)
        {
            // The difference between the mech's heading and the shot's travel heading, in 16.16
            // degrees, is wrapped into -180 to 180. Example: mech at 350 and shot at 10 give 340,
            // which wraps to -20; that lies within ±90, so ProximityFuse is OR'd into the part id
            // sent to ApplyDamage.
            int delta = (mech.HeadingFixed - Fixed.Heading(p_shot.Velocity.X, p_shot.Velocity.Z)) % (0x168 * 0x10000);
            if (delta > 180 * 0x10000)
            {
                delta -= 0x168 * 0x10000;
            }
            else if (delta < -180 * 0x10000)
            {
                delta += 0x168 * 0x10000;
            }

            if (delta < 90 * 0x10000 && delta > -90 * 0x10000)
            {
                p_damageFlags |= ProximityFuse;
            }
        }

        // Sides 0, 1 and 2 of the hit player feed FriendlyHits, Hits and NeutralHits for hits by
        // the local player, then the Team counters for hits by anyone on the local player's team,
        // the local player included. HitsTaken and TeamHitsTaken count hits on the local player
        // and on that player's team.
        CareerRecord career = Combat.Career;
        int side = Combat.PlayerSide(playerId);
        if (Combat.LastHitShooter == Combat.LocalPlayerId)
        {
            if (side == 0)
            {
                career.FriendlyHits++;
            }
            else if (side == 1)
            {
                career.Hits++;
            }
            else if (side == 2)
            {
                career.NeutralHits++;
            }
        }

        SceneModel.Player local = Combat.PlayerOf(Combat.LocalPlayerId);
        SceneModel.Player shooter = Combat.PlayerOf(Combat.LastHitShooter);
        if (local != null && shooter != null && local.Team == shooter.Team)
        {
            if (side == 0)
            {
                career.TeamFriendlyHits++;
            }
            else if (side == 1)
            {
                career.TeamHits++;
            }
            else if (side == 2)
            {
                career.TeamNeutralHits++;
            }
        }

        if (playerId == Combat.LocalPlayerId)
        {
            career.HitsTaken++;
        }

        SceneModel.Player target = Combat.PlayerOf(playerId);
        if (local != null && target != null && local.Team == target.Team)
        {
            career.TeamHitsTaken++;
        }

        // A pilot target adds 16384 to Impact, plus 8192 when the part id is 1 to 4.
        if (Combat.IsPilot(playerId))
        {
            p_shot.Impact |= 16384;
            if (p_hit.PartId is 1 or 3 or 2 or 4)
            {
                p_shot.Impact |= 8192;
            }
        }

        if (playerId == Combat.LocalPlayerId)
        {
            CameraShake.PlayPlayerHitFeedback(p_velocity.ToFloat());
        }

        MechPilot.RecordAttack(p_shot.Shooter, playerId);
        if (mech != null)
        {
            // Heat, its net report and MechPilot.PpcHit run only where NetMatchDriver.DamagesHere;
            // damage is applied in every case, with the part id OR'd with the flags from above.
            if (NetMatchDriver.DamagesHere)
            {
                mech.DeltaHeat += p_shot.Heat;
                NetMatchDriver.Heated(mech, p_shot.Heat);
                MechPilot.PpcHit(p_shot, mech);
            }

            mech.ApplyDamage(p_shot.Shooter, p_shot.Damage, p_hit.PartId | p_damageFlags);
        }
    }

    /// <summary>
    /// Updates Steering toward the target and turns the drawable to the current heading. A target
    /// mech that is gone or has player flag 2 or 4, or a thing that no longer stands, drops
    /// guidance: Steering is zeroed and TargetKind cleared, so the shot keeps its velocity from
    /// then on.
    /// </summary>
    private static void GuideMissileToTarget(Shot p_shot, FixVec p_at, int p_dt)
    {
        if (p_shot.Target < 0)
        {
            return;
        }

        FixVec target;
        switch (p_shot.TargetKind)
        {
            case TargetPlayer:
                MechPilot mech = Combat.MechOf(p_shot.Target);
                if (mech == null || (mech.PlayerFlags & 2) != 0 || (mech.PlayerFlags & 4) != 0)
                {
                    p_shot.Steering = FixVec.Zero;
                    p_shot.TargetKind = 0;
                    return;
                }

                target = FixVec.FromUnits(mech.ObjectPosition);
                break;
            case TargetGameThing:
                SceneModel world = Combat.World;
                if (world == null || !world.ThingStanding(p_shot.Target, out Vector3Int position))
                {
                    p_shot.Steering = FixVec.Zero;
                    p_shot.TargetKind = 0;
                    return;
                }

                target = FixVec.FromUnits(position);
                break;
            default:
                return;
        }

        FixVec toTarget = target - p_at;
        bool titaniumMath = WeaponDef.Titanium && !WeaponDef.Mercs;

        // Titanium math without Mercs uses the exact length and the other rules the approximate
        // one; within the threshold the fuse is armed for the next UpdateShot.
        long distance = titaniumMath ? toTarget.Length : toTarget.ApproxLength;
        if (distance <= (0x640 << 12))
        {
            p_shot.Flags |= ProximityFuse;
        }

        // A zero distance cannot be normalised, so the shot goes runaway instead of dividing by
        // zero.
        if (distance == 0)
        {
            p_shot.Runaway = true;
            return;
        }

        // toTarget becomes a unit direction; under Titanium math a close target shortens it
        // further through Mul(62259).
        toTarget = toTarget.Div(distance);
        if (titaniumMath && distance < 196608000L)
        {
            toTarget = toTarget.Mul(62259);
        }

        // Each branch below builds the steering from the error between the desired direction, the
        // current heading and the current steering.
        FixVec heading = p_shot.Velocity.NormalizeGuarded();
        // The remaining error is scaled by gain = dt × 4 × 181 and added; if any axis of the error
        // exceeds RunawaySteering / gain, the shot goes runaway instead. With dt 18 the gain is
        // 13032.
        if (titaniumMath && (p_shot.DefFlags & 16) != 0)
        {
            int gain = p_dt * 4 * 181;
            FixVec error = toTarget - heading - p_shot.Steering;
            long cap = RunawaySteering / gain;
            if (Math.Abs(error.X) > cap || Math.Abs(error.Y) > cap || Math.Abs(error.Z) > cap)
            {
                p_shot.Runaway = true;
                return;
            }

            p_shot.Steering += new FixVec(error.X * gain, error.Y * gain, error.Z * gain);
        }
        else if (WeaponDef.Mercs && (p_shot.DefFlags & 16) != 0)
        {
            // Mercs, and IsGhostBearsLegacy below, add the same error scaled by Fixed.Div16 of dt
            // with 724 or 728 respectively.
            int gain = Fixed.Div16(p_dt, 724);
            p_shot.Steering += (toTarget - heading - p_shot.Steering).Mul(gain);
        }
        else if (MechWarriorGames.IsGhostBearsLegacy && (p_shot.DefFlags & 16) != 0)
        {
            int gain = Fixed.Div16(p_dt, 728);
            p_shot.Steering += (toTarget - heading - p_shot.Steering).Mul(gain);
        }
        else
        {
            // Every other weapon replaces the steering with the whole difference at once.
            p_shot.Steering = toTarget - heading;
        }

        // Yaw comes from the horizontal heading and pitch is the negated arcsine of its height;
        // both are 16.16 degrees converted for Quaternion.Euler.
        int yaw = Fixed.Heading(heading.X, heading.Z);
        int pitch = -Fixed.Asin(heading.Y);
        p_shot.Object.SetRotation(Quaternion.Euler(pitch / 65536f, yaw / 65536f, 0));
    }

    /// <remarks>
    /// Flags and TargetKind are reset; Tracked is cleared with the slot.
    /// </remarks>
    private static void DetonateShot(int p_index, bool p_explode, FixVec p_at, FixVec p_camera,
        CollisionShape p_hit = null)
    {
        Shot shot = g_shots[p_index];
        // Camera tracking of this shot ends here.
        if (shot.Tracked)
        {
            TrackedShot = -1;
            HasTrackedView = false;
        }

        shot.Object.Show(false);
        // Impact, the effect and the propellant choice are read before ResetShotSlot, which zeroes
        // Impact and DefFlags.
        int impact = shot.Impact;
        int shooter = shot.Shooter;
        ImpactFx fx = ImpactFxs.For(shot.Weapon);
        bool propellant = shot.Weapon >= 0 && WeaponDef.Of(shot.Weapon).Guided != 0 ||
            (shot.DefFlags & 16) != 0;
        ResetShotSlot(p_index);

        // Without an explosion, the slot is simply freed.
        if (!p_explode)
        {
            return;
        }

        // SpawnEffect reads these globals; the finally block clears them even if it throws, so
        // they never carry over to the next effect.
        Effects.g_impactFx = fx;
        Effects.g_explosionSound = propellant;
        try
        {
            Effects.SpawnEffect(shooter, impact, p_at.ToFloat(), p_camera.ToFloat(), p_hit);
        }
        finally
        {
            Effects.g_impactFx = null;
            Effects.g_explosionSound = false;
        }
    }

    /// <summary>
    /// Reports whether the followed slot still exists and is Tracked; a detonated slot loses
    /// Tracked through ResetShotSlot, so the next call clears the tracking state.
    /// </summary>
    public static bool GetTrackedShotView()
    {
        if (TrackedShot != -1 && g_shots[TrackedShot] != null && g_shots[TrackedShot].Tracked)
        {
            return true;
        }

        TrackedShot = -1;
        HasTrackedView = false;
        return false;
    }

    /// <summary>
    /// Follows the local player's last missile only if its slot is in flight and was fired by the
    /// local player; otherwise it clears TrackedShot and leaves HasTrackedView unchanged.
    /// </summary>
    public static bool TrackLastShot()
    {
        Shot shot = LastLocalMissile >= 0 && g_shots[0] != null ? g_shots[LastLocalMissile] : null;
        if (shot == null || shot.Flags == 0 || shot.Shooter != Combat.LocalPlayerId)
        {
            TrackedShot = -1;
            return false;
        }

        TrackedShot = LastLocalMissile;
        shot.Tracked = true;
        TrackedPosition = shot.Position.ToFloat();
        TrackedHeading = Fixed.Heading(shot.Velocity.X, shot.Velocity.Z) / 65536f;
        HasTrackedView = true;
        return true;
    }

    /// <summary>
    /// Build source for one node: the enabled parts to clone, the band sources, and the shape data
    /// and bounds copied into each slot.
    /// </summary>
    private sealed class Template
    {
        public Transform Node;
        public MeshRenderer[] Parts;
        public ShapeBands[] Bands;
        public WtbShape Shape;
        public Vector3 Scale;
        public Vector3 Offset;
        public Vector3 Center;
        public float Radius;
    }

    /// <summary>
    /// A node waiting for BuildPendingShapes, with its bounds and the slot indices recorded for it.
    /// </summary>
    private sealed class PendingShape
    {
        public Transform Node;
        public WtbShape Shape;
        public Vector3 Scale;
        public Vector3 Offset;
        public Vector3 Center;
        public float Radius;
        public readonly List<int> Slots = new List<int>();
    }

    /// <summary>
    /// Fixed per-type launch radii that LaunchRadius uses under NetRules; each entry has the form
    /// LogTitaniumRadii prints.
    /// </summary>
    private static readonly Dictionary<int, float> TitaniumShotRadius = new Dictionary<int, float>
    {
        { 0, 660.0017f },     // BatakCannonShot
        { 1, 660.0017f },     // BatakCannonShot
        { 2, 660.0017f },     // BatakLaserShot
        { 3, 189.01057f },    // MissileBatak
        { 4, 189.01057f },    // MissileBatak
        { 5, 597.00336f },    // CenturionMissileShot
        { 6, 360.0014f },     // TBoltSRXMissileShot
        { 7, 141.42136f },    // HatchetMineShot
        { 8, 141.42136f },    // HatchetMineShot
        { 9, 305.61578f },    // RHTitanium
        { 10, 553.21875f },   // RangerLRMissileShot
        { 12, 253.17978f },   // MissileTitaniumGuided
    };
}

/// <summary>
/// A shot slot of Shots.g_shots: a projectile in flight while Flags is non-zero.
/// </summary>
public sealed class Shot
{
    /// <summary>Position, velocity a tick and the steering added to it a tick, in 16.16 units.</summary>
    public FixVec Position;

    public FixVec Velocity;

    public FixVec Steering;

    /// <summary>Ticks flown, and ticks left to fly.</summary>
    public int Age;

    public int Lifetime;

    /// <summary>Damage and heat it deals, 16.16.</summary>
    public int Damage;

    public int Heat;

    /// <summary>Non-zero while in flight; Shots.ProximityFuse once it is close enough to its target to burst.</summary>
    public int Flags;

    /// <summary>The flags of the weapon that fired it (WeaponDef.Flags).</summary>
    public int DefFlags;

    /// <summary>The effect type to spawn where it ends, with the kind of thing hit in the high byte.</summary>
    public int Impact;

    /// <summary>The id of what it is guided to and its kind (Shots.TargetPlayer, Shots.TargetGameThing); 0 unguided.</summary>
    public int Target;

    public int TargetKind;

    /// <summary>The player who fired it.</summary>
    public int Shooter;

    /// <summary>The shot shape type of the slot, and the weapon type that fired it.</summary>
    public int Type;

    /// <summary>
    /// -1 means none, and DetonateShot then looks up no WeaponDef; ResetShotSlot leaves this field
    /// set.
    /// </summary>
    public int Weapon = -1;

    /// <summary>The shape that draws it, and the shape, scale and offset it was built from.</summary>
    public SimShapeObject Object;

    public WtbShape Shape;

    public Vector3 ShapeScale;

    public Vector3 ShapeOffset;

    /// <summary>The camera follows it.</summary>
    public bool Tracked;

    /// <summary>It has lost its steering and flies on until its lifetime ends.</summary>
    public bool Runaway;

    public int SwayPhase;

    /// <summary>The distance, in units, at which an anti-missile system stops it; -1 before one has rolled it.</summary>
    public int AmsDistance = -1;

    /// <summary>It opens its volley and carries the volley's light.</summary>
    public bool VolleyLight;

    /// <summary>Non-zero holds the shot still: the step does not move it.</summary>
    public int Unk0x3c;
}
