using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class StarState
{
    /// <summary>
    /// Immutable row describing one chassis. Only Prefix, BwdChassis and Tonnage are read by the
    /// shown lookup and template code; the tables below index rows by position, and that position
    /// is what StarMech.Chassis stores.
    /// </summary>
    public readonly struct Chassis
    {
        public readonly string Code;
        /// <summary>
        /// Three-letter key matched case-insensitively against the first three characters of a
        /// variant string, e.g. "TBR00STD" matches "tbr". The first matching row in table order
        /// wins.
        /// </summary>
        public readonly string Prefix;
        /// <summary>
        /// Truncated to 8 characters and written into each GPS template as the chassis name; also
        /// used as the name for the project resource lookup with type 14.
        /// </summary>
        public readonly string BwdChassis;
        public readonly string Name;
        /// <summary>
        /// Upper bound compared against the star's Tonnage limit in SetStarMech; a chassis heavier
        /// than the limit is rejected there.
        /// </summary>
        public readonly int Tonnage;
        public readonly int NameSample;

        public Chassis(string code, string prefix, string bwdChassis, string name, int tonnage, int nameSample)
        {
            Code = code;
            Prefix = prefix;
            BwdChassis = bwdChassis;
            Name = name;
            Tonnage = tonnage;
            NameSample = nameSample;
        }
    }

    /// <summary>
    /// Chassis table returned for MechWarriorGame.GhostBearsLegacy.
    /// </summary>
    static readonly Chassis[] GblChassis =
    {
        new Chassis("fm", "frm", "firemoth", "Firemoth", 20, 87),
        new Chassis("vx", "vxn", "vixen", "Incubus", 30, 102),
        new Chassis("kf", "ktf", "kitfox", "Kit Fox", 30, 91),
        new Chassis("pg", "prg", "peregrin", "Horned Owl", 35, 103),
        new Chassis("jn", "jnr", "jenner", "Jenner IIC", 35, 90),
        new Chassis("pt", "ptm", "phantom", "Phantom", 40, 104),
        new Chassis("nv", "nva", "nova", "Nova", 50, 94),
        new Chassis("sc", "stm", "strmcrow", "Stormcrow", 55, 96),
        new Chassis("md", "mdg", "maddog", "Mad Dog", 60, 92),
        new Chassis("hb", "hlb", "hellbrgr", "Hellbringer", 65, 89),
        new Chassis("lb", "lbk", "lineback", "LineBacker", 65, 105),
        new Chassis("rf", "rfl", "rifleman", "Rifleman IIC", 65, 95),
        new Chassis("gr", "grz", "grizzly", "Grizzly", 70, 106),
        new Chassis("su", "smn", "summoner", "Summoner", 70, 97),
        new Chassis("tw", "tbr", "timbrwlf", "Timber Wolf", 75, 98),
        new Chassis("gg", "grg", "gargoyle", "Gargoyle", 80, 88),
        new Chassis("ng", "nga", "naga", "Naga", 80, 107),
        new Chassis("wh", "whm", "warhammr", "Warhammer", 80, 99),
        new Chassis("mr", "mrd", "marauder", "Marauder IIC", 85, 93),
        new Chassis("wk", "whk", "warhawk", "Warhawk", 85, 100),
        new Chassis("ex", "exe", "executnr", "Executioner", 95, 108),
        new Chassis("dw", "drw", "direwolf", "Dire Wolf", 100, 85),
        new Chassis("kd", "kdk", "kodiak", "Kodiak", 100, 109),
        new Chassis("bh", "bhm", "behemoth", "Stone Rhino", 100, 110),
        new Chassis("rv", "rvn", "raven", "Raven", 35, 111),
        new Chassis("hc", "hat", "hatamoto", "Hatamoto-Chi", 80, 112),
        new Chassis("vt", "vct", "victor", "Victor", 80, 113),
        new Chassis("an", "ani", "anihilat", "Anihilator", 100, 114),
        new Chassis("at", "atl", "atlas", "Atlas", 100, 115),
        new Chassis("el", "ele", "elementl", "Elemental", 100, 86),
        new Chassis("tr", "tar", "tarantul", "Tarantula", 100, -1),
        new Chassis("bm", "btm", "bttlmstr", "Battle Master IIC", 100, 101),
    };

    /// <summary>
    /// Chassis table used when the current game is the enum's default value.
    /// </summary>
    static readonly Chassis[] ClassicChassis =
    {
        new Chassis("ds", "frm", "firemoth", "Firemoth", 20, 85),
        new Chassis("kf", "ktf", "kitfox", "Kit Fox", 30, 89),
        new Chassis("jn", "jnr", "jenner", "Jenner IIC", 35, 88),
        new Chassis("bh", "nva", "nova", "Nova", 50, 92),
        new Chassis("sc", "stm", "strmcrow", "Stormcrow", 55, 94),
        new Chassis("md", "mdg", "maddog", "Mad Dog", 60, 90),
        new Chassis("lo", "hlb", "hellbrgr", "Hellbringer", 65, 87),
        new Chassis("rf", "rfl", "rifleman", "Rifleman IIC", 65, 93),
        new Chassis("su", "smn", "summoner", "Summoner", 70, 95),
        new Chassis("mc", "tbr", "timbrwlf", "Timber Wolf", 75, 96),
        new Chassis("mw", "grg", "gargoyle", "Gargoyle", 80, 86),
        new Chassis("wh", "whm", "warhammr", "Warhammer IIC", 80, 97),
        new Chassis("mr", "mrd", "marauder", "Marauder IIC ", 85, 91),
        new Chassis("ms", "whk", "warhawk", "Warhawk", 85, 98),
        new Chassis("da", "drw", "direwolf", "Dire Wolf", 100, 83),
        new Chassis("el", "ele", "elementl", "Elemental", 1, 84),
        new Chassis("ta", "tar", "tarantul", "Tarantula", 25, -1),
        new Chassis("bm", "btm", "btllmstr", "Battle Master IIC", 85, 99),
    };

    /// <summary>
    /// Re-evaluated on every access, so changing MechWarriorGames.Current switches the table that
    /// prefix lookups and stored chassis indices refer to.
    /// </summary>
    public static Chassis[] MechChassis => ChassisOf(MechWarriorGames.Current);

    public static Chassis[] ChassisOf(MechWarriorGame game)
    {
        switch (game)
        {
            case MechWarriorGame.Mercenaries: return MercsStars.Chassis;
            case MechWarriorGame.GhostBearsLegacy: return GblChassis;
            // Any game value other than the two named cases and the default gets an empty array,
            // so every prefix lookup in SetStarMech and BuildMechVariantTemplate finds no chassis.
            default: return game == default(MechWarriorGame) ? ClassicChassis : new Chassis[0];
        }
    }

    public static readonly string[] FormationNames = { "Echelon Left", "Echelon Right", "Line Abreast", "Line Astern", "V-Form", "Wedge" };
    /// <summary>
    /// Indexed by CustomStar.Formation in WriteStarFiles, so a formation must stay within 0..5. The
    /// leading '~' makes TypedGlyph strip it and centre the label on its left coordinate.
    /// </summary>
    public static readonly (string Name, string File)[] FormationOptions =
    {
        ("~Echelon Left", "echelonl"),
        ("~Echelon Right", "echelonr"),
        ("~Line Abreast", "lineabreast"),
        ("~Line Astern", "lineastern"),
        ("~V-Form", "vform"),
        ("~Wedge", "wedge"),
    };

    /// <summary>
    /// Editing state: PlayerStar and EnemyStar are the two stars, and Selected is a reference to
    /// one of them that the index-less setters and getters work on.
    /// </summary>
    public static CustomStar PlayerStar = DefaultPlayerStar();
    public static CustomStar EnemyStar = DefaultEnemyStar();
    public static CustomStar Selected = PlayerStar;
    public static int BriefingMission;
    /// <summary>
    /// Base value for enemy templates; StarTemplates.Write subtracts 2 from it before adjusting per
    /// mission.
    /// </summary>
    public static int EnemyStarDifficulty = 8;
    public static string MissionName = "xxxxxxxx.xxx";

    /// <summary>
    /// Runs when a play session starts in Unity, so the static stars and mission fields return to
    /// their defaults even if static fields survive between sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        PlayerStar = DefaultPlayerStar();
        EnemyStar = DefaultEnemyStar();
        Selected = PlayerStar;
        BriefingMission = 0;
        EnemyStarDifficulty = 8;
        MissionName = "xxxxxxxx.xxx";
    }

    /// <summary>
    /// Default player star: three filled slots out of three, a tonnage limit of 100 and formation
    /// 0. The first argument of each StarMech is a chassis table index.
    /// </summary>
    static CustomStar DefaultPlayerStar() => new CustomStar
    {
        Formation = 0,
        Selected = 0,
        Size = 3,
        Count = 3,
        Tonnage = 100,
        Mechs = new[] { new StarMech(12, "tbr00std", "MechWarrior"), new StarMech(0, "drw00std", "Friend 1"), new StarMech(1, "frm00std", "Friend 2") },
    };

    static CustomStar DefaultEnemyStar() => new CustomStar
    {
        Formation = 0,
        Selected = 0,
        Size = 3,
        Count = 3,
        Tonnage = 100,
        Mechs = new[] { new StarMech(12, "tbr00std", "Enemy 1"), new StarMech(0, "drw00std", "Enemy 2"), new StarMech(1, "frm00std", "Enemy 3") },
    };

    /// <summary>
    /// Any negative argument leaves the matching setting unchanged. Star 0 selects the player star
    /// and any other non-negative value selects the enemy star; the later settings then apply to
    /// the newly selected star.
    /// </summary>
    public static void SelectStar(int star, int formation, int size, int count, int tonnage)
    {
        if (star >= 0)
        {
            Selected = star == 0 ? PlayerStar : EnemyStar;
        }
        if (formation >= 0)
        {
            Selected.Formation = formation;
        }
        if (size >= 0)
        {
            // Size and Count are clamped to at most 3, e.g. size 5 becomes 3, matching the
            // three-element Mechs arrays of the default stars.
            Selected.Size = size < 3 ? size : 3;
        }
        if (count >= 0)
        {
            Selected.Count = count < 3 ? count : 3;
        }
        if (tonnage >= 0)
        {
            Selected.Tonnage = tonnage;
        }
    }

    /// <summary>
    /// Places a variant and/or a pilot name into a slot of the selected star. A negative index
    /// reuses the selected slot, otherwise the index becomes the selected slot. Returns -1 on
    /// success or when a trailing slot is cleared, 0 when the variant is rejected inside the filled
    /// range, and 1 when it is rejected beyond it. The index must be within the Mechs array.
    /// </summary>
    public static int SetStarMech(int index, string variant, string name)
    {
        if (index < 0)
        {
            index = Selected.Selected;
        }
        else
        {
            Selected.Selected = index;
        }
        if (name != null)
        {
            // The name is stored before the variant is checked, so it is kept even when the
            // variant is rejected below.
            Selected.Mechs[index].Pilot = Truncate(name, 15);
        }
        if (variant != null)
        {
            int chassis = 0;
            // Linear search; the loop ends with chassis equal to the table length when no prefix
            // matches or when the variant is shorter than three characters.
            for (; chassis < MechChassis.Length; chassis++)
            {
                if (variant.Length >= 3
                    && string.Compare(variant, 0, MechChassis[chassis].Prefix, 0, 3, true) == 0)
                {
                    break;
                }
            }
            if (chassis == MechChassis.Length)
            {
                // An unknown variant on the last filled slot (not slot 0) empties that slot by
                // shrinking Count, e.g. Count 3 and index 2 gives Count 2. Slot 0 can never be
                // removed this way.
                if (index != 0 && Selected.Count == index + 1)
                {
                    Selected.Count--;
                    return -1;
                }
                // Unknown variant elsewhere: 1 if the slot lies at or past Count, otherwise 0.
                // Count is left unchanged.
                return Selected.Count <= index ? 1 : 0;
            }
            // Returns 0 without changing the slot when the chassis exceeds the star's tonnage
            // limit, e.g. a 100-ton chassis against a limit of 75.
            if (MechChassis[chassis].Tonnage > Selected.Tonnage)
            {
                return 0;
            }
            string mechVariant = Truncate(variant, 8);
            // A bare three-letter prefix is expanded to a full variant name, e.g. "tbr" becomes
            // "tbr00std"; longer input is kept up to 8 characters.
            if (variant.Length == 3)
            {
                mechVariant += "00std";
            }
            Selected.Mechs[index].Variant = mechVariant;
            Selected.Mechs[index].Chassis = chassis;
        }
        // Writing to the first empty slot appends it: Count grows by one, but only while Count is
        // below Size. This also runs when only a name was given.
        if (Selected.Count == index && Selected.Size > Selected.Count)
        {
            Selected.Count++;
        }
        return -1;
    }

    /// <summary>
    /// Stores copies for SimHandoff, and records by reference identity which star was selected,
    /// because a reference cannot itself be handed over.
    /// </summary>
    public static void SaveStars()
    {
        SimHandoff.PlayerStarSelected = ReferenceEquals(Selected, PlayerStar);
        SimHandoff.PlayerStar = PlayerStar.Copy();
        SimHandoff.EnemyStar = EnemyStar.Copy();
    }

    public static void RestoreStars()
    {
        PlayerStar = SimHandoff.PlayerStar.Copy();
        EnemyStar = SimHandoff.EnemyStar.Copy();
        // Selected must be reassigned after replacing both stars; otherwise it would still point
        // at an object that is no longer PlayerStar or EnemyStar.
        Selected = SimHandoff.PlayerStarSelected ? PlayerStar : EnemyStar;
    }

    /// <summary>
    /// Appends the formation options to the command line, then writes the template files. The enemy
    /// formation option is added only when the enemy star has at least one filled slot.
    /// </summary>
    public static void WriteStarFiles()
    {
        SimHandoff.CmdLine = SimHandoff.CmdLine + " -of=" + FormationOptions[PlayerStar.Formation].File;
        if (EnemyStar.Count != 0)
        {
            SimHandoff.CmdLine = SimHandoff.CmdLine + " -oe=" + FormationOptions[EnemyStar.Formation].File;
        }
        StarTemplates.Write(PlayerStar.Count, PlayerStar.Mechs, EnemyStar.Count, EnemyStar.Mechs);
    }

    /// <summary>
    /// A negative index reads the selected slot. Returns an empty string for a slot at or beyond
    /// Size or Count instead of reading a stale entry.
    /// </summary>
    public static string GetStarMechVariant(int index)
    {
        if (index < 0)
        {
            index = Selected.Selected;
        }
        return index >= Selected.Size || index >= Selected.Count ? "" : Selected.Mechs[index].Variant;
    }

    /// <summary>
    /// Same bounds rule as GetStarMechVariant, with -1 meaning no chassis in that slot.
    /// </summary>
    public static int GetStarMechChassis(int index)
    {
        if (index < 0)
        {
            index = Selected.Selected;
        }
        return index >= Selected.Size || index >= Selected.Count ? -1 : Selected.Mechs[index].Chassis;
    }

    /// <summary>
    /// A negative star reads the selected star; 0 reads the player star and any other value reads
    /// the enemy star.
    /// </summary>
    public static int GetStarFormation(int star)
    {
        if (star >= 0)
        {
            return star == 0 ? PlayerStar.Formation : EnemyStar.Formation;
        }
        return Selected.Formation;
    }

    public static CustomStar GetStar(int star)
    {
        if (star >= 0)
        {
            return star == 0 ? PlayerStar : EnemyStar;
        }
        return Selected;
    }

    static string Truncate(string text, int length)
    {
        return text.Length <= length ? text : text.Substring(0, length);
    }
}

/// <summary>
/// GPS mech template and registry file generation.
/// </summary>
public static class StarTemplates
{
    /// <summary>
    /// Capacity of the shared registry buffer; templates that would overflow it are dropped
    /// silently by AddRegistryTemplate.
    /// </summary>
    const int RegistryBytes = 2048;
    const int GpsNodeSize = 92;
    /// <summary>
    /// The GPS node declares 92 bytes but only 90 are copied; the padding step in
    /// AddRegistryTemplate rounds 90 up to 92, so the next template still starts where the declared
    /// size says.
    /// </summary>
    const int GpsNodeWritten = 90;

    /// <summary>
    /// Rows are indexed by the clamped difficulty from 0 to 8, and columns by five consecutive
    /// 16-bit fields of the GPS node. Row 0 is used only for player templates.
    /// </summary>
    internal static readonly short[,] DifficultySettings =
    {
        { 0, 0, 0, 0, 0 },
        { 1, 850, 1, 850, 1 },
        { 2, 700, 1, 700, 2 },
        { 3, 650, 1, 650, 2 },
        { 3, 550, 1, 550, 3 },
        { 4, 450, 1, 450, 3 },
        { 4, 350, 1, 350, 4 },
        { 5, 300, 1, 300, 4 },
        { 5, 250, 1, 250, 5 },
    };

    /// <summary>
    /// Single shared buffer reused for every file; InitRegistry must run before templates are
    /// added, and WriteRegistry writes out what has accumulated since then.
    /// </summary>
    static readonly byte[] registry = new byte[RegistryBytes];
    static int registrySize;
    /// <summary>
    /// Largest padded template size so far, mirrored into registry bytes 8..11.
    /// </summary>
    static int largestTemplate;

    /// <summary>
    /// Packs up to four ASCII characters into an int in BitConverter byte order, zero-padding short
    /// tags; "BWD" gives the bytes B, W, D, 0. A tag longer than four characters would not fit the
    /// 4-byte buffer.
    /// </summary>
    static int Tag(string tag)
    {
        var tagBytes = new byte[4];
        Encoding.ASCII.GetBytes(tag).CopyTo(tagBytes, 0);
        return BitConverter.ToInt32(tagBytes, 0);
    }

    /// <summary>
    /// Writes one registry file for the player star and five for the enemy star, one per mission.
    /// Slots with a negative Chassis are skipped. Both arrays must hold at least count and
    /// enemyCount entries.
    /// </summary>
    public static void Write(int count, StarMech[] mechs, int enemyCount, StarMech[] enemies)
    {
        InitRegistry();
        for (int pilot = 0; pilot < count; pilot++)
        {
            if (mechs[pilot].Chassis >= 0)
            {
                BuildMechVariantTemplate(mechs[pilot].Variant, mechs[pilot].Pilot, pilot, 0, 0);
            }
        }

        WriteRegistry("userstar.bwd");

        // With the default EnemyStarDifficulty of 8 this starts at 6. Config byte 5 equal to 0
        // raises it by one and 2 lowers it by one; other values, or a missing or short config,
        // leave it unchanged.
        int difficulty = StarState.EnemyStarDifficulty - 2;
        byte[] difficultyConfig = ReadDifficultyConfig();
        if (difficultyConfig != null && difficultyConfig.Length > 5)
        {
            if (difficultyConfig[5] == 0)
            {
                difficulty++;
            }
            else if (difficultyConfig[5] == 2)
            {
                difficulty--;
            }
        }

        // Difficulty falls by one per mission file, e.g. a start of 7 gives 7, 6, 5, 4, 3 for en01
        // to en05. Values outside 1..8 are clamped in BuildMechVariantTemplate.
        for (int mission = 1; mission <= 5; mission++)
        {
            InitRegistry();
            for (int pilot = 0; pilot < enemyCount; pilot++)
            {
                if (enemies[pilot].Chassis >= 0)
                {
                    BuildMechVariantTemplate(enemies[pilot].Variant, enemies[pilot].Pilot, pilot, mission, difficulty);
                }
            }

            WriteRegistry($"en{mission:00}star.bwd");
            difficulty--;
        }
    }

    /// <summary>
    /// clan and rival index ClanBitmapNames, so each must be in 0..5. Each bitmap adds a named
    /// resource node followed by a link node carrying the bitmap number.
    /// </summary>
    public static void WritePlayerStarTemplates(int clan, int rival)
    {
        var node = new byte[32];
        var link = new byte[12];
        PutS32(node, 0, Tag("BMPJ"));
        PutS32(link, 0, Tag("BMID"));
        // The link node has a fixed 12-byte size; bytes 8..9 are overwritten with the bitmap
        // number by each AddBitmapTemplate call.
        PutS32(link, 4, link.Length);
        PutS16(link, 8, 0);
        PutS16(link, 10, -1);

        InitRegistry();
        AddBitmapTemplate(node, link, ClanBitmapNames[clan], 276);
        AddBitmapTemplate(node, link, ClanBitmapNames[rival], 277);
        AddBitmapTemplate(node, link, "jscamoia", 257);
        WriteRegistry("instmap1.bwd");
    }

    /// <summary>
    /// node is reused across calls, so only the fields written here change between templates. The
    /// name is placed at byte 10 with a zero terminator.
    /// </summary>
    static void AddBitmapTemplate(byte[] node, byte[] link, string name, int bitmap)
    {
        var prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : null;
        // With no project loaded, the resource id is -1.
        PutS16(node, 8, prj != null ? prj.FindResourceIdByName(8, name) : -1);
        PutString(node, 10, name);
        node[10 + name.Length] = 0;
        // Header plus name plus terminator, rounded up to a multiple of 4; an 8-character name
        // gives 28. The name must be at most 12 characters so the size stays within the 32-byte
        // node.
        int templateSize = ((name.Length + 20) + 3) & ~3;
        PutS32(node, 4, templateSize);
        AddRegistryTemplate(node, templateSize);

        PutS16(link, 8, bitmap);
        AddRegistryTemplate(link, link.Length);
    }

    /// <summary>
    /// Tries the two config paths in order and returns the bytes of the first one that exists and
    /// can be read. IO and access errors fall through to the next path; returns null if neither
    /// works.
    /// </summary>
    static byte[] ReadDifficultyConfig()
    {
        foreach (string path in new[] { GameFiles.DifficultyConfig, GameFiles.InstallDifficultyConfig })
        {
            try
            {
                if (GameFs.FileExists(path))
                {
                    return GameFs.ReadAllBytes(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Clears the buffer and writes three fixed leading templates: BWD (12 bytes), REV (12 bytes)
    /// and a zero-filled DTBL (28 bytes), leaving registrySize at 52 and largestTemplate at 28.
    /// </summary>
    static void InitRegistry()
    {
        Array.Clear(registry, 0, registry.Length);
        registrySize = 0;
        largestTemplate = 0;

        // This node sits at offset 0, so its size field (offset 4) later receives the total
        // registry size from WriteRegistry, and offset 8 receives the largest template size.
        var bwd = new byte[12];
        PutS32(bwd, 0, Tag("BWD"));
        AddRegistryTemplate(bwd, bwd.Length);

        var revision = new byte[12];
        PutS32(revision, 0, Tag("REV"));
        PutS32(revision, 4, revision.Length);
        Encoding.ASCII.GetBytes("1.22").CopyTo(revision, 8);
        AddRegistryTemplate(revision, revision.Length);

        var table = new byte[28];
        PutS32(table, 0, Tag("DTBL"));
        PutS32(table, 4, table.Length);
        AddRegistryTemplate(table, table.Length);
    }

    static void AddRegistryTemplate(byte[] node, int size)
    {
        // A template that does not fit is dropped without any error, and the registry stays
        // unchanged.
        if (registrySize + size > RegistryBytes)
        {
            return;
        }
        Array.Copy(node, 0, registry, registrySize, size);
        // The write position advances by the size rounded up to a multiple of 4, e.g. 90 becomes
        // 92. The padding bytes stay zero because InitRegistry cleared the buffer.
        size = (size + 3) & ~3;
        registrySize += size;
        if (size > largestTemplate)
        {
            largestTemplate = size;
            // Offset 8 holds the size of the largest padded template added so far.
            PutS32(registry, 8, largestTemplate);
        }
    }

    static void WriteRegistry(string fileName)
    {
        // Stamps the total used length into the header before writing, so the file records its own
        // size.
        PutS32(registry, 4, registrySize);
        string path = GameFiles.SimFile(fileName);
        try
        {
            // Only the used prefix of the buffer is written. IO or access failures are logged as
            // warnings and are not rethrown.
            var simData = new byte[registrySize];
            Array.Copy(registry, simData, registrySize);
            File.WriteAllBytes(path, simData);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("StarTemplates: could not write " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Despite the parameter names, the first string is the variant matched by chassis prefix, and
    /// the second is the pilot name written at 0x036. index is the slot number and level is 0 for
    /// the player or the mission number for enemies. An unknown variant adds nothing.
    /// </summary>
    static void BuildMechVariantTemplate(string mech, string variant, int index, int level, int difficulty)
    {
        StarState.Chassis[] chassisTable = StarState.MechChassis;
        int chassis = 0;
        for (; chassis < chassisTable.Length; chassis++)
        {
            if (mech.Length >= 3 && string.Compare(mech, 0, chassisTable[chassis].Prefix, 0, 3, true) == 0)
            {
                break;
            }
        }
        if (chassis == chassisTable.Length)
        {
            return;
        }

        // Clamping keeps the value within the DifficultySettings rows; player templates (level 0)
        // are then forced to row 0.
        if (difficulty < 1)
        {
            difficulty = 1;
        }
        if (difficulty > 8)
        {
            difficulty = 8;
        }
        if (level == 0)
        {
            difficulty = 0;
        }

        // The node starts zero-filled, so each string below ends in zero bytes: the 8-character
        // fields at 0x024 and 0x02D are followed by untouched bytes 0x02C and 0x035.
        var node = new byte[GpsNodeSize];
        PutS32(node, 0, Tag("GPS"));
        PutS32(node, 4, GpsNodeSize);

        string paperdoll = Truncate(mech, 8);
        string bwdChassisPrj = Truncate(chassisTable[chassis].BwdChassis, 8);

        PutString(node, 0x02D, paperdoll);
        PutString(node, 0x024, bwdChassisPrj);
        PutString(node, 0x036, Truncate(variant ?? "", 15));

        PutS16(node, 0x022, 0x400);

        MWImporter.PrjFile prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : null;
        // Standard variants look up a resource of type 6 by paperdoll name; non-standard variants
        // get -2, and -1 is used when no project is loaded.
        int gbxId = MechLab.IsStandard(mech) ? (prj != null ? prj.FindResourceIdByName(6, paperdoll) : -1) : -2;
        PutS16(node, 8, (short)gbxId);
        PutS16(node, 10, (short)(prj != null ? prj.FindResourceIdByName(14, bwdChassisPrj) : -1));

        // Byte 0x0D is 1 only for slot 0. Byte 0x0E is 0 only for the player's slot 0; every other
        // slot, and every enemy slot, gets 2.
        node[0x00C] = (byte)level;
        node[0x00D] = (byte)(index == 0 ? 1 : 0);
        node[0x00E] = (byte)(index == 0 && level == 0 ? 0 : 2);

        // Copies the five settings of the chosen difficulty row into consecutive 16-bit fields
        // starting at 0x010.
        for (int idx = 0; idx < 5; idx++)
        {
            PutS16(node, 0x010 + idx * 2, DifficultySettings[difficulty, idx]);
        }

        PutS16(node, 0x020, 6);
        AddRegistryTemplate(node, GpsNodeWritten);
    }

    static string Truncate(string text, int length)
    {
        return text.Length <= length ? text : text.Substring(0, length);
    }

    /// <summary>
    /// BitConverter follows the platform byte order.
    /// </summary>
    static void PutS32(byte[] data, int at, int value)
    {
        BitConverter.GetBytes(value).CopyTo(data, at);
    }

    /// <summary>
    /// Only the low 16 bits are kept; e.g. 0x10001 stores 1.
    /// </summary>
    static void PutS16(byte[] data, int at, int value)
    {
        BitConverter.GetBytes((short)value).CopyTo(data, at);
    }

    /// <summary>
    /// Writes no terminator; callers rely on the target bytes already being zero or write one
    /// themselves.
    /// </summary>
    static void PutString(byte[] data, int at, string text)
    {
        Encoding.ASCII.GetBytes(text).CopyTo(data, at);
    }

    /// <summary>
    /// Indexed by the clan and rival arguments of WritePlayerStarTemplates.
    /// </summary>
    static readonly string[] ClanBitmapNames = { "l1wolfcl", "l1jadefn", "l1gostbr", "l1smojag", "l1novact", "l1steelv" };
}

/// <summary>
/// Overlaid animated text with typewriter cursor and color codes.
/// </summary>
public sealed class TypedGlyph
{
    /// <summary>
    /// Pixel offsets from the text's left edge, used by the \T escape; it jumps to the first stop
    /// strictly greater than the current offset.
    /// </summary>
    public static readonly int[] TabStops =
    {
        0, 36, 72, 108, 144, 180, 216, 252, 288, 324, 360, 396, 432, 468, 504, 540, 576, 612, 640,
    };

    /// <summary>
    /// Palette used by the \A escape until the next space or escape resets the colours.
    /// </summary>
    static readonly byte[] LinkColors = ShellText.IdentityExcept(0, 255);

    readonly string text;
    readonly int left;
    readonly int top;
    readonly byte[] colors;
    readonly VfxFont font;
    /// <summary>
    /// Palette used for the next typed character; starts as colors and is reset to them at the
    /// start of each replay, at each escape and at each space.
    /// </summary>
    byte[] currentColors;
    int width;
    bool typed;
    bool registered;
    bool dirty;
    VfxImage image;
    ShellImage shown;

    /// <summary>
    /// True once the whole text has been drawn, either immediately or by typing.
    /// </summary>
    public bool Done { get; private set; }

    /// <summary>
    /// cursorX is an absolute x position and textIndex is the next character to type; -1 in both
    /// means typing has not started.
    /// </summary>
    int cursorX = -1;
    int textIndex = -1;

    public TypedGlyph(string text, int left, int top, byte[] colors, VfxFont font)
    {
        this.font = font;
        text = text ?? "";
        // A leading '~' is stripped and the text is centred on left, e.g. width 100 at left 320
        // starts at 270.
        bool centered = text.Length > 0 && text[0] == '~';
        this.text = centered ? text.Substring(1) : text;
        width = font.TextWidth(this.text);
        // Centring uses the width measured once here, which includes any escape characters in the
        // text.
        this.left = centered ? left - width / 2 : left;
        this.top = top;
        this.colors = colors;
        currentColors = colors;
    }

    /// <summary>
    /// Chooses between character-by-character typing (true) and drawing the whole text at once in
    /// Draw (false).
    /// </summary>
    public void SetTyped(bool value)
    {
        typed = value;
    }

    /// <summary>
    /// Restarts typing from the first character on the next TypeStep and switches to typed mode.
    /// </summary>
    public void Rewind()
    {
        Done = false;
        cursorX = -1;
        textIndex = -1;
        typed = true;
    }

    /// <summary>
    /// In typed mode it redraws everything typed so far. Otherwise it draws the full text with no
    /// escape handling and marks the glyph done. Both paths end with Flush.
    /// </summary>
    public void Draw()
    {
        if (text.Length == 0)
        {
            return;
        }

        if (typed)
        {
            DrawAllChars();
        }
        else
        {
            // Untyped drawing starts at x 0 in the image, which is already positioned at left.
            Register();
            int x = 0;
            foreach (char c in text)
            {
                x += font.Draw(image, x, 0, c, colors ?? ShellText.DefaultColors);
            }
            dirty = true;
            Done = true;
        }
        Flush();
    }

    /// <summary>
    /// Replays DrawNextChar from the start until textIndex returns to where it was. If typing had
    /// not started (-1), nothing is drawn.
    /// </summary>
    void DrawAllChars()
    {
        int until = textIndex;
        textIndex = -1;
        while (textIndex < until)
        {
            DrawNextChar();
        }
    }

    /// <summary>
    /// Advances typing by one character or escape. It returns true only once the text is exhausted,
    /// so one call past the last character is needed before Done is set.
    /// </summary>
    public bool TypeStep()
    {
        if (Done)
        {
            return true;
        }
        if (text.Length == 0)
        {
            return true;
        }
        return DrawNextChar();
    }

    /// <summary>
    /// Draws or interprets the next character and returns true only when nothing is left. Escapes
    /// change the cursor or palette without drawing; drawing uses image-local x, i.e. cursorX minus
    /// left.
    /// </summary>
    bool DrawNextChar()
    {
        Register();
        if (textIndex < 0)
        {
            currentColors = colors;
            textIndex = 0;
            cursorX = left;
        }

        if (text.Length <= textIndex)
        {
            currentColors = colors;
            Done = true;
            return true;
        }

        // A backslash consumes itself. An unrecognised code letter is not consumed, so it is drawn
        // as an ordinary character on the next step.
        if (text[textIndex] == '\\')
        {
            currentColors = colors;
            textIndex++;
            if (text.Length > textIndex)
            {
                char code = text[textIndex];
                switch (code)
                {
                    case 'T':
                    case 't':
                        textIndex++;
                        for (int i = 0; i < TabStops.Length; i++)
                        {
                            // Example: at offset 40 the cursor jumps to left + 72. Past the last
                            // stop (640) the cursor does not move.
                            if (cursorX - left < TabStops[i])
                            {
                                cursorX = TabStops[i] + left;
                                break;
                            }
                        }
                        break;
                    // \B moves the cursor left by the 3-character number that follows, e.g. "\B
                    // 10" moves back 10 pixels; a negative number moves it right.
                    case 'B':
                    case 'b':
                        textIndex++;
                        cursorX -= ReadNumber();
                        break;
                    // \G sets an absolute offset from left, e.g. "\G 72" puts the cursor at left +
                    // 72.
                    case 'G':
                    case 'g':
                        textIndex++;
                        cursorX = left + ReadNumber();
                        break;
                    case 'A':
                    case 'a':
                        textIndex++;
                        currentColors = LinkColors;
                        break;
                }
            }
        }
        else
        {
            // A space ends any \A link colouring before it is drawn.
            if (text[textIndex] == ' ')
            {
                currentColors = colors;
            }
            cursorX += font.Draw(image, cursorX - left, 0, text[textIndex], currentColors ?? ShellText.DefaultColors);
            dirty = true;
            textIndex++;
        }

        // Width grows to cover the furthest cursor position reached.
        if (cursorX - left + 1 > width)
        {
            width = cursorX - left + 1;
        }
        return false;
    }

    /// <summary>
    /// Consumes exactly three characters, even past the end of the text, then parses optional
    /// leading spaces, an optional sign and digits, stopping at the first non-digit: " 12" gives
    /// 12, "-5x" gives -5, "abc" gives 0.
    /// </summary>
    int ReadNumber()
    {
        var text = new StringBuilder();
        for (int i = 0; i < 3; i++)
        {
            if (textIndex < this.text.Length)
            {
                text.Append(this.text[textIndex]);
            }
            textIndex++;
        }

        int value = 0;
        int index = 0;
        string number = text.ToString();
        for (; index < number.Length && number[index] == ' '; index++)
        {
        }
        bool negative = index < number.Length && number[index] == '-';
        if (index < number.Length && (number[index] == '-' || number[index] == '+'))
        {
            index++;
        }
        while (index < number.Length && char.IsDigit(number[index]))
        {
            value = value * 10 + (number[index++] - '0');
        }
        return negative ? -value : value;
    }

    /// <summary>
    /// Creates the image and overlay entry once. Shutdown clears the flag, so the next draw creates
    /// them again.
    /// </summary>
    void Register()
    {
        if (registered)
        {
            return;
        }
        registered = true;
        // The image spans from left to x 640, at least 1 pixel wide, and is one font line tall.
        image = new VfxImage(Math.Max(1, 640 - left), font.Height, -1);
        // The overlay entry's label is the text cut to at most 24 characters.
        shown = ShellImage.Add(ShellView.Current.Overlay, image, left, top, text.Length > 24 ? text.Substring(0, 24) : text);
    }

    /// <summary>
    /// Pushes pixel changes to the overlay only when something was drawn since the last flush and
    /// the overlay entry exists.
    /// </summary>
    public void Flush()
    {
        if (!dirty || shown == null)
        {
            return;
        }
        dirty = false;
        shown.Refresh();
    }

    /// <summary>
    /// Destroys the overlay object and resets typing state so the glyph can be drawn again from
    /// scratch; typed mode and the measured width are kept.
    /// </summary>
    public void Shutdown()
    {
        Done = false;
        cursorX = -1;
        textIndex = -1;
        registered = false;
        dirty = false;
        if (shown != null)
        {
            UnityEngine.Object.Destroy(shown.gameObject);
        }
        shown = null;
        image = null;
    }
}
