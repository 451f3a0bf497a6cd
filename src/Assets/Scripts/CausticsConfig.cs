/*
 * Keeps one set of water caustics settings in memory for each game edition, and fills it on first
 * use from that edition's JSON file. If that file is missing or unreadable it falls back to the
 * legacy shared file, and if that fails too it uses the field defaults. Save replaces the cached
 * set with a copy of the caller's object and writes it back as indented JSON. Read and write
 * failures are logged as warnings instead of thrown, so a bad or missing file leaves the game
 * running on defaults or the in-memory values. The cache is a static dictionary keyed by edition,
 * so switching worlds swaps settings without re-reading files already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Persistent, hand-editable settings for the water caustics: a JSON file next to the other
/// sim files (one per edition), so that rendering tweaks survive game restarts.
/// </summary>
public static class CausticsConfig
{
    /// <summary>
    /// The edition of the current world; each edition keeps its own settings file.
    /// </summary>
    public static GameEdition Edition => AssetSource.World.Edition;

    /// <summary>
    /// The settings file for the current world.
    /// </summary>
    public static string FilePath => FilePathFor(Edition);

    /// <summary>
    /// The edition is interpolated through the enum's ToString, so the file name carries the
    /// member's name; renaming an enum member points the edition at a new file and leaves the old
    /// one unread.
    /// </summary>
    private static string FilePathFor(GameEdition p_edition)
    {
        return GameFiles.SimFile($"caustics_{p_edition}.json");
    }

    /// <summary>
    /// The old single file name, read by Load when the edition's own file is missing.
    /// </summary>
    private static string LegacyPath => GameFiles.SimFile("caustics.json");

    /// <summary>
    /// The settings of the current edition, loaded from its file when first asked for.
    /// </summary>
    public static Settings Current
    {
        // The edition is read once so the lookup and the store use the same key. A null from Load
        // means neither file could be read, so a fresh Settings with its field initializers is
        // cached instead. The instance returned is the cached one itself, so a caller's edits
        // change the live settings until the next Save or set.
        get
        {
            GameEdition edition = Edition;
            if (!s_byEdition.TryGetValue(edition, out Settings settings))
            {
                settings = Load() ?? new Settings();
                s_byEdition[edition] = settings;
            }
            return settings;
        }
        // Stores the caller's instance as-is: no copy is taken and nothing is written to disk,
        // unlike Save.
        set => s_byEdition[Edition] = value;
    }

    /// <summary>
    /// The settings per edition, reset on an enter of play mode with scene reload off.
    /// </summary>
    private static readonly Dictionary<GameEdition, Settings> s_byEdition = new();

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads on each play-mode entry. With domain
    /// reload off, the static dictionary would otherwise keep the settings cached in the previous
    /// session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => s_byEdition.Clear();

    /// <summary>
    /// Always goes to disk and never touches the cache. The edition's file wins; the legacy file is
    /// read only when the first Read returns null, and null comes back when both fail.
    /// </summary>
    public static Settings Load()
    {
        return Read(FilePath) ?? Read(LegacyPath);
    }

    /// <summary>
    /// A missing file returns null silently. Only the listed exception types are caught, logged and
    /// turned into null, so any other exception from reading or parsing reaches the caller.
    /// </summary>
    private static Settings Read(string p_path)
    {
        try
        {
            return File.Exists(p_path) ? JsonUtility.FromJson<Settings>(File.ReadAllText(p_path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Debug.LogWarning($"CausticsConfig: {p_path} could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The cache is updated before the write, so if writing fails the new values still hold for
    /// this session but are lost on restart. A null argument throws at Clone before anything
    /// changes.
    /// </summary>
    public static void Save(Settings p_settings)
    {
        Settings copy = p_settings.Clone();
        s_byEdition[Edition] = copy;
        try
        {
            // The second argument asks JsonUtility for indented output, which keeps the file
            // readable for hand edits.
            File.WriteAllText(FilePath, JsonUtility.ToJson(copy, true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning($"CausticsConfig: {FilePath} could not be written: {ex.Message}");
        }
    }

    /// <summary>
    /// JsonUtility serializes the public fields only, so PatternKey and Clone never reach the file.
    /// Range and Tooltip attributes act only in the inspector and do not clamp values read from
    /// JSON. Every field is a value type (float, int, bool or the Color struct), so the
    /// MemberwiseClone in Clone yields a fully independent copy.
    /// </summary>
    [Serializable]
    public sealed class Settings
    {
        /// <summary>
        /// No initializer, so a fresh Settings starts at 0 degrees.
        /// </summary>
        [Tooltip("The wind's direction in degrees: the way most waves run.")]
        [Range(0f, 360f)]
        public float windDirection;

        [Tooltip("The sun seen through the surface (Snell's window from below, its glint from above), broken up by the waves. 0 = none.")]
        [Range(0f, 200f)]
        public float glow;

        /// <summary>
        /// A copy, so the stored settings and the caller's never share an instance.
        /// </summary>
        public Settings Clone() => (Settings)MemberwiseClone();

        /// <summary>
        /// Everything that shapes the old procedural pattern, as one key.
        /// </summary>
        public string PatternKey => string.Format("{0},{1},{2},{3},{4},{5},{6},{7}",
            frames, coarseCells, fineCells, coarseWidth, fineWidth, fineWeight, floor, gain);

        /// <summary>
        /// These eight fields are exactly the ones joined into PatternKey, in this order; a new
        /// field that shapes the pattern must be added there too or two different patterns share a
        /// key.
        /// </summary>
        [Header("Old procedural pattern (unused: the caustics come from the waves)")]
        [Tooltip("How many frames one loop of the animation has. More is smoother, slower to rebuild.")]
        [Range(8, 128)]
        public int frames = 64;

        [Tooltip("How many big cells span one tile of the pattern. More = smaller, busier big ripples.")]
        [Range(1, 16)]
        public int coarseCells = 5;

        [Tooltip("How many small cells span one tile, laid over the big ones. More = finer detail.")]
        [Range(1, 32)]
        public int fineCells = 9;

        [Tooltip("Thickness of the bright lines between the big cells. Higher = fatter, softer lines.")]
        [Range(0.005f, 0.3f)]
        public float coarseWidth = 0.07f;

        [Tooltip("Thickness of the bright lines between the small cells.")]
        [Range(0.005f, 0.3f)]
        public float fineWidth = 0.06f;

        [Tooltip("How bright the small cells' lines are compared with the big cells' lines. 0 hides them.")]
        [Range(0f, 1f)]
        public float fineWeight = 0.7f;

        [Tooltip("Light between the lines (the dark parts of the pattern). 0 = black between lines.")]
        [Range(0f, 1f)]
        public float floor = 0.3f;

        [Tooltip("How much brighter the lines are than the dark parts.")]
        [Range(0f, 10f)]
        public float gain = 0.9f;

        /// <summary>
        /// Header marks a new inspector group; the groups only arrange the inspector and do not
        /// affect the JSON layout.
        /// </summary>
        [Header("Caustics on surfaces")]
        [Tooltip("Size in metres of one tile of the waves (and so of their caustics).")]
        [Range(1f, 3000f)]
        public float tileMetres = 16f;

        [Tooltip("Seconds for the animation to loop once. Higher = slower ripples.")]
        [Range(0.5f, 60f)]
        public float loopSeconds = 8f;

        [Tooltip("Brightness of each of the two caustic lights, as a fraction of the sun's.")]
        [Range(0f, 20f)]
        public float lightShare = 0.5f;

        /// <summary>
        /// At 1 the ray passes straight through; 1.333 is water's index, which is also the default.
        /// </summary>
        [Tooltip("Titanium: the water's refractive index; the light bends this much at the surface (1 = straight through, 1.333 = water).")]
        [Range(1f, 2f)]
        public float refractiveIndex = 1.333f;

        /// <summary>
        /// Has no Range attribute, so the -1 sentinel and any large value can be set in the
        /// inspector as well as in the file.
        /// </summary>
        [Header("View")]
        [Tooltip("How far you see in metres (the world's far plane, its distance fade and the shadows' reach), so the water reaches the horizon. -1 = the mission's own.")]
        public float viewDistanceMetres = 5000f;

        [Header("Water surface and waves")]
        [Tooltip("Draws the water's surface: from below, the sky through Snell's window and the deep water mirrored outside it; from above, reflection and refraction.")]
        public bool showSurface = true;

        [Tooltip("How bright the sky is through the surface (Snell's window from below, the reflection from above).")]
        [Range(0f, 20f)]
        public float surfaceBrightness = 1f;

        [Tooltip("The deep water's colour: what the surface mirrors outside Snell's window, and the water's haze toward the surface.")]
        public Color surfaceTint = new(0.02f, 0.12f, 0.2f);

        [Tooltip("The waves' heights, x what the wind's spectrum gives them. Taller = stronger caustics and a more broken-up surface.")]
        [Range(0f, 10f)]
        public float waveHeight = 1f;

        [Tooltip("Wind speed in m/s: the spectrum's peak (higher = longer, taller waves).")]
        [Range(0.5f, 30f)]
        public float windSpeed = 5f;

        [Tooltip("0 = waves all run with the wind, 1 = every way alike.")]
        [Range(0f, 1f)]
        public float turbulence = 0.3f;

        [Tooltip("Which random set of waves is drawn from the spectrum.")]
        public int waveSeed = 1;

        [Tooltip("How fast the waves move, against real deep-water waves of their size.")]
        [Range(0f, 10f)]
        public float waveSpeed = 1f;

        [Tooltip("The depth in metres where the waves focus the light into the sharpest caustic lines.")]
        [Range(0.1f, 500f)]
        public float causticFocus = 20f;

        [Tooltip("From above: how far the waves bend what's seen through the surface.")]
        [Range(0f, 0.5f)]
        public float waterDistortion = 0.05f;

        /// <summary>
        /// The header's note means the resolutions below take effect only when the next load reads
        /// them, while the sizes here carry no such note.
        /// </summary>
        [Header("Caustic light boxes (resolutions apply on the next load)")]
        [Tooltip("Width in metres of the area round the camera that gets caustics and shadows (never less than the shafts' reach, twice depthExtentMetres). Bigger = more coverage, blurrier shadows.")]
        [Range(16f, 2048f)]
        public float boxMetres = 256f;

        [Tooltip("How far in metres each light reaches along its direction, centred on the camera.")]
        [Range(10f, 5000f)]
        public float boxRangeMetres = 1000f;

        /// <summary>
        /// -1 is a sentinel rather than a distance, which is why there is no Range attribute to
        /// exclude it.
        /// </summary>
        [Tooltip("How far in metres from the camera geometry casts shadows (HDRP's Max Shadow Distance). Too short and the tunnel lets light and shafts through. -1 = enough to cover the boxes.")]
        public float shadowDistanceMetres = -1f;

        /// <summary>
        /// Neither this nor cookieResolution has a Range, so any integer, including zero or a
        /// negative value, can come in from a hand-edited file.
        /// </summary>
        [Tooltip("Shadow map size for each light. Higher = sharper tunnel edges, more memory.")]
        public int shadowResolution = 1024;

        [Tooltip("Texture size of the pattern stretched across each box. Higher = crisper pattern.")]
        public int cookieResolution = 1024;

        [Header("Underwater haze (the mission's fog)")]
        [Tooltip("The haze evenly thick at every height, as Titanium's fog is. Off: the mission's own fog shape (DOS keeps it to the bottom 50 m).")]
        public bool uniformHaze = true;

        [Tooltip("How far in metres you see through the haze: lower = murkier. -1 = the mission's own distance.")]
        public float hazeMetres = -1f;

        [Tooltip("Past the far plane the background is the fog's edge color: the sky fogged as if it were at the far plane (DOS also stretches the volumetric fog there).")]
        public bool matchFogEdge = true;

        /// <summary>
        /// The default 32767 is the largest 16-bit signed value; by the tooltip's 1 cm per unit it
        /// puts the surface at 327.67 m.
        /// </summary>
        [Header("Light shafts (volumetric fog)")]
        [Tooltip("Height of the water's surface, where shafts start, in game units (1 unit = 1 cm; 32767 = 327.67 m).")]
        public int surfaceUnits = 32767;

        [Tooltip("How far in metres the shafts reach down from the surface.")]
        [Range(1f, 1000f)]
        public float shaftLengthMetres = 100f;

        [Tooltip("Over how many metres at their lower end the shafts fade out.")]
        [Range(0f, 1000f)]
        public float shaftFadeMetres = 30f;

        [Tooltip("How strongly the caustic lights show in the fog, i.e. shaft brightness. 0 = no shafts.")]
        [Range(0f, 16f)]
        public float volumetricDimmer = 1f;

        /// <summary>
        /// -1 again means borrow the mission's value, so this field also has no Range attribute.
        /// </summary>
        [Tooltip("The shafts' fog thickness: lower = denser, stronger shafts. -1 = as thick as the mission's fog.")]
        public float meanFreePath = -1f;

        [Tooltip("The caustic lights' colour: tints the shafts and the caustics on surfaces. The haze keeps its own colour.")]
        public Color shaftColor = Color.white;

        [Tooltip("How much of the sky's ambient light fills the fog. Lower = darker haze, so the shafts stand out.")]
        [Range(0f, 1f)]
        public float ambientInFog = 1f;

        [Tooltip("Forward scattering: the glow looking toward the light's source. 0 = none, 0.6 = about 2.5x toward it, 0.9 = an intense spot.")]
        [Range(-1f, 1f)]
        public float anisotropy = 0.6f;

        /// <summary>
        /// Larger values narrow the halo: by the tooltip, 8 spreads it over about 27 degrees and
        /// 256 over about 6.
        /// </summary>
        [Tooltip("How tight the halo is, its light kept (tighter = brighter centre): 8 = broad haze (about 27 degrees), 256 = a distinct glow (about 6), 2000+ = a sun-like spot.")]
        [Range(1f, 8192f)]
        public float glowTightness = 256f;

        [Tooltip("Unused: the waves themselves break the sun up now.")]
        [Range(0f, 1f)]
        public float glowBreakup = 0.8f;

        [Tooltip("How many steps each view ray takes through the water for the shafts. More = smoother, slower.")]
        [Range(1, 64)]
        public int shaftSteps = 32;

        [Tooltip("How far in metres from the camera the shafts are drawn.")]
        [Range(10f, 1000f)]
        public float depthExtentMetres = 250f;

        [Tooltip("Shaft detail versus cost: 0 = cheapest and blurriest, 1 = sharpest.")]
        [Range(0f, 1f)]
        public float quality = 0.25f;
    }
}
