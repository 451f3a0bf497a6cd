/*
 * Loads one MEK file through the shared archive instance when the component starts.
 */
using UnityEngine;
using MWImporter;
using MWImporter.BWD;

public class TestMEK : MonoBehaviour
{
    MWArchive arch;

    void Start()
    {
        arch = MWArchive.Instance;

        arch.Load<MWMEKFile>("MEK/TBR00STD.MEK");
    }
}
