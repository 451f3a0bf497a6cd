/*
 * Each frame, reads the colour table chosen by palID from the scene's palette container and paints
 * a 1×96 vertical gradient texture from its top entries. It then sets the scene ambient colours
 * and the light colour from other entries, and assigns the gradient to the sky material. The
 * gradient texture is created once, reused every frame and released in OnDestroy.
 */
using UnityEngine;
using MWImporter;
using MWImporter.BWD;

public class SkyboxGenerator : MonoBehaviour
{
    public int size = 256;
    private const int TEXTURE_SIZE = 32;
    public int startIndex = 96;

    public int aboveIndex = 96;
    public int belowIndex = 96;

    public int numGrads = 32;

    public Color horizonColor;
    public Color topColor;

    public Cubemap c;

    public Texture2D tex;

    public Material sky;

    public Light light;

    public BWDPalg.PaletteID palID = BWDPalg.PaletteID.NIGHT_STANDARD;

    public float whiteness = 0.25f;
    public float ambientBrightness = 0.5f;

    public float _HDRMultiplier = 1f;

    private Texture2D ownTex;

    private void OnDestroy()
    {
        if (ownTex != null) Destroy(ownTex);
    }

    private void Update()
    {
        int x = 0;


        SceneLoad sceneLoad = GameObject.FindGameObjectWithTag("SceneManager").GetComponent<SceneLoad>();
        BWDPalg palg = MissionData.bwdContainer[sceneLoad.bwdFile.ToUpper() + "PAL1.BWD"].palg;
        MWColFile col = palg[palID];
        MissionData.palette = palg[palID].FullName;

        if (ownTex == null) ownTex = new Texture2D(1, TEXTURE_SIZE * 3);
        tex = ownTex;
        Texture2D tempTex = new Texture2D(1, size);
        Texture2D texBlend = new Texture2D(1, size);

        Color c;

        int t = 0;

        c = new Color(1, 0, 1, 1);
        // Rows 0–47 take entry 239, rows 48–62 step down from 238 to 224 as t counts 0 to 14, and
        // rows 63–95 take entry 224, so t ends at 15.
        for (x = 0; x < TEXTURE_SIZE * 3; x++)
        {
            if(x < TEXTURE_SIZE * 1.5f)
            {
                c = col.colors[239] * _HDRMultiplier;
            }else if(x < TEXTURE_SIZE * 1.5f + 15)
            {
                c = col.colors[238 - t] * _HDRMultiplier;
                t++;
            }else
            {
                c = col.colors[224] * _HDRMultiplier;
            }
            tex.SetPixel(0, x, c);
        }

        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();

        RenderSettings.ambientEquatorColor = Color.Lerp(col.colors[belowIndex], Color.white, ambientBrightness);
        // With the defaults startIndex 96 and numGrads 32, this reads entry 113.
        RenderSettings.ambientSkyColor = Color.Lerp(Color.Lerp(col.colors[belowIndex], col.colors[startIndex + numGrads - 15] * _HDRMultiplier, 0.5f), Color.white, ambientBrightness);
        // t is 15 here after the loop, so the ground colour mixes a quarter of palette entry 15
        // over black before lightening.
        RenderSettings.ambientGroundColor = Color.Lerp(Color.Lerp(Color.black, col.colors[t], 0.25f), Color.white, ambientBrightness);
        light.color = Color.Lerp(Color.Lerp(RenderSettings.ambientEquatorColor, RenderSettings.ambientSkyColor, 0.5f), Color.white, whiteness);

        Destroy(tempTex);
        Destroy(texBlend);

        sky.SetTexture("_MainTex", tex);
    }
}
