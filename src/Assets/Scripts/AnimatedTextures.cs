using System.Collections.Generic;
using MWImporter;
using UnityEngine;

/// <summary>
/// The texture animations of a PRJ: the BMPJ/BMID/BSEC frame clock.
///
/// A world's BWD records build the table: each BMPJ adds a CEL to the frames being gathered,
/// BMID hands the gathered frames to an animation slot, BSEC gives the slot its delay and sets
/// it looping, BMEN sets a slot's mode. Modes: 0 holds the current frame, 1 loops, 2 plays once
/// and then draws nothing until the frame is set again. Delays are in sim clock ticks.
/// The calls without a PRJ act on the running installation's table.
/// </summary>
public static class AnimatedTextures
{
    public const int Slots = 512;

    public const int Hold = 0;
    public const int Loop = 1;
    public const int Once = 2;

    private static readonly Dictionary<PrjFile, Table> s_tables = new Dictionary<PrjFile, Table>();

    /// <summary>The render clock the animations last advanced to.</summary>
    private static int s_lastClock;

    public sealed class Table
    {
        private readonly List<int>[] frames = new List<int>[Slots];
        private readonly int[] delay = new int[Slots];
        private readonly int[] mode = new int[Slots];
        private readonly int[] frame = new int[Slots];
        private readonly int[] elapsed = new int[Slots];
        /// <summary>The BMPJ frames waiting for the BMID that names their slot.</summary>
        private readonly List<int> gathered = new List<int>();
        /// <summary>The frames the last BMID took; a BMID with no BMPJ before it takes them too.</summary>
        private List<int> last = new List<int>();

        /// <summary>The LUMA resource of the world's animated lighting; -1 for none.</summary>
        public int LumaResourceId = -1;

        /// <summary>The palette the frames are decoded with; the mission's when null.</summary>
        public Color[] Palette;

        public Table()
        {
            for (int i = 0; i < Slots; i++)
                frames[i] = new List<int>();
        }

        private static int Slot(int p_slot) => p_slot & (Slots - 1);

        /// <summary>Adds a CEL to a slot's frames; to the gathered frames when the slot is negative.</summary>
        public void AddAnimFrame(int p_resource, int p_slot)
        {
            (p_slot < 0 ? gathered : frames[Slot(p_slot)]).Add(p_resource);
        }

        /// <summary>Gives a slot the gathered frames (the last slot's when none were gathered) and
        /// starts it at its first frame, or at p_frame when that is not negative.</summary>
        public void StartAnimation(int p_slot, int p_frame)
        {
            int slot = Slot(p_slot);
            if (gathered.Count > 0)
            {
                last = new List<int>(gathered);
                gathered.Clear();
            }
            frames[slot] = new List<int>(last);
            frame[slot] = p_frame < 0 ? 0 : p_frame;
            elapsed[slot] = 0;
        }

        public void SetAnimDelay(int p_slot, int p_delay)
        {
            delay[Slot(p_slot)] = p_delay;
        }

        public void SetAnimMode(int p_slot, int p_mode)
        {
            mode[Slot(p_slot)] = p_mode;
            elapsed[Slot(p_slot)] = 0;
        }

        public void SetAnimFrame(int p_slot, int p_frame)
        {
            frame[Slot(p_slot)] = p_frame;
            elapsed[Slot(p_slot)] = 0;
        }

        /// <summary>The CELs of a slot, in order.</summary>
        public List<int> SetFrames(int p_slot) => frames[Slot(p_slot)];

        /// <summary>Whether a slot has more than one frame to show.</summary>
        public bool Animates(int p_slot) => frames[Slot(p_slot)].Count > 1;

        /// <summary>Whether a slot shows a frame: false with no frames, or once a slot that plays
        /// once has run past its last.</summary>
        public bool IsDrawn(int p_slot)
        {
            int slot = Slot(p_slot);
            return frame[slot] >= 0 && frame[slot] < frames[slot].Count;
        }

        /// <summary>The CEL a slot shows now; -1 when it draws nothing.</summary>
        public int Current(int p_slot) => IsDrawn(p_slot) ? frames[Slot(p_slot)][frame[Slot(p_slot)]] : -1;

        /// <summary>The frame a slot shows now.</summary>
        public int Frame(int p_slot) => frame[Slot(p_slot)];

        /// <summary>Runs the running slots' clocks on by p_ticks, a frame per delay; a delay of
        /// zero or less steps one frame each call.</summary>
        public void Advance(int p_ticks)
        {
            for (int slot = 0; slot < Slots; slot++)
            {
                int count = frames[slot].Count;
                if (mode[slot] == Hold || count == 0 || frame[slot] >= count)
                    continue;
                int steps = 1;
                if (delay[slot] > 0)
                {
                    elapsed[slot] += p_ticks;
                    steps = elapsed[slot] / delay[slot];
                    elapsed[slot] %= delay[slot];
                }
                frame[slot] += steps;
                if (frame[slot] >= count)
                    frame[slot] = mode[slot] == Loop ? frame[slot] % count : count;
            }
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        lock (s_tables)
            s_tables.Clear();
        s_lastClock = 0;
    }

    /// <summary>A PRJ's table, made empty the first time.</summary>
    public static Table For(PrjFile p_prj)
    {
        lock (s_tables)
        {
            if (!s_tables.TryGetValue(p_prj, out Table table))
                s_tables[p_prj] = table = new Table();
            return table;
        }
    }

    /// <summary>Drops a PRJ's animations, for a world to build them anew.</summary>
    public static void Reset(PrjFile p_prj)
    {
        lock (s_tables)
            s_tables[p_prj] = new Table();
    }

    private static Table Running => For(MWArchive.Instance.Prj);

    private static Color[] PaletteOf(Table p_table) => p_table.Palette ?? MissionData.pal;

    /// <summary>The current frame of an animation, opaque or with its clear texels; null while
    /// it draws nothing.</summary>
    public static Texture2D CurrentTexture(PrjFile p_prj, int p_animation, bool p_transparent)
    {
        Table table = For(p_prj);
        int cel = table.Current(p_animation);
        Texture2D[] layers = cel > 0 ? CelTextures.Get(p_prj, cel, CelTextures.Kind.Anim, PaletteOf(table)) : null;
        if (layers == null || layers.Length == 0)
            return null;
        return layers[p_transparent && layers.Length > 1 ? 1 : 0];
    }

    /// <summary>The current frame as one clamped layer with alpha.</summary>
    public static Texture2D CurrentAlphaTexture(PrjFile p_prj, int p_animation)
    {
        Table table = For(p_prj);
        int cel = table.Current(p_animation);
        Texture2D[] layers = cel > 0 ? CelTextures.Get(p_prj, cel, CelTextures.Kind.Alpha, PaletteOf(table)) : null;
        return layers != null && layers.Length > 0 ? layers[0] : null;
    }

    /// <summary>The CEL name of the current frame, for the texture overrides.</summary>
    public static string CurrentCelName(PrjFile p_prj, int p_animation)
    {
        int cel = For(p_prj).Current(p_animation);
        return cel > 0 ? p_prj.GetResourceName("CEL", cel) : null;
    }

    /// <summary>The art size of an animation's first frame, which face UVs are measured in;
    /// the 64x64 reference size when it has none.</summary>
    public static Vector2Int FrameSize(PrjFile p_prj, int p_animation)
    {
        Table table = For(p_prj);
        List<int> set = table.SetFrames(p_animation);
        if (set.Count == 0)
            return new Vector2Int(64, 64);
        CelTextures.Decoded decoded = CelTextures.Pixels(p_prj, set[0], CelTextures.Kind.Anim, PaletteOf(table));
        if (decoded == null)
            return new Vector2Int(64, 64);
        return decoded.Logical != Vector2Int.zero ? decoded.Logical : new Vector2Int(decoded.Width, decoded.Height);
    }

    /// <summary>The first CEL of a running animation; -1 when it has none.</summary>
    public static int FirstResource(int p_animation)
    {
        List<int> set = Running.SetFrames(p_animation);
        return set.Count > 0 ? set[0] : -1;
    }

    public static bool IsDrawn(int p_animation) => Running.IsDrawn(p_animation);

    public static void SetAnimMode(int p_animation, int p_mode) => Running.SetAnimMode(p_animation, p_mode);

    public static void SetAnimFrame(int p_animation, int p_frame) => Running.SetAnimFrame(p_animation, p_frame);

    /// <summary>Runs every table's clocks on by the sim ticks since the last call; once per
    /// display frame.</summary>
    public static void AdvanceAnimations()
    {
        int clock = SimClock.RenderClock;
        int ticks = clock - s_lastClock;
        s_lastClock = clock;
        // The clock restarted.
        if (ticks < 0)
            return;
        lock (s_tables)
            foreach (Table table in s_tables.Values)
                table.Advance(ticks);
    }
}
