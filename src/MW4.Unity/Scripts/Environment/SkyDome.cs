using UnityEngine;

/// <summary>
/// The sky of a world with a sky dome object: a cube map composed from the dome's clear colour above
/// and the ground colour below the eye's horizon, as HDRP's sky draws it. Only worlds with a dome get one.
/// </summary>
public sealed class SkyDome
{
    public Color Clear = Color.black;
    public Color Ground = Color.black;
    public bool Infrared;

    public Cubemap Current { get; private set; }

    private readonly Cubemap day;
    private readonly Cubemap infrared;
    private readonly SkyGroundSettings skyGround;

    private SkyDome(int p_size, SkyGroundSettings p_skyGround)
    {
        day = new Cubemap(p_size, TextureFormat.RGBA32, false);
        infrared = new Cubemap(p_size, TextureFormat.RGBA32, false);
        skyGround = p_skyGround;
        Current = day;
    }

    /// <summary>A dome for the world, or null when the world has none.</summary>
    public static SkyDome Create(SceneModel p_world, SceneLoad p_textures, SkyGroundSettings p_skyGround, int p_size)
    {
        if (p_world == null || (p_world.SkyDome == null && p_world.SkyDomeMesh == null))
        {
            return null;
        }
        return new SkyDome(Mathf.Max(p_size, 8), p_skyGround);
    }

    /// <summary>Composes both cube maps for an eye height, and shows the one the view wants.</summary>
    public void ComposeBoth(float p_eyeHeight)
    {
        Compose(day, false, p_eyeHeight);
        Compose(infrared, true, p_eyeHeight);
        Current = Infrared ? infrared : day;
    }

    public void Update(float p_eyeHeight)
    {
        Compose(Infrared ? infrared : day, Infrared, p_eyeHeight);
        Current = Infrared ? infrared : day;
    }

    /// <summary>The brightness of the upper half of the sky, 0 to 1.</summary>
    public float UpperLux(float p_eyeHeight, bool p_infrared)
    {
        Color sky = p_infrared ? SkyGroundSettings.InfraredRamp(Clear, true) : Clear;
        return sky.grayscale;
    }

    private void Compose(Cubemap p_map, bool p_infrared, float p_eyeHeight)
    {
        Color clear = p_infrared ? SkyGroundSettings.InfraredRamp(Clear, true) : Clear;
        Color ground = p_infrared ? SkyGroundSettings.InfraredRamp(Ground, false) : Ground;
        int size = p_map.width;
        Color[] up = Fill(size, clear);
        Color[] down = Fill(size, ground);
        Color[] side = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            Color row = y >= size / 2 ? clear : ground;
            for (int x = 0; x < size; x++)
            {
                side[y * size + x] = row;
            }
        }
        p_map.SetPixels(up, CubemapFace.PositiveY);
        p_map.SetPixels(down, CubemapFace.NegativeY);
        foreach (CubemapFace face in new[] { CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveZ, CubemapFace.NegativeZ })
        {
            p_map.SetPixels(side, face);
        }
        p_map.Apply();
    }

    private static Color[] Fill(int p_size, Color p_color)
    {
        Color[] pixels = new Color[p_size * p_size];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = p_color;
        }
        return pixels;
    }

    public void Release()
    {
        Object.Destroy(day);
        Object.Destroy(infrared);
    }
}
