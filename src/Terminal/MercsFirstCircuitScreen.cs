/*
 * Runs a scrolling credits screen: each frame it redraws the rows of a fixed text table that fall
 * inside a band of heights, above a looping logo movie. Row i sits at height i*20 + scroll, and
 * scroll drops by one per frame, so every row rises at the same speed and keeps 20 pixels from its
 * neighbours. Only rows from 105 to 459 are drawn, and first lets the loop skip rows that have
 * already left the top. Open creates the movie after starting the screen, Frame updates it while
 * it exists, and Close disposes it.
 */
using UnityEngine;

/// <summary>
/// Screen 29: rows of mixed-font text scroll up past a looping logo movie; lines starting with &lt; or ~ use font 6,
/// &gt; font 7, anything else font 11, each row centred; rows starting with ~ are drawn yellow.
/// </summary>
public sealed class FirstCircuitScreen : MercsMenuScreen
{
    /// <summary>
    /// Each entry is one 20 pixel row, and a null entry leaves an empty row; that is how the gaps
    /// between names and sections are made. Only the marker characters are stripped, so a plain row
    /// such as a job title keeps its first letter.
    /// </summary>
    private static readonly string[] Lines = new string[] {
        "<PRILETIA presents", null, "<MECHWARRIOR 2: MERCENARIES", null, null, null, "<based upon the BattleTech Universe created by", null, "<TALSATIX CORPORATION", null, null, null, "<PRODUCTION", null, null, "Director", ">ALDEN CROWE", null, "Producer", ">BRICE FALLOW", null, "Associate Producer", ">CORBIN ASHE", null, "Asset Manager", ">DELIA MARSH", null, null, null,
        "<PROGRAMMING", null, null, "Lead Programmer/3D Programmer", ">ELIAS TORVIK", null, "Shell Programmer", ">FINN R. HOLT Jr.", null, "Artificial Intelligence/RMG Programmer", ">GIDEON PRATT", null, "Multi-Player Programmer", ">HUGO LINDQVIST", null, "Win 95 Technical Director", ">IVAN OKORO", null, "Win 95 Programmers", ">IVAN OKORO", ">JASPER NUMATA", null,
        "Assistant Multiplayer Programmer", ">KIERAN BLYTHE", null, "Tools/Drivers Licensed From", ">LEOPOLD VANCE", ">MILO STRAND", null, null, null, "<DESIGN", null, null, "Lead Game Designer", ">NOEL HARTWIG", null, "Written by", ">NOEL HARTWIG", null, "Associate Game Designer", ">OSWIN CARRO", null, "Assistant Game Designer", ">PERCY LOWDEN", null, "Additional Writing by", ">QUINN ADAIR", null, "RMG Design by", ">OSWIN CARRO", ">GIDEON PRATT", null, "Intro Movie Script Written by", ">RHYS DALTON", null,
        null, null, "<ART", null, null, "3D Art and Animation, Mech Builder and Sim Art Direction", ">R.T. OSBORNE", null, "3d Animation and Mission Geometry", ">SILAS BRANDT", null, "Shell Design", ">SILAS BRANDT", null, "2D Art and Animation, and Sim Art Direction", ">TOBIAS WREN KESSLER", null, "Additional Sim Art Direction", ">ULRIC FENWAY", null, "3D Animation and Movies", ">VAUGHN ESTRIDGE",
        null, "Intro Movie by", ">MERIDIAN VISUALS", null, ">WARREN OYELARAN", ">XAVIER LUNDGREN", ">YANNICK BOWERS", ">ZANE FARRUGIA", ">ABEL TANAKA", null, "Shell Art Direction and Shell Art Creation", ">MERIDIAN VISUALS", null, ">WARREN OYELARAN", ">XAVIER LUNDGREN", ">YANNICK BOWERS", ">ZANE FARRUGIA", ">ABEL TANAKA", null, "Additional Shell Models", ">BASIL OKAFOR", null, "Team Photo by", ">CASPER MIRO", null, null, null,
        "<AUDIO", null, null, "Audio Director", ">CORBIN ASHE", null, "Original Musical Score", ">DORIAN KESTREL", null, "Sound Design, Bitchin' Betty and Cinematics Mix Created at", ">HARBORLIGHT SOUND STUDIO", null, "Sound Design and Mix", ">EMMETT CLAY WARDELL", null, "Bitchin' Betty Editing", ">FELIX P. ABERNATHY", null, "Asset Management", ">GRETA L. SOLBERG", null, "Digital Mastering and FIle Conversions", ">HOLDEN PRYCE", null,
        null, "Sound Engineering and Design", ">COPPER OWL AUDIO", ">IRVING DESMOND", null, "Additional Casting and Direction", ">IRVING DESMOND", null, "Additional Audio Engineering", ">JONAS WHITLOCK", null, "Voice-Over Talent", ">ADA QUILL", ">BEATRIX MOLINE", ">IRVING DESMOND", ">ELIAS TORVIK", ">CYRUS HALVORSEN", ">DEXTER NAYLOR", ">ELLIS MONROE", ">FLORA ENDICOTT", ">GRANT McALLISTER", ">HECTOR AMBROSE",
        ">IGOR BALLANTINE", ">JULIAN STROUD", ">KEITH ORMOND", ">NOEL HARTWIG", ">LIONEL BRACKETT", ">MAXIM THORNBURY", ">NADIA CROFT", ">R.T. OSBORNE", ">ALDEN CROWE", ">OTTO PELLETIER", ">PAULA WINTERS", ">ROSALIND KEMP", ">SAMSON ELDRIDGE", ">FINN ROLAND HOLT JR.", ">GIDEON PRATT", ">THEO MACKLIN", ">UNA BELLWEATHER", ">VERA LOCKWOOD", ">WILLA FARNSWORTH", ">CORBIN ASHE",
        ">AMOS RIDLEY", ">ANAND KOLLURI", ">BORIS QUENTIN", ">RUST HALLORAN", ">TARIQ SOLANKI", ">CONRAD MAYHEW", ">LUCAS PIKE", ">WADE ELI PARK", ">SILAS BRANDT", ">HARLAN CRISP", ">IRIS CALLOWAY", ">VAUGHN ESTRIDGE", null, null, null,
        "<PROMOTIONAL and PACKAGING MATERIALS", null, null, "Documentation Manager", ">NORRIS GALE", null, "Copywriter", ">QUINN ADAIR", ">MIRIAM OTAKE", null, "Manual Layout", ">PETRA KOVALIK", null, "Cover Art", ">CLIVE HASKETT", null, "Additional Cover Art", ">VAUGHN ESTRIDGE", null, null, null,
        "<CROSS PRODUCTION", null, null, "Associate Producer", ">ROLAND TIERNEY", null, "Production Coordinator", ">SIMON ARKWRIGHT", null, "Production Coordinator, Technical Help", ">TERRENCE MOBERLY", null, "Installer & Splash Screen Programmer", ">VINCENT OSEI", null, "Electronic Registration Programmer", ">WALLACE KIRBY", null, null, null,
        "<TALSATIX CORPORATION", null, null, "Talsatix Contact", ">ARCHIE LANGFORD", null, "Original BattleMech Designs by", ">BLAIR HOLLIS", ">CEDRIC VOSS", ">DUNCAN REILLY", null, "BattleTech Background Material by", ">EDGAR FINCH", ">FLETCHER DUNN", ">GARETH OLSEN", ">HORACE PENN", ">ISAAC DRUMMOND", ">JARVIS COLE", ">KENDRICK YATES", ">LORENZO BASSANI", ">MORGAN TRASK", ">NORA VALE-HASTINGS", ">OLIVER CRANSTON", ">PRISCILLA DOANE",
        ">REUBEN SALTER", ">YVES ROUX", null, "BattleTech Universe Creators", ">TRAVIS HELMAND", ">G. NEVILLE ASHGROVE III", null, "TALSATIX Senior Editor", ">WINIFRED CARR-DELANEY", null, null, null,
        "<QUALITY ASSURANCE", null, null, "Quality Assurance Manager", ">ABNER FALK", null, "Senior QA Project Lead", ">BERTRAND OAKES", null, "QA Project Leads", ">CALVIN IMAI", ">DALE FORTUNE", null, "Beta Test Liason", null, ">EZRA MILLWARD", null, "Bug Database Manager", null, ">FRANCIS DORN", null, "Mercs Test Team", null, ">GUSTAVO RENZI", ">HELGA BRANDVOLD", ">IGNATIUS WROBEL", ">JEROME TILLY", ">KELVIN ASHBY", ">LANCE MERRITT",
        ">ORSON DZURKO", ">PATRICK VINNEY", ">REGINA COLBURN", ">STANLEY PRESCOTT", ">TALIB HOSSEINI", ">UPTON BRAKE", ">VICTOR LAMBE", ">WESLEY ZAMORA", ">ALONSO CORDERO", ">BRENDA HALE", null, "QA Project Lead for MercNet", null, ">CLAUDE NEWELL", null, "MercNet Test Team", null, ">DARIUS FROST", ">EAMON KEEFE", ">FERGUS O'DONNELL", ">GORDON TAKEDA", ">HAROLD BENEDETTI", ">IRWIN LAO", null, null, null,
        "Special Thanks To...", null, ">CLEMENT HARDY, MARCUS LEVENTHAL, FREDERICK ASKEW, PRESTON LOOMIS,", ">RODERICK BALE, QUINCY MORLAND, WENDELL STROM, TESSA GARLAND,", ">ODETTE LAMBRECHT, HUBERT LYLE, NORBERT FAY, ARCHIE LANGFORD,", ">ANSEL BROOKMAN, DEREK HOLLOWAY, ULRIC FENWAY, MAEVE SINCLAIR,", ">DEXTER NAYLOR, MILO STRAND, CORMAC DELVIN, RHYS DALTON,", ">EDMUND BASTIEN, PHILIP KURIAN, NIALL KEARNEY, GILBERT HOWE,",
        ">RUPERT ALDRIDGE, ASTRID NYLUND, CORDELIA PASCOE, PAULA WINTERS", ">BRANDON TULLY, MIRELA DOBRESCU, FIONA McGRATH, THE FUGEES,", ">ELLIOT SUNG, ROWAN PRICE, MOSS, HENRIK VOGEL, ABNER FALK", ">AXEL LINDHOLM, MARLON TSENG, DEWI SANTOSO, CALEB WESTBROOK", ">NATHAN ARBOR, PIETER VAN DAM, ANTOINE DUVAL, RAUL PADILLA", ">TRISTAN OKE, LEVI HARMON, CLAUDIO RENN, BARNABY LOCKE, PIERCE DOYLE",
        ">BERTRAND OAKES, WYATT EMBRY, CONNOR BLAKE, JONAS WHITLOCK ", null, ">All the Wives and Girlfriends", null, ">All the Internal and External Beta Testers", null, ">...and EVERYONE else at PRILETIA who helped us create this product", null, null, null, null, null, null, null, null, null, null, null, null, null, ">THE LEGAL STUFF", null, "MechWarrior, BattleTech, BattleMech and 'Mech are registered", "trademarks and MechWarrior 2: Mercenaries, MercNet and Tri-M", "are trademarks of TALSATIX CORPORATION.", "Copyright (c) 1996 TALSATIX CORPORATION. All Rights Reserved. Used with Permission", null,
        "Uses Smacker Video Technology. Copyright (c) 1994 by", "Invisible, Inc. d.b.a. RAD Software", null, "Priletia is a registered trademark of Priletia, Inc.", "(c) 1996 Priletia, Inc. All rights reserved.", null, "All other trademarks and tradenames are the properties of", "their respective owners", null, null, null, null, null, null, null, null, null, null, null, "And Finally, The Infamous Mercenary Production Team Mottos", null, ">LIFE IS CHEAP, BATTLEMECHS ARE EXPENSIVE", ">STAY IN THE CAVE......STAY IN THE CAVE!", ">SLEEP IS NOT AN OPTION",
        ">THAT WHICH DOES NOT KILL YOU MAKES YOU STRONGER", ">OOOO LA LA LA", ">YOU'RE BUSTED", ">ITS CLASSIC!", null, null, null, null, ">THE END", null };

    /// <summary>
    /// Height of row 0 on this frame. Starting at 460 puts row 0 one pixel below the lowest drawn
    /// height of 459, so the first frame draws nothing and row 0 appears on the second. The value
    /// keeps falling below zero, since later rows add i*20 to it.
    /// </summary>
    private int scroll = 460;
    /// <summary>
    /// Index the drawing loop starts from. It only grows, moving to rows that have reached height
    /// 104 or above, so rows that have left the top are not walked again.
    /// </summary>
    private int first;
    /// <summary>
    /// Null before Open creates it and after Close disposes it.
    /// </summary>
    private LoopingMovie logo;

    /// <summary>
    /// The movie is created after Begin; Frame and Close both check it for null, so a frame that
    /// comes before it exists just runs without a logo.
    /// </summary>
    public static void Open(ShellMain shell)
    {
        FirstCircuitScreen screen = new FirstCircuitScreen();
        screen.Begin(shell, 29);
        screen.logo = new LoopingMovie(shell.View.MenuScreen, "amwlogo1", 120, 4);
    }

    protected override void Frame()
    {
        if (logo != null) logo.Update();
        ClearTexts();
        // Height of row first, taken before scroll drops, so this frame draws at the current
        // offset and the next frame one pixel higher. Example: first 3 and scroll 100 give 160;
        // row 4 is then at 180.
        int line = first * 20 + scroll;
        scroll--;
        if (first >= Lines.Length) return;
        VfxFont font6 = MercsShell.Font(Shell, 6);
        VfxFont font7 = MercsShell.Font(Shell, 7);
        VfxFont font11 = MercsShell.Font(Shell, 11);
        byte[] white = MercsShell.Colors(17);
        byte[] yellow = MercsShell.Colors(239);
        // Walks down from first, adding 20 per row, and stops at the first row lower than 459
        // instead of scanning the rest of the table.
        for (int i = first; i < Lines.Length && line <= 459; i++, line += 20)
        {
            // A row at 104 or above has passed the top: it is skipped and first moves to it. That
            // row is still above the band next frame, so it is skipped again and drawing resumes
            // after it.
            if (line <= 104) { first = i; continue; }
            string text = Lines[i];
            // A blank row draws nothing but still takes its 20 pixels, because the loop's
            // increment runs on continue.
            if (string.IsNullOrEmpty(text)) continue;
            char kind = text[0];
            // kind is read before stripping because the font depends on it, and it is used again
            // below to pick the color.
            VfxFont font = kind == '<' || kind == '~' ? font6 : kind == '>' ? font7 : font11;
            if (kind == '<' || kind == '>' || kind == '~') text = text.Substring(1);
            // A font that failed to load skips only this row; the height still advances, so later
            // rows keep their places.
            if (font == null) continue;
            // Centres the text on x 320: a text 200 pixels wide starts at x 220.
            Text(font, 320 - font.TextWidth(text) / 2, line, text, kind == '~' ? yellow : white);
        }
    }

    /// <summary>
    /// The field is cleared after disposing, so a second Close or a later Frame finds null and
    /// leaves the movie alone.
    /// </summary>
    protected override void Close()
    {
        if (logo != null) logo.Dispose();
        logo = null;
    }
}
