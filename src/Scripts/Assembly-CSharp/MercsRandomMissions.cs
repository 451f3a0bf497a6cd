using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Random mission generator for mercenary contracts. It generates enemy forces, terrain and planets for a
/// contract, and writes the world, nav point, briefing, debriefing, contract and logo files that the
/// scenario archetypes load.
/// </summary>
public static class MercsRandomMissions
{
    /// <summary>RMG configuration shared by the scripting functions.</summary>
    public static readonly Config Current = new Config();

    /// <summary>Number of generated contracts this session, used for reseeding random missions.</summary>
    public static int PassCount;

    /// <summary>Current log file; <c>null</c> when it's not logging.</summary>
    static StreamWriter log;

    const int SkillLevels = 8;
    const int FirstTerrain = 26;            // first non-objective piece
    const int PieceSize = 71000;            // terrain pieces are all the same size
    const int SlotCount = 30;

    /// <summary>Name of the contract's planet; valid values are <see cref="Planets"/>.</summary>
    public static string Planet
    {
        get => Current.Planet;
        set => Current.Planet = value;
    }

    /// <summary>Mission type, either SearchAndDestroy, Defend, or Reconnaissance.</summary>
    public static int MissionType
    {
        get => Current.MissionType;
        set => Current.MissionType = value;
    }

    /// <summary>Game difficulty, one of Easy/Normal/Hard (0/1/2).</summary>
    public static int Difficulty
    {
        get => Current.Difficulty;
        set => Current.Difficulty = value;
    }

    /// <summary>These statics survive across plies, but individual sessions must start from a clean slate.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Runs before scenes load, so a session never inherits configuration or PassCount from an
        // earlier one in the same process.
        Current.Clear();
        PassCount = 0;
    }

    /// <summary>Table of candidate planets: name, agency (faction) code, and index of its planet file.</summary>
    public static readonly (string Name, int Type, int Top)[] Planets = 
    {
        ("Glen Garry"  , 0,  0),
        ("Whittington" , 0,  7),
        ("Kansu"       , 0, 12),
        ("Mississauga" , 0, 19),
        ("Woodstock"   , 0, 25),
        ("Alegedi"     , 1, 28),
        ("Tok Do"      , 1, 33),
        ("Lands End"   , 1, 37),
        ("Corsica Nueva", 1, 41),
        ("Bad News"    , 1, 43),
        ("Orestes"     , 2, 44),
        ("Al Hillah"   , 2, 45),
        ("Grumium"     , 2, 46),
        ("Karbala"     , 2, 47),
        ("Ueda"        , 2, 48),
    };

    /// <summary>Table of planet file prefixes.</summary>
    static readonly string[] PlanetFiles =
    {
        "mcc1", "mcc2", "mcc3", "mcc4", "mcc5", "mcc6", "mcc7", "iva1", "iva2", "iva3", "iva4", "iva5",
        "sig1", "sig2", "sig3", "sig4", "wol1", "wol2", "wol3", "lut1", "lut2", "lut3", "lut4", "lut5",
        "lut6", "bet1", "bet3", "bet5", "gra1", "gra2", "gra3", "gra4", "gra5", "out1", "out2", "out3",
        "out4", "tra1", "tra2", "tra3", "tra4", "big1", "rec1", "rec2", "sur1", "dou1", "dow2", "myb1",
        "rog1", "med1", "rev1", "mou1", "dom1", "wou1", "buz1"
    };

    /// <summary>
    /// Table of information about factions, including capitalization (for text), abbreviation (for
    /// callsigns), logo resource number (in PRJ), and a mission file tag.
    /// </summary>
    static readonly (string Name, string Abbrev, int Logo, string Tag)[] Factions =
    {
        ("Federated Commonwealth", "FC"  , 793, "FEDCOM"),
        ("Draconis Combine"      , "DC"  , 814, "DRACONIS"),
        ("Free Rasalhague Republic", "FRR", 794, "FREERASS"),
        ("Wolf Clan"             , "Wolf", 813, ""),
        ("Smoke Jaguar"          , "SJ"  , 790, ""),
        ("Ghost Bear"            , "GB"  , 811, ""),
        ("Jade Falcon"           , "JF"  , 812, ""),
        ("None"                  , "None", 4106, "Defend")
    };

    static readonly string[] MissionTypes = { null, "Search and Destroy", "Defend", "Recon" };

    static readonly string[] PilotNames =
    {
        "Mamais      ", "Browder     ", "Burton      ", "Ferrer      ", "Keating     ", "Greenspan   ",
        "Franzen     ", "Hullett     ", "Peck        ", "Venckus     ", "Farmer      ", "Morten      ",
        "Jody        "
    };

    /// <summary>Pilot skill profiles by skill level, five values each as passed to the GPS writer.</summary>
    static readonly short[,] Skills =
    {
        { 0, 0, 0, 0, 0 },
        { 1, 850, 1, 850,  1 },
        { 2, 700, 1, 700,  2 },
        { 3, 650, 1, 650,  2 },
        { 3, 550, 1, 550,  3 },
        { 4, 450, 1, 450,  3 },
        { 5, 350, 1, 350,  4 },
        { 6, 300, 1, 300,  6 },
        { 5, 250, 1, 250,  6 }
    };

    /// <summary>
    /// Tables of 'mechs by weight group, with abbreviation, file name and display name. Sizes are:
    /// 11, 10, 8, and 18.
    /// </summary>
    static readonly (string Abbrev, string File, string Name)[][] MechGroups =
    {
         new[]
         { ("cmd", "commando", "Commando"),
           ("jav", "javelin", "Javelin"),
           ("jen", "isjenner", "Jenner"),
           ("pnt", "panther", "Panther"),
           ("qud", "quikdraw", "Quickdraw"),
           ("urb", "urbanMec", "Urban Mech"),
           ("asa", "assassin", "Assassin"),
           ("cic", "cicada", "Cicada"),
           ("cnt", "clint", "Clint"),
           ("whw", "whitworth", "Whitworth"),
           ("sen", "sentinel", "Sentinel")
         },

         new[]
         { ("cen", "centurion", "Centurion"),
           ("dra", "dragon", "Dragon"),
           ("hch", "hnchback", "Hunchback"),
           ("jag", "jagermec", "Jagermech"),
           ("tre", "trebuchet", "Trebuchet"),
           ("vin", "vindicator", "Vindicator"),
           ("crb", "crab", "Crab"),
           ("fla", "flashman", "Flashman"),
           ("bmb", "bombader", "Bombader"),
           ("cat", "catapult", "Catapult")
         },

         new[]
         { ("thg", "thug", "Thug"),
           ("atl", "atlas", "Atlas"),
           ("awe", "awesome", "Awesome"),
           ("cyc", "cyclops", "Cyclops"),
           ("ori", "orion", "Orion"),
           ("stk", "stalker", "Stalker          "),
           ("vic", "victor", "Victor"),
           ("zeu", "zeus", "Zeus")
         },

         new[]
         { ("aro", "stuka", "Aerotech"),
           ("drw", "direwolf", "Daishi"),
           ("ele", "elementl", "Elemental"),
           ("exe", "executnr", "Gladiator"),
           ("frm", "firemoth", "Dasher"),
           ("grg", "gargoyle", "Man O'War"),
           ("hlb", "hellbrgr", "Loki"),
           ("jnr", "jenner", "Jenner IIC"),
           ("ktf", "kitfox", "Uller"),
           ("lbk", "lineback", "LineBacker"),
           ("mdg", "maddog", "Vulture"),
           ("nga", "naga", "Naga"),
           ("nva", "nova", "Black Hawk"),
           ("ptm", "phantom", "Phantom"),
           ("stm", "strmcrow", "Ryoken"),
           ("smn", "summoner", "Thor"),
           ("tbr", "timbrwlf", "Mad Cat"),
           ("whk", "warhawk", "Masakari")
         }
    };

    /// <summary>Template pieces of every slot: 26 objectives, then the terrain pieces.</summary>
    static readonly string[] TemplatePieces =
    {
        "airport", "base1", "basea", "chemplnt", "drpshp1", "drpshp2", "drpshp3", "drpshp4", "drpshp5",
        "fieldhq", "firebase", "grdtower", "greek1", "hpg1", "indplnt2", "minerig", "nukeplnt", "office",
        "office1", "process1", "pumpstn3", "rdrarea1", "resextr", "smstk", "trainctr", "urbnspcl",
        "aaterra", "abterra", "black1", "black2", "black3", "black4", "black5", "black6", "black7", "dunes",
        "city1", "city2", "mesa1", "mesa2", "mesa3", "mesa4", "mesa5", "mesa6", "mesa7", "mesa8", "mesa9",
        "trancity", "urbnruin"
    };

    /// <summary>Generate all files of a random contract, logging to the RMG log file.</summary>
    /// <param name="config">Contract configuration; the date, mission type, difficulty and planet may be filled in.</param>
    /// <returns>RMG error code: 0 for success, 1 can't create a file, 2 bad parameter, 3 can't open a file,
    /// 4 out of memory.</returns>
    public static int Generate(Config config)
    {
        var slots = new Slot[SlotCount];

        // set up the 30 mission slots
        for (int i = 0; i < SlotCount; i++)
        {
            var slot = new Slot
            {
                Name = $"mis{i / 3}scn{i % 3 + 1}",
                EnemyStars = i % 3 + 1,
                Objectives = i % 3 + 1
            };
            // With group = i / 3, Type runs 2,0,1 over groups 0-6, then 2,0,1 again over groups
            // 7-9. The slot search needs MissionType = Type + 1, so Type 0 serves search and
            // destroy, 1 defend and 2 recon.
            slot.Type = ((i / 3) < 7) ? (i / 3 + 2) % 3 : ((i / 3) + 1) % 3;

            foreach (var name in TemplatePieces)
                slot.Pieces.Add(new Piece { Name = name });
            slots[i] = slot;
        }

        // a date of -1 picks a random date (instant action)
        bool instant = false;
        if (config.Date == -1)
        {
            // Instant action picks a year in 3044..3054 before the date check runs.
            config.Date = Rand(3044, 3054);
            instant = true;
        }

        // The log must be open before the inner Generate writes to it. The finally closes and
        // nulls it on every return, which makes Log a no-op afterwards.
        try { log = new StreamWriter(GameFiles.SimFile("rmglog.txt"), false, Encoding.ASCII); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { Debug.LogWarning("***** Can't open RMG log file "); return 1; }

        try { return Generate(config, slots, instant); }
        finally { try { log?.Close(); } catch (IOException) { } log = null; }
    }

    /// <summary>
    /// Core of it, but this has returns, and so must be split from the setup for the handle ownership rules.
    /// </summary>
    static int Generate(Config config, Slot[] slots, bool instant)
    {
        Log($"-------- RMG LOG FILE FOR DATE {config.Date}{(instant ? " Instant Action": "")}, seed={config.Seed} ----------\n");
        Log($"Success pay: {config.SuccessPay}, Fail pay: {config.FailPay}\n");

        bool errors;

        // Only the first bad parameter is logged. The return waits until after the planet lookup.
        if (config.Date < 3044)
        {
            Log("!! Date is less than 3044\n");
            errors = true;
        }
        else if (config.Planet.Length > 16)
        {
            Log("!! Planet name is too long\n");
            errors = true;
        }
        else if (config.MissionType < 0 || config.MissionType > 3)
        {
            Log("!! missionType value is not between 0 and 3\n");
            errors = true;
        }
        else
        {
            // Difficulty is stored as a byte, so it is never negative.
            errors = config.Difficulty > 3;
            if (errors) Log("!! difficulty level is not between 0 and 3\n");
        }

        // check planet name, but an empty name is allowed and defauled
        var planetName = config.Planet;
        // An empty name leaves this at 30, which differs from Planets.Length (15). The name check
        // below then passes, and ChooseFactions rolls a planet.
        int planet = (SlotCount);
        if (planetName.Length != 0)
        {
            planet = 0;
            for (; planet < Planets.Length && Planets[planet].Name != planetName; planet++) { }
        }

        if (errors) return 2;
        if (planet == Planets.Length)
        {
            Log("!! Planet name " + planetName + " not a valid name\n");
            return 2;
        }

        Log($"> mission type value was {config.MissionType}, diffulty level was {config.Difficulty}\n");

        // pick a random mission type and a default difficulty
        if (config.MissionType == 0) config.MissionType = (short)Rand(1, 3);
        // Difficulty 0 becomes 2, which WriteEnemyStars maps to skill row 5.
        if (config.Difficulty == 0) config.Difficulty = 2;

        Slot slot;
        do
        {
            slot = slots[Rand(0, SlotCount - 1)];
        } while (slot.Objectives > 2 || config.MissionType - slot.Type != 1);

        int pieceCount = slot.Pieces.Count;
        bool[] used = new bool[pieceCount];

        // generate a list of objectives and miscellaneous, shuffled together, standard MercsRMG style
        var pieces = new List<Piece>();
        do
        {
            // Draws only among the 26 objective pieces (0..25). used keeps them distinct, so the
            // loop ends with exactly slot.Objectives of them.
            int i = (ushort)Rand(0, 25);
            if (!used[i])
            {
                pieces.Add(slot.Pieces[i]);
                slot.Pieces[i].Objective = true;
                used[i] = true;
            }
        } while (slot.Objectives != pieces.Count);

        // add non-objectives
        {
            int i;
            do
            {
                // Terrain indices are 26..48 of the 49 template pieces. The loop stops at 24
                // pieces: one objective takes all 23 terrain pieces, two objectives take 22.
                i = (ushort)Rand(FirstTerrain, pieceCount - 1);
                if (i < pieceCount && !used[i])
                {
                    pieces.Add(slot.Pieces[i]);
                    used[i] = true;
                }
            } while (pieces.Count <= pieceCount - FirstTerrain);
        }

        // find a place to put them, and put objectives first
        int[] bounds = { 125000, -125000, -125000, 125000 }, cursor;
        bool again;
        // Trial layout: shuffle and place until every objective lands among the pieces that fit.
        // Terrain that doesn't fit is dropped in the real pass.
        do
        {
            for (int i = 0; i < slot.Objectives; ++i)
            {
                // Swaps each objective position with a random one, so objectives mix in among the
                // terrain.
                int ow = (ushort)Rand(0, pieces.Count - 1);
                if (i != ow && ow < pieces.Count)
                {
                    var temp = pieces[i];
                    pieces[i] = pieces[ow];
                    pieces[ow] = temp;
                }
            }

            cursor = new[] { -125000, -125000, -125000, -125000 };
            int found = 0;
            again = false;
            foreach (var piece in pieces)
            {
                int cenx, ceny;
                if (!Place(piece, bounds, cursor, out cenx, out ceny))
                {
                    // Only a misfit before all objectives are placed forces a retry. Terrain
                    // failing after them is accepted.
                    if (found < slot.Objectives)
                        again = true;
                    break;
                }
                if (piece.Objective) ++found;
            }
        } while (again);

        int digit = config.Digit;
        string worldFile = $"ran{digit}wld1.bwd";

        Log($"** Creating {worldFile}\n");

        var bwd = new MercsBwdWriter();
        bwd.Begin();

        var missionType = MissionTypes[config.MissionType];
        // An empty planetName is filled in here. It is written back so config keeps the rolled
        // planet.
        ChooseFactions(missionType, ref planetName, out int employer, out string planetFile, out int enemy, config.Date);

        config.Planet = planetName;
        var receiver = Factions[enemy].Name;
        var employerName = Factions[employer].Name;

        Log($"- {employerName} will {missionType} {receiver}\n");

        bwd.Include(planetFile, ushort.MaxValue);
        Log($"* Chose planet file {planetFile} for planet {planetName}\n");

        // These names match what WriteEnemyStars writes further down, en01star.bwd to
        // en03star.bwd.
        for (var i = 0; i < slot.EnemyStars; ++i)
            bwd.Include($"en{(i + 1):00}star.bwd", ushort.MaxValue - 1);

        // place the pieces in the world bwd, copying the objective areas
        cursor = new[] { -125000, -125000, -125000, -125000 };
        int areCounter = 1;
        string stepName = "", navName = "";
        foreach (var piece in pieces)
        {
            int cenx, ceny;
            if (piece.Objective)
            {
                var infn = "rmg\\" + piece.Name + ".bwd";
                // Slot mis3scn2 gives mis3are1.bwd and piece name mis3are1, since Head drops
                // ".bwd". The step name is mis3stp1.
                string outfn = $"{Head(slot.Name, 4)}are{areCounter}.bwd";

                Log("--> copy " + infn + " to " + outfn + "\n");
                int error = CopyFile(infn, outfn);
                if (error != 0) return error;

                piece.Name = Head(outfn, 8);
                stepName = $"{Head(slot.Name, 4)}stp{areCounter}";
                navName = $"randnav{areCounter}";
                ++areCounter;
            }

            if (!Place(piece, bounds, cursor, out cenx, out ceny))
                break; // RMG discards any reserves

            bwd.BlockTransform(1, 1, 1, 0, 0, 0, cenx, 0, ceny); // trans is not rotated, so no sin/cos
            bwd.BlockBegin(0, 0, 0, 1, 1, 1);
            if (piece.Objective)
            {
                bwd.Include(stepName, ushort.MaxValue);
                bwd.Include(piece.Name, ushort.MaxValue - 1);
                bwd.Include(navName, ushort.MaxValue - 1);
            }
            else
                bwd.Include(piece.Name, ushort.MaxValue);
            bwd.BlockEnd();
        }
        {
            var result = bwd.End(worldFile);
            if (result != 0) return result;
        }

        // create nav point files
        string[] navAlphas = { null, "Alpha", "Beta", "Gamma" };
        {
            int i = 1;
            foreach (var piece in pieces)
            {
                if (piece.Objective)
                {
                    string fileName = $"randnav{i}.bwd";
                    Log("* Creating " + fileName + "\n");
                    bwd.Begin();
                    // Objectives 1..3 get Alpha, Beta and Gamma. Slots chosen here have at most
                    // two.
                    bwd.NavPoint(0, 0, 0, 0.0, 1, 0, 0, 0, 100, 256, "Nav " + (i < navAlphas.Length ? navAlphas[i] : ""));
                    var result = bwd.End(fileName);
                    if (result != 0) return result;
                    ++i;
                }
            }
        }

        // generate enemy groups for each star
        int maxu;
        {
            // type is 0..2, and 1 (defend) gets fewer units per star.
            int result = WriteEnemyStars(bwd, slot.EnemyStars, config, Factions[enemy].Abbrev, config.MissionType - 1, out maxu);
            if (result != 0) return result;
        }

        // copy the slot's scenario data to its own bwd
        string source = "rmg\\" + slot.Name + ".bwd";
        string destination = $"ran{digit}scn1.bwd";
        Log("* copy " + source + " to " + destination + "\n");
        {
            int result = CopyFile(source, destination);
            if (result != 0) return result;
        }

        // create briefing, and failure and success memos
        var payStr = MercsFunds.Format(config.SuccessPay);

        bwd.Begin();
        bwd.Orders($"\\c{employerName} - Mercenary Briefing\\n\\n" +
            $"\\tYou are to engage in a {missionType} mission against {receiver} on the planet {planetName}.  " +
            $"You will receive your orders and objectives en route.  Check your objective summary screen " +
            $"to view your orders and check your Nav Computer for the latest satellite location data.  " +
            $"You must first locate your target objectives.\\n\\n" +
            $"Codename:\\t\\tNone\\n" +
            $"Planet:\\t\\t\\t{planetName}\\n" +
            $"Terrain:\\t\\tUnknown\\n" +
            $"Time:\\t\\t\\tUnknown\\n" +
            $"Mean Temperature:\\tUnknown\\n" +
            $"Mission Pay:\\t\\t{payStr} C-Bills plus bounty and bonus.\\n" +
            $"Expected Resistance:\\t{maxu} 'Mechs\\n" +
            $"Your Call-Sign:\\t\\tNone\\n\\n" +
            $"Objectives\\n" +
            $"Target:\\t\\t{missionType} all available objectives.\\n" +
            $"Bonus:\\t\\tDestroy all enemy units\\n" +
            $"Return:\\t\\tDustoff Site\\n");
        {
            var result = bwd.End($"ran{digit}brf1.bwd");
            if (result != 0) return result;
        }

        bwd.Begin();
        bwd.Orders("\\lMISSION FAILED\\n\\nI can't believe that someone as incompetent as you was so " +
            "highly recommended.\\n\\n\\q\\n");
        {
            var result = bwd.End($"ran{digit}dbff.bwd");
            if (result != 0) return result;
        }

        bwd.Begin();
        bwd.Orders("\\lMISSION SUCCESSFUL\\n\\nThank you, mercenary.\\n\\n\\tYour compensation of " 
            + payStr + " C-Bills has been deposited to your account.\\n\\n\\q\\n");
        {
            var result = bwd.End($"ran{digit}dbfs.bwd");
            if (result != 0) return result;
        }

        // finally, write the contract
        bwd.Begin();
        // maxu totals all stars (1..9): below 4 is light, 4-5 medium, 6 or more heavy.
        var levels = (maxu < 4) ? "light" : (maxu > 5) ? "heavy" : "medium";
        const int pad3 = 11;
        var rte = $"\\c\\l{employerName} Mercenary Contract\\n\\n" +
            $"\\t{employerName} requires a small Mercenary unit to perform a simple {missionType} mission " +
            $"on the planet {planetName} against {receiver}.  The latest intelligence data and final mission " +
            $"details will be sent to you en route.  Enemy resistance is expected to be {levels}.  " +
            $"{employerName} will pay for all travel expenses, all reasonable ammunition expenses, and " +
            $"will provide you with a Drop Ship.\\n\\n" +
            $"COMSTAR CONTRACT EVALUATION\\n" +
            $"\\tWorld:\\t\\t\\t{planetName}\\n" +
            $"\\tDuty:\\t\\t\\t{missionType}\\n" +
            $"\\tDuration: \\t\\t1 month\\n" +
            $"\\tMaximum Pay:\\t{payStr} C-Bills plus bounty and bonus\\n" +
            $"\\tMinimum Pay:\\t\\tBounty\\n" +
            $"\\tSalvage Rights:\\t\\tPoor\\n\n";
        // Length field is the text bytes plus a nul, rounded up to a multiple of 4, plus 8. For
        // 999 characters: (999 + 12) & ~3 = 1008 = 1000 + 8. The employer is always 0..2 here, so
        // the tag is never empty.
        bwd.Campaign(destination, Factions[employer].Tag, (Encoding.ASCII.GetByteCount(rte) + 1 + pad3) & ~3);
        bwd.Contents(rte);

        {
            var result = bwd.End($"rnd{digit}cam1.bwd");
            if (result != 0) return result;
        }

        // create the logo files as CEL
        {
            // The employer logo is MW2LOGO0. Each enemy star gets its own copy of the enemy logo,
            // MW2LOGO1..n.
            int result = WriteLogo(employer, 0);
            if (result != 0)
            {
                Log("---- Couldn't create logo0 file\n");
                return result;
            }

            for (int i = 1; i <= slot.EnemyStars; ++i)
            {
                result = WriteLogo(enemy, i);
                if (result != 0)
                {
                    Log($"---- Couldn't create logo{i} file\n");
                    return result;
                }
            }
        }

        return 0;
    }

    /// <summary>The first <paramref name="length"/> characters of a string.</summary>
    static string Head(string text, int length)
        => (text.Length <= length) ? text : text.Substring(0, length);

    /// <summary>Shift a piece by its dimensions and place it, possibly shifting the region down.</summary>
    static bool Place(Piece piece, int[] bounds, int[] cursor, out int x, out int y)
    {
        // Rectangles are {top, left, bottom, right}, the order Contains reads them in. Each call
        // lays the piece at the cursor and moves the cursor right by the width plus a 25000 gap.
        // When the right edge would pass bounds[3], it wraps to a new row that rises by the
        // tallest piece plus 25000.
        int[] area;
        do
        {
            // Every Piece keeps Width and Depth at PieceSize, so measuring the right edge with
            // Depth gives the same edge as Width.
            cursor[3] = cursor[1] + piece.Depth;
            if (bounds[3] < cursor[3])
            {
                // Wrap example with 71000 pieces: a third piece in a row would end at 138000. So
                // dx sends the left edge back to -125000, and dy = 71000 + 25000 = 96000 lifts the
                // bottom from -125000 to -29000.
                Shift(cursor, (bounds[1] - cursor[1]), (cursor[0] - cursor[2] + 25000));
                cursor[0] = cursor[2];
            }

            area = new[] { cursor[2] + piece.Depth, cursor[1], cursor[2], cursor[3] };
            if (cursor[0] <= area[0])
                cursor[0] = area[0];

            x = area[1] + (piece.Width >> 1);
            y = area[2] + (piece.Depth >> 1);
            // Repeating while the area covers the origin skips that spot. In the second row the
            // slot from -29000 to 42000 holds (0,0) on both axes, so the piece moves on.
            Shift(cursor, piece.Width + 25000, 0);
        } while (Contains(area, 0, 0));

        // False once a row starts at or above the top bound. Rows start at -125000, -29000, 67000
        // and 163000, with two pieces per row and the origin slot skipped, so at most five pieces
        // fit. Their centres are (-89500,-89500), (6500,-89500), (-89500,6500), (-89500,102500)
        // and (6500,102500).
        return cursor[2] < bounds[0];
    }
    static void Shift(int[] rect, int dx, int dy)
    {
        rect[1] += dx;
        rect[3] += dx;
        rect[0] += dy;
        rect[2] += dy;
    }
    static bool Contains(int[] rect, int x, int y)
        => rect[1] < x && x < rect[3] && rect[2] < y && y < rect[0];

    /// <summary>
    /// Pick a planet (if none is given) and opponents, then the planet file.
    /// </summary>
    static void ChooseFactions(string type, ref string planet, out int employer, out string planetFile, out int enemy, int date)
    {
        int top, agencyCode;
        // With no planet given, the planet file, owner faction and name are rolled independently.
        // top can reach any of the 55 planet files.
        if (planet.Length == 0)
        {
            top = Rand(0, 54);
            agencyCode = Rand(0, 2);
            planet = Planets[Rand(0, 14)].Name;
        }
        else
        {
            int i = 0;
            for (; i < Planets.Length && Planets[i].Name != planet; ++i) { }
            // An unknown name falls back to file index 0 and faction 0.
            top = i < Planets.Length ? Planets[i].Top : 0;
            agencyCode = i < Planets.Length ? Planets[i].Type : 0;
        }

        int targetCode;
        do
        {
            // The opponent is one of the other two factions among 0..2.
            targetCode = (ushort)Rand(0, 2);
        } while (targetCode == agencyCode);

        // In defend missions the planet's owner employs the player. Otherwise the owner is the
        // enemy.
        if (type == "Defend")
        {
            employer = agencyCode;
            enemy = targetCode;
        }
        else
        {
            enemy = agencyCode;
            employer = targetCode;
        }

        // clans as enemies from 3050 on
        if (date > 3049) enemy = (ushort)Rand(3, 6);

        // For example, top 12 gives "sig1plt1".
        planetFile = PlanetFiles[Math.Max(0, Math.Min(top, PlanetFiles.Length - 1))] + "plt1";
    }

    /// <summary>
    /// Pick a mech model for an enemy pilot, roughing up probabilities based on the current date
    /// (assault mechs delayed, aerospace mechs rare).
    /// </summary>
    static (string, string, string) PickMech(int date, out int index)
    {
        // Lengths of the four MechGroups lists, in order.
        int[] skills = { 11, 10, 8, 18 };
        int weightIndex;
        if (date < 3050)
        {
            // 3044-45 gives group 0, 3046-47 group 1, 3048-49 group 2. From 3050 on it is always
            // group 3.
            weightIndex = (short)((date - 3044) / 2);
            // About a quarter of the time (751..1000 out of 0..1000), the group is rerolled to
            // itself or a lighter one.
            if (Rand(0, 1000) >= 750)
                weightIndex = (short)Rand(0, weightIndex);
        }
        else
            weightIndex = 3;
        weightIndex = Math.Max(0, Math.Min(weightIndex, 3));

        // n*10 values divided by 10 give 0..n-1. For n = 8: 0..79 / 10 = 0..7.
        index = Rand(0, (skills[weightIndex] * 10) - 1) / 10;
        var mekGroup = MechGroups[weightIndex];
        return mekGroup[Math.Min(index, mekGroup.Length - 1)];
    }

    /// <summary>Generate one GPS unit for each enemy star; the first star's units are recorded in the config.</summary>
    static int WriteEnemyStars(MercsBwdWriter writer, int stars, Config config, string abbrev, int type, out int total)
    {
        // skill level from difficulty
        total = 0;
        // Difficulty 0 and 1 map to skill row 6, 2 to row 5, and 3 to row 1.
        int skill = 6;
        if (config.Difficulty == 1) skill = 6;
        else if (config.Difficulty == 2) skill = 5;
        else if (config.Difficulty == 3) skill = 1;
        int ESkill = skill;

        for (int star = 1; star <= stars; ++star)
        {
            var used = new[] { -1, -1, -1 };
            // the first star's mechs that this generation doesn't make leave no entry of the last
            if (star == 1) for (int i = 0; i < used.Length; ++i) config.SetEnemyMek(i, "");
            // Each later star uses the next row, clamped to 1..8, so row 0 of Skills is never
            // used. ESkill keeps the first star's level.
            skill = Math.Max(1, Math.Min(skill, SkillLevels));
            writer.Begin();
            // Defend (type 1) gets 0..19 / 10 + 1 = 1..2 units. Other types get 1..3.
            var units = (Rand(0, type == 1 ? 19 : 29) / 10 + 1);
            total += units;
            for (int pilot = 0; pilot < units; ++pilot)
            {
                var (idm, std, cs) = PickMech(config.Date, out int pick);

                int nameIndex;
                do
                {
                    // 0..129 / 10 gives 0..12, one of the 13 names. A star has at most three units
                    // and used holds three, so names within a star differ.
                    nameIndex = Rand(0, 129) / 10;
                    for (int i = 0; i < pilot && i < used.Length; ++i)
                        if (used[i] == nameIndex) { nameIndex = -1; break; }
                }
                while (nameIndex == -1);
                if (pilot < used.Length)
                    used[pilot] = nameIndex;

                var mechName = abbrev + " " + cs;
                var pilotName = nameIndex < PilotNames.Length ? PilotNames[nameIndex] : "";
                var variant = idm + "00std";

                MercsBwdWriter.Group = star;
                Log($"Writing gpspec for {std} mech in group {star}\n");

                writer.Gps(false, mechName, pilotName, std, false, variant, Skills[skill, 0], Skills[skill, 1],
                           Skills[skill, 2], Skills[skill, 3], Skills[skill, 4], 0, 0);

                // record the first star's mechs, commander callsign, and commander skill tier
                if (star == 1)
                {
                    if (pilot < 3) config.SetEnemyMek(pilot, variant);
                    // This is overwritten for every unit, so the first star's last unit ends up
                    // recorded as commander.
                    config.Callsign = mechName;
                    config.Pilot = pilotName;
                    config.EnemySkill = ESkill;
                }
            }

            int error = writer.End($"en{star:00}star.bwd");
            if (error != 0) return error;

            ++skill;
        }

        return 0;
    }

    /// <summary>Copy file across, preserving its content.</summary>
    static int CopyFile(string from, string to)
    {
        byte[] bytes = null;
        try
        {
            // Backslashes become '/' for the lookup. A missing input gives code 3, a failed write
            // code 1.
            string path = GameFiles.Locate(from.Replace('\\', '/'));
            if (path == null || !GameFs.FileExists(path)) throw new FileNotFoundException(from);
            bytes = GameFs.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { Log("----- Can't open the input file " + from + "\n"); return 3; }

        try { File.WriteAllBytes(GameFiles.SimFile(to), bytes); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { Log("----- Can't open the output file " + to + "\n"); return 1; }

        return 0;
    }

    /// <summary>Create a logo file that displays the employer (number <c>0</c>) or the enemy (number <c>&gt; 0</c>).</summary>
    static int WriteLogo(int faction, int number)
    {
        var prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : null;
        // Returns 3 when there is no shell, project or resource.
        byte[] bytes = prj != null ? prj.ReadPrjResource("CEL", Factions[faction].Logo) : null;
        if (bytes == null) return 3;

        // The logo is always written as 4098 bytes: longer resources are cut, shorter ones
        // zero-padded.
        var buffer = new byte[4098];
        Array.Copy(bytes, buffer, Math.Min(bytes.Length, buffer.Length));
        try { File.WriteAllBytes(GameFiles.SimFile($"MW2LOGO{number}.cel"), buffer); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { return 1; }
        return 0;
    }

    /// <summary>
    /// Hand-parse the tagged chunks of a random-campaign bwd. Records the scenario (CPGN) and contract
    /// text (CTNT).
    /// </summary>
    public static void LoadRandomCampaign(MercsGame game, string name)
    {
        if (string.IsNullOrEmpty(name)) return;

        // "RND5cam1" -> "RND5cam1" looked up as a loose bwd
        byte[] data = MercsFiles.LooseBwd("RND" + (name.Length > 3 ? name.Substring(3) : ""));
        // Files under 20 bytes are ignored.
        if (data== null || data.Length < 20) return;

        // The header holds the total length at offset 4. Chunks start at 12, each with a 4-byte
        // tag and a 4-byte size.
        int total = BitConverter.ToInt32(data, 4);
        int at = 12;
        while (at + 8 <= data.Length && at < total)
        {
            string tag = Encoding.ASCII.GetString(data, at, 4);
            int size = BitConverter.ToInt32(data, at + 4);
            if (tag == "CPGN")
            {
                game.Scenario = MercsGame.Str(data, at + 20, 16);
                // The scenario name is 16 bytes at offset 20 of the chunk. CPGN always advances
                // 160 bytes, whatever its size field holds.
                at += 160;
            }
            else
            {
                if (tag == "CTNT")
                    game.Contract = Encoding.ASCII.GetString(data, at + 8, Math.Max(0, Math.Min(size - 1, data.Length - at - 8)))
                                             .Split('\0')[0];
                // Without this, a size of zero or less would never advance.
                if (size <= 0) break;
                at += size;
            }
        }
    }

    /// <summary>
    /// Move the generated world (RANnWLD1.BWD) to the name the scenario loads (RANDWLD1.BWD). Done just
    /// before the launch.
    /// </summary>
    public static void PrepareWorld(string mission)
    {
        if (string.IsNullOrEmpty(mission) || !mission.ToUpperInvariant().Contains("RAN") || mission.Length < 4) return;
        string destination = GameFiles.SimFile("randwld1.bwd");
        try
        {
            // File.Move throws if the destination exists, so any earlier world is removed first.
            if (File.Exists(destination)) File.Delete(destination);
            // The digit is read at position 3, so "RAN2..." uses ran2wld1.bwd. Anything else uses
            // 0.
            int digit = mission[3] >= '0' && mission[3] <= '9' ? mission[3] - '0' : 0;
            string source = GameFiles.SimFile($"ran{digit}wld1.bwd");
            if (File.Exists(source)) File.Move(source, destination);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { Debug.LogWarning("MercsRandomMissions: could not move the world: " + ex.Message); }
    }

    /// <summary>Generate one contract's files, seeding the RNG; returns the seed for the record.</summary>
    public static int MakeContract(MercsGame game, int digit, int successPay, int failPay, bool newSeed, bool randomSeed)
    {
        var config = new Config();
        if (digit < 0)
        {
            var name = game.Scenario ?? "";
            // Scenario "RND5cam1" gives digit 5.
            digit = name.Length > 3 && char.IsDigit(name[3]) ? name[3] - '0' : 0;
        }
        config.Digit = digit;
        config.SuccessPay = successPay;
        config.FailPay = failPay;
        config.Date = game.Year;
        config.Planet = "";     // each bay slot rolls a fresh world

        int seed = 0;
        if (newSeed)
        {
            // The seed comes from PassCount and is stored in game.RandomSeed, so the same count
            // reproduces the same contract.
            game.RandomSeed = PassCount % 256000000;
            seed = game.RandomSeed;
            MercsRandom.Seed(seed);
        }
        else if (randomSeed)
        {
            // Draws a seed from the current stream and reseeds with it, so the recorded seed
            // regenerates the contract. With neither flag, the seed stays 0 and the stream runs
            // on.
            seed = MercsRandom.Next();
            MercsRandom.Seed(seed);
        }
        config.Seed = seed;

        // Errors are shown, but the seed is returned regardless.
        ShowError(Generate(config));
        return seed;
    }
    public static string MakeContract(MercsGame game, int digit, int successPay, int failPay, out int seed)
    {
        if (digit < 0)
        {
            var name = game.Scenario ?? "";
            digit = name.Length > 3 && char.IsDigit(name[3]) ? name[3] - '0' : 0;
        }
        // Seeds randomly only while game.ContractsSeeded is unset.
        seed = MakeContract(game, digit, successPay, failPay, false, !game.ContractsSeeded);
        // Matches the rnd{digit}cam1.bwd that Generate writes. LoadRandomCampaign turns the prefix
        // into "RND".
        return $"RND{digit}cam1";
    }

    /// <summary>Random integer between <paramref name="lo"/> and <paramref name="hi"/>, inclusive.</summary>
    static int Rand(int lo, int hi)
        => (int)(MercsRandom.Next() * (1.0 / 32767) * (hi + 1 - lo) + lo);

    static void Log(string text)
    {
        // Write errors are swallowed so logging never stops generation.
        try { log?.Write(text); }
        catch (IOException) { }
    }

    /// <summary>
    /// Display the MercsRMG error, replicating the original behavior.
    /// </summary>
    public static void ShowError(int error)
    {
        string errorText = null;
        switch (error)
        {
            case 1: errorText = "RMG could not create file#Ok"; break;
            case 2: errorText = "RMG was passed a bad parameter#Ok"; break;
            case 3: errorText = "RMG could not open a file#Ok"; break;
            case 4: errorText = "RMG -- out of memory#Ok"; break;
        }

        // Code 0 and unknown codes show nothing.
        if (errorText != null)
            ShellDialog.ShowMessage(errorText, null);
    }

    /// <summary>All accessible information for one Merc's random mission.</summary>
    public sealed class Config
    {
        /// <summary>
        /// mw2rmg.cfg layout:
        /// </summary>
        public const int Size = 243;

        /// <summary>Raw configuration bytes, as stored in the config file.</summary>
        public readonly byte[] Data = new byte[Size];

        const string FileName = "mw2rmg.cfg";

        /// <summary>Digit number for planet and scenario files (eg, <c>RAN2SCN1</c> versioning).</summary>
        public int Digit
        {
            // BitConverter reads and writes in the machine's byte order.
            get => BitConverter.ToInt16(Data, 0);
            set => PutS16(0, value);
        }

        /// <summary>Pay bonus for success, in C-Bills.</summary>
        public int SuccessPay
        {
            get => BitConverter.ToInt32(Data, 2);
            set => PutS32(2, value);
        }

        /// <summary>Penalty for failure, in C-Bills.</summary>
        public int FailPay
        {
            get => BitConverter.ToInt32(Data, 6);
            set => PutS32(6, value);
        }

        /// <summary>
        /// Game date. In random missions, this selects the enemy units seen. -1 means to
        /// randomize a date between 3044 and 3054.
        /// </summary>
        public int Date
        {
            get => BitConverter.ToInt32(Data, 10);
            set => PutS32(10, value);
        }

        /// <summary>Name of the mission planet (see <see cref="Planets"/> for valid names; or an empty string).</summary>
        public string Planet
        {
            get => GetString(14, 16);
            set => PutString(14, value, 16);
        }

        /// <summary>
        /// Mission type: <c>1</c> is search and destroy, <c>2</c> is defend, <c>3</c> is reconnaissance, and
        /// <c>0</c> means random. Defense alters the employers.
        /// </summary>
        public int MissionType
        {
            // The offset is written as SlotCount, whose value is 30. Changing SlotCount moves this
            // field.
            get => BitConverter.ToInt16(Data, SlotCount);
            set => PutS16(SlotCount, value);
        }

        /// <summary>Seed the contract was generated with; 0 for none.</summary>
        public int Seed
        {
            get => BitConverter.ToInt32(Data, 32);
            set => PutS32(32, value);
        }

        /// <summary>Skill level for enemies, mapped from difficulty.</summary>
        public int EnemySkill
        {
            get => BitConverter.ToInt32(Data, 36);
            set => PutS32(36, value);
        }

        /// <summary>Variants of the first enemy star's 'mechs, up to three (16 bytes each).</summary>
        public string EnemyMek(int i) => GetString(40 + i * 16, 16);
        public void SetEnemyMek(int i, string mek) => PutString(40 + i * 16, mek, 16);

        /// <summary>Callsign and pilot name of the enemy commander.</summary>
        public string Callsign
        {
            get => GetString(88, 66);
            set => PutString(88, value, 66);
        }
        public string Pilot
        {
            get => GetString(154, 66);
            set => PutString(154, value, 66);
        }

        /// <summary>Difficulty level, <c>0</c> for default through <c>3</c>; an aspect of skill.</summary>
        public int Difficulty
        {
            get => Data[225];
            // Stored in one byte, so values above 255 wrap.
            set => Data[225] = (byte)value;
        }

        /// <remarks>Important! The game <b>must</b> remove <c>mw2rmg.cfg</c> before a single player sim!</remarks>
        public void Clear()
            => Array.Clear(Data, 0, Size);

        /// <summary>
        /// The value is truncated to 16 bits.
        /// </summary>
        void PutS16(int at, int value)
            => BitConverter.GetBytes((short)value).CopyTo(Data, at);

        void PutS32(int at, int value)
            => BitConverter.GetBytes(value).CopyTo(Data, at);

        /// <summary>Load a nul-terminated <c>char[]</c>.</summary>
        string GetString(int at, int max)
        {
            var end = at;
            // Stops at the first nul or after max bytes.
            for (; end < at + max && end < Size &&  Data[end] != 0; ++end) { }
            return Encoding.ASCII.GetString(Data, at, end - at);
        }

        /// <summary>Store a nul-terminated <c>char[]</c>.</summary>
        void PutString(int at, string text, int max)
        {
            // The whole field is cleared and at most max-1 bytes are copied, so the last byte is
            // always nul. Planet therefore keeps 15 characters.
            Array.Clear(Data, at, max);      // nul-terminate without significant loops
            var bytes = Encoding.ASCII.GetBytes(text ?? "");
            Array.Copy(bytes, 0, Data, at, Math.Min(bytes.Length, max - 1));
        }

        /// <summary>Load, if present; what differentiates startup from a city visit.</summary>
        /// <returns><c>true</c> if existing; otherwise <c>false</c>.</returns>
        public bool Load()
        {
            try
            {
                var path = GameFiles.SimFile(FileName);
                if (!File.Exists(path)) return false;
                var bytes = File.ReadAllBytes(path);
                // A shorter file leaves the rest of Data as it was, and extra bytes are ignored.
                Array.Copy(bytes, Data, Math.Min(bytes.Length, Size));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { return false; }
        }

        public bool Save()
        {
            try
            {
                File.WriteAllBytes(GameFiles.SimFile(FileName), Data);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { return false; }
        }
    }

    sealed class Piece
    {
        public string Name;
        public bool Objective;
        public int Width = PieceSize;
        public int Depth = PieceSize;
    }
    sealed class Slot
    {
        public string Name;
        public readonly List<Piece> Pieces = new List<Piece>();
        public int EnemyStars;
        public int Type;
        public int Objectives;
    }
}
