/*
 * Holds mission-loading state as static fields that any code can read or replace: a 256-entry
 * color array, a set of containers keyed by string, and int-keyed dictionaries of parsed records.
 * Reset puts every field back to the same values the field initializers give at startup. The
 * nested container class groups one loaded file with the records parsed from it, split into
 * single-record fields and int-keyed dictionaries.
 */
using MWImporter;
using MWImporter.BWD;
using System.Collections.Generic;
using UnityEngine;

public static class MissionData
{
    /// <summary>
    /// Starts with 256 default colors, all components zero, until something fills the entries.
    /// </summary>
    public static Color[] pal = new Color[256];
    /// <summary>
    /// Keyed by string; a key can hold only one container, so adding the same key again with Add
    /// throws.
    /// </summary>
    public static Dictionary<string, BWDContainer> bwdContainer = new Dictionary<string, BWDContainer>();
    public static BWDBlockTransform transform;

    /// <summary>
    /// Each dictionary here is keyed by an int, so each key holds at most one record per type.
    /// </summary>
    public static Dictionary<int, BWDBlockTransform> transforms = new Dictionary<int, BWDBlockTransform>();
    public static Dictionary<int, BWDBlk> blocks = new Dictionary<int, BWDBlk>();
    public static Dictionary<int, BWDObj> objects = new Dictionary<int, BWDObj>();
    public static Dictionary<int, BWDGt> gameThings = new Dictionary<int, BWDGt>();
    public static Dictionary<int, BWDGp> gamePieces = new Dictionary<int, BWDGp>();
    public static Dictionary<int, BWDGPS> GPSs = new Dictionary<int, BWDGPS>();
    public static Dictionary<int, BWDMtbl> missionTables = new Dictionary<int, BWDMtbl>();
    public static Dictionary<int, BWDMtbl.MissionObjective> objectives = new Dictionary<int, BWDMtbl.MissionObjective>();
    public static Dictionary<int, BWDNavP> navPs = new Dictionary<int, BWDNavP>();
    public static Dictionary<int, BWDStar> stars = new Dictionary<int, BWDStar>();
    public static Dictionary<int, BWDPtbl> paths = new Dictionary<int, BWDPtbl>();
    public static Dictionary<int, BWDTsk> tasks = new Dictionary<int, BWDTsk>();

    public static bool active = false;
    /// <summary>
    /// -1 is the value both at startup and after Reset.
    /// </summary>
    public static int index = -1;
    public static string parentBWD = "";
    public static string palette = "";
    /// <summary>
    /// Assigns new instances rather than clearing the old ones, so code that kept a reference to an
    /// earlier array or dictionary still sees the old contents. Callers must read the static fields
    /// again after calling this.
    /// </summary>
    public static void Reset()
    {
        pal = new Color[256];
        bwdContainer = new Dictionary<string, BWDContainer>();
        transform = null;

        transforms = new Dictionary<int, BWDBlockTransform>();
        blocks = new Dictionary<int, BWDBlk>();
        objects = new Dictionary<int, BWDObj>();
        gameThings = new Dictionary<int, BWDGt>();
        gamePieces = new Dictionary<int, BWDGp>();
        GPSs = new Dictionary<int, BWDGPS>();
        missionTables = new Dictionary<int, BWDMtbl>();
        objectives = new Dictionary<int, BWDMtbl.MissionObjective>();
        navPs = new Dictionary<int, BWDNavP>();
        stars = new Dictionary<int, BWDStar>();
        tasks = new Dictionary<int, BWDTsk>();
        paths = new Dictionary<int, BWDPtbl>();

        active = false;
        index = -1;
        parentBWD = string.Empty;
        palette = string.Empty;
    }
    /// <summary>
    /// Each instance gets its own empty dictionaries from the field initializers. Its single-record
    /// fields stay null until assigned.
    /// </summary>
    public class BWDContainer
    {
        public MWBWDFile bwd;
        public BWDStar.Star.Faction faction;
        public BWDGp gp;
        public BWDGPS gps;
        public BWDMusi musi;
        public BWDPalg palg;
        public Dictionary<int, BWDBlk> blk = new Dictionary<int, BWDBlk>();
        public Dictionary<int, BWDBlockTransform> blkx = new Dictionary<int, BWDBlockTransform>();
        public Dictionary<int, BWDBmid> bmid = new Dictionary<int, BWDBmid>();
        public Dictionary<int, BWDBmpj> bmpj = new Dictionary<int, BWDBmpj>();
        public Dictionary<int, BWDBsec> bsec = new Dictionary<int, BWDBsec>();
        public Dictionary<int, BWDGt> gt = new Dictionary<int, BWDGt>();
        public Dictionary<int, BWDIncl> incl = new Dictionary<int, BWDIncl>();
        public Dictionary<int, BWDMtbl> mtbl = new Dictionary<int, BWDMtbl>();
        public Dictionary<int, BWDNavP> navp = new Dictionary<int, BWDNavP>();
        public Dictionary<int, BWDObj> obj = new Dictionary<int, BWDObj>();
        public Dictionary<int, BWDPofo> pofo = new Dictionary<int, BWDPofo>();
        public Dictionary<int, BWDStar> star = new Dictionary<int, BWDStar>();
        public Dictionary<int, BWDPtbl> path = new Dictionary<int, BWDPtbl>();
        public Dictionary<int, BWDTsk> tasks = new Dictionary<int, BWDTsk>();
    }
}
