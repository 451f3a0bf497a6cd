using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Keeps the shadow and reflection of a renderer hidden from view, through child renderers that
/// copy its mesh and materials.
/// </summary>
public sealed class ViewHiddenTwin : MonoBehaviour
{
    // Optional layer for the reflected copy. Negative when the project does
    // not define the layer, in which case the reflected copy is not created.
    public static int HiddenLayer =>
        LayerMask.NameToLayer("OwnMechHidden");

    private MeshRenderer shadow;
    private MeshRenderer reflected;

    // Turns the twins on when a renderer is hidden and off when it is shown,
    // creating them the first time a renderer asks to be hidden. The mesh is
    // taken from the filter unless one is passed.
    public static void Show(MeshRenderer source, bool show, Mesh p_mesh = null)
    {
        if (source == null)
        {
            return;
        }
        var twin = source.GetComponent<ViewHiddenTwin>();
        if (show)
        {
            if (twin != null)
            {
                twin.SetShown(false);
            }
            return;
        }
        if (twin == null)
        {
            twin = source.gameObject.AddComponent<ViewHiddenTwin>();
        }
        // Creation hangs on the shadow twin alone, so a mesh passed later is ignored, and a layer
        // missing now means no reflected twin ever.
        if (twin.shadow == null)
        {
            var mesh = p_mesh != null
                ? p_mesh
                : source.GetComponent<MeshFilter>()?.sharedMesh;
            // Same layer as the source but shadows only, so the hidden renderer still casts its
            // shadow.
            twin.shadow = Make(
                source, mesh, source.gameObject.layer,
                ShadowCastingMode.ShadowsOnly,
                "View-hidden shadow");
            int layer = HiddenLayer;
            if (layer >= 0)
            {
                twin.reflected = Make(
                    source, mesh, layer, ShadowCastingMode.Off,
                    "View-hidden reflection");
            }
        }
        twin.SetShown(true);
    }

    private void SetShown(bool on)
    {
        if (shadow != null) shadow.enabled = on;
        if (reflected != null) reflected.enabled = on;
    }

    private static MeshRenderer Make(
        MeshRenderer source, Mesh mesh, int layer,
        ShadowCastingMode mode, string name)
    {
        var go = new GameObject(name) { layer = layer };
        // Identity local pose, so the twin follows the source exactly.
        go.transform.SetParent(source.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = source.sharedMaterials;
        r.shadowCastingMode = mode;
        return r;
    }
}
