/*
 * Renders a sky cube map on the GPU from two tiled textures, a sky dome and a ground plane, taken
 * from the scene's loaded texture set. Tiling, scroll rate and fog come from the SKYGND.PAR line
 * whose mission matches a prefix. Create checks compute-shader support. The constructor then reads
 * the parameters, picks the textures, derives the background and fog colours and allocates two
 * render targets. Each Update advances the sky scroll from SimClock.RenderTicks and runs the
 * Compose kernel, which writes six slices of a random-write array that are copied face by face
 * into the cube returned by Current.
 */
using System;
using MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class PvrSky
{
    const int SkyTexture = 140;
    const int GroundTexture = 8;
    /// <summary>
    /// Each extent is divided by the file's tile count to give the world distance of one texture
    /// repeat; the defaults give 64e6 / 12 ≈ 5.33e6 for the sky and 16e6 / 50 = 320,000 for the
    /// ground.
    /// </summary>
    const float SkyExtent = 64e6f;
    const float GroundExtent = 16e6f;
    const float FramesPerSecond = 30f;

    readonly ComputeShader shader;
    readonly int kernel;

    readonly Texture2D skyTexture;
    readonly Texture2D groundTexture;
    readonly float skyPeriod;
    readonly float groundPeriod;
    readonly float scrollSpeed;

    RenderTexture target;
    RenderTexture faces;

    float scroll;
    float lastClock;

    public RenderTexture Current
    {
        get { return target; }
    }

    /// <summary>
    /// Read on every Compose, so a change shows on the next Update; it starts equal to
    /// FileFogDensity.
    /// </summary>
    public float FogDensity { get; set; }

    /// <summary>What .par says before anything adjusts it.</summary>
    public float FileFogDensity
    {
        get;
    }

    public Color Background { get; private set; }
    public Color FogColor { get; private set; }

    public float UpperLux { get; private set; }

    /// <summary>
    /// Returns null when compute shaders are unavailable, the shader resource or its Compose kernel
    /// is missing, or the kernel is unsupported, so callers need a path for null.
    /// </summary>
    public static PvrSky Create(SceneModel.WorldSettings p_settings, SceneLoad p_textures, string p_prefix, int p_size)
    {
        if (!SystemInfo.supportsComputeShaders) return null;
        ComputeShader l_shader = Resources.Load<ComputeShader>("Shaders/PvrSky");

        if (l_shader == null || !l_shader.HasKernel("Compose")) return null;

        int l_kernel = l_shader.FindKernel("Compose");
        if (!l_shader.IsSupported(l_kernel)) return null;

        return new PvrSky(l_shader, p_settings, p_textures, p_prefix, p_size);
    }

    PvrSky(ComputeShader p_shader, SceneModel.WorldSettings p_settings, SceneLoad p_textures, string p_prefix, int p_size)
    {
        shader = p_shader;
        kernel = shader.FindKernel("Compose");

        float l_tileSky;
        float l_tileGround;
        float l_animRate;

        Load(p_prefix, out l_tileSky, out l_tileGround, out l_animRate, out float l_fog);

        FogDensity = FileFogDensity = l_fog;

        Texture2D l_sky = Slot(p_textures, SkyTexture);
        Texture2D l_ground = Slot(p_textures, GroundTexture);

        // A texture is drawn only when its tile count exceeds 1; otherwise the field stays null,
        // Compose binds black instead and the period of 0 makes Repeats return zero.
        if (l_sky != null && l_tileSky > 1f)
        {
            skyTexture = l_sky;
        }

        if (l_ground != null && l_tileGround > 1f)
        {
            groundTexture = l_ground;
        }

        skyPeriod = skyTexture != null ? SkyExtent / l_tileSky : 0f;
        groundPeriod = groundTexture != null ? GroundExtent / l_tileGround : 0f;

        // With the defaults this is 12 × 0.0001 = 0.0012 repeats per tick before Update's scaling.
        scrollSpeed = l_tileSky * l_animRate;

        lastClock = SimClock.RenderTicks;

        // Grey from the world ambient when the world has a light, otherwise black.
        Color l_light = Color.white * (p_settings.HasLight ? p_settings.Ambient * 3f / 256f : 0f);
        Color l_domeColor = Average(l_sky);
        Color l_floorColor = Average(l_ground);

        // A negative tile_ground with a ground texture uses the ground average alone. With no
        // ground drawn, a drawn sky gives its average as background and fog halfway to the light,
        // and no sky gives the light. With ground drawn, a disabled or single-tile sky averages
        // ground and light; otherwise ground, light and sky are averaged in equal thirds.
        if (l_tileGround < 0f && l_ground != null)
        {
            Background = FogColor = l_floorColor;
        }
        else if (groundTexture == null)
        {
            if (skyTexture != null && l_tileSky != 1f)
            {
                Background = l_domeColor;
                FogColor = (l_light + l_domeColor) * 0.5f;
            }
            else
            {
                Background = FogColor = l_light;
            }
        }
        else if (!p_settings.DrawSky || l_tileSky == 1f)
        {
            Background = FogColor = (l_floorColor + l_light) * 0.5f;
        }
        else
        {
            Background = FogColor = (l_floorColor + l_light + l_domeColor) / 3f;
        }

        // Sums and a bright ambient can exceed 1, so each channel is clamped to [0, 1] and alpha
        // set to 1.
        Background = Clamp(Background);
        FogColor = Clamp(FogColor);

        Color l_domeSource = skyTexture != null ? l_domeColor : Background;

        // π times the Rec. 709 luminance of the linear dome colour, or of the background when no
        // sky is drawn.
        UpperLux = Mathf.PI * (0.2126f * l_domeSource.linear.r + 0.7152f * l_domeSource.linear.g + 0.0722f * l_domeSource.linear.b);

        target = CreateTarget(p_size, "PowerVR Sky", TextureDimension.Cube, false);
        faces = CreateTarget(p_size, "PowerVR Sky Faces", TextureDimension.Tex2DArray, true);
    }

    static Color Clamp(Color p_color)
    {
        return new Color(Mathf.Clamp01(p_color.r), Mathf.Clamp01(p_color.g), Mathf.Clamp01(p_color.b), 1f);
    }

    /// <summary>
    /// Each line is read as space- or tab-separated key=value tokens starting from the defaults, so
    /// omitted keys keep them, and unknown keys or tokens without '=' are ignored. The first line
    /// whose mission's first four characters equal p_prefix's first four, ignoring case, supplies
    /// all four values and ends the search. With no match, no file or a prefix under four
    /// characters, the defaults stand.
    /// </summary>
    static void Load(string p_prefix, out float p_tileSky, out float p_tileGround, out float p_animRate, out float p_fog)
    {
        // Defaults for an absent .par.
        p_tileSky = 12f;
        p_tileGround = 50f;
        p_animRate = 0.0001f;
        p_fog = 0f;

        string[] l_lines = AssetSource.World.ReadLines("SKYGND.PAR");

        if (l_lines == null)
        {
            return;
        }

        foreach (string l_line in l_lines)
        {
            string l_mission = null;
            float l_tileSky = p_tileSky, l_tileGround = p_tileGround, l_animRate = p_animRate, l_fog = p_fog;

            foreach (string l_token in l_line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int l_equals = l_token.IndexOf('=');

                if (l_equals < 0)
                {
                    continue;
                }

                string l_key = l_token.Substring(0, l_equals);
                string l_value = l_token.Substring(l_equals + 1);
                // A value that fails to parse yields 0, so tile_sky=x on a matching line turns sky
                // drawing off.
                float.TryParse(l_value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float l_number);

                switch (l_key)
                {
                    case "mission":
                        l_mission = l_value.Length > 4 ? l_value.Substring(0, 4) : l_value;
                        break;
                    case "tile_sky":
                        l_tileSky = l_number;
                        break;
                    case "tile_ground":
                        l_tileGround = l_number;
                        break;
                    case "anim_rate":
                        l_animRate = l_number;
                        break;
                    case "fog":
                        l_fog = l_number;
                        break;
                }
            }

            if (l_mission != null && !string.IsNullOrEmpty(p_prefix) && p_prefix.Length >= 4 && string.Compare(p_prefix, 0, l_mission, 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
            {
                p_tileSky = l_tileSky;
                p_tileGround = l_tileGround;
                p_animRate = l_animRate;
                p_fog = l_fog;
                break;
            }
        }
    }

    /// <summary>
    /// Returns frame 0 of the first texture found under FaceSlot(p_index), in container order,
    /// whose Unity texture is non-null. Later frames are ignored, and the result is null when no
    /// container has one.
    /// </summary>
    internal static Texture2D Slot(SceneLoad p_textures, int p_index)
    {
        if (p_textures == null || p_textures.textures == null) return null;

        foreach (BWDTextureContainer l_container in p_textures.textures)
        {
            if (l_container.Textures != null &&
                l_container.Textures.TryGetValue(BWDTextureContainer.FaceSlot(p_index), out BWDTextureID l_texture) &&
                l_texture.Frames != null && l_texture.Frames.Count > 0)
            {
                Texture2D l_result = l_texture.Frames[0].TextureReference.texture;

                if (l_result != null)
                {
                    return l_result;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Approximates the mean colour by blitting into a 16 × 16 linear half-float temporary, reading
    /// the 256 pixels back and dividing their sum by 256. It then converts to gamma space with
    /// alpha 1. The previously active target is restored, and null gives black.
    /// </summary>
    internal static Color Average(Texture2D p_texture)
    {
        if (p_texture == null) return Color.black;

        RenderTexture l_temporary = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        Graphics.Blit(p_texture, l_temporary);

        RenderTexture l_previous = RenderTexture.active;
        RenderTexture.active = l_temporary;
        Texture2D l_readback = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true);

        l_readback.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false);
        RenderTexture.active = l_previous;
        RenderTexture.ReleaseTemporary(l_temporary);

        Color l_total = Color.black;

        foreach (Color l_pixel in l_readback.GetPixels())
        {
            l_total += l_pixel;
        }

        UnityEngine.Object.Destroy(l_readback);
        l_total /= 256f;

        return new Color(l_total.r, l_total.g, l_total.b, 1f).gamma;
    }

    internal static RenderTexture CreateTarget(int p_size, string p_name, TextureDimension p_dimension, bool p_write)
    {
        RenderTexture l_texture = new RenderTexture(p_size, p_size, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
        {
            name = p_name,
            dimension = p_dimension,
            volumeDepth = p_dimension == TextureDimension.Tex2DArray ? 6 : 1,
            enableRandomWrite = p_write,
            useMipMap = false,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        l_texture.Create();
        return l_texture;
    }

    public void Update(Vector3 p_eye)
    {
        if (target == null) return;

        float l_clock = SimClock.RenderTicks;
        float l_elapsed = Mathf.Max(l_clock - lastClock, 0f);

        lastClock = l_clock;

        // With speed 0.0012 and one elapsed tick the step is 0.0012 × 30 / 181 ≈ 0.0002 repeats;
        // the floor then drops whole repeats so scroll stays in [0, 1).
        scroll += scrollSpeed * l_elapsed * FramesPerSecond / 181f;
        scroll -= Mathf.Floor(scroll);

        Compose(p_eye);
    }

    /// <summary>
    /// Fractional eye position within one repeat on x and z, in double because coordinates reach
    /// millions. For example, x = 800,000 with period 320,000 gives 2.5, so 0.5. A non-positive
    /// period, meaning no texture, gives zero.
    /// </summary>
    static Vector2 Repeats(Vector3 p_eye, float p_period)
    {
        if (p_period <= 0f) return Vector2.zero;

        double l_x = (double)p_eye.x / p_period;
        double l_z = (double)p_eye.z / p_period;
        return new Vector2((float)(l_x - System.Math.Floor(l_x)), (float)(l_z - System.Math.Floor(l_z)));
    }

    void Compose(Vector3 p_eye)
    {
        shader.SetTexture(kernel, "_Result", faces);
        shader.SetInt("_Size", target.width);
        shader.SetFloat("_EyeY", p_eye.y);

        Vector2 l_sky = Repeats(p_eye, skyPeriod) + new Vector2(scroll, scroll);

        shader.SetVector("_SkyEye", l_sky);
        shader.SetVector("_GroundEye", Repeats(p_eye, groundPeriod));
        shader.SetFloat("_SkyPeriod", skyPeriod);
        shader.SetFloat("_GroundPeriod", groundPeriod);
        shader.SetFloat("_FogDensity", FogDensity);
        shader.SetVector("_FogColor", new Vector3(FogColor.r, FogColor.g, FogColor.b));
        shader.SetVector("_Background", new Vector3(Background.r, Background.g, Background.b));
        shader.SetTexture(kernel, "_SkyTex", skyTexture != null ? skyTexture : Texture2D.blackTexture);
        shader.SetTexture(kernel, "_GroundTex", groundTexture != null ? groundTexture : Texture2D.blackTexture);

        if (skyTexture != null)
        {
            skyTexture.wrapMode = TextureWrapMode.Repeat;
        }

        if (groundTexture != null)
        {
            groundTexture.wrapMode = TextureWrapMode.Repeat;
        }

        // Rounds up so a size not divisible by 8 is covered, e.g. 100 gives 13 groups per axis; z
        // = 6, one layer per cube face.
        int l_groups = (target.width + 7) / 8;
        shader.Dispatch(kernel, l_groups, l_groups, 6);

        for (int l_face = 0; l_face < 6; ++l_face)
        {
            Graphics.CopyTexture(faces, l_face, 0, target, l_face, 0);
        }
    }

    /// <summary>
    /// After this Current returns null and Update returns at once.
    /// </summary>
    public void Release()
    {
        if (target != null) target.Release();
        if (faces != null) faces.Release();

        UnityEngine.Object.Destroy(target);
        UnityEngine.Object.Destroy(faces);
        target = faces = null;
    }
}
