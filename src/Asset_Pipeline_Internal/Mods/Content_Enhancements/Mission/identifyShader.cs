using UnityEngine;

public class identifyShader : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Reading .material gives this renderer its own material instance.
        Debug.Log(gameObject.GetComponent<MeshRenderer>().material.shader.name);
    }
}
