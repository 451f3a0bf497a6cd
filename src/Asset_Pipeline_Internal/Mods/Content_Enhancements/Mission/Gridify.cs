/*
 * Builds a 50×50 grid of ground plane copies under this transform when it starts. All copies share
 * one material, textured from face slot 8 of the first texture container and tiled 20×20.
 */
using UnityEngine;

public class Gridify : MonoBehaviour
{
    public GameObject groundPlane;

    public Material mat;

    // Start is called before the first frame update
    void Start()
    {
        SceneLoad sl = GameObject.FindGameObjectWithTag("SceneManager").GetComponent<SceneLoad>();

        // Instantiating first means the settings below change a copy, not the assigned material
        // asset.
        mat = Instantiate(mat);
        Texture2D tex = sl.textures[0][MWImporter.BWD.BWDTextureContainer.FaceSlot(8)].Frames[0].TextureReference.texture; // 8 - TextureID
        mat.mainTexture = tex;
        mat.mainTextureScale = new Vector2(20, 20);
        for (int i = 0; i < 50; i++)
        {
            for (int e = 0; e < 50; e++)
            {
                GameObject plane = Instantiate(groundPlane, transform);
                plane.layer = gameObject.layer;
                // The planes are spaced 1000 units apart. For example, i=0, e=0 gives an offset of
                // (-25000, 0, -25000), and i=49 gives 24000 on that axis.
                plane.transform.position = transform.position + new Vector3(-25000 + 1000 * i, 0, -25000 + 1000 * e);
                MeshRenderer renderer = plane.GetComponent<MeshRenderer>();
                mat.SetTexture("_BumpMap", sl.textures[0][MWImporter.BWD.BWDTextureContainer.FaceSlot(8)].Frames[0].TextureReference.normal);
                mat.EnableKeyword("_NORMALMAP");
                renderer.material = mat;
            }
        }
    }
}
