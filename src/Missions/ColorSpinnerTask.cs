/*
 * Cycles an object's colour through a list of palette entries, blending from each entry into the
 * next and wrapping back to the first. It draws on its own copy of the UnlitColor material.
 */
using UnityEngine;

public class ColorSpinnerTask : MonoBehaviour
{

    public int[] colorIndices;

    public float period;

    public Color color = Color.white;
    float min = 1.0f/256.0f;

    float t = 0.0f;

    private Material mat;
    public Color[] pal;

    private float updateRate;
    private float updateDelta;

    private Material prefabMat;

    private int index = 0;
    private Color oldColor;
    private Color newColor;

    private Renderer renderer;

    private void Start()
    {
        prefabMat = Resources.Load<Material>("UnlitColor");
        mat = Instantiate(prefabMat);
        renderer = gameObject.GetComponent<Renderer>();

        // updateDelta works out to colorIndices.Length / period, so each blend lasts period /
        // Length seconds: 4 entries over a 2 s period give 0.5 s each. Start needs at least two
        // entries.
        updateRate = 1.0f / colorIndices.Length * period;
        updateDelta = 1.0f / updateRate;

        oldColor = pal[colorIndices[index]];
        newColor = pal[colorIndices[index + 1]];
    }

    void Update()
    {

        t += Time.deltaTime * updateDelta;

        color = Color.Lerp(oldColor, newColor, t);
        mat.color = color;
        mat.SetColor("_Color", color);
        if (mat.HasProperty("_UnlitColor"))
        {
            mat.SetColor("_UnlitColor", color);
        }

        // set our game object's material to the mat
        renderer.material = mat;

        if(t >= 1) {
            t = 0;
            index++;
            oldColor = color;
            if (index == colorIndices.Length)
            {
                index = 0;
            }
            // The last entry blends back into the first, so the list loops.
            if (index + 1 == colorIndices.Length)
            {
                newColor = pal[colorIndices[0]];
            }
            else
            {
                newColor = pal[colorIndices[index + 1]];
            }
        }
    }
}
