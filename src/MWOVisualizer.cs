using MWImporter;

using UnityEngine;

public class MWOVisualizer : MonoBehaviour
{
    void Awake()
    {
        // Opened in Awake so that other components can already list and load from the archive in
        // their Start.
        MWArchive.Instance.Open(GameFiles.Prj);
    }

    // Update is called once per frame
    void Update()
    {

    }
}
