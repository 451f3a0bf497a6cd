using UnityEngine;

/// <summary>
/// The sky and ground horizon, drawn per pixel by a compute shader into a cube map: each view
/// direction is sampled against a tiled, scrolling sky texture and a ground texture.
/// </summary>
public sealed class MatroxSky
{
    private const int SkyTexture = 140;
    private const int GroundTexture = 8;
    private const float FramesPerSecond = 30f;

    private readonly ComputeShader shader;
    private readonly int kernel;
    private readonly Texture2D skyTexture;
    private readonly Texture2D groundTexture;
    private readonly float tileSky, tileGround, scrollSpeed;
    private readonly Color background;
    private RenderTexture target;
    private RenderTexture faces;
    private float scroll;
    private float lastClock;

    /// <summary>The cube map the sky is drawn into.</summary>
    public RenderTexture Current => target;

    /// <summary>Pi times the luma of the sky's average colour, or of the background where there is
    /// no sky texture.</summary>
    public float UpperLux { get; }

    /// <summary>Whether this edition's sky is drawn here.</summary>
    public static bool For(GameEdition edition) => edition == GameEdition.MatroxMystique
        || edition == GameEdition.AtiRage || edition == GameEdition.ThreeDfx;

    /// <summary>Null where compute is unsupported or the shader or its kernel is missing.</summary>
    public static MatroxSky Create(SceneLoad textures, string prefix, int size)
    {
        if (!SystemInfo.supportsComputeShaders) return null;
        var compute = Resources.Load<ComputeShader>("Shaders/MatroxSky");
        // HasKernel is checked first so FindKernel is only asked for a kernel that exists; any
        // failure here gives null rather than a sky that cannot draw.
        if (compute == null || !compute.HasKernel("Compose") || !compute.IsSupported(compute.FindKernel("Compose")))
            return null;
        return new MatroxSky(compute, textures, prefix, size);
    }

    private MatroxSky(ComputeShader computeShader, SceneLoad textures, string prefix, int size)
    {
        shader = computeShader;
        kernel = shader.FindKernel("Compose");
        bool glide = AssetSource.World.Edition == GameEdition.ThreeDfx;
        Load(prefix, glide, out tileSky, out tileGround, out float animRate);
        skyTexture = PvrSky.Slot(textures, SkyTexture);
        groundTexture = PvrSky.Slot(textures, GroundTexture);
        // The scroll rate follows the sky tiling; the defaults give 12 × 0.0001 = 0.0012.
        scrollSpeed = tileSky * animRate;

        // Starting the clock here keeps the first Update from adding every tick that passed before
        // construction.
        lastClock = SimClock.RenderTicks;

        // The background is the ground texture's average colour, black without one or for Glide.
        var sky = PvrSky.Average(skyTexture);
        // The `|` binds tighter than `?:`, so either a missing ground texture or Glide gives
        // black, and Average is only called when a ground texture exists.
        background = groundTexture == null | glide ? Color.black : PvrSky.Average(groundTexture);
        var bright = skyTexture != null ? sky : background;
        // Rec. 709 luma weights on the linear colour; linear white gives luma 1 and an UpperLux of
        // about 3.1416.
        UpperLux = Mathf.PI * (0.2126f * bright.linear.r + 0.7152f * bright.linear.g + 0.0722f * bright.linear.b);

        // The cube the skybox materials sample, and the six-face surface the kernel writes it
        // through.
        target = PvrSky.CreateTarget(size, "Matrox Sky", UnityEngine.Rendering.TextureDimension.Cube, false);
        faces = PvrSky.CreateTarget(size, "Matrox Sky Faces", UnityEngine.Rendering.TextureDimension.Tex2DArray, true);
    }

    /// <summary>The tiling and animation parameters: defaults, overridden by the sky parameter file,
    /// with the Glide constants used where no line of it names this mission.</summary>
    private static void Load(string prefix, bool glide, out float tileSky, out float tileGround, out float animRate)
    {
        tileSky = 12f;
        tileGround = 50f;
        animRate = 0.0001f;

        var lines = AssetSource.World.ReadLines("SKYGND.PAR");
        if (lines == null) return;

        foreach (var line in lines)
        {
            string mission = null;
            // Each line starts from the defaults, so a field the line leaves out keeps its default
            // value.
            float lineSky = tileSky, lineGround = tileGround, lineRate = animRate;

            // Whitespace-separated key=value fields.
            foreach (var field in line.Split(new[] { ' ', '\t' },
                System.StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = field.IndexOf('=');
                if (eq < 0) continue;
                string key = field.Substring(0, eq), value = field.Substring(eq + 1);
                // A value that fails to parse leaves number at 0, so a malformed field sets that
                // parameter to 0.
                float.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float number);

                switch (key)
                {
                    // Only the first four characters are kept, matching the four compared against
                    // the prefix below.
                    case "mission":     mission = value.Length <= 4 ? value : value.Substring(0, 4); break;
                    case "tile_sky":    lineSky = number; break;
                    case "tile_ground": lineGround = number; break;
                    case "anim_rate":   lineRate = number; break;
                }
            }

            // A line naming this mission settles the parameters.
            if (mission != null && !string.IsNullOrEmpty(prefix)
                && prefix.Length >= 4 && string.Compare(prefix, 0, mission, 0, 4,
                    System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                tileSky = lineSky; tileGround = lineGround; animRate = lineRate;
                // The first matching line wins, and neither later lines nor the Glide constants
                // are applied; a prefix shorter than four characters never matches.
                return;
            }
        }

        // Reached only when the file was read and no line matched; a missing file returns earlier
        // with the defaults, Glide included.
        if (!glide) return;

        tileSky = 4f;
        tileGround = 20000f;
        animRate = .0004f;
    }

    public void Update(Vector3 eye)
    {
        if (target == null) return;

        float now = SimClock.RenderTicks;
        // A clock that steps backwards adds nothing instead of running the scroll in reverse.
        float renderTicks = Mathf.Max(now - lastClock, 0);
        lastClock = now;
        // At the default speed one render tick adds 0.0012 × 30 / 181 ≈ 0.0002.
        scroll += scrollSpeed * renderTicks * FramesPerSecond / 181f;
        // Keeping only the fraction holds scroll in [0, 1) so it never grows without bound; a
        // negative value such as -0.2 wraps to 0.8.
        scroll -= Mathf.Floor(scroll);

        // Only the face surface is written here; the copies after Dispatch carry the finished
        // faces into the cube.
        shader.SetTexture(kernel, "_Result", faces);
        shader.SetInt("_Size", target.width);
        shader.SetVector("_Eye", eye);
        shader.SetFloat("_Scroll", scroll);
        // A missing texture gets a zero tile and is bound as black below, so the kernel always has
        // both textures set.
        shader.SetFloat("_TileSky", skyTexture != null ? tileSky : 0);
        shader.SetFloat("_TileGround", groundTexture != null ? tileGround : 0);
        shader.SetVector("_Background", new Vector3(background.r, background.g, background.b));
        shader.SetTexture(kernel, "_SkyTex", skyTexture != null ? (Texture)skyTexture : Texture2D.blackTexture);
        shader.SetTexture(kernel, "_GroundTex", groundTexture != null ? (Texture)groundTexture : Texture2D.blackTexture);

        // The textures are sampled clamped.
        if (skyTexture != null) skyTexture.wrapMode = TextureWrapMode.Clamp;
        if (groundTexture != null) groundTexture.wrapMode = TextureWrapMode.Clamp;

        const int threads = 8; // the kernel's [numthreads(8,8,1)]
        // Rounds up so partial tiles are covered: a 100-pixel face needs 13 groups (104 threads)
        // per axis, and z is one group per face.
        int groups = (target.width + threads - 1) / threads;
        shader.Dispatch(kernel, groups, groups, 6);

        // Copy each finished face into the cube.
        for (int face = 0; face < 6; face++) Graphics.CopyTexture(faces, face, 0, target, face, 0);
    }

    public void Release()
    {
        if (target != null) target.Release();
        if (faces != null) faces.Release();
        UnityEngine.Object.Destroy(target);
        UnityEngine.Object.Destroy(faces);
        // A null target makes any later Update return at once.
        target = faces = null;
    }
}
