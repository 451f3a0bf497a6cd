/*
 * MeshPreview steps through the files listed in the archive's POLY directory. Each time the
 * selection changes, it replaces the preview object with a fresh instance of the prefab named
 * after the chosen file. The label shows the current name and index every frame.
 */
using MWImporter;
using System.IO;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class MeshPreview : MonoBehaviour
{
    [SerializeField]
    private TextMesh text;
    [SerializeField]
    private GameObject meshPrefab;
    private string[] meshFileList;
    private GameObject go;
    private int index;

    void Start()
    {
        meshFileList = MWArchive.Instance.ListDirectory("POLY");
        go = Instantiate(meshPrefab, transform.position, Quaternion.identity);
        go.name = meshFileList[0];
    }
    private float distance = 10f;

    // Update is called once per frame
    void Update()
    {
        bool needUpdate = false;
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            index++;
            needUpdate = true;
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            index--;
            needUpdate = true;
        }
        else if (Input.GetKeyDown(KeyCode.PageUp))
        {
            index += 20;
            needUpdate = true;
        }
        else if (Input.GetKeyDown(KeyCode.PageDown))
        {
            index -= 20;
            needUpdate = true;
        }
        // This is a separate chain, so Home or End is still checked on a frame when an arrow key
        // was also pressed, and it overrides the arrow's step.
        if (Input.GetKeyDown(KeyCode.Home))
        {
            index = 0;
            needUpdate = true;
        }
        else if (Input.GetKeyDown(KeyCode.End))
        {
            // End jumps to the middle of the list: 100 files give index 50.
            index = Mathf.RoundToInt(meshFileList.Length * 0.5f);
            needUpdate = true;
        }
        // Going below zero lands on the last file, and going past the end lands on 0, not on a
        // remainder. With 100 files, PageUp from 95 gives 115, which becomes 0.
        if (index < 0)
        {
            index = meshFileList.Length - 1;
            needUpdate = true;
        }
        if (index >= meshFileList.Length)
        {
            index = 0;
            needUpdate = true;
        }

        text.text = "Mesh File: " + meshFileList[index];
        text.text += "\n Index: " + index;
        if (needUpdate)
        {
            // The old instance is destroyed before the new one is made, so only one preview exists
            // at a time.
            Destroy(go);
            go = Instantiate(meshPrefab, transform.position, Quaternion.identity);
            go.name = meshFileList[index];
        }
    }
}
