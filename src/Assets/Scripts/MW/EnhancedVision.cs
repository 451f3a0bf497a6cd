/*
 * Projects collision-shape and shell faces through a view transform into HUD coordinates and draws
 * them as lines or outlined polygons, farthest first. Draw, DrawBoundingSpheres and DrawTarget
 * each build a View. Queue and QueueShots feed QueueFaces, which culls, clips to the near plane
 * and projects each face, appending its points to s_points and a record to s_queue. DrawQueue then
 * sorts and draws those records. The scratch lists are static and shared by every entry point, so
 * each entry point clears them before queueing, and one draw must finish before another starts.
 * Shell face data is cached per WtbShape in s_shotFaces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// Draws collision shapes and shots as wireframe polygons onto the HUD for
/// the Enhanced Vision option, sorted far to near.
public static class EnhancedVision
{
    /// <summary>
    /// Near distance in units (0.08 m at 100 units per metre) used for Draw's second pass of
    /// kind-160 shapes.
    /// </summary>
    private const float CockpitNear = 8f;
    /// Shell colour.
    private const int ShotColor = 11;

    /// A yaw about `p_pivot` while the view spins and the eye is outside
    /// `p_reach`, else identity.
    private static Matrix4x4 SpinOf(in View p_view, int p_group, Vector3 p_pivot, float p_reach)
    {
        // The spin applies only outside p_reach; squared lengths avoid a square root. Example:
        // reach 300 with the eye 200 away gives 40000 <= 90000, so identity.
        if (!p_view.Spin || (p_view.Eye - p_pivot).sqrMagnitude <= p_reach * p_reach)
            return Matrix4x4.identity;

        int key = HudGlitchLayer.GroupKey(p_group);
        // A tear value of zero or less means this group has no tear now, so it gets no spin.
        if (HudGlitchLayer.Tear(key, out int seed) <= 0f)
            return Matrix4x4.identity;
        // Maps the hash by *2-1 and *90, so a hash of 0.75 gives a yaw of 45 degrees.
        float yaw = (HudGlitchLayer.Hash(key, seed, 12) * 2f - 1f) * 90f;
        // Translate to the pivot, rotate, then translate back, so the yaw turns the shape about
        // p_pivot rather than the origin.
        return Matrix4x4.Translate(p_pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, yaw, 0f))
            * Matrix4x4.Translate(-p_pivot);
    }

    /// Every registered shape and shot through the camera onto the HUD, the
    /// kind-160 shapes in a second pass at the cockpit near plane.
    public static void Draw(HudPage p_hud, Camera p_camera)
    {
        if (p_hud == null || p_camera == null || Shapes.Count == 0)
            return;

        // First pass: every registered shape except kind 160, plus the shells. Faces are filled
        // unless Wireframe is 2, and records are grouped for the glitch layer.
        View view = MainView(p_hud, p_camera);
        view.Spin = p_hud.Glitching;
        Pane display = p_hud.Display;
        s_points.Clear();
        s_queue.Clear();
        foreach (Entry entry in Shapes)
            if (entry.Shape.KindType != 160)
                Queue(entry, in view);
        QueueShots(in view);
        DrawQueue(p_hud, display, SystemSettings.Wireframe != 2, true);

        // Second pass: the kind-160 shapes are queued and drawn after the first pass, so they
        // overdraw it whatever their depth. This pass uses the nearer CockpitNear plane and no
        // spin.
        s_points.Clear();
        s_queue.Clear();
        view.Near = CockpitNear;
        view.Spin = false;
        foreach (Entry entry in Shapes)
            if (entry.Shape.KindType == 160)
                Queue(entry, in view);
        DrawQueue(p_hud, display, SystemSettings.Wireframe != 2, true);
    }

    /// <summary>
    /// View space is in units: units are scaled by 1/100 to metres, taken through the root's
    /// local-to-world matrix and the camera's world-to-camera matrix, then scaled back up by
    /// MetresToUnits. Eye is the camera position taken back into units.
    /// </summary>
    private static View MainView(HudPage p_hud, Camera p_camera)
    {
        Transform root = SimShapeObject.Root;
        Matrix4x4 toLocal = root != null ? root.localToWorldMatrix : Matrix4x4.identity;
        Matrix4x4 unitsToMetres = toLocal * Matrix4x4.Scale(Vector3.one / 100f);
        return new View { UnitsToView = MetresToUnits * p_camera.worldToCameraMatrix * unitsToMetres,
            Eye = unitsToMetres.inverse.MultiplyPoint3x4(p_camera.transform.position),
            Near = p_camera.nearClipPlane * 100f, Far = WorldFarPlane.Get(p_camera) * 100f,
            Camera = p_camera, Projection = p_camera.projectionMatrix, Hud = p_hud };
    }

    /// The bounding spheres as HUD ellipses, for the map diagnostic.
    public static void DrawBoundingSpheres(HudPage p_hud, Camera p_camera)
    {
        if (p_hud == null || p_camera == null)
            return;

        View view = MainView(p_hud, p_camera);
        Pane display = p_hud.Display;
        foreach (CollisionShape shape in ShapeCollision.AllShapes)
        {
            // Only body shapes without flag 0x800, or shapes of kind 80, get a sphere.
            if (!((shape.Kind & CollisionShape.KindBit256) != 0 && (shape.Flags & 0x800) == 0
                  || shape.KindType == 80))
                continue;
            if (shape.Mesh == null || !shape.Mesh.gameObject.activeInHierarchy)
                continue;
            Vector3 c = view.UnitsToView.MultiplyPoint3x4(shape.Center);
            float depth = -c.z;
            // Skips spheres lying wholly beyond the far plane. The near test uses the centre
            // alone, so a sphere whose centre is nearer than the near plane is skipped even if it
            // reaches past it.
            if (depth - shape.Radius > view.Far || depth < view.Near)
                continue;
            Vector2 center = Project(c, in view);
            // The semi-axes are the projected distances of points one radius away along view x and
            // y. Example: the centre projects to (160,100) and the offset point to (190,100), so
            // ex = 30.
            int ex = Mathf.RoundToInt(Mathf.Abs(Project(c + new Vector3(shape.Radius, 0f, 0f), in view).x - center.x));
            int ey = Mathf.RoundToInt(Mathf.Abs(Project(c + new Vector3(0f, shape.Radius, 0f), in view).y - center.y));
            // Ellipse positions are relative to the display pane's origin.
            p_hud.Ellipse(display, Mathf.RoundToInt(center.x) - display.X0,
                Mathf.RoundToInt(center.y) - display.Y0, ex, ey, 15);
        }
    }

    /// The target's shapes into `p_pane`, seen from `p_eye` (units) along
    /// `p_heading`. `p_kind == 1024` takes the shapes under the world thing
    /// `p_index`, otherwise the body shapes owned by `p_index`.
    public static void DrawTarget(ICockpitSurface p_hud, Pane p_pane, int p_kind,
                                  int p_index, Vector3 p_eye, float p_heading,
                                  float p_fovX, Camera p_camera)
    {
        if (p_hud == null || p_camera == null)
            return;

        s_target.Clear();
        Transform shipRoot = null;
        // For kind 1024, the thing's own mesh transform becomes the root, and every shape whose
        // mesh lies under it (including the root itself) is taken.
        if (p_kind == CollisionShape.ReferentBit1024)
        {
            CollisionShape own = Combat.World != null ? Combat.World.ThingShape(p_index) : null;
            if (own == null || own.Mesh == null)
                return;
            shipRoot = own.Mesh;
        }
        foreach (CollisionShape shape in ShapeCollision.AllShapes)
        {
            if (shape.Mesh == null || shape.ModelVertices.Length == 0)
                continue;
            bool ownedBody;
            if (p_kind == CollisionShape.ReferentBit1024)
                ownedBody = shape.Mesh.IsChildOf(shipRoot);
            else
                ownedBody = (shape.Kind & CollisionShape.KindBit256) != 0 && shape.Owner == p_index;
            // Kind-160 shapes are never drawn in the target view.
            if (!ownedBody || shape.KindType == 160)
                continue;
            s_target.Add(new Entry { Shape = shape, Sources = SystemSettings.ShapeRenderers(shape.Mesh) });
        }
        Transform root = SimShapeObject.Root;
        Matrix4x4 toLocal = root != null ? root.localToWorldMatrix : Matrix4x4.identity;
        Matrix4x4 unitsToMetres = toLocal * Matrix4x4.Scale(Vector3.one / 100f);
        // Places a frame at the eye's world position, yawed by p_heading. Its inverse, followed by
        // the z flip, gives the look-along -z view space that QueueFaces and Project expect.
        Matrix4x4 eyeTransform = Matrix4x4.TRS(EffectSound.ToWorld(p_eye),
            Quaternion.Euler(0f, p_heading, 0f), Vector3.one);
        // Pane is true, so Project divides by depth and scales about the pane centre, and Hud is
        // never read. Bounds are inclusive: X0=0, X1=99 gives CenterX = 50.
        var view = new View { UnitsToView = MetresToUnits * Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
            * eyeTransform.inverse * unitsToMetres, Eye = p_eye,
            Near = p_camera.nearClipPlane * 100f, Far = WorldFarPlane.Get(p_camera) * 100f,
            Hud = p_hud as HudPage, Pane = true,
            CenterX = (p_pane.X0 + p_pane.X1 + 1) * 0.5f, CenterY = (p_pane.Y0 + p_pane.Y1 + 1) * 0.5f,
            Scale = p_fovX * p_pane.Width * 0.5f };
        s_points.Clear();
        s_queue.Clear();
        foreach (Entry target in s_target)
            Queue(target, in view);
        // Filled and ungrouped: the target view gets no glitch groups.
        DrawQueue(p_hud, p_pane, true);
        // Leaves the shared scratch empty for the next caller, and drops the shape references held
        // in s_target.
        s_points.Clear();
        s_queue.Clear();
        s_target.Clear();
    }

    /// Whether the shape's mesh is active and one of its enabled source
    /// renderers is on a layer the camera draws.
    private static bool Shown(Entry p_entry, in View p_view)
    {
        if (p_entry.Shape.Mesh == null || !p_entry.Shape.Mesh.gameObject.activeInHierarchy)
            return false;
        // Without a camera every layer counts as drawn.
        int cullingMask = p_view.Camera != null ? p_view.Camera.cullingMask : ~0;
        // An entry with no enabled, active source on a drawn layer is not shown.
        foreach (Renderer source in p_entry.Sources)
            if (source != null && source.enabled && source.gameObject.activeInHierarchy
                && (cullingMask & (1 << source.gameObject.layer)) != 0)
                return true;
        return false;
    }

    private static void Queue(Entry p_entry, in View p_view)
    {
        if (!Shown(p_entry, in p_view))
            return;

        CollisionShape shape = p_entry.Shape;
        // The view-space buffer is reused between frames and reallocated only when the vertex
        // count changes.
        if (p_entry.View == null || p_entry.View.Length != shape.WorldVertices.Length)
            p_entry.View = new Vector3[shape.WorldVertices.Length];
        bool body = (shape.Kind & CollisionShape.KindBit256) != 0;
        // Body shapes share one group per owner, so all of a mech's shapes get the same tear and
        // yaw. Other shapes each form their own group.
        int group = body ? HashCode.Combine(512, shape.Owner)
            : HashCode.Combine(1024, shape);
        MechPilot mech = body && p_view.Spin ? Combat.MechOf(shape.Owner) : null;
        // While spinning, a body turns about its mech's render position. The reach grows by the
        // pivot-to-centre distance, so the sphere around the pivot still encloses the shape.
        Vector3 pivot = mech != null ? mech.RenderObjectPosition : shape.Center;
        Matrix4x4 spin = SpinOf(in p_view, group, pivot,
            shape.Radius + Vector3.Distance(pivot, shape.Center));
        QueueFaces(shape.WorldVertices, shape.WorldNormals, shape.Faces, shape.Center, shape.Radius,
            shape.LoadFlags, SystemSettings.WireframeColor(shape), p_entry.View, in p_view, group, spin);
    }

    /// Every shown shell, posed by its object's position and rotation.
    private static void QueueShots(in View p_view)
    {
        // An empty first slot is taken to mean there are no shots.
        if (Shots.g_shots[0] == null)
            return;
        foreach (Shot shot in Shots.g_shots)
        {
            if (shot == null || shot.Flags == 0 || shot.Object == null || !shot.Object.Shown || shot.Shape == null)
                continue;
            ShotFaces faces = FacesOf(shot);
            if (faces.Model.Length == 0)
                continue;
            Vector3 p = shot.Object.Position;
            Quaternion q = shot.Object.Rotation;
            // Vertices are rotated and then offset by the object's pose; normals are only rotated.
            for (int i = 0; i < faces.Model.Length; i++)
                faces.World[i] = p + q * faces.Model[i];
            for (int f = 0; f < faces.Normals.Length; f++)
                faces.WorldNormals[f] = q * faces.Normals[f];
            float radius = shot.Object.GetBounds(out Vector3 center);
            int group = HashCode.Combine(2048, shot);
            // Flags of 0 make each face sort by its farthest point.
            QueueFaces(faces.World, faces.WorldNormals, faces.Faces, center, radius,
                0, ShotColor, faces.View, in p_view, group, SpinOf(in p_view, group, center, radius));
        }
    }

    /// One shell shape's model, faces and normals, built once per shape.
    private static ShotFaces FacesOf(Shot p_shot)
    {
        // The cache key is the shape alone, so ShapeScale and ShapeOffset come from the first shot
        // seen with that shape.
        if (s_shotFaces.TryGetValue(p_shot.Shape, out ShotFaces cached))
            return cached;

        WtbShape src = p_shot.Shape;
        Vector3[] model = new Vector3[src.Vertices.Length];
        for (int i = 0; i < model.Length; i++)
        {
            WtbShape.Vertex v = src.Vertices[i];
            model[i] = Vector3.Scale(new Vector3(v.X, v.Y, v.Z), p_shot.ShapeScale) + p_shot.ShapeOffset;
        }
        var faces = new ushort[src.Faces.Length][];
        var normals = new Vector3[faces.Length];
        for (int f = 0; f < faces.Length; f++)
        {
            // Null index lists become empty, which QueueFaces later skips as having fewer than two
            // indices.
            faces[f] = src.Faces[f].Indices ?? new ushort[0];
            normals[f] = CollisionShape.FaceNormal(model, faces[f]);
        }
        // World, WorldNormals and View are scratch arrays, overwritten each frame.
        cached = new ShotFaces { Model = model, Normals = normals,
            Faces = faces, World = new Vector3[model.Length], WorldNormals = new Vector3[normals.Length],
            View = new Vector3[model.Length] };
        s_shotFaces[src] = cached;
        return cached;
    }

    /// Culls by bounding sphere, back face and far plane, clips each face to
    /// the near plane, projects it and queues it with its depth keys.
    private static void QueueFaces(Vector3[] p_vertices, Vector3[] p_normals, ushort[][] p_faces,
                                   Vector3 p_center, float p_radius, int p_flags, int p_color,
                                   Vector3[] p_viewVertices, in View p_view, int p_group, Matrix4x4 p_spin)
    {
        Matrix4x4 unitsToView = p_view.UnitsToView * p_spin;
        // The eye is moved into the unspun frame, so the back-face test can use the unspun
        // vertices and normals.
        Vector3 bodyEye = p_spin.inverse.MultiplyPoint3x4(p_view.Eye);
        float near = p_view.Near;
        float far = p_view.Far;
        float depth = -unitsToView.MultiplyPoint3x4(p_center).z;
        // Sphere cull on the centre's depth. Example: near 10, radius 5, depth 3 gives 8 < 10, so
        // the shape is culled.
        if (p_radius + depth < near || depth - p_radius > far)
            return;

        Vector3[] vertices = p_vertices, normals = p_normals, viewVertices = p_viewVertices;
        ushort[][] faces = p_faces;
        for (int i = 0; i < vertices.Length; i++)
            viewVertices[i] = unitsToView.MultiplyPoint3x4(vertices[i]);
        int flags = p_flags, color = p_color;
        // With flag 0x100, the shape's centre depth is the major key, so its faces stay together
        // in the sort and are ordered among themselves by their own depth.
        bool queued = (flags & 0x100) != 0;
        for (int face = 0; face < faces.Length; face++)
        {
            ushort[] indices = faces[face];
            if (indices.Length < 2 || Array.Exists(indices, p_index => p_index >= vertices.Length))
                continue;   // the list terminator, or corrupt data
            // Only polygons are back-face culled; a face is dropped when the eye-to-vertex vector
            // points along the normal. Two-point faces are lines and are always kept.
            if (indices.Length >= 3 && Vector3.Dot(vertices[indices[0]] - bodyEye, normals[face]) >= 0f)
                continue;   // back-facing

            s_clipIn.Clear();
            // A face is dropped only when every vertex lies past the far plane.
            bool anyBeyondFar = true;
            foreach (ushort i in indices)
            {
                s_clipIn.Add(viewVertices[i]);   // view space, looking along -z
                if (-viewVertices[i].z <= far)
                    anyBeyondFar = false;
            }
            if (anyBeyondFar)
                continue;   // per-face far cull
            ClipToNear(s_clipIn, s_clipOut, near, indices.Length == 2);
            // A line needs two points after clipping and a polygon three.
            if (s_clipOut.Count < (indices.Length == 2 ? 2 : 3))
                continue;

            // Flag 2 uses the average depth, flag 4 the nearest and otherwise the farthest.
            // Example: depths 10, 20, 30 give 20, 10 and 30 respectively.
            float depthKey = (flags & 2) != 0 ? 0f : (flags & 4) != 0 ? float.MaxValue : float.MinValue;
            int start = s_points.Count;
            foreach (Vector3 v in s_clipOut)
            {
                float d = -v.z;
                if ((flags & 2) != 0) depthKey += d;
                else if ((flags & 4) != 0) depthKey = Mathf.Min(depthKey, d);
                else depthKey = Mathf.Max(depthKey, d);
                s_points.Add(Project(v, in p_view));
            }
            if ((flags & 2) != 0)
                depthKey /= s_clipOut.Count;
            // Flag 1 pushes the key up by 1e9, so these faces sort before all others and are drawn
            // first, underneath.
            if ((flags & 1) != 0)
                depthKey += 1e9f;
            s_queue.Add(new Queued { Major = queued ? depth + ((flags & 1) != 0 ? 1e9f : 0f) : depthKey,
                Minor = depthKey, Start = start, Count = s_clipOut.Count, Color = color, Group = p_group });
        }
    }

    /// Near-plane clip for a line (`p_line` true) or a convex polygon.
    private static void ClipToNear(List<Vector3> p_in, List<Vector3> p_out, float p_near, bool p_line)
    {
        // Keeps the vertices with -z >= near and adds a crossing point on each edge that passes
        // through the plane.
        p_out.Clear();
        int n = p_in.Count;
        for (int i = 0; i < n; i++)
        {
            // A line has no closing edge back to its first point.
            if (p_line && i == n - 1)
            {
                if (-p_in[i].z >= p_near)
                    p_out.Add(p_in[i]);
                break;
            }
            Vector3 a = p_in[i], b = p_in[(i + 1) % n];
            bool ain = -a.z >= p_near, bin = -b.z >= p_near;
            if (ain)
                p_out.Add(a);
            if (ain != bin)
            {
                // Parameter along a→b where z = -near. Example: a.z=-5, b.z=-15, near 10 gives t =
                // 0.5, so z = -10.
                float t = (-p_near - a.z) / (b.z - a.z);
                p_out.Add(Vector3.Lerp(a, b, t));
            }
        }
    }

    /// A view-space point onto the pane, or through the camera's projection
    /// onto the HUD page.
    private static Vector2 Project(Vector3 p_point, in View p_view)
    {
        if (p_view.Pane)
        {
            // Depth is clamped to a tiny positive value so points on or behind the eye do not
            // divide by zero. Page y grows downwards, hence the subtraction.
            float depth = Mathf.Max(-p_point.z, 0.00001f);
            return new Vector2(p_view.CenterX + p_point.x / depth * p_view.Scale,
                               p_view.CenterY - p_point.y / depth * p_view.Scale);
        }
        // Back to metres for the camera's projection matrix. After the divide by w, the -1..1
        // range is mapped onto the camera's pixel rect and then into HUD page coordinates.
        Vector3 GetProjectionFactor = p_point / 100f;
        Vector4 gpf = p_view.Projection * new Vector4(GetProjectionFactor.x, GetProjectionFactor.y, GetProjectionFactor.z, 1f);
        float w = Mathf.Max(gpf.w, 0.00001f);
        Rect r = p_view.Camera.pixelRect;
        var gpuProjection = new Vector2(r.x + (gpf.x / w * 0.5f + 0.5f) * r.width, r.y + (gpf.y / w * 0.5f + 0.5f) * r.height);
        return p_view.Hud.ScreenToPage(gpuProjection);
    }

    /// Far-to-near: lines for two-point faces, optionally filled polygons
    /// with their outlines for the rest.
    private static void DrawQueue(ICockpitSurface p_hud, Pane p_display, bool p_fill, bool p_grouped = false)
    {
        // Farthest first, so nearer faces overdraw farther ones.
        s_queue.Sort(s_farthestFirst);
        HudPage mono = p_grouped ? p_hud as HudPage : null;
        foreach (Queued queued in s_queue)
        {
            if (mono != null)
                mono.GlitchGroup = queued.Group;
            if (queued.Count == 2)
                p_hud.Line(p_display, s_points[queued.Start], s_points[queued.Start + 1], queued.Color);
            else
            {
                // Grows to twice the needed size to reduce later reallocations.
                if (s_polygon.Length < queued.Count)
                    s_polygon = new Vector2[queued.Count * 2];
                for (int i = 0; i < queued.Count; i++)
                    s_polygon[i] = s_points[queued.Start + i];
                // The fill uses colour 0, then the outline is drawn in the face's colour.
                if (p_fill)
                    p_hud.Polygon(p_display, s_polygon, queued.Count, 0);
                for (int i = 0; i < queued.Count; i++)
                    p_hud.Line(p_display, s_polygon[i], s_polygon[(i + 1) % queued.Count], queued.Color);
            }
        }
        // Resets the group so later HUD drawing is not tagged with the last face's group.
        if (mono != null)
            mono.GlitchGroup = 0;
    }

    private static readonly Matrix4x4 MetresToUnits = Matrix4x4.Scale(Vector3.one * 100f);

    /// <summary>
    /// The registry that Draw reads; this class never adds to it.
    /// </summary>
    public static readonly List<Entry> Shapes = new List<Entry>();

    public sealed class Entry
    {
        public CollisionShape Shape;
        public Renderer[] Sources;
        /// <summary>
        /// Per-entry scratch holding view-space vertices, sized to the shape's world vertices.
        /// </summary>
        public Vector3[] View;
    }

    private struct Queued
    {
        /// <summary>
        /// Major orders the queue, and Minor breaks ties; both are sorted descending.
        /// </summary>
        public float Major;     // far-to-near
        public float Minor;
        public int Start, Count, Color, Group;
    }

    private struct View
    {
        public Matrix4x4 UnitsToView;
        public Vector3 Eye;
        public float Near, Far;
        // Gpu side
        public Camera Camera;
        public Matrix4x4 Projection;
        // Hud side
        public HudPage Hud;
        public bool Pane;
        public float CenterX, CenterY, Scale;
        public bool Spin;
    }

    /// <summary>
    /// Shared by every draw path; each is cleared before its use.
    /// </summary>
    private static readonly List<Queued> s_queue = new List<Queued>();
    private static readonly List<Vector2> s_points = new List<Vector2>();
    private static readonly List<Vector3> s_clipIn = new List<Vector3>(), s_clipOut = new List<Vector3>();
    private static Vector2[] s_polygon = new Vector2[64];

    /// One shell's model-space faces, world faces and the per-frame scratch.
    private sealed class ShotFaces
    {
        public Vector3[] Model, Normals, World, WorldNormals, View;
        public ushort[][] Faces;
    }

    /// <summary>
    /// Descending by Major, then by Minor.
    /// </summary>
    private static readonly Comparison<Queued> s_farthestFirst = (p_a, p_b) => p_a.Major != p_b.Major
        ? p_b.Major.CompareTo(p_a.Major) : p_b.Minor.CompareTo(p_a.Minor);

    private static readonly List<Entry> s_target = new List<Entry>();

    private static readonly Dictionary<WtbShape, ShotFaces> s_shotFaces = new Dictionary<WtbShape, ShotFaces>();
}
