using UnityEditor;
using UnityEngine;

public sealed partial class SantaHatAuthoring
{
    /// <summary>
    /// A new mech in the viewer: the hat goes on its torso, at the table's placement for the mech or,
    /// without one, at the default once the meshes have bounds. Without the hat prefab (outside the
    /// editor) the panel says so.
    /// </summary>
    public void OnMechLoaded(GameObject p_model, string p_bwd)
    {
        model = p_model;
        bwd = p_bwd;
        status = null;
        if (!prefabLoaded)
        {
            prefab = AssetDatabase.LoadAssetAtPath<GameObject>(PrefabPath);
            prefabLoaded = true;
        }
        if (prefab == null || p_model == null)
        {
            hat = null;
            return;
        }
        torso = SantaHat.FindTorso(p_model, p_bwd);
        needsDefault = !placements.TryGetValue(p_bwd, out SantaHat.Placement placement);
        hat = SantaHat.Attach(prefab, torso, needsDefault ? new SantaHat.Placement(Vector3.zero, Vector3.zero, 1f) : placement);
        if (needsDefault)
        {
            hat.gameObject.SetActive(false);
        }
        euler = hat.localEulerAngles;
    }
}
