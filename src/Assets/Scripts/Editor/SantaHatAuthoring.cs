/*
 * Editor panel for placing a santa hat on the loaded mech and saving the placements as C# source.
 * Gui runs on each GUI pass: it waits until TryPlaceDefault can size the hat from the mech's mesh
 * bounds, then shows sliders. The slider values are applied to the hat and stored in placements
 * under the mech's bwd key. Save writes that dictionary, sorted by key, out as the SantaHatTable
 * class. The fields model, torso, hat, bwd and needsDefault must be set before the sliders show,
 * and Reset sets them again through OnMechLoaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEditor;
using UnityEngine;

public sealed partial class SantaHatAuthoring
{
    private const string PrefabPath = "Assets/Christmas-Assets-FREE/Prefabs/Santa-Hat.prefab";
    /// <summary>
    /// Relative to Application.dataPath; Save overwrites this file with the whole generated table.
    /// </summary>
    private const string TablePath = "Scripts/Sim/SantaHatTable.cs";
    /// <summary>
    /// The hat's height as a share of the whole mech's height, so a mech 10 units tall gets a hat
    /// 1.2 units tall.
    /// </summary>
    private const float HatHeightOfMech = 0.12f;

    // The table's placements, edited in place and written back by Save.
    private readonly Dictionary<string, SantaHat.Placement> placements = new Dictionary<string, SantaHat.Placement>(SantaHatTable.Placements);

    private GameObject prefab;
    private bool prefabLoaded;
    private string bwd;
    private GameObject model;
    private Transform torso;
    private Transform hat;
    private bool needsDefault;
    /// <summary>
    /// The slider angles, in the range -180..180. They are kept between passes so the sliders don't
    /// jump when Unity returns an equivalent but different Euler triple.
    /// </summary>
    private Vector3 euler;

    /// <summary>
    /// Half-width of the position sliders and the top of the size slider, in torso-local units.
    /// TryPlaceDefault recomputes it.
    /// </summary>
    private float range = 1f;
    private bool open = true;
    /// <summary>
    /// Result text of the last Save, shown until the next one.
    /// </summary>
    private string status;

    public void Gui()
    {
        open = GUILayout.Toggle(open, "Santa hat", GUI.skin.button);
        if (!open)
        {
            return;
        }

        if (prefab == null)
        {
            // prefabLoaded separates the two empty cases: a load was tried and found no prefab, or
            // no mech has been loaded yet.
            GUILayout.Label(prefabLoaded ? "No hat at " + PrefabPath + " (editor only)." : "No mech yet.");
            return;
        }
        if (hat == null)
        {
            return;
        }

        // The default waits until the mech's meshes have bounds.
        if (needsDefault && !TryPlaceDefault())
        {
            GUILayout.Label("Waiting for the mech's meshes...");
            return;
        }

        GUILayout.Label(bwd + ": hat on " + torso.name);

        Vector3 position = hat.localPosition;
        // The angles are read back only when something other than these sliders changed the
        // rotation. localEulerAngles come back in 0..360, so Normalize maps 270 to -90.
        if (hat.localRotation != Quaternion.Euler(euler))
        {
            euler = Normalize(hat.localEulerAngles);
        }
        // The hat is scaled uniformly, so the x component stands for all three axes.
        float scale = hat.localScale.x;

        position.x = Slider("X", position.x, -range, range);
        position.y = Slider("Y", position.y, -range, range);
        position.z = Slider("Z", position.z, -range, range);
        euler.x = Slider("Rot X", euler.x, -180f, 180f);
        euler.y = Slider("Rot Y", euler.y, -180f, 180f);
        euler.z = Slider("Rot Z", euler.z, -180f, 180f);
        // The lower bound keeps the scale above zero.
        scale = Slider("Size", scale, 0.0001f, range);

        var placement = new SantaHat.Placement(position, euler, scale);
        SantaHat.Apply(hat, placement);
        // This runs on every pass, so just viewing a mech once its default is placed adds that
        // mech to the table Save writes.
        placements[bwd] = placement;

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Reset"))
        {
            placements.Remove(bwd);
            OnMechLoaded(model, bwd);
        }
        if (GUILayout.Button("Show/hide"))
        {
            hat.gameObject.SetActive(!hat.gameObject.activeSelf);
        }
        GUILayout.EndHorizontal();

        if (GUILayout.Button("Save table (" + placements.Count + " mechs)"))
        {
            status = Save();
        }
        if (status != null)
        {
            GUILayout.Label(status);
        }
    }

    /// <summary>
    /// The default: on top of the torso's own meshes, unrotated, with the hat's height a share of the mech's.
    /// </summary>
    private bool TryPlaceDefault()
    {
        // These are the whole-mech bounds without the hat. No renderer, or a mesh with no height,
        // means the meshes aren't ready, so Gui tries again on the next pass.
        Bounds? whole = BoundsOf(model.transform, hat);
        if (!whole.HasValue || whole.Value.size.y <= 0f)
        {
            return false;
        }

        // GetComponentsInChildren skips inactive objects, so a hidden hat would have no bounds of
        // its own.
        hat.gameObject.SetActive(true);
        Bounds own = BoundsOf(hat, null) ?? new Bounds(Vector3.zero, Vector3.one);
        // Only the torso's own renderers are read, not its children's; the whole mech's bounds are
        // used when the torso has none.
        Bounds upper = BoundsOf(torso, hat, true) ?? whole.Value;
        Vector3 target = new Vector3(upper.center.x, upper.max.y, upper.center.z);
        float ownHeight = own.size.y > 0f ? own.size.y : 1f;
        // A mech 10 high and a hat 2 high give 10 * 0.12 / 2 = 0.6. A hat with no height counts as
        // 1.
        float size = whole.Value.size.y * HatHeightOfMech / ownHeight;
        // The torso's world scale on x, floored so the division below is never by zero.
        float lift = Mathf.Max(0.0001f, torso.lossyScale.x);

        hat.localPosition = torso.InverseTransformPoint(target);
        hat.localRotation = Quaternion.identity;
        hat.localScale = Vector3.one * size;
        // The mech's diagonal in torso units, but at least four hat sizes.
        range = Mathf.Max(whole.Value.size.magnitude / lift, size * 4f);
        euler = Vector3.zero;
        needsDefault = false;
        return true;
    }

    /// <summary>World-space bounds of the meshes under p_root, skipping the p_skip subtree.
    /// p_ownOnly reads only p_root's own renderers.</summary>
    private static Bounds? BoundsOf(Transform p_root, Transform p_skip, bool p_ownOnly = false)
    {
        Bounds? bounds = null;
        foreach (Renderer renderer in p_ownOnly ? p_root.GetComponents<Renderer>() : p_root.GetComponentsInChildren<Renderer>())
        {
            // IsChildOf is also true for p_skip itself, so the whole skipped subtree is left out.
            if (p_skip != null && renderer.transform.IsChildOf(p_skip))
            {
                continue;
            }
            if (renderer.bounds.size == Vector3.zero)
            {
                continue;   // an empty mesh
            }
            if (bounds == null)
            {
                bounds = renderer.bounds;
            }
            else
            {
                // Bounds is a struct, so Encapsulate on bounds.Value would change a copy; the
                // merged value is written back instead.
                Bounds merged = bounds.Value;
                merged.Encapsulate(renderer.bounds);
                bounds = merged;
            }
        }
        // Returns null when no renderer with a nonzero size was found.
        return bounds;
    }

    /// <summary>Wraps angles above 180 into the slider's -180..180 range.</summary>
    private static Vector3 Normalize(Vector3 p_euler)
    {
        return new Vector3(Wrap(p_euler.x), Wrap(p_euler.y), Wrap(p_euler.z));
    }

    private static float Wrap(float p_degrees)
    {
        return p_degrees > 180f ? p_degrees - 360f : p_degrees;
    }

    private static float Slider(string p_label, float p_value, float p_min, float p_max)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(p_label + " " + p_value.ToString("0.###"), GUILayout.Width(95f));
        p_value = GUILayout.HorizontalSlider(p_value, p_min, p_max);
        GUILayout.EndHorizontal();
        return p_value;
    }

    /// <summary>Writes the placements back to the table's source file.</summary>
    private string Save()
    {
        var keys = new List<string>(placements.Keys);
        // Ordinal order gives the same file for the same placements, whatever the machine's
        // culture.
        keys.Sort(StringComparer.Ordinal);

        var code = new StringBuilder();
        code.Append("using System.Collections.Generic;\nusing UnityEngine;\n\n");
        code.Append("// Written by the Mech Viewer's santa hat panel (Save table). Don't edit by hand.\n");
        code.Append("public static class SantaHatTable\n{\n");
        code.Append("    public static readonly Dictionary<string, SantaHat.Placement> Placements = new Dictionary<string, SantaHat.Placement>\n    {\n");
        foreach (string key in keys)
        {
            SantaHat.Placement p = placements[key];
            code.Append("        [\"" + key + "\"] = new SantaHat.Placement(new Vector3("
                + F(p.Position.x) + ", " + F(p.Position.y) + ", " + F(p.Position.z) + "), new Vector3("
                + F(p.Euler.x) + ", " + F(p.Euler.y) + ", " + F(p.Euler.z) + "), " + F(p.Scale) + "),\n");
        }
        code.Append("    };\n}\n");

        try
        {
            // Write errors come back as the status text instead of being thrown.
            File.WriteAllText(Path.Combine(Application.dataPath, TablePath), code.ToString());
            return "Saved " + keys.Count + " mechs to " + TablePath + ".";
        }
        catch (Exception e)
        {
            return "Save failed: " + e.Message;
        }
    }

    private static string F(float p_value)
    {
        // The invariant culture keeps '.' as the decimal mark so the output compiles. Up to five
        // decimals are kept, so 0.123456 becomes 0.12346f and 2 becomes 2f.
        return p_value.ToString("0.#####", CultureInfo.InvariantCulture) + "f";
    }
}
