using UnityEngine;


/// <summary>
/// Animates an imported, never-converted legacy model on its own: it rides the
/// import root's MechLoad, so the model's transforms are whatever the exporter
/// wrote.
/// </summary>
[RequireComponent(typeof(MechLoad))]
public sealed class LegacyMechAnimation : MonoBehaviour
{
    private MechModel model;

    public MotionPlayer Player => model != null ? model.Player : null;

    private void Start()
    {
        if (MWImporter.MWArchive.Instance.Prj == null) MWImporter.MWArchive.Instance.Open(GameFiles.Prj);
        var prj = MWImporter.MWArchive.Instance.Prj;

        // Every part below the root is mapped by its object id; the root itself
        // is object 0.
        string bwdPath = null;
        var objects = new System.Collections.Generic.Dictionary<int, Transform> { { 0, transform } };
        foreach (var part in GetComponentsInChildren<ObjectParams>(true))
        {
            // The root is skipped so object 0 always stays the root, even if the root carries its
            // own ObjectParams.
            if (part.transform == transform) continue;
            if (string.IsNullOrEmpty(bwdPath)) bwdPath = part.bwdFile;
            // The first part found with an id keeps it; later duplicates are ignored.
            if (!objects.ContainsKey(part.objID)) objects[part.objID] = part.transform;
        }

        // Without a part naming it, the root's MechLoad names the BWD.
        if (string.IsNullOrEmpty(bwdPath)) bwdPath = GetComponent<MechLoad>().bwdFile;
        // Backslashes become slashes so GetFileName drops the directory on every platform:
        // "a\b\MECH.BWD" gives "MECH.BWD".
        string bwd = System.IO.Path.GetFileName(bwdPath.Replace('\\', '/'));
        int record = MechModel.FindBwd(prj, bwd);
        // On a failed lookup model stays null, so Player returns null.
        if (record < 0)
        {
            Debug.LogError("LegacyMechAnimation: no BWD " + bwd);
            return;
        }

        model = MechModel.AnimateExisting(gameObject, prj, record, id =>
            objects.TryGetValue(id, out Transform found) ? found : null);
    }
}
