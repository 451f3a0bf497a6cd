/*
 * Runs the shell's mech lab screen. Draw picks one of three setups: the campaign mech bay, the Gbl
 * layout, or the Mercs layout when MercsLab is set. Frame is then called every frame to route
 * clicks, and Done tears the screen down and posts the next shell message. The displayed mech
 * lives in MechLab.Variant (V); the chassis and variant arrows reload it from
 * MechLab.VariantFiles, where indices below 100 are read as standard variants and 100–199 as user
 * variants. Customize swaps the summary fields for editing fields and component panels, whose
 * click handlers change V and call MechLab's Update methods; Save or Abort return through
 * EndCustomize, which reloads the variant file. Almost all state is static and shared by the
 * screen instance, the field callbacks and BuildTables, which rebuilds the field tables whenever
 * the game edition changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MechBayScreen : IShellScreen
{
    /// <summary>
    /// Draw and Frame test Mercs before this, so the Gbl branches run only when the Mercs lab is
    /// not active.
    /// </summary>
    static bool Gbl { get { return MechWarriorGames.IsGhostBearsLegacy; } }
    /// <summary>
    /// Every field lambda and click handler reads the variant through this getter at call time
    /// rather than keeping a reference, so a draw always shows whatever MechLab.Variant holds after
    /// the latest LoadMekFile.
    /// </summary>
    static MekVariant V { get { return MechLab.Variant; } }
    /// <summary>
    /// Chooses the heat sink model used by the handlers and by BuildTables. When true,
    /// V.HeatSinkCount is stored and changed directly and is kept at or above EngineRating / 25.
    /// When false, only V.HeatSinkMass changes, in steps of 100, and the displayed count is derived
    /// from that mass.
    /// </summary>
    static bool Titanium
    {
        get
        {
            return GameEditions.IsTitanium(GameFiles.Edition)
                || MechWarriorGames.Current == MechWarriorGame.Mercenaries;
        }
    }

    // Equipment id relative to the edition's equipment base.
    static int Classic(int id) { return id - MechLab.Equip(0); }

    /// <summary>
    /// The static draw and click callbacks have no screen instance, so they reach the shell through
    /// its singleton; instance code uses the shell field instead.
    /// </summary>
    static ShellMain Shell { get { return ShellMain.Instance; } }

    // Sound items in the shell database.
    const int LocationSoundItem = 80;
    const int AmbienceItem = 75;
    const int VariantSoundItem = 101;
    const int AcceptSoundItem = 102;
    const int GblLocationSoundItem = 82;
    const int GblAmbienceItem = 77;
    const int GblVariantSoundItem = 118;
    /// <summary>
    /// Video slots for the two Gbl arrow strips. GblLabels sets a strip to frame 1 while either
    /// arrow of its pair is hovered.
    /// </summary>
    const int GblChassisArrows = 4;
    const int GblVariantArrows = 0;
    /// <summary>
    /// Video slots for the Gbl button legends. Each button has a plain and a lit slot at the same
    /// position, and GblLabels shows one of each pair. DrawMercs plays its own legend files into
    /// these same slot numbers, so GblLabels serves both layouts.
    /// </summary>
    const int GblAcceptPlain = 17, GblCustomizePlain = 18, GblExitPlain = 19;
    const int GblAcceptLit = 20, GblCustomizeLit = 21, GblExitLit = 22;
    const int GblDeletePlain = 23, GblAbortPlain = 24, GblSavePlain = 25;
    const int GblDeleteLit = 26, GblAbortLit = 27, GblSaveLit = 28;

    /// <summary>
    /// Campaign layout, where the array index is the button id that HitTest returns and
    /// DisableButton takes: 0 exit, 1 star config, 2/3 next/previous chassis, 4/5 next/previous
    /// variant, 6 customize, 7 accept, 8 save, 9 abort, 10 delete. Save and Abort use the same
    /// rectangles as Customize and Exit, so only one pair may be enabled at a time.
    /// </summary>
    static readonly MenuButton[] Buttons = new MenuButton[11]
    {
        new MenuButton(50, 445, 149, 469, 100, 450, "<~EXIT LAB"),
        new MenuButton(404, 414, 474, 474, 440, 460, "~STAR CONFIG"),
        new MenuButton(303, 425, 330, 469, 300, 465, "NEXT CHASSIS"),
        new MenuButton(200, 425, 236, 469, 240, 465, "PREV CHASSIS"),
        new MenuButton(263, 425, 302, 469, 280, 465, "NEXT VARIANT"),
        new MenuButton(237, 425, 262, 469, 260, 465, "PREV VARIANT"),
        new MenuButton(50, 420, 149, 444, 100, 425, "<~CUSTOMIZE"),
        new MenuButton(50, 395, 149, 419, 100, 400, "<~ACCEPT MECH"),
        new MenuButton(50, 420, 149, 444, 100, 425, "<~SAVE"),
        new MenuButton(50, 445, 149, 469, 100, 450, "<~ABORT"),
        new MenuButton(490, 445, 589, 469, 540, 450, "<~DELETE"),
    };
    /// <summary>
    /// Background item per campaign. Draw indexes it with the campaign number, so only 0, 1 and 2
    /// are valid.
    /// </summary>
    static readonly int[] Backgrounds = new int[] { 15, 22, 10 };

    /// <summary>
    /// Gbl layout as (rectangle, id) pairs fed to AddButton. The ids match the campaign ids but id
    /// 1 is absent. The empty texts are drawn by no one: the legends come from the videos GblLabels
    /// switches.
    /// </summary>
    static readonly ValueTuple<MenuButton, int>[] GblButtons = new ValueTuple<MenuButton, int>[]
    {
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 434, 112, 458, 0, 0, ""), 0),
        new ValueTuple<MenuButton, int>(new MenuButton(287, 425, 307, 457, 0, 0, ""), 2),
        new ValueTuple<MenuButton, int>(new MenuButton(171, 425, 189, 457, 0, 0, ""), 3),
        new ValueTuple<MenuButton, int>(new MenuButton(449, 425, 469, 457, 0, 0, ""), 4),
        new ValueTuple<MenuButton, int>(new MenuButton(333, 425, 351, 457, 0, 0, ""), 5),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 401, 112, 425, 0, 0, ""), 6),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 368, 112, 392, 0, 0, ""), 7),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 418, 112, 442, 0, 0, ""), 8),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 385, 112, 409, 0, 0, ""), 9),
        new ValueTuple<MenuButton, int>(new MenuButton(493, 434, 581, 458, 0, 0, ""), 10),
    };

    // GB main-hub mode: from the hub itself, or from the combat simulator.
    // Default is the hub.
    public static int GblMode;
    /// <summary>
    /// Stage of the current pilot, captured on each Gbl draw (0 without a pilot). With GblMode 0, a
    /// nonzero stage locks the chassis arrows.
    /// </summary>
    static int gblStage;
    /// <summary>
    /// True between a successful Customize and Save/Abort in the Gbl and Mercs layouts. GblLabels
    /// reads it to pick the Save/Abort legends, and FrameMercs uses it to set the flag on
    /// MercsAwfulSlot.
    /// </summary>
    static bool gblCustomizing;

    // Location map offsets per location.
    static readonly int[] LocationMapLefts = new int[] { 75, 46, 86, 126, 10, 162, 39, 109 };
    /// <summary>
    /// With LocationMapLefts, the corner of the location highlight for each of the eight locations,
    /// relative to the (216, 52) origin that DrawLocationMap adds. Location 1 lands at (46 + 216,
    /// 206 + 52) = (262, 258), the same corner as its click cell in LocationMap.
    /// </summary>
    static readonly int[] LocationMapTops = new int[] { 171, 206, 206, 206, 204, 204, 310, 310 };

    /// <summary>
    /// Colour remap tables handed to the text renderer. Every Draw variant fills them so that entry
    /// 0 maps to 255 and every other entry to itself, except entry 1, which gets a per-role colour.
    /// </summary>
    static readonly byte[] WarningColors = new byte[256];
    static readonly byte[] ActiveColors = new byte[256];
    static readonly byte[] TextColors = new byte[256];

    // Component field lists; defined with the mech bay fields.
    static ScreenField[] engineFields, heatSinkFields, jumpJetFields;
    static ScreenField[] internalFields, armorFields, equipmentFields, weaponFields;
    /// <summary>
    /// componentFields is the panel currently shown beside screenFields, or null when none. Clicks
    /// test screenFields first, and every panel change hides the old array before showing the new
    /// one, so stale glyphs never stay on screen.
    /// </summary>
    static ScreenField[] criticalFields, customizeFields, mechBayFields, componentFields;
    /// <summary>
    /// Either mechBayFields or customizeFields; Customize and EndCustomize swap it.
    /// </summary>
    static ScreenField[] screenFields;

    // Edition the component tables were last built for.
    static GameEdition? tablesEdition;

    /// <summary>
    /// Samples owned by the current visit. Done disposes and clears each one, and PlayChassisName
    /// disposes the previous chassis name sample before replacing it.
    /// </summary>
    static ShellSample locationSound, chassisNameSound, ambience, variantSound, acceptSound;
    /// <summary>
    /// Filled with the chassis Code in LoadChassis. Each Draw variant sets this format together
    /// with the video position below it.
    /// </summary>
    static string chassisVideoFormat = "awomp{0}";
    static int chassisVideoLeft, chassisVideoTop;
    /// <summary>
    /// chassisCount bounds selectedChassis. Every Draw variant resets the selection to 0 when it
    /// falls outside 0..chassisCount-1, and NextChassis and PreviousChassis wrap within it.
    /// </summary>
    static int chassisCount = 18;
    static int selectedChassis = 7;
    /// <summary>
    /// Index into MechLab.VariantFiles: below 100 a standard variant, 100–199 a user variant.
    /// Delete, Customize and SaveUserVariant all rely on this split.
    /// </summary>
    static int selectedVariant;
    /// <summary>
    /// Set by other screens before a StarConfig draw. Draw consumes it, clearing it on every call,
    /// and keeps the result in pickingStarMech for the current visit only.
    /// </summary>
    public static bool PickStarMech;
    static bool pickingStarMech;
    /// <summary>
    /// The message this screen was drawn with. Accept posts it back, so the screen returns to
    /// whatever opened it.
    /// </summary>
    static ShellMessage mechBayWParam = ShellMessage.ScreenFrame;
    /// <summary>
    /// Reset in Done, so the quick tips show again on each new visit.
    /// </summary>
    static bool mechBayTipShown, customizeTipShown;
    /// <summary>
    /// Shown as the mechBayFields title through a TextRef that is read at draw time. DrawMercs
    /// blanks it.
    /// </summary>
    static string callsignLine = "";

    readonly ShellMain shell;
    ButtonMenu menu;
    /// <summary>
    /// Set once by Done. The delete confirmation callbacks check it, so a dialog answered after the
    /// screen has closed changes nothing.
    /// </summary>
    bool done;

    /// <summary>
    /// Screens are created only by the Draw methods, which then fill in the menu.
    /// </summary>
    MechBayScreen(ShellMain shell)
    { this.shell = shell; }

    /// <summary>
    /// Unity calls this at subsystem registration, so the static selection, sounds and table
    /// edition start over on each play session even when static fields survive between sessions.
    /// Clearing tablesEdition forces the next Draw to rebuild the tables.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        tablesEdition = null;
        screenFields = componentFields = null;
        acceptSound = variantSound = ambience = chassisNameSound = locationSound = null;
        chassisVideoFormat = "awomp{0}";
        chassisVideoLeft = chassisVideoTop = 0;
        chassisCount = 18;
        selectedChassis = 7;
        selectedVariant = 0;
        PickStarMech = pickingStarMech = false;
        mechBayWParam = ShellMessage.ScreenFrame;
        mechBayTipShown = customizeTipShown = false;
        callsignLine = "";
    }

    /// <summary>
    /// Entry point for all three layouts. It rebuilds the tables if the edition changed, resolves
    /// star-mech picking, and hands off to DrawMercs or DrawGbl; otherwise it sets up the campaign
    /// screen: sounds, colours, background, menu, videos, preselected chassis and variant, then
    /// shows the summary fields.
    /// </summary>
    public static MechBayScreen Draw(ShellMain shell, int campaign, ShellMessage wParam)
    {
        MechBayScreen screen = new MechBayScreen(shell);

        // The component tables capture the mech lab slot numbers of the active
        // game edition, so rebuild them whenever the edition changes.
        if (tablesEdition != GameFiles.Edition)
        {
            // The old panel array belongs to the previous build, so it is dropped rather than
            // hidden later.
            BuildTables();
            componentFields = null;
        }

        // Picking needs both the PickStarMech request and a StarConfig draw. The request is
        // cleared whatever the outcome, so it applies to a single draw.
        pickingStarMech = PickStarMech && wParam == ShellMessage.StarConfig;
        PickStarMech = false;
        // With this null, PlayChassisName creates a fresh sample without touching an older one,
        // and Frame's quick-tip check does not wait on a sample from a previous visit.
        chassisNameSound = null;

        // Mercs is tested before Gbl, so a Mercs session never takes the Gbl path.
        if (Mercs)
            return DrawMercs(screen, shell, wParam);

        if (Gbl)
            return DrawGbl(screen, shell, wParam);

        // The location sound is played by NextLocation and SelectLocation; the ambience is set to
        // loop.
        locationSound = new ShellSample(shell.gameObject,
            shell.Database.GetItem(LocationSoundItem), "Location");
        locationSound.SetVolume(40);
        ambience = new ShellSample(shell.gameObject,
            shell.Database.GetItem(AmbienceItem), "Mech bay");
        ambience.EnableLoop();

        // Identity color maps; index 1 differs per role.
        for (int i = 0; i < 256; i++)
            TextColors[i] = ActiveColors[i] = WarningColors[i] = (byte)255;
        // The first loop sets all 256 entries to 255 and this one overwrites 1–255 with their own
        // index. Only entry 0 keeps 255; for example 5 stays 5, while entry 1 is remapped just
        // below and again per campaign.
        for (int i = 1; i < 256; i++)
            TextColors[i] = ActiveColors[i] = WarningColors[i] = (byte)i;
        TextColors[1] = 6;
        ActiveColors[1] = 1;
        WarningColors[1] = 8;

        // Indexes Backgrounds, so campaign must be 0, 1 or 2.
        shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);

        // The array index becomes the button id. Save and Abort start disabled and only Customize
        // turns them on.
        screen.menu = new ButtonMenu(shell.BodyFont, Buttons, Buttons.Length);
        screen.menu.DisableButton(8);
        screen.menu.DisableButton(9);
        // While picking, Exit, Customize, Accept and Delete are off, which leaves Star Config (id
        // 1) as the way back. Frame's Star Config case then stores the chosen variant before
        // posting StarConfig.
        if (pickingStarMech)
        {
            screen.menu.DisableButton(0);
            screen.menu.DisableButton(6);
            screen.menu.DisableButton(7);
            screen.menu.DisableButton(10);
        }

        // Clears the previous screen's videos before the slots are reused.
        ShellVideo.CloseAll();
        // Each campaign plays the same slot layout with its own files. Slot 12 is the highlight
        // that DrawLocationMap moves, slots 10–14 are those the component buttons toggle, slot 5
        // is the star config video and slots 6–9 are the videos Frame shows while an arrow is
        // held. Each case also sets the chassis video format and position and entry 1 of
        // WarningColors.
        switch (campaign)
        {
            case 0:
                ShellVideo.Play(0, "awogrid", 140, 310, 74);
                ShellVideo.Play(1, "wwomp1", 12, 52, 66);
                ShellVideo.Play(10, "wwomp4ar", 216, 52, 100);
                ShellVideo.Play(11, "wwomp7cr", 436, 52, 100);
                ShellVideo.Play(12, "wwomp4mp", 75, 171, 33);
                ShellVideo.Play(13, "wwomp5wa", 216, 52, 100);
                ShellVideo.Play(14, "wwomp1es", 436, 52, 66);
                ShellVideo.Play(4, "wwobkg", 219, 429, 2);
                ShellVideo.Play(5, "wwostar", 407, 410, 74);
                ShellVideo.Play(6, "wwocn", 290, 433, 100);
                ShellVideo.Play(7, "wwocp", 240, 435, 100);
                ShellVideo.Play(8, "wwovn", 300, 429, 100);
                ShellVideo.Play(9, "wwovp", 220, 432, 100);
                chassisVideoFormat = "awomp{0}";
                chassisVideoLeft = 326;
                chassisVideoTop = 383;
                WarningColors[1] = 23;
                break;
            case 1:
                ShellVideo.Play(0, "ajfgrid", 108, 306, 74);
                ShellVideo.Play(1, "wjfmp1", 12, 52, 66);
                ShellVideo.Play(10, "wjfmp4ar", 216, 52, 100);
                ShellVideo.Play(11, "wjfmp7cr", 436, 52, 100);
                ShellVideo.Play(12, "wjfmp4mp", 75, 171, 33);
                ShellVideo.Play(13, "wjfmp5wa", 216, 52, 100);
                ShellVideo.Play(14, "wjfmp1es", 436, 52, 66);
                ShellVideo.Play(4, "wjfbkg", 216, 434, 2);
                ShellVideo.Play(5, "wjfstar", 369, 416, 8);
                ShellVideo.Play(6, "wjfcn", 286, 438, 100);
                ShellVideo.Play(7, "wjfcp", 242, 438, 100);
                ShellVideo.Play(8, "wjfvn", 296, 434, 100);
                ShellVideo.Play(9, "wjfvp", 220, 437, 100);
                chassisVideoFormat = "ajfmp{0}";
                chassisVideoLeft = 326;
                chassisVideoTop = 383;
                WarningColors[1] = 23;
                break;
            case 2:
                ShellVideo.Play(0, "aiagrid", 108, 306, 74);
                ShellVideo.Play(1, "wiamp1", 12, 52, 66);
                ShellVideo.Play(10, "wiamp4ar", 216, 52, 100);
                ShellVideo.Play(11, "wiamp7cr", 436, 52, 100);
                ShellVideo.Play(12, "wiamp4mp", 75, 171, 33);
                ShellVideo.Play(13, "wiamp5wa", 216, 52, 100);
                ShellVideo.Play(14, "wiamp1es", 436, 52, 66);
                ShellVideo.Play(4, "wiabkg1", 219, 414, 4);
                ShellVideo.Play(5, "wiastar", 413, 417, 36);
                ShellVideo.Play(6, "wiacn", 265, 430, 36);
                ShellVideo.Play(7, "wiacp", 238, 437, 36);
                ShellVideo.Play(8, "wiavn", 302, 431, 36);
                ShellVideo.Play(9, "wiavp", 223, 437, 36);
                chassisVideoFormat = "aiamp{0}";
                chassisVideoLeft = 310;
                chassisVideoTop = 383;
                WarningColors[1] = 202;
                break;
        }

        // Outside picking, SetStarMech(0, null, null) runs before the chassis is read back, so the
        // preselection comes from StarState after that call. While picking, the star's existing
        // mech is read unchanged.
        if (!pickingStarMech)
            StarState.SetStarMech(0, null, null);
        // Taken from the mission briefing screen, so this lab offers the same chassis count.
        chassisCount = MissionBriefingScreen.GetChassisCount();
        selectedVariant = 0;
        selectedChassis = StarState.GetStarMechChassis(-1);
        // A non-negative chassis means a variant is set. Its fourth and fifth characters form a
        // two-digit number: "tar07usr" gives 7, and when IsStandard rejects the file, 100 is added
        // to give 107, the slot SaveUserVariant writes that name to.
        if (selectedChassis >= 0)
        {
            string variant = StarState.GetStarMechVariant(-1);
            selectedVariant = (CharAt(variant, 3) - '0') * 10 + (CharAt(variant, 4) - '0');
            if (!MechLab.IsStandard(variant))
                selectedVariant += 100;
        }
        else
            selectedChassis = 0;
        // A chassis beyond this lab's count falls back to 0.
        if (selectedChassis >= chassisCount)
            selectedChassis = 0;
        // Customize is unavailable for chassis 15 and above, and Delete only applies to user
        // variants. While picking, both are already off.
        if (!pickingStarMech)
        {
            if (selectedChassis >= 15)
                screen.menu.DisableButton(6);
            if (selectedVariant < 100)
                screen.menu.DisableButton(10);
        }

        variantSound = new ShellSample(shell.gameObject,
            shell.Database.GetItem(VariantSoundItem), "Variant");
        variantSound.SetVolume(50);
        acceptSound = new ShellSample(shell.gameObject,
            shell.Database.GetItem(AcceptSoundItem), "Accept");
        acceptSound.SetVolume(50);

        // Callsign line with the pilot and the star's tonnage limit.
        CustomStar star0 = StarState.GetStar(-1);
        // For a pilot called Ace on a star with tonnage 60 this reads "~CALLSIGN: Ace (60.00 T
        // MAX)". The star's Selected index must name an existing mech.
        callsignLine = string.Format("~CALLSIGN: {0} ({1}.00 T MAX)",
            star0.Mechs[star0.Selected].Pilot, star0.Tonnage);

        // LoadChassis fills V before ShowFields draws mechBayFields, whose getters all read V.
        PlayChassisName();
        LoadChassis();
        screenFields = mechBayFields;
        ScreenField.ShowFields(screenFields);
        // Kept for Accept, which posts it back when leaving.
        mechBayWParam = wParam;
        return screen;
    }

    // Button slots: 0 Exit, 2/3 chassis up/down, 4/5 variant up/down,
    // 6 Customize, 7 Accept, 8 Save, 9 Abort, 10 Delete. Video slots:
    // 4 chassis arrows, 0 variant arrows.
    static MechBayScreen DrawGbl(MechBayScreen screen, ShellMain shell, ShellMessage wParam)
    {
        // This layout never picks a star mech and always starts outside customizing. The pilot's
        // stage decides below whether the chassis arrows are locked.
        pickingStarMech = false;
        gblCustomizing = false;
        GblPilot pilot = GblPilots.Current;
        gblStage = pilot != null ? pilot.Stage : 0;

        locationSound = new ShellSample(shell.gameObject,
            shell.Database.GetItem(GblLocationSoundItem), "Location");
        locationSound.SetVolume(40);
        ambience = new ShellSample(shell.gameObject,
            shell.Database.GetItem(GblAmbienceItem), "Mech lab");
        ambience.SetVolume(17);
        ambience.EnableLoop();
        variantSound = new ShellSample(shell.gameObject,
            shell.Database.GetItem(GblVariantSoundItem), "Variant");
        variantSound.SetVolume(50);
        // There is no accept sample here; only the campaign Frame's Star Config case plays one.
        acceptSound = null;

        // Same color map as the other games.
        for (int i = 0; i < 256; i++)
            TextColors[i] = ActiveColors[i] = WarningColors[i] = (byte)255;
        for (int i = 1; i < 256; i++)
            TextColors[i] = ActiveColors[i] = WarningColors[i] = (byte)i;
        TextColors[1] = 6;
        ActiveColors[1] = 1;
        // Entry 0 keeps 255 as in the other layouts; entry 1 is fixed here because there is no
        // per-campaign switch.
        WarningColors[1] = 202;

        // Mode 2 is the combat simulator.
        shell.View.LoadBackground(shell.Database, GblMode == 2 ? 10 : 16);
        // The menu is built empty and filled with AddButton so each rectangle gets its explicit
        // id; id 1 is never added, so HitTest cannot report it.
        screen.menu = new ButtonMenu(shell.BodyFont, new MenuButton[0], 0);
        foreach (ValueTuple<MenuButton, int> button in GblButtons)
            screen.menu.AddButton(button.Item1, button.Item2);
        screen.menu.DisableButton(8);
        screen.menu.DisableButton(9);

        ShellVideo.CloseAll();
        ShellVideo.Play(1, "wgbmp1", 13, 55, 70);
        ShellVideo.Play(10, "wgbmp4ar", 216, 55, 100);
        ShellVideo.Play(11, "wgbmp7cr", 436, 55, 100);
        ShellVideo.Play(12, "wgbmp4mp", 75, 171, 33);
        ShellVideo.Play(13, "wgbmp5wa", 216, 55, 100);
        ShellVideo.Play(14, "wgbmp1es", 436, 55, 70);
        // The arrow strips start at frame 0 and GblLabels switches frames. The plain and lit
        // legend of each button share a position, so GblLabels can show one and hide the other.
        ShellVideo.Play(GblChassisArrows, "wgbcsl", 171, 425, 1);
        ShellVideo.Play(GblVariantArrows, "wgbvrl", 333, 425, 1);
        ShellVideo.Play(GblAcceptPlain, "wgbacl", 24, 368, 68);
        ShellVideo.Play(GblCustomizePlain, "wgbcul", 24, 401, 68);
        ShellVideo.Play(GblExitPlain, "wgbexl", 24, 434, 68);
        ShellVideo.Play(GblAcceptLit, "wgbacd", 24, 368, 100);
        ShellVideo.Play(GblCustomizeLit, "wgbcud", 24, 401, 100);
        ShellVideo.Play(GblExitLit, "wgbexd", 24, 434, 100);
        ShellVideo.Play(GblDeletePlain, "wgbdll", 493, 434, 100);
        ShellVideo.Play(GblAbortPlain, "wgbabl", 24, 385, 100);
        ShellVideo.Play(GblSavePlain, "wgbsvl", 24, 418, 100);
        ShellVideo.Play(GblDeleteLit, "wgbdld", 493, 434, 100);
        ShellVideo.Play(GblAbortLit, "wgbabd", 24, 385, 100);
        ShellVideo.Play(GblSaveLit, "wgbsvd", 24, 418, 100);

        chassisVideoFormat = "ashmp{0}";
        chassisVideoLeft = 310;
        chassisVideoTop = 383;

        // The combat simulator (mode 2) has its own chassis count; the hub offers 24.
        chassisCount = GblMode == 2
            ? GblCombatSimulatorScreen.ChassisCount : 24;
        // Unlike the campaign Draw, this always resets the star mech before reading it back.
        StarState.SetStarMech(0, null, null);
        selectedVariant = 0;
        selectedChassis = StarState.GetStarMechChassis(-1);
        if (selectedChassis >= 0)
        {
            string variant = StarState.GetStarMechVariant(-1);
            selectedVariant = (CharAt(variant, 3) - '0') * 10 + (CharAt(variant, 4) - '0');
            if (!MechLab.IsStandard(variant))
                selectedVariant += 100;
        }
        else
            selectedChassis = 0;
        if (selectedChassis >= chassisCount)
            selectedChassis = 0;

        // chassisCount bounds selectedChassis, so this test passes whenever the clamp above has
        // run.
        if (!CanCustomize(chassisCount))
            screen.menu.DisableButton(6);
        if (selectedVariant < 100)
            screen.menu.DisableButton(10);
        // With GblMode 0 and a nonzero pilot stage, the chassis cannot be changed. FrameGbl
        // repeats this after customizing because EndCustomize re-enables ids 0–7.
        if (GblMode == 0 && gblStage != 0)
        {
            screen.menu.DisableButton(2);
            screen.menu.DisableButton(3);
        }
        // -1 means nothing hovered, so every shown legend starts in its plain state.
        GblLabels(-1, screen.menu);

        CustomStar star0 = StarState.GetStar(-1);
        callsignLine = string.Format("~CALLSIGN: {0} ({1}.00 T MAX)",
            star0.Mechs[star0.Selected].Pilot, star0.Tonnage);

        LoadChassis();
        // The ambience starts after the chassis has loaded; the campaign path never calls Start on
        // it.
        ambience.Start();
        screenFields = mechBayFields;
        ScreenField.ShowFields(screenFields);
        PlayChassisName();
        mechBayWParam = wParam;
        return screen;
    }

    // Plain/lit label states for the arrow and menu buttons.
    static void GblLabels(int hovered, ButtonMenu menu)
    {
        // Show(slot, true) clears flag 32 and Show(slot, false) sets it. All legend visibility
        // below goes through this helper, and the rest of the file sets flag 32 the same way on
        // slots it takes out of view.
        void Show(int slot, bool shown)
        {
            ShellVideo.SetFlags(slot, 32, shown ? 0 : 32);
        }
        // Both arrows of a pair share one strip. Hovering 2 or 3 puts the chassis strip on frame 1
        // and hovering 4 or 5 does the same for the variant strip; any other value, including -1,
        // selects frame 0.
        ShellVideo.SetFrame(GblChassisArrows, hovered == 2 || hovered == 3 ? 1 : 0);
        ShellVideo.SetFrame(GblVariantArrows, hovered == 4 || hovered == 5 ? 1 : 0);
        // While customizing, only Save (8) and Abort (9) have legends. Each is lit when hovered
        // and plain otherwise, and every other legend is hidden.
        if (gblCustomizing)
        {
            foreach (int slot in new[] { GblAcceptPlain, GblCustomizePlain, GblExitPlain,
                GblAcceptLit, GblCustomizeLit, GblExitLit, GblDeletePlain, GblDeleteLit })
                Show(slot, false);
            Show(GblSaveLit, hovered == 8);
            Show(GblSavePlain, hovered != 8);
            Show(GblAbortLit, hovered == 9);
            Show(GblAbortPlain, hovered != 9);
            return;
        }
        foreach (int slot in new[] { GblAbortPlain, GblSavePlain, GblAbortLit, GblSaveLit })
            Show(slot, false);
        Show(GblExitLit, hovered == 0);
        Show(GblExitPlain, hovered != 0);
        Show(GblCustomizeLit, hovered == 6);
        // The plain Customize legend also needs CanCustomize, so when that is false and the button
        // is not hovered, no Customize legend is shown.
        Show(GblCustomizePlain, hovered != 6 && CanCustomize(chassisCount));
        Show(GblAcceptLit, hovered == 7);
        Show(GblAcceptPlain, hovered != 7);
        // Delete legends appear only for user variants (slot 100 and up), matching what
        // EnableDelete does to the button.
        bool hasVariant = selectedVariant >= 100;
        Show(GblDeleteLit, hasVariant && hovered == 10);
        Show(GblDeletePlain, hasVariant && hovered != 10);
    }

    // Chassis title: everything before the two-space separator.
    static string GblTitle(int chassis)
    {
        // For "Atlas  heavy" the gap is at 5 and the title becomes "Atlas"; a name without a
        // double space is used whole.
        string name = StarState.MechChassis[chassis].Name;
        int gap = name.IndexOf("  ", StringComparison.Ordinal);
        if (gap >= 0)
            name = name.Substring(0, gap);
        // Chassis 24-28 carry an "I.S. - " prefix.
        return chassis >= 24 && chassis <= 28
            ? "I.S. - " + name : name;
    }

    /// <summary>
    /// Returns '\0' past the end instead of throwing, which lets the variant parsing in the Draw
    /// methods read a short name.
    /// </summary>
    static char CharAt(string text, int index)
    {
        return index < text.Length ? text[index] : '\0';
    }

    /// <summary>
    /// Called every frame. Mercs and Gbl are handed off first; otherwise it shows the quick tip,
    /// routes field clicks, updates the hover videos, runs the hovered button's action on a press,
    /// and calls Done once an action has chosen a message.
    /// </summary>
    public void Frame(float deltaTime)
    {
        if (Mercs)
        {
            FrameMercs();
            return;
        }
        if (Gbl)
        {
            FrameGbl();
            return;
        }
        ShellMouse mouse = shell.Mouse;
        int campaign = shell.SelectedCampaign;
        ShellMessage message = ShellMessage.ScreenFrame;

        // One-shot tips on the first visit to the mech lab.
        if (shell.QuickTips && !mechBayTipShown)
        {
            // Waits until the chassis name sample has finished, or there is none, before showing
            // the tip. It is then marked shown, so it appears once per visit.
            if (chassisNameSound == null || !chassisNameSound.IsPlaying)
            {
                ShellDialog.ShowOk(ShellDialog.MechLabTips(), null);
                mechBayTipShown = true;
            }
        }

        // LeftPressed is read once and used both for field clicks and for the button actions
        // below, so one press reaches both a field and a button where they overlap.
        bool clicked = mouse.LeftPressed;
        if (clicked)
        {
            // Main screen fields take precedence; the panel is only tested when no main field with
            // a handler is under the mouse. Only panel clicks redraw both sets here, because panel
            // handlers change V and the summary shows values derived from it.
            ScreenField field = ScreenField.FindFieldAt(screenFields, mouse.X, mouse.Y);
            if (field != null && field.Click != null)
                field.Click(field);
            else if (componentFields != null)
            {
                field = ScreenField.FindFieldAt(componentFields, mouse.X, mouse.Y);
                if (field != null && field.Click != null)
                {
                    field.Click(field);
                    ScreenField.RedrawFields(componentFields);
                    ScreenField.RedrawFields(screenFields);
                }
            }
        }

        // Returns the id of the enabled button under the mouse; the switch below treats ids
        // without a case as no action.
        int hovered = menu.HitTest(mouse.X, mouse.Y);

        // Each frame resets slot 5 and slots 6–9 to their un-hovered state, and the hovered case
        // below changes them back, so the videos follow the mouse without extra state. Campaign 2
        // uses flag 32 on slot 5, the others flag 1.
        if (campaign == 2)
            ShellVideo.SetFlags(5, 32, 32);
        else
            ShellVideo.SetFlags(5, 1, 1);
        for (int slot = 6; slot <= 9; ++slot)
            ShellVideo.SetFlags(slot, 32, 32);

        switch (hovered)
        {
            case 0: // Exit
                if (clicked)
                    message = ShellMessage.ReadyRoom;
                break;
            case 1: // Star Config / go
                // The star video reacts to hover the same way the reset above treats it for each
                // campaign.
                if (campaign == 2)
                    ShellVideo.Show(5);
                else
                    ShellVideo.SetFlags(5, 1, 0);
                if (clicked)
                {
                    acceptSound.Start();
                    // While picking, the current variant is stored on the star first. A zero
                    // result from SetStarMech shows the tonnage message and keeps the screen open.
                    if (pickingStarMech)
                    {
                        if (StarState.SetStarMech(-1, MechLab.VariantFiles[selectedVariant], null) == 0)
                            ShellDialog.ShowMessage("'Mech exceeds|Keshik Defined Maximum Tonnage (KDMT)|for mission.#Ok", null);
                        else
                            message = ShellMessage.StarConfig;
                    }
                    else
                        message = ShellMessage.StarConfig;
                }
                break;
            case 2:
            case 3: // Chassis up / down
                // While the button is held, hovered 2 shows slot 8 and 3 shows slot 9; the variant
                // arrows below show 6 and 7. The reset loop above hides them again each frame.
                if (mouse.LeftDown)
                    ShellVideo.Show(hovered == 2 ? 8 : 9);
                if (clicked)
                {
                    if (hovered == 2)
                        NextChassis();
                    else
                        PreviousChassis();
                    // The panel belongs to the old variant, so it is hidden and dropped. Customize
                    // follows CanCustomize(15), so chassis 15 and above can be customized only as
                    // a Tarantula, and it is never re-enabled while picking. Delete goes off
                    // because a chassis change always selects variant 0.
                    ScreenField.HideFields(componentFields);
                    componentFields = null;
                    ScreenField.RedrawFields(screenFields);
                    if (!CanCustomize(15))
                        menu.DisableButton(6);
                    else if (!pickingStarMech)
                        menu.EnableButton(6);
                    menu.DisableButton(10);
                }
                break;
            case 4:
            case 5: // Variant up / down
                if (mouse.LeftDown)
                    ShellVideo.Show(hovered == 4 ? 6 : 7);
                if (clicked)
                {
                    // The variant sample plays on every step, even when the step wraps back to the
                    // same slot.
                    variantSound.Start();
                    if (hovered == 4)
                        NextVariant();
                    else
                        PreviousVariant();
                    EnableDelete();
                }
                break;
            case 10: // Delete mech
                if (clicked)
                {
                    // Answer 1 is No. The deleted slot is emptied and the next filled variant is
                    // selected: deleting user slot 103 with 105 filled moves to 105, and with
                    // nothing filled above it the selection wraps to 0.
                    ShellDialog.ShowMessage("Delete this 'Mech?|Are you sure?#Yes|No",
                        delegate (int result)
                        {
                            if (result == 1 || done)
                                return;
                            MechLab.DeleteMekFile(MechLab.VariantFiles[selectedVariant]);
                            MechLab.VariantFiles[selectedVariant] = "";
                            NextVariant();
                            EnableDelete();
                        });
                }
                break;
            case 6: // Customize
                // Customize's result is ignored here; this layout tracks editing through the
                // enabled buttons alone.
                if (clicked)
                    Customize();
                break;
            case 7: // Accept mech
                if (clicked)
                {
                    // A zero result from SetStarMech brings up the tonnage message and keeps the
                    // screen; otherwise the screen returns with the message it was drawn with.
                    if (StarState.SetStarMech(-1, MechLab.VariantFiles[selectedVariant], null) == 0)
                        ShellDialog.ShowMessage("'Mech exceeds|Keshik Defined Maximum Tonnage (KDMT)|for mission.#Ok", null);
                    else
                        message = mechBayWParam;
                }
                break;
            case 8: // Save (active only while customizing)
            case 9: // Abort
                if (clicked)
                {
                    // Abort (9) always ends customizing. Save (8) ends it only when
                    // SaveUserVariant returns true, so a rejected mech stays in the editor.
                    if (hovered != 8 || SaveUserVariant())
                        EndCustomize();
                }
                break;
        }

        // Done runs at most once per screen; this frame's work is already complete when it is
        // called.
        if (message != ShellMessage.ScreenFrame)
            Done(message);
    }

    /// <summary>
    /// The chassis whose prefix is "tar". It can always be customized, gets only XL engines when
    /// customizing starts, and carries weapons and ammo only in locations 1–3.
    /// </summary>
    static bool Tarantula
    { get { return StarState.MechChassis[ChassisIndex].Prefix == "tar"; } }

    /// <summary>
    /// True for chassis indices below count, and always for the Tarantula. The Gbl and Mercs code
    /// pass chassisCount, which selectedChassis never reaches, so there it is true.
    /// </summary>
    static bool CanCustomize(int count)
    {
        return selectedChassis < count || Tarantula;
    }

    /// <summary>
    /// Gbl counterpart of Frame. Field dispatch is the same, but legends are updated through
    /// GblLabels every frame, and every button action runs only on the press, with no held-button
    /// videos or quick tips.
    /// </summary>
    void FrameGbl()
    {
        ShellMouse mouse = shell.Mouse;
        ShellMessage message = ShellMessage.ScreenFrame;
        bool clicked = mouse.LeftPressed;
        if (clicked)
        {
            ScreenField field = ScreenField.FindFieldAt(screenFields, mouse.X, mouse.Y);
            if (field != null && field.Click != null)
                field.Click(field);
            else if (componentFields != null)
            {
                field = ScreenField.FindFieldAt(componentFields, mouse.X, mouse.Y);
                if (field != null && field.Click != null)
                {
                    field.Click(field);
                    ScreenField.RedrawFields(componentFields);
                    ScreenField.RedrawFields(screenFields);
                }
            }
        }
        int hovered = menu.HitTest(mouse.X, mouse.Y);
        GblLabels(hovered, menu);

        if (clicked)
        {
            switch (hovered)
            {
                case 0: // Exit to the hub, or to the combat simulator.
                    // The message number depends on GblMode, as the case comment says.
                    message = GblShell.Message(GblMode == 2 ? 7 : 5);
                    break;
                case 2:
                case 3:
                    if (hovered == 2)
                        NextChassis();
                    else
                        PreviousChassis();
                    ScreenField.HideFields(componentFields);
                    componentFields = null;
                    ScreenField.RedrawFields(screenFields);
                    // Unlike Frame, Customize is enabled again after any chassis change that
                    // CanCustomize allows, without a picking check.
                    if (!CanCustomize(chassisCount))
                        menu.DisableButton(6);
                    else
                        menu.EnableButton(6);
                    menu.DisableButton(10);
                    break;
                case 4:
                case 5:
                    variantSound.Start();
                    if (hovered == 4)
                        NextVariant();
                    else
                        PreviousVariant();
                    EnableDelete();
                    break;
                case 6: // Customize
                    // Customize returns false when all user slots are taken, so gblCustomizing
                    // stays false and the normal legends remain.
                    gblCustomizing = Customize();
                    break;
                case 7: // Accept mech
                    if (StarState.SetStarMech(-1, MechLab.VariantFiles[selectedVariant], null) == 0)
                        ShellDialog.ShowMessage("'Mech exceeds|Keshik Defined Maximum Tonnage (KDMT)|for mission.#Ok", null);
                    else
                        message = mechBayWParam;
                    break;
                case 8:
                case 9:
                    // Abort always leaves the editor and Save only on success. The stage lock and
                    // the Customize state are re-applied because EndCustomize enables ids 0–7
                    // unconditionally.
                    if (hovered != 8 || SaveUserVariant())
                    {
                        gblCustomizing = false;
                        EndCustomize();
                        if (GblMode == 0 && gblStage != 0)
                        {
                            menu.DisableButton(2);
                            menu.DisableButton(3);
                        }
                        if (!CanCustomize(chassisCount))
                            menu.DisableButton(6);
                    }
                    break;
                case 10: // Delete mech
                    ShellDialog.ShowMessage("Delete this 'Mech?|Are you sure?#Yes|No",
                        delegate (int result)
                        {
                            if (result == 1 || done)
                                return;
                            MechLab.DeleteMekFile(MechLab.VariantFiles[selectedVariant]);
                            MechLab.VariantFiles[selectedVariant] = "";
                            NextVariant();
                            EnableDelete();
                        });
                    break;
            }
        }

        if (message != ShellMessage.ScreenFrame)
            Done(message);
    }

    // Only user variants (slots 100 and up) can be deleted.
    void EnableDelete()
    {
        // Called after every variant change and after leaving the editor, so Delete always matches
        // the current slot.
        if (selectedVariant < 100)
            menu.DisableButton(10);
        else
            menu.EnableButton(10);
    }

    /// <summary>
    /// Starts editing. It picks a free user slot for the name, forces an XL engine on a Tarantula,
    /// hides the arrows and chassis video, swaps in the customize fields with the engine panel, and
    /// limits the menu to Save and Abort. It returns false, changing nothing, when slots 100–199
    /// are all taken.
    /// </summary>
    bool Customize()
    {
        // Find a free user variant slot.
        int slot = 100;
        // The first empty user slot sets the new variant's number: with 100 and 101 used, slot 102
        // gives "User Variant #3". SaveUserVariant repeats the search and writes to the slot it
        // finds at that time.
        for (; slot < 200; ++slot)
            if (MechLab.VariantFiles[slot].Length == 0)
                break;
        if (slot >= 200)
        {
            ShellDialog.ShowMessage("Error: Too many mechs|of this variant to save.#Ok", null);
            return false;
        }

        V.VariantName = string.Format("User Variant #{0}", slot - 99);
        // Tarantulas take XL engines only.
        if (Tarantula && V.Engine < 10000)
            ToggleEngineType(null);
        // Gbl and Mercs take both arrow strips (slots 4 and 0) out of view with flag 32; the
        // campaign layout sets flag 1 on slot 0.
        if (Gbl || Mercs)
        {
            ShellVideo.SetFlags(4, 32, 32);
            ShellVideo.SetFlags(0, 32, 32);
        }
        else
            ShellVideo.SetFlags(0, 1, 1);
        CloseChassisVideo();

        // Both sets swap in hide-then-show order, and the engine panel opens first.
        ScreenField.HideFields(screenFields);
        screenFields = customizeFields;
        ScreenField.ShowFields(screenFields);
        ScreenField.HideFields(componentFields);
        componentFields = engineFields;
        ScreenField.ShowFields(componentFields);

        // Ids 0–7 and 10 go off and Save/Abort come on, so during editing the menu offers only
        // those two, plus the Mercs weapon table buttons.
        for (int i = 0; i <= 7; ++i)
            menu.DisableButton(i);
        menu.DisableButton(10);
        menu.EnableButton(8);
        menu.EnableButton(9);

        if (Mercs)
        {
            menu.EnableButton(MercsClanWeapons);
            menu.EnableButton(MercsInnerSphereWeapons);
        }

        // Editing: the advanced tips.
        if (!Gbl && !Mercs && shell.QuickTips && !customizeTipShown)
        {
            ShellDialog.ShowOk(ShellDialog.CustomizeTips(), null);
            customizeTipShown = true;
        }
        return true;
    }

    /// <summary>
    /// Leaves editing after both Save and Abort. LoadChassis reloads VariantFiles[selectedVariant]
    /// into V: after a save that is the new user slot, after an abort the unchanged file, so
    /// unsaved edits are discarded. It then restores the summary fields, arrow videos and chassis
    /// video, re-enables ids 0–7 and sets Delete from the current slot.
    /// </summary>
    void EndCustomize()
    {
        // Hide component-section backgrounds.
        for (int slot = 10; slot <= 13; ++slot)
            ShellVideo.SetFlags(slot, 32, 32);
        ShellVideo.Show(14);

        LoadChassis();

        ScreenField.HideFields(componentFields);
        componentFields = null;
        ScreenField.HideFields(screenFields);
        screenFields = mechBayFields;
        ScreenField.ShowFields(screenFields);
        if (Gbl || Mercs)
        {
            ShellVideo.Show(4);
            ShellVideo.Show(0);
        }
        else
            ShellVideo.SetFlags(0, 1, 0);
        ShowChassisVideo();

        for (int i = 0; i <= 7; ++i)
            menu.EnableButton(i);
        menu.DisableButton(8);
        menu.DisableButton(9);
        if (Mercs)
        {
            menu.DisableButton(MercsClanWeapons);
            menu.DisableButton(MercsInnerSphereWeapons);
        }
        EnableDelete();
    }

    /// <summary>
    /// Lets the shell close the screen from outside with any message; Done makes a second close
    /// harmless.
    /// </summary>
    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }

    /// <summary>
    /// Runs once; later calls return at once. It hides both field sets, closes all videos, disposes
    /// and clears every sample, resets the tip flags, disposes the menu, unregisters the screen,
    /// then posts the message.
    /// </summary>
    void Done(ShellMessage message)
    {
        if (done)
            return;
        done = true;

        ScreenField.HideFields(screenFields);
        ScreenField.HideFields(componentFields);
        ShellVideo.CloseAll();
        if (ambience != null)
            ambience.Dispose();
        if (chassisNameSound != null)
            chassisNameSound.Dispose();
        if (locationSound != null)
            locationSound.Dispose();
        locationSound = null;
        chassisNameSound = null;
        ambience = null;
        mechBayTipShown = false;
        customizeTipShown = false;
        if (acceptSound != null)
            acceptSound.Dispose();
        if (variantSound != null)
            variantSound.Dispose();
        variantSound = null;
        acceptSound = null;
        menu.Dispose();

        shell.Unregister(this);
        // The second argument depends on Mercs: a MercsShell message in that layout,
        // ShellMessage.Mechs otherwise.
        shell.PostMessage(message, Mercs ? (ShellMessage)MercsShell.Message(49168) : ShellMessage.Mechs);
    }

    // --- Chassis, variant and component handling -----------------------------

    static void LoadChassis()
    {
        // Starts the chassis video in slot 16, then loads the build list for the chassis prefix
        // before reading VariantFiles[selectedVariant], so the index refers to the new chassis's
        // list. The title is set last from the loaded chassis.
        StarState.Chassis chassis = StarState.MechChassis[ChassisIndex];
        // Slot 16 gets the same flag that CloseChassisVideo sets, before the new video is played
        // into it.
        ShellVideo.SetFlags(16, 0x40000000, 0x40000000);
        ShellVideo.Play(16, string.Format(chassisVideoFormat, chassis.Code),
            chassisVideoLeft, chassisVideoTop, 136, Gbl ? 20 : 14);
        MechLab.LoadMechBuildList(chassis.Prefix);
        MechLab.LoadMekFile(MechLab.VariantFiles[selectedVariant]);
        V.Title = VariantTitle();
    }

    static void CloseChassisVideo()
    {
        ShellVideo.SetFlags(16, 0x40000000, 0x40000000);
    }

    static void ShowChassisVideo()
    {
        ShellVideo.Show(16);
    }

    /// <summary>
    /// Plays the spoken chassis name from the shell database at volume 40. Any previous name sample
    /// is stopped and disposed first, so only one plays at a time.
    /// </summary>
    static void PlayChassisName()
    {
        int sample = StarState.MechChassis[ChassisIndex].NameSample;
        // A chassis without a name sample returns early and leaves any earlier sample untouched.
        if (sample < 0)
            return;
        byte[] data = Shell.Database.GetItem(sample);
        if (chassisNameSound != null)
        {
            chassisNameSound.Stop();
            chassisNameSound.Dispose();
        }
        chassisNameSound = new ShellSample(Shell.gameObject, data, "Chassis name");
        chassisNameSound.SetVolume(40);
        chassisNameSound.Start();
    }

    /// <summary>
    /// Wraps from the last chassis to 0 and always resets to variant 0, so an old variant index is
    /// never used with the new chassis's list.
    /// </summary>
    static void NextChassis()
    {
        selectedChassis += 1;
        if (selectedChassis >= chassisCount)
            selectedChassis = 0;
        selectedVariant = 0;
        PlayChassisName();
        LoadChassis();
    }

    static void PreviousChassis()
    {
        selectedChassis -= 1;
        if (selectedChassis < 0)
            selectedChassis = chassisCount - 1;
        selectedVariant = 0;
        PlayChassisName();
        LoadChassis();
    }

    /// <summary>
    /// Moves to the next non-empty file. With files in 0, 1 and 100, stepping from 1 skips 2–99 and
    /// lands on 100; from 100 it runs past 199 and wraps to 0, which is taken without an emptiness
    /// check.
    /// </summary>
    static void NextVariant()
    {
        selectedVariant += 1;
        while (selectedVariant < 200)
        {
            if (MechLab.VariantFiles[selectedVariant].Length != 0)
                break;
            selectedVariant += 1;
        }
        if (selectedVariant >= 200)
            selectedVariant = 0;
        ShowVariant();
    }

    /// <summary>
    /// From slot 0 this wraps to 199 and walks down to the first filled slot. If nothing is filled
    /// it stops at 0.
    /// </summary>
    static void PreviousVariant()
    {
        if (selectedVariant == 0)
            selectedVariant = 200;
        selectedVariant -= 1;
        while (selectedVariant >= 0)
        {
            if (MechLab.VariantFiles[selectedVariant].Length != 0)
                break;
            selectedVariant -= 1;
        }
        if (selectedVariant < 0)
            selectedVariant = 0;
        ShowVariant();
    }

    /// <summary>
    /// Reloads V from the new slot and drops the open panel, which showed the previous variant.
    /// </summary>
    static void ShowVariant()
    {
        MechLab.LoadMekFile(MechLab.VariantFiles[selectedVariant]);
        V.Title = VariantTitle();
        ScreenField.HideFields(componentFields);
        componentFields = null;
        ScreenField.RedrawFields(screenFields);
    }

    // Writes the customized mech into a user variant slot; false (after a
    // message) when the mech is not valid.
    static bool SaveUserVariant()
    {
        MekVariant mek = V;
        // A first unassigned entry other than -1 is reported as unplaced criticals, so every item
        // must be assigned before a save.
        if (mek.Unassigned[0].Id != -1)
        {
            ShellDialog.ShowMessage("Invalid 'Mech specification:|Unassigned criticals detected.#Ok", null);
            return false;
        }
        // Both values are in hundredths of a ton, as Tons shows. Equal values pass.
        if (mek.UsedMass > mek.MaxMass)
        {
            ShellDialog.ShowMessage("Invalid 'Mech specification:|Chassis can not support|current mass.#Ok", null);
            return false;
        }

        // The two failures below still return true, so the caller leaves the editor.
        // selectedVariant then keeps its old slot, and EndCustomize reloads that file.
        int slot = 100;
        for (; slot < 200; ++slot)
            if (MechLab.VariantFiles[slot].Length == 0)
                break;
        if (slot >= 200)
        {
            ShellDialog.ShowMessage("Error: Too many mechs|of this variant to save.#Ok", null);
            return true;
        }
        // Slot 107 on the chassis with prefix "tar" gives "tar07usr.mek". The list keeps only the
        // first eight characters, "tar07usr", from which the Draw methods read 07 back.
        string fileName = string.Format("{0}{1:00}usr.mek",
            StarState.MechChassis[ChassisIndex].Prefix, slot - 100);
        MechLab.VariantFiles[slot] = fileName.Substring(0, Math.Min(8, fileName.Length));
        if (!MechLab.SaveMekFile(fileName))
        {
            ShellDialog.ShowMessage("Error saving 'Mech.#Ok", null);
            return true;
        }
        // The new slot becomes current, so EndCustomize reloads the saved file and Delete turns
        // on.
        selectedVariant = slot;
        return true;
    }

    // ----------------------------------------------------------------------
    // Expression values: ints live behind a getter (and optional setter),
    // texts behind a getter. Shared by the mech bay and Mercenaries tables.
    // ----------------------------------------------------------------------
    sealed class IntRef
    {
        /// <summary>
        /// Get runs on every draw, so a field always shows the live value. Set is used only where a
        /// click writes back: ToggleEquipment through IntRef, and EditVariantName through TextRef.
        /// </summary>
        public readonly Func<int> Get;
        public readonly Action<int> Set;
        public IntRef(Func<int> get, Action<int> set = null) { Get = get; Set = set; }
    }

    sealed class TextRef
    {
        public readonly Func<string> Get;
        public readonly Action<string> Set;
        public TextRef(Func<string> get, Action<string> set = null) { Get = get; Set = set; }
    }

    /// <summary>
    /// Value expects an IntRef in field.Data and Number a boxed int. The tables pair each draw or
    /// click function with the matching kind, and a mismatch throws InvalidCastException.
    /// </summary>
    static int Value(ScreenField field)
    { return ((IntRef)field.Data).Get(); }

    static int Number(ScreenField field)
    { return (int)field.Data; }

    // ----------------------------------------------------------------------
    // Draw functions for the component screens.
    // ----------------------------------------------------------------------

    static bool GblCheatHidden(int type)
    {
        // Only in Gbl, and only for weapon types 30 and 32: each stays hidden unless the current
        // pilot's upper-cased name equals the name paired with that type. Without a pilot the name
        // is empty, so both stay hidden.
        return Gbl && (type == 30 || type == 32)
            && (GblPilots.Current?.Name ?? "").ToUpperInvariant()
                != (type == 30 ? "DOOMSDAY" : "LOVECRAFT");
    }

    /// <summary>
    /// Draws the text at the field's position in the body font, using the field's own colours
    /// unless a table is passed.
    /// </summary>
    static ShellImage Overlay(ScreenField field, string text, byte[] colors = null)
    {
        return ShellText.AddOverlayText(Shell.BodyFont,
            field.Left, field.Top, text, colors ?? field.Colors);
    }

    static string Tons(int value)
    {
        // Values are hundredths of a ton: 1250 gives "12.50 T" and 50 gives "0.50 T".
        return string.Format("{0}.{1}{2} T", value / 100, (value / 10) % 10, value % 10);
    }

    // Location map: the small body outline highlighted at the selected
    // position (video slot 12).
    static ShellImage DrawLocationMap(ScreenField field)
    {
        // Moves the highlight in slot 12 by the location tables plus the (216, 52) origin and
        // shows the matching frame; it returns no image. SelectedLocation must be 0–7 here.
        int location = V.SelectedLocation;
        ShellVideo.SetFrame(12, location);
        ShellVideo.Move(12, LocationMapLefts[location] + 216, LocationMapTops[location] + 52);
        ShellVideo.Show(12);
        return null;
    }

    static ShellImage DrawMass(ScreenField field)
    {
        return Overlay(field, Tons(Value(field)));
    }

    static ShellImage DrawUsedMass(ScreenField field)
    {
        int value = Value(field);
        // Used Mass is drawn in the warning colors when it exceeds the chassis limit.
        return Overlay(field, Tons(value), value > V.MaxMass ? WarningColors : field.Colors);
    }

    static ShellImage DrawEngineRating(ScreenField field)
    {
        int id = Value(field);
        // The XL marker is +10000: 10058 reads MechLab.Engines[58] and gets an "XL" suffix, while
        // 58 shows the bare rating.
        int rating = MechLab.Engines[id % 10000].Rating;
        string text = id >= 10000 ? string.Format("{0}XL", rating) : string.Format("{0}", rating);
        return Overlay(field, text);
    }

    static ShellImage DrawEngineType(ScreenField field)
    {
        return Overlay(field, Value(field) >= 10000 ? "XL" : "Std");
    }

    static ShellImage DrawEngineMaker(ScreenField field)
    {
        int id = Value(field);
        return Overlay(field, MechLab.Engines[id % 10000].Name);
    }

    static ShellImage DrawSpeed(ScreenField field)
    {
        // The value is a walking or running speed: 6 gives 64.8. The invariant culture keeps the
        // decimal point a dot.
        double kph = Value(field) * 10.8;
        return Overlay(field, kph.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " kph");
    }

    static ShellImage DrawHeatSinkCount(ScreenField field)
    {
        // Without Titanium the count is the mass rounded to whole tons plus 10: 350 gives (350 +
        // 50) / 100 + 10 = 14.
        return DrawHeatSinks(field, Titanium ? V.HeatSinkCount
            : (V.HeatSinkMass + 50) / 100 + 10);
    }

    static ShellImage DrawInternalHeatSinks(ScreenField field)
    {
        // One engine heat sink per 25 rating: 300 gives 12.
        return DrawHeatSinks(field, Math.Max(0, V.EngineRating / 25));
    }

    static ShellImage DrawExternalHeatSinks(ScreenField field)
    {
        return DrawHeatSinks(field, Math.Max(0, V.ExternalHeatSinks));
    }

    static ShellImage DrawHeatSinks(ScreenField field, int count)
    {
        // The field's value is the heat sink type. Type 1 shows the plain count; any other type
        // adds the doubled value, so 12 reads "12 (24)".
        string text = Value(field) == 1
            ? string.Format("{0}", count)
            : string.Format("{0} ({1})", count, count * 2);
        return Overlay(field, text);
    }

    static ShellImage DrawHeatSinkType(ScreenField field)
    {
        return Overlay(field, Value(field) == 1 ? "Single" : "Double");
    }

    static ShellImage DrawNumber(ScreenField field)
    {
        return Overlay(field, string.Format("{0}", Value(field)));
    }

    static string Text(ScreenField field)
    {
        TextRef text = field.Data as TextRef;
        // Data may be a TextRef, read now, or a plain string. Any other Data yields null, which
        // the callers draw as nothing.
        return text != null ? text.Get() : field.Data as string;
    }

    // A static label (menu headings, button legends) or a dynamic one.
    static ShellImage DrawLabel(ScreenField field)
    {
        string text = Text(field);
        return text != null ? Overlay(field, text) : null;
    }

    // Text rendered in the big font (screen titles, variant names).
    static ShellImage DrawTitle(ScreenField field)
    {
        string text = Text(field);
        return text != null ? ShellText.AddOverlayText(Shell.TitleFont,
            field.Left, field.Top, text, field.Colors) : null;
    }

    static ShellImage DrawInternalType(ScreenField field)
    {
        return Overlay(field, Value(field) != 0 ? "Endo-S" : "Std");
    }

    static ShellImage DrawArmorType(ScreenField field)
    {
        return Overlay(field, Value(field) != 0 ? "Ferro-F" : "Std");
    }

    static ShellImage DrawLocationArmor(ScreenField field)
    {
        MekVariant.ArmorLocation armor = V.Armor[V.SelectedLocation];
        string text;
        // Number picks the column: 0 for front, anything else for rear. A negative rear value,
        // which AddRearArmor also refuses to change, shows "~--".
        if (Number(field) != 0)
            text = armor.Rear >= 0 ? string.Format("~{0}", armor.Rear) : "~--";
        else
            text = string.Format("~{0}", armor.Front);
        return Overlay(field, text);
    }

    static ShellImage DrawArmorAllocation(ScreenField field)
    {
        MekVariant.ArmorLocation armor = V.Armor[Number(field)];
        // Locations with a rear value show "front/rear", for example "~20/6"; the others show
        // front only.
        string text = armor.Rear >= 0
            ? string.Format("~{0}/{1}", armor.Front, armor.Rear)
            : string.Format("~{0}", armor.Front);
        return Overlay(field, text);
    }

    static ShellImage DrawLocationMaxArmor(ScreenField field)
    {
        int location = Number(field);
        // -1 gives no text, although the tables only pass 0–7.
        if (location == -1)
            return null;
        return Overlay(field, string.Format("{0} ({1})",
            MechLab.LocationNames[location], V.Armor[location].MaxArmor));
    }

    static ShellImage DrawSelectedLocation(ScreenField field)
    {
        int location = Value(field);
        if (location == -1)
            return null;
        return Overlay(field, string.Format("{0} ({1})",
            MechLab.LocationNames[location], V.Armor[location].MaxArmor));
    }

    /// <summary>
    /// Draws one weapon list row: "-" for an empty row (-1), otherwise name and instance, with ammo
    /// details for ammo-using types. The selected row is drawn in ActiveColors.
    /// </summary>
    static ShellImage DrawWeaponEntry(ScreenField field)
    {
        int entry = Value(field);
        byte[] colors = field.Colors;
        string text;
        if (entry == -1)
            text = "-";
        else
        {
            // Entries are type * 100 + instance: 1203 is type 12, instance 3. With 2 tons of ammo
            // and 10 shots per ton the row ends "(ammo 2T/20)".
            MechLab.Weapon weapon = MechLab.Weapons[entry / 100];
            if (weapon.AmmoPerTon != 0)
            {
                int count = MechLab.CountAmmo(entry);
                text = string.Format("{0} #{1} (ammo {2}T/{3})", weapon.Name, entry % 100, count,
                    weapon.AmmoPerTon * count);
            }
            else
                text = string.Format("{0} #{1}", weapon.Name, entry % 100);
            if (V.SelectedWeapon == entry)
                colors = ActiveColors;
        }
        // Rows at x 436 and beyond, meaning the mech bay list at 444, use AddText; rows in the
        // weapons panel at 224 use an overlay.
        return field.Left >= 436
            ? ShellText.AddText(Shell.BodyFont, field.Left, field.Top, text, colors)
            : Overlay(field, text, colors);
    }

    static ShellImage DrawWeaponTableEntry(ScreenField field)
    {
        int type = Number(field);
        if (type == -1 || GblCheatHidden(type))
            return null;
        // Table rows stand for the bare type (instance 0), so type 12 is highlighted when
        // SelectedWeapon is 1200.
        byte[] colors = V.SelectedWeapon == type * 100 ? ActiveColors : field.Colors;
        return Overlay(field, MechLab.Weapons[type].Name, colors);
    }

    static ShellImage DrawWeaponInfo(ScreenField field)
    {
        // With no selection nothing is drawn. ShowWeapons clears the selection when the panel
        // opens.
        if (V.SelectedWeapon == -1)
            return null;
        int entry = V.SelectedWeapon;
        MechLab.Weapon weapon = MechLab.Weapons[entry / 100];
        string text = "";
        switch (Number(field))
        {
            case 0:
                // A bare type (instance 0) shows just the name; an installed weapon adds
                // "#instance".
                text = entry % 100 == 0 ? weapon.Name
                    : string.Format("{0} #{1}", weapon.Name, entry % 100);
                break;
            case 1:
                text = string.Format("{0}", weapon.Heat);
                break;
            case 2:
                // Negative damage is per missile: -2 shows "2/missile". Zero shows "-".
                if (weapon.Damage == 0)
                    text = "-";
                else if (weapon.Damage < 0)
                    text = string.Format("{0}/missile", -weapon.Damage);
                else
                    text = string.Format("{0}", weapon.Damage);
                break;
            case 3:
                text = weapon.MinimumRange >= 0 ? string.Format("{0}", weapon.MinimumRange) : "-";
                break;
            case 4:
                // Short range 3 shows "1-3" and 1 shows "1". A medium range of 6 after short 3
                // shows "4-6", and 4 after short 3 just "4".
                text = weapon.ShortRange == -1 ? "-"
                    : weapon.ShortRange == 1 ? "1" : string.Format("1-{0}", weapon.ShortRange);
                break;
            case 5:
                if (weapon.MediumRange == -1)
                    text = "-";
                else if (weapon.ShortRange + 1 == weapon.MediumRange)
                    text = string.Format("{0}", weapon.MediumRange);
                else
                    text = string.Format("{0}-{1}", weapon.ShortRange + 1, weapon.MediumRange);
                break;
            case 6:
                text = weapon.Range == -1 ? "-" : string.Format("{0}", weapon.Range);
                break;
            case 7:
                // Mass is in hundredths with trailing zeros dropped: 125 shows "1.25T", 150
                // "1.5T", 200 "2T".
                if (weapon.Mass % 10 != 0)
                    text = string.Format("{0}.{1}{2}T", weapon.Mass / 100, weapon.Mass / 10 % 10, weapon.Mass % 10);
                else if (weapon.Mass % 100 != 0)
                    text = string.Format("{0}.{1}T", weapon.Mass / 100, weapon.Mass / 10 % 10);
                else
                    text = string.Format("{0}T", weapon.Mass / 100);
                break;
            case 8:
                text = string.Format("{0}", weapon.Criticals);
                break;
            case 9:
                text = weapon.AmmoPerTon != 0 ? string.Format("{0}", weapon.AmmoPerTon) : "-";
                break;
        }
        return Overlay(field, text);
    }

    static ShellImage DrawLocationName(ScreenField field)
    {
        int location = Value(field);
        if (location == -1)
            return null;
        return Overlay(field, MechLab.LocationNames[location]);
    }

    static string ItemName(int id, string count)
    {
        // Three id ranges: below Equip(5000) a weapon entry, below 10000 equipment looked up by
        // name, and 10000 and up ammo. The count text is appended in each case.
        if (id < MechLab.Equip(5000))
            return string.Format("{0} #{1}{2}", MechLab.Weapons[id / 100].Name, id % 100, count);
        if (id < 10000)
        {
            string name = MechLab.EquipmentName(id);
            return name != null ? name + count : string.Format("BAD CRITICAL {0}", id);
        }
        id -= 10000;
        // Ammo ids are 10000 + weapon entry * 100 + ton: 130302 becomes 120302, which is type 12,
        // instance 3, ton 2.
        return string.Format("Ammo ({0} #{1}) #{2}{3}",
            MechLab.Weapons[id / 10000].Name, (id / 100) % 100, id % 100, count);
    }

    static ShellImage DrawCritical(ScreenField field)
    {
        if (V.SelectedLocation == -1)
            return null;
        // Each location has 12 critical rows. -1 draws nothing and 0, an empty slot, draws "-".
        int id = V.Criticals[V.SelectedLocation, Number(field)];
        if (id == -1)
            return null;
        id &= 0x7fffffff; // drop the high bit
        return Overlay(field, id == 0 ? "-" : ItemName(id, ""));
    }

    static ShellImage DrawUnassigned(ScreenField field)
    {
        if (V.SelectedLocation == -1)
            return null;
        MekVariant.Item item = V.Unassigned[Number(field)];
        // Rows with id -1 or 0, or with no criticals, stay blank; the rest show the item and its
        // critical count in brackets.
        if (item.Id == -1 || item.Id == 0 || item.Criticals == 0)
            return null;
        return Overlay(field, ItemName(item.Id, string.Format(" ({0})", item.Criticals)));
    }

    static ShellImage DrawMore(ScreenField field)
    {
        // Number is 34 here, one past the 34 listed rows, so "More..." appears when a 35th
        // unassigned item exists.
        return V.Unassigned[Number(field)].Id > 0 ? Overlay(field, "More...") : null;
    }

    static ShellImage DrawYesNo(ScreenField field)
    {
        return Overlay(field, Value(field) != 0 ? "Yes" : "No");
    }

    static ShellImage DrawEquipmentName(ScreenField field)
    {
        // Compares the edition-relative id, so the same names appear in every edition; any other
        // id draws an empty overlay.
        switch (Classic((int)field.Data))
        {
            case 5000: return Overlay(field, "MASC");
            case 5401: return Overlay(field, "Right Lower Arm Actuator");
            case 5402: return Overlay(field, "Left Lower Arm Actuator");
            case 5451: return Overlay(field, "Right Hand Actuator");
            case 5452: return Overlay(field, "Left Hand Actuator");
        }
        return Overlay(field, "");
    }

    // ----------------------------------------------------------------------
    // Screen structure.
    // ----------------------------------------------------------------------

    // Component button (Engine, Heat Sinks, ...): switch the displayed
    // component screen.
    static void ShowComponent(ScreenField field)
    {
        // field.Arg holds the panel array. Slots 10–13 are hidden and 14 shown first; ShowArmor,
        // ShowWeapons and ShowCriticals call this and then change those slots for their own
        // panels.
        ScreenField[] component = (ScreenField[])field.Arg;
        for (int slot = 10; slot <= 13; ++slot)
            ShellVideo.SetFlags(slot, 32, 32);
        ShellVideo.Show(14);
        ScreenField.HideFields(componentFields);
        componentFields = component;
        ScreenField.ShowFields(componentFields);
    }

    // The Weapons button (customize screen only): the weapons component
    // with no weapon selected.
    static void ShowWeapons(ScreenField field)
    {
        // Clearing the selection makes DrawWeaponInfo empty until a row or table type is picked.
        V.SelectedWeapon = -1;
        ShowComponent(field);
        ShellVideo.Show(11);
        ShellVideo.Show(13);
        ShellVideo.SetFlags(14, 32, 32);
    }

    // The Armor button (customize screen only).
    static void ShowArmor(ScreenField field)
    {
        ShowComponent(field);
        ShellVideo.Show(10);
        ShellVideo.Show(12);
        ShellVideo.SetFlags(14, 32, 32);
    }

    // The Assign Criticals button (customize screen only).
    static void ShowCriticals(ScreenField field)
    {
        ShowComponent(field);
        ShellVideo.Show(10);
        ShellVideo.Show(11);
        ShellVideo.Show(12);
        ShellVideo.SetFlags(14, 32, 32);
    }

    // Renames the mech: the text is edited in place.
    static void EditVariantName(ScreenField field)
    {
        // The static glyph is destroyed so the editor works on a clear spot. When editing ends,
        // the callback stores the text through the TextRef setter and draws a new glyph in the
        // same place.
        if (field.Glyph != null)
            UnityEngine.Object.Destroy(field.Glyph.gameObject);
        field.Glyph = null;
        TextRef text = (TextRef)field.Data;
        ShellTextEdit.Begin(Shell, Shell.BodyFont, field.Left, field.Top, text.Get(),
            field.Colors, 28, field.Width, delegate (int key, string edited)
            {
                text.Set(edited);
                field.Glyph = ShellText.AddText(Shell.BodyFont,
                    field.Left, field.Top, edited, field.Colors);
            });
    }

    // Walking speed change by the "Faster"/"Slower" buttons; the engine
    // rating, heat sinks and jump jets follow the engine.
    static void ChangeSpeed(int step)
    {
        // The new rating is speed times tonnage: walk 5, step 1 and MaxMass 5000 give (6 * 50 * 5
        // + 4) / 5 = 1504 / 5 = 300. For non-negative products the +4 and /5 cancel.
        MekVariant mek = V;
        int rating = ((mek.WalkingSpeed + step) * (mek.MaxMass / 100) * 5 + 4) / 5;
        // Ratings outside 10–400 leave the engine as it was.
        if (rating < 10 || rating > 400)
            return;
        // The rating becomes an engine index in steps of 5 from 10, keeping the +10000 XL marker:
        // 300 gives 58, or 10058 for an XL engine.
        rating = (rating - 10) / 5;
        mek.Engine = mek.Engine >= 10000 ? rating + 10000 : rating;
        MechLab.UpdateEngine();
        // In Titanium mode the count is reset to the new engine's free sinks plus the external
        // ones. Heat sinks, jump jets and stats are then recomputed from the new engine.
        if (Titanium)
            mek.HeatSinkCount = mek.EngineRating / 25 + mek.ExternalHeatSinks;

        MechLab.UpdateHeatSinks();
        MechLab.UpdateJumpJets();
        MechLab.UpdateStats();
    }

    static void ClickFaster(ScreenField field)
    { ChangeSpeed(1); }

    static void ClickSlower(ScreenField field)
    {
        // At walking speed 0, Slower does nothing; Faster from 0 tries speed 1.
        if (V.WalkingSpeed == 0)
            return;
        ChangeSpeed(-1);
    }

    // Engine Type button: an XL engine takes the first two criticals of
    // locations 1 and 3.
    static void ToggleEngineType(ScreenField field)
    {
        // Switches V.Engine between standard and XL by adding or removing 10000, then recomputes
        // the engine, the Titanium heat sink count and the stats. Customize calls it with a null
        // field to force XL on a Tarantula.
        MekVariant mek = V;
        int xl = MechLab.Equip(5850);
        if (mek.Engine >= 10000)
        {
            // Switching off clears every XL critical in locations 1 and 3, not only slots 0 and 1.
            mek.Engine -= 10000;
            // The extra engine criticals are freed again.
            for (int slot = 0; slot < 12; ++slot)
            {
                if (mek.Criticals[1, slot] == xl)
                    mek.Criticals[1, slot] = 0;
                if (mek.Criticals[3, slot] == xl)
                    mek.Criticals[3, slot] = 0;
            }
        }
        else
        {
            mek.Engine += 10000;
            // Items in the first two criticals of locations 1 and 3 go back to the unassigned list
            // before the XL entries take those four places.
            if (mek.Criticals[3, 0] > 0)
                MechLab.UnassignItem(mek.Criticals[3, 0]);
            if (mek.Criticals[3, 1] > 0)
                MechLab.UnassignItem(mek.Criticals[3, 1]);
            if (mek.Criticals[1, 0] > 0)
                MechLab.UnassignItem(mek.Criticals[1, 0]);
            if (mek.Criticals[1, 1] > 0)
                MechLab.UnassignItem(mek.Criticals[1, 1]);
            mek.Criticals[3, 0] = xl;
            mek.Criticals[3, 1] = xl;
            mek.Criticals[1, 0] = xl;
            mek.Criticals[1, 1] = xl;
        }
        MechLab.UpdateEngine();
        if (Titanium)
        {
            mek.HeatSinkCount = mek.EngineRating / 25 + mek.ExternalHeatSinks;
            MechLab.UpdateHeatSinks();
        }
        MechLab.UpdateStats();
    }

    static void AddJumpJet(ScreenField field)
    {
        MekVariant mek = V;
        // Jump jets are capped at the walking speed. Each new jet becomes the unassigned item
        // JumpJetBase + its number with one critical, so the third jet is JumpJetBase + 3.
        if (mek.JumpJets >= mek.WalkingSpeed)
            return;
        mek.JumpJets += 1;
        MechLab.AddUnassigned(mek.JumpJets + MechLab.JumpJetBase, 1);
        MechLab.UpdateJumpJets();
        MechLab.UpdateStats();
    }

    static void RemoveJumpJet(ScreenField field)
    {
        MekVariant mek = V;
        if (mek.JumpJets != 0)
        {
            // The highest-numbered jet is deleted before the count drops. With no jets, only the
            // updates run.
            MechLab.DeleteItem(mek.JumpJets + MechLab.JumpJetBase);
            mek.JumpJets -= 1;
        }
        MechLab.UpdateJumpJets();
        MechLab.UpdateStats();
    }

    static void AddHeatSink(ScreenField field)
    {
        // In Titanium mode the count goes up by one. Otherwise the mass grows by 100, one ton,
        // which raises the derived count by one.
        if (Titanium)
            V.HeatSinkCount += 1;
        else
            V.HeatSinkMass += 100;
        MechLab.UpdateHeatSinks();
        MechLab.UpdateStats();
    }

    // Only heat sinks beyond the free engine heat sinks can be removed.
    static void RemoveHeatSink(ScreenField field)
    {
        if (Titanium)
        {
            // Titanium keeps at least the engine's free sinks: with rating 300 (12 free) and a
            // count of 12, nothing is removed. Otherwise the mass stops at 0.
            if (V.EngineRating / 25 < V.HeatSinkCount)
                V.HeatSinkCount -= 1;
        }
        else if (V.HeatSinkMass != 0)
            V.HeatSinkMass -= 100;
        MechLab.UpdateHeatSinks();
        MechLab.UpdateStats();
    }

    // Switching the heat sink type: the external heat sinks are re-created
    // with the new type.
    static void ToggleHeatSinkType(ScreenField field)
    {
        MekVariant mek = V;
        // 3 - type swaps 1 and 2. UpdateHeatSinks runs before the loops so ExternalHeatSinks is
        // current; each external sink, ids HeatSinkBase + 1 upward, is deleted and added back with
        // HeatSinkType criticals, either 1 or 2.
        mek.HeatSinkType = 3 - mek.HeatSinkType;
        MechLab.UpdateHeatSinks();
        for (int count = 1; count <= mek.ExternalHeatSinks; ++count)
            MechLab.DeleteItem(count + MechLab.HeatSinkBase);
        for (int count = 1; count <= mek.ExternalHeatSinks; ++count)
            MechLab.AddUnassigned(count + MechLab.HeatSinkBase, mek.HeatSinkType);
        MechLab.UpdateStats();
    }

    static void ClickAddArmor(ScreenField field)
    {
        // Armor mass changes by 50, half a ton; removal stops at 0.
        V.ArmorMass += 50;
        MechLab.UpdateArmor();
        MechLab.UpdateStats();
    }

    static void ClickRemoveArmor(ScreenField field)
    {
        if (V.ArmorMass != 0)
            V.ArmorMass -= 50;
        MechLab.UpdateArmor();
        MechLab.UpdateStats();
    }

    // Add or delete the seven component criticals starting at the given slot.
    static void ToggleSlots(int first, bool on)
    {
        // Adds or deletes ids first to first + 6, one critical each. With first = FerroFibrousBase
        // + 1 the ids run from base + 1 to base + 7.
        for (int slot = first; slot < first + 7; ++slot)
        {
            if (on)
                MechLab.AddUnassigned(slot, 1);
            else
                MechLab.DeleteItem(slot);
        }
    }

    static void ToggleArmorType(ScreenField field)
    {
        // 1 - value flips between 0 and 1, and the seven slot items follow the new value before
        // the armor and stats are recomputed.
        V.FerroFibrous = 1 - V.FerroFibrous;
        ToggleSlots(MechLab.FerroFibrousBase + 1, V.FerroFibrous != 0);
        MechLab.UpdateArmor();
        MechLab.UpdateStats();
    }

    static void ToggleInternalType(ScreenField field)
    {
        V.EndoSteel = 1 - V.EndoSteel;
        ToggleSlots(MechLab.EndoSteelBase + 1, V.EndoSteel != 0);
        MechLab.UpdateArmor();
        MechLab.UpdateStats();
        ScreenField.RedrawFields(componentFields);
        ScreenField.RedrawFields(screenFields);
    }

    // Weapon fields: add, delete, selection.
    static void ClickAddWeapon(ScreenField field)
    {
        MekVariant mek = V;
        if (mek.SelectedWeapon < 0)
            return;
        // AddWeapon returns the new entry (type * 100 + instance) or 0. The new weapon's criticals
        // go to the unassigned list.
        int first = MechLab.AddWeapon(mek.SelectedWeapon);
        if (first == 0)
            return;
        MechLab.AddUnassigned(first, MechLab.Weapons[first / 100].Criticals);
        if (MechLab.CountAmmo(first) >= MechLab.MaxAmmoTons)
            return;
        // A new weapon of an ammo-using type brings one ammo item with one critical, unless
        // CountAmmo has already reached MaxAmmoTons.
        if (MechLab.Weapons[first / 100].AmmoPerTon != 0)
        {
            // One ton of ammo comes with each new weapon.
            first = MechLab.AddAmmo(first * 100 + 10000);
            MechLab.AddUnassigned(first, 1);
        }
        MechLab.UpdateWeaponMass();
        MechLab.UpdateAmmoMass();
        MechLab.UpdateStats();
    }

    static void ClickDeleteWeapon(ScreenField field)
    {
        MekVariant mek = V;
        // Only an installed weapon can be deleted; a bare type (instance 0) or no selection does
        // nothing. After removal the selection moves to the first entry of the weapon list.
        if (mek.SelectedWeapon < 0 || mek.SelectedWeapon % 100 == 0)
            return;
        MechLab.RemoveWeapon(mek.SelectedWeapon);
        MechLab.DeleteItem(mek.SelectedWeapon);
        mek.SelectedWeapon = mek.Weapons[0];
        MechLab.UpdateWeaponMass();
        MechLab.UpdateAmmoMass();
        MechLab.UpdateStats();
    }

    static void ClickAddAmmo(ScreenField field)
    {
        MekVariant mek = V;
        if (mek.SelectedWeapon < 0 || mek.SelectedWeapon % 100 == 0)
            return;
        // Ammo per weapon is capped at MaxAmmoTons, and types with no AmmoPerTon get none.
        if (MechLab.CountAmmo(mek.SelectedWeapon) >= MechLab.MaxAmmoTons)
            return;
        if (MechLab.Weapons[mek.SelectedWeapon / 100].AmmoPerTon != 0)
        {
            MechLab.AddUnassigned(MechLab.AddAmmo(mek.SelectedWeapon * 100 + 10000), 1);
            MechLab.UpdateAmmoMass();
            MechLab.UpdateStats();
        }
    }

    static void ClickDeleteAmmo(ScreenField field)
    {
        MekVariant mek = V;
        if (mek.SelectedWeapon < 0 || mek.SelectedWeapon % 100 == 0)
            return;
        int ammo = MechLab.CountAmmo(mek.SelectedWeapon);
        if (ammo == 0)
            return;
        // The last ton goes first: weapon 1203 with 2 tons removes ammo id 130302 and then deletes
        // its critical item.
        MechLab.RemoveAmmo(mek.SelectedWeapon * 100 + ammo + 10000);
        MechLab.DeleteItem(mek.SelectedWeapon * 100 + ammo + 10000);
        MechLab.UpdateAmmoMass();
        MechLab.UpdateStats();
    }

    static void SelectWeapon(ScreenField field)
    {
        int entry = Value(field);
        if (entry < 0)
            return;
        // A double click on the row that is already selected deletes that weapon. The selection is
        // then read from the row again, so it becomes whatever entry now sits there.
        if (V.SelectedWeapon == entry && ShellMain.Instance.Mouse.DoubleClicked)
            ClickDeleteWeapon(field);
        V.SelectedWeapon = Value(field);
    }

    static void SelectWeaponType(ScreenField field)
    {
        // A hidden type cannot be selected. The first click selects the type (type * 100), and a
        // double click on the type already selected adds one.
        if (GblCheatHidden(Number(field)))
            return;
        if (Number(field) * 100 == V.SelectedWeapon)
        {
            if (ShellMain.Instance.Mouse.DoubleClicked)
                ClickAddWeapon(field);
        }
        else
            V.SelectedWeapon = Number(field) * 100;
    }

    // Location selection.
    static void NextLocation(ScreenField field)
    {
        // Cycles through 0–7 and back to 0, playing the location sound.
        locationSound.Start();
        V.SelectedLocation += 1;
        if (V.SelectedLocation >= 8)
            V.SelectedLocation = 0;
    }

    static void SelectLocation(ScreenField field)
    {
        locationSound.Start();
        V.SelectedLocation = Number(field);
    }

    // Critical assignment: unassigned item to the selected location and back.
    static void ClickUnassigned(ScreenField field)
    {
        // Places one unassigned item into the selected location. It does nothing without an item
        // or a location, refuses jump jets and Tarantula weapons in the wrong places with a
        // message, and reports when AssignItem finds too few free criticals.
        MekVariant mek = V;
        MekVariant.Item item = mek.Unassigned[Number(field)];
        if (item.Id < 0)
            return;
        if (mek.SelectedLocation < 0)
            return;
        // Jump jets may only be assigned to torso or legs
        if (item.Id - item.Id % 100 == MechLab.JumpJetBase)
        {
            // Jump jet items are found by rounding the id down to a hundred and comparing with
            // JumpJetBase; locations 0, 4 and 5 are refused.
            if (mek.SelectedLocation == 0 || mek.SelectedLocation == 4 || mek.SelectedLocation == 5)
            {
                ShellDialog.ShowMessage("Jump Jets may only|be assigned to torso|or leg sections.#Ok", null);
                return;
            }
        }
        // Weapons (below Equip(5000)) and ammo (10000 and up) on a Tarantula must go to locations
        // 1–3.
        bool weaponOrAmmo = item.Id < MechLab.Equip(5000) || item.Id >= 10000;
        if (Tarantula && weaponOrAmmo)
        {
            if (mek.SelectedLocation < 1 || mek.SelectedLocation > 3)
            {
                ShellDialog.ShowMessage("Weapons and ammo may only|be assigned to torso|sections.#Ok", null);
                return;
            }
        }
        if (!MechLab.AssignItem(mek.SelectedLocation, item.Id, item.Criticals))
            ShellDialog.ShowMessage("Insufficient criticals|for item placement.#Ok", null);
    }

    /// <summary>
    /// Clicking the More... row does nothing; DrawMore only signals that items beyond the listed
    /// rows exist.
    /// </summary>
    static void ClickMore(ScreenField field) { }

    static void ClickCritical(ScreenField field)
    {
        // Sends the clicked critical's item back to the unassigned list. Empty rows (-1) do
        // nothing, and ids from Equip(5300) up to but excluding Equip(6000) are refused with a
        // message.
        MekVariant mek = V;
        if (mek.SelectedLocation < 0)
            return;
        int id = mek.Criticals[mek.SelectedLocation, Number(field)];
        if (id < 0)
            return;
        if (id >= MechLab.Equip(5300) && id < MechLab.Equip(6000))
        {
            ShellDialog.ShowMessage("Selected critical|can not be removed.#Ok", null);
            return;
        }
        MechLab.UnassignItem(id);
    }

    // Allocation adjustment; every change is limited by the armor factor
    // and the location's maximum armor.
    static void AddFrontArmor(ScreenField field)
    {
        // Four cases in order. With the factor used up, a point moves from rear to front. A
        // location with negative rear grows up to MaxArmor. Otherwise front grows while front +
        // rear is below MaxArmor, and a full location moves a point from rear. Example: factor 100
        // with 100 used, front 10 and rear 3 become 11 and 2, with the total unchanged.
        MekVariant mek = V;
        MekVariant.ArmorLocation armor = mek.Armor[mek.SelectedLocation];
        if (mek.ArmorAllocated >= mek.ArmorFactor)
        {
            // No allocation left: move a point from the rear.
            if (armor.Rear > 0)
            {
                armor.Front += 1;
                armor.Rear -= 1;
            }
        }
        else if (armor.Rear < 0)
        {
            if (armor.MaxArmor > armor.Front)
            {
                armor.Front += 1;
                mek.ArmorAllocated += 1;
            }
        }
        else if (armor.Front + armor.Rear < armor.MaxArmor)
        {
            armor.Front += 1;
            mek.ArmorAllocated += 1;
        }
        else if (armor.Rear != 0)
        {
            armor.Front += 1;
            armor.Rear -= 1;
        }
    }

    /// <summary>
    /// Removing a point always returns it to the unallocated factor, down to 0 front.
    /// </summary>
    static void RemoveFrontArmor(ScreenField field)
    {
        MekVariant mek = V;
        MekVariant.ArmorLocation armor = mek.Armor[mek.SelectedLocation];
        if (armor.Front > 0)
        {
            armor.Front -= 1;
            mek.ArmorAllocated -= 1;
        }
    }

    static void AddRearArmor(ScreenField field)
    {
        MekVariant mek = V;
        MekVariant.ArmorLocation armor = mek.Armor[mek.SelectedLocation];
        // Mirrors AddFrontArmor for the rear, but does nothing for a location with negative rear.
        if (armor.Rear < 0)
            return;
        if (mek.ArmorAllocated >= mek.ArmorFactor)
        {
            if (armor.Front > 0)
            {
                armor.Front -= 1;
                armor.Rear += 1;
            }
        }
        else if (armor.Front + armor.Rear < armor.MaxArmor)
        {
            armor.Rear += 1;
            mek.ArmorAllocated += 1;
        }
        else if (armor.Front != 0)
        {
            armor.Front -= 1;
            armor.Rear += 1;
        }
    }

    static void RemoveRearArmor(ScreenField field)
    {
        MekVariant mek = V;
        MekVariant.ArmorLocation armor = mek.Armor[mek.SelectedLocation];
        if (armor.Rear > 0)
        {
            armor.Rear -= 1;
            mek.ArmorAllocated -= 1;
        }
    }

    // Equipment toggles: attaching or removing the component items.
    static void ToggleEquipment(ScreenField field)
    {
        // The IntRef is flipped first and the rest branches on the new value. field.Arg holds the
        // edition's equipment id, and Classic turns it back into the fixed numbers below.
        IntRef value = (IntRef)field.Data;
        value.Set(value.Get() != 0 ? 0 : 1);
        MekVariant mek = V;
        int id = (int)field.Arg;
        if (value.Get() != 0)
        {
            switch (Classic(id))
            {
                case 5000: // MASC
                    // MASC adds MascCriticals single-critical items after its own id (id + 1
                    // upward) and sets EquipmentMass to one ton per critical. Turning it off
                    // deletes the same ids and zeroes the mass.
                    for (int slot = 1; slot <= mek.MascCriticals; ++slot)
                        MechLab.AddUnassigned(slot + id, 1);
                    mek.EquipmentMass = mek.MascCriticals * 100;
                    MechLab.UpdateStats();
                    break;
                case 5401:
                    // Actuators go straight into slot 2 (lower arm) or slot 3 (hand) of location 4
                    // or 5 through FitActuator. Turning one off deletes its item.
                    FitActuator(4, 2, id);
                    break; // Right Arm/Lower Arm
                case 5451:
                    FitActuator(4, 3, id);
                    break; // Right Arm/Hand
                case 5402:
                    FitActuator(5, 2, id);
                    break; // Left Arm/Lower Arm
                case 5452:
                    FitActuator(5, 3, id);
                    break; // Left Arm/Hand
            }
        }
        else
        {
            switch (Classic(id))
            {
                case 5000:
                    for (int slot = 1; slot <= mek.MascCriticals; ++slot)
                        MechLab.DeleteItem(slot + id);
                    mek.EquipmentMass = 0;
                    MechLab.UpdateStats();
                    break;
                case 5401: case 5402: case 5451: case 5452:
                    MechLab.DeleteItem(id);
                    break;
            }
        }
    }

    // The field damper is shown and toggled only in the edition that has it.
    static ShellImage DrawDamper(ScreenField field)
    {
        // Outside MoonBunnyEdition the row draws nothing, and its label TextRef also returns null.
        return GameplayOptions.MoonBunnyEdition ? DrawYesNo(field) : null;
    }

    static void ToggleDamper(ScreenField field)
    {
        if (!GameplayOptions.MoonBunnyEdition)
            return;
        // ^= 1 flips 0 and 1. The field shows 1 - DamperRemoved, so "Yes" means the damper is
        // fitted.
        V.DamperRemoved ^= 1;
        MechLab.UpdateStats();
    }

    // Fits an actuator critical: an item already in the slot is unassigned.
    static void FitActuator(int location, int slot, int id)
    {
        // Any item already in the slot goes back to the unassigned list before the actuator id
        // overwrites the slot.
        MekVariant mek = V;
        if (mek.Criticals[location, slot] > 0)
            MechLab.UnassignItem(mek.Criticals[location, slot]);
        mek.Criticals[location, slot] = id;
    }

    // ----------------------------------------------------------------------
    // Screen construction helpers.
    // ----------------------------------------------------------------------

    static int Row(int rows, int offset) { return ScreenField.Below(rows, offset); }

    /// <summary>
    /// Every table entry goes through here. Data is what the draw function reads (IntRef, TextRef,
    /// string or int) and Arg is extra click data, a panel array or an equipment id.
    /// </summary>
    static ScreenField F(int left, int top, int width, int height, byte[] colors,
        System.Func<ScreenField, ShellImage> draw, Action<ScreenField> click, object data,
        object arg = null)
    { return new ScreenField(left, top, width, height, colors, draw, click, data, arg); }

    /// <summary>
    /// A label has no click handler, so it never blocks a click test; TextColors and the -1 size
    /// are used for all of them.
    /// </summary>
    static ScreenField Label(int left, int top, string text)
    {
        return F(left, top, -1, -1, TextColors, DrawLabel, null, text);
    }

    // ----------------------------------------------------------------------
    // Screen definitions.
    // ----------------------------------------------------------------------

    static void BuildTables()
    {
        // Builds every field array for the current edition. Order matters: the engine, heat sink,
        // jump jet, internal, armor, equipment, weapon and critical arrays must exist before
        // customizeFields, whose buttons carry them as Arg.
        tablesEdition = GameFiles.Edition;

        // Engine panel: rating, type toggle, maker, mass, both speeds, and the Faster/Slower
        // buttons that call ChangeSpeed.
        engineFields = new[]
        {
            Label(444, 64, "ENGINE"),
            Label(444, Row(2, 2), "Rating"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawEngineRating, null, new IntRef(() => V.Engine)),
            Label(444, Row(1, 1), "Type"),
            F(544, Row(0, 0), 50, -1, ActiveColors, DrawEngineType, ToggleEngineType, new IntRef(() => V.Engine)),
            Label(444, Row(1, 1), "Manufactur"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawEngineMaker, null, new IntRef(() => V.Engine)),
            Label(444, Row(1, 1), "Mass"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.EngineMass)),
            Label(444, Row(1, 1), "Walking Speed"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawSpeed, null, new IntRef(() => V.WalkingSpeed)),
            Label(444, Row(1, 1), "Running Speed"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawSpeed, null, new IntRef(() => V.RunningSpeed)),
            F(444, Row(2, 2), -1, -1, ActiveColors, DrawLabel, ClickFaster, "FASTER"),
            F(444, Row(1, 1), -1, -1, ActiveColors, DrawLabel, ClickSlower, "SLOWER"),
        };

        // The Titanium layout shows internal and external heat sinks separately; the other shows
        // one count derived from the mass. Both share the type toggle and the Add/Delete buttons.
        heatSinkFields = Titanium ? new[]
        {
            Label(444, 64, "HEAT SINKS"),
            Label(444, Row(2, 2), "Internal"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawInternalHeatSinks, null, new IntRef(() => V.HeatSinkType)),
            Label(444, Row(1, 1), "External"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawExternalHeatSinks, null, new IntRef(() => V.HeatSinkType)),
            Label(444, Row(1, 1), "Type"),
            F(544, Row(0, 0), 50, -1, ActiveColors, DrawHeatSinkType, ToggleHeatSinkType, new IntRef(() => V.HeatSinkType)),
            Label(444, Row(1, 1), "Mass"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.HeatSinkMass)),
            F(444, Row(2, 2), -1, -1, ActiveColors, DrawLabel, AddHeatSink, "ADD"),
            F(444, Row(1, 1), -1, -1, ActiveColors, DrawLabel, RemoveHeatSink, "DELETE"),
        } : new[]
        {
            Label(444, 64, "HEAT SINKS"),
            Label(444, Row(2, 2), "Count"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawHeatSinkCount, null, new IntRef(() => V.HeatSinkType)),
            Label(444, Row(1, 1), "Type"),
            F(544, Row(0, 0), 50, -1, ActiveColors, DrawHeatSinkType, ToggleHeatSinkType, new IntRef(() => V.HeatSinkType)),
            Label(444, Row(1, 1), "Mass"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.HeatSinkMass)),
            F(444, Row(2, 2), -1, -1, ActiveColors, DrawLabel, AddHeatSink, "ADD"),
            F(444, Row(1, 1), -1, -1, ActiveColors, DrawLabel, RemoveHeatSink, "DELETE"),
        };

        jumpJetFields = new[]
        {
            Label(444, 64, "JUMP JETS"),
            Label(444, Row(2, 2), "Count"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawNumber, null, new IntRef(() => V.JumpJets)),
            Label(444, Row(1, 1), "Mass"),
            F(544, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.JumpJetMass)),
            F(444, Row(2, 2), -1, -1, ActiveColors, DrawLabel, AddJumpJet, "ADD"),
            F(444, Row(1, 1), -1, -1, ActiveColors, DrawLabel, RemoveJumpJet, "DELETE"),
        };

        internalFields = new ScreenField[21];
        internalFields[0] = Label(444, 64, "INTERNAL STRUCTURE");
        internalFields[1] = Label(444, Row(2, 2), "Type");
        internalFields[2] = F(544, Row(0, 0), 50, -1, ActiveColors, DrawInternalType, ToggleInternalType, new IntRef(() => V.EndoSteel));
        internalFields[3] = Label(444, Row(1, 1), "Mass");
        internalFields[4] = F(544, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.InternalMass));
        // i copies the loop variable, so each lambda captures its own location; lambdas capturing
        // the loop variable itself would all read 8 after the loop.
        for (int location = 0; location < 8; ++location)
        {
            bool first = location == 0;
            int i = location;
            internalFields[5 + i * 2] = Label(444, first ? Row(2, 2) : Row(1, 1), MechLab.LocationNames[i]);
            internalFields[6 + i * 2] = F(544, Row(0, 0), -1, -1, TextColors, DrawNumber, null, new IntRef(() => V.Armor[i].Internal));
        }

        // 44 entries: the location map at 0, totals and type at 1–11, the selected-location block
        // at 12–18, the allocation list at 19–35, and the eight click cells at 36–43.
        armorFields = new ScreenField[44];
        armorFields[0] = F(0, 0, -1, -1, TextColors, DrawLocationMap, null, 0);
        armorFields[1] = Label(444, 64, "ARMOR");
        armorFields[2] = Label(444, Row(2, 2), "Factor");
        armorFields[3] = F(544, Row(0, 0), -1, -1, TextColors, DrawNumber, null, new IntRef(() => V.ArmorFactor));
        armorFields[4] = Label(444, Row(1, 1), "Allocated");
        armorFields[5] = F(544, Row(0, 0), -1, -1, TextColors, DrawNumber, null, new IntRef(() => V.ArmorAllocated));
        armorFields[6] = Label(444, Row(1, 1), "Mass");
        armorFields[7] = F(544, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.ArmorMass));
        armorFields[8] = Label(444, Row(1, 1), "Type");
        armorFields[9] = F(544, Row(0, 0), 100, -1, ActiveColors, DrawArmorType, ToggleArmorType, new IntRef(() => V.FerroFibrous));
        armorFields[10] = F(444, Row(2, 2), -1, -1, ActiveColors, DrawLabel, ClickAddArmor, "ADD");
        armorFields[11] = F(444, Row(1, 1), -1, -1, ActiveColors, DrawLabel, ClickRemoveArmor, "DELETE");
        armorFields[12] = F(444, Row(3, 3), 100, -1, ActiveColors, DrawSelectedLocation, NextLocation, new IntRef(() => V.SelectedLocation));
        armorFields[13] = F(554, Row(0, 0), -1, -1, TextColors, DrawLocationArmor, null, 0);
        armorFields[14] = F(584, Row(0, 0), -1, -1, TextColors, DrawLocationArmor, null, 1);
        // Fixed-position arrow buttons: 15 and 16 add front and rear armor, 17 and 18 remove them.
        armorFields[15] = F(551, 168, -1, -1, ActiveColors, DrawLabel, AddFrontArmor, "\u0001");
        armorFields[16] = F(581, Row(0, 0), -1, -1, ActiveColors, DrawLabel, AddRearArmor, "\u0001");
        armorFields[17] = F(551, 202, -1, -1, ActiveColors, DrawLabel, RemoveFrontArmor, "\u0002");
        armorFields[18] = F(581, Row(0, 0), -1, -1, ActiveColors, DrawLabel, RemoveRearArmor, "\u0002");
        armorFields[19] = Label(224, 64, "ARMOR ALLOCATION");
        for (int location = 0; location < 8; ++location)
        {
            bool first = location == 0;
            int i = location;
            armorFields[20 + i * 2] = F(224, first ? Row(2, 2) : Row(1, 1), -1, -1, TextColors, DrawLocationMaxArmor, null, i);
            armorFields[21 + i * 2] = F(344, Row(0, 0), -1, -1, TextColors, DrawArmorAllocation, null, i);
        }
        LocationMap(armorFields, 36);

        // Each toggle row carries a getter/setter IntRef in Data and the edition equipment id in
        // Arg for ToggleEquipment. The name column passes the id in Data for DrawEquipmentName.
        // The last row appears only in MoonBunnyEdition.
        equipmentFields = new[]
        {
            Label(444, 64, "EQUIPMENT"),
            Label(444, Row(2, 2), "Yes"),
            Label(474, Row(0, 0), "CASE"),
            F(444, Row(1, 1), 100, -1, ActiveColors, DrawYesNo, ToggleEquipment, new IntRef(() => V.Masc, x => V.Masc = x), MechLab.Equip(5000)),
            F(474, Row(0, 0), -1, -1, TextColors, DrawEquipmentName, null, MechLab.Equip(5000)),
            F(444, Row(1, 1), 100, -1, ActiveColors, DrawYesNo, ToggleEquipment, new IntRef(() => V.RightLowerArm, x => V.RightLowerArm = x), MechLab.Equip(5401)),
            F(474, Row(0, 0), -1, -1, TextColors, DrawEquipmentName, null, MechLab.Equip(5401)),
            F(444, Row(1, 1), 100, -1, ActiveColors, DrawYesNo, ToggleEquipment, new IntRef(() => V.RightHand, x => V.RightHand = x), MechLab.Equip(5451)),
            F(474, Row(0, 0), -1, -1, TextColors, DrawEquipmentName, null, MechLab.Equip(5451)),
            F(444, Row(1, 1), 100, -1, ActiveColors, DrawYesNo, ToggleEquipment, new IntRef(() => V.LeftLowerArm, x => V.LeftLowerArm = x), MechLab.Equip(5402)),
            F(474, Row(0, 0), -1, -1, TextColors, DrawEquipmentName, null, MechLab.Equip(5402)),
            F(444, Row(1, 1), 100, -1, ActiveColors, DrawYesNo, ToggleEquipment, new IntRef(() => V.LeftHand, x => V.LeftHand = x), MechLab.Equip(5452)),
            F(474, Row(0, 0), -1, -1, TextColors, DrawEquipmentName, null, MechLab.Equip(5452)),
            F(444, Row(1, 1), 100, -1, ActiveColors, DrawDamper, ToggleDamper,
                new IntRef(() => 1 - V.DamperRemoved)),
            F(474, Row(0, 0), -1, -1, TextColors, DrawLabel, null, new TextRef(() =>
                GameplayOptions.MoonBunnyEdition ? "SLDF Field Damper" : null)),
        };

        // Weapon table per game; a negative entry starts a new column.
        weaponFields = BuildWeaponFields(Gbl
            ? new[] {
                22, 23, 24, 21, 20, 25, 26, 27, 29, 11, 12, 13, 14, 15, 10, 16, 17, 18, 19,
                6, 5, 4, 9, 8, 7, 3, 2, 1, 0, 28, 31, 33, 34, 30, 32
            }
            : new[] {
                22, 23, 24, 21, 25, 26, 27, -1, 11, 12, 13, 14, 15, 10, 16, 17, 18, 19,
                -1, 6, 5, 4, 9, 8, 7, 3, 2, 1, 0
            },
            10,
            "WEAPON INFO", "WEAPONS TABLE");

        // Criticals screen.
        criticalFields = new ScreenField[58];
        // 58 entries: the location map at 0, the location name at 1, 12 critical rows at 2–13, a
        // heading at 14, 34 unassigned rows at 15–48, the More... row at 49 and the click cells at
        // 50–57.
        criticalFields[0] = F(0, 0, -1, -1, TextColors, DrawLocationMap, null, 0);
        criticalFields[1] = F(224, 64, 100, -1, ActiveColors, DrawLocationName, NextLocation, new IntRef(() => V.SelectedLocation));
        for (int slot = 0; slot < 12; ++slot)
            criticalFields[2 + slot] = F(224, slot == 0 ? Row(1, 5) : Row(1, 1), 100, -1, TextColors, DrawCritical, ClickCritical, slot);
        criticalFields[14] = Label(444, 64, "UNASSIGNED CRITICALS");
        for (int entry = 0; entry < 34; ++entry)
            criticalFields[15 + entry] = F(444, entry == 0 ? Row(2, 2) : Row(1, 1), 100, -1, TextColors, DrawUnassigned, ClickUnassigned, entry);
        criticalFields[49] = F(444, Row(1, 1), 100, -1, TextColors, DrawMore, ClickMore, 34);
        LocationMap(criticalFields, 50);

        // Editing counterpart of mechBayFields. Component names become buttons that open their
        // panels, Weapons and Ammo both open weaponFields, and the variant name is editable
        // through a TextRef with a setter.
        customizeFields = new[]
        {
            F(320, 4, -1, -1, TextColors, DrawTitle, null, "~CUSTOMIZING"),
            F(320, 28, -1, -1, TextColors, DrawTitle, null, new TextRef(() => V.Title)),
            Label(20, 64, "Variant:"),
            F(65, 64, 130, -1, ActiveColors, DrawLabel, EditVariantName, new TextRef(() => V.VariantName, x => V.VariantName = x)),
            Label(20, Row(2, 2), "COMPONENT"),
            Label(98, Row(0, 0), "MASS"),
            Label(147, Row(0, 0), "NOTES"),
            F(20, Row(2, 2), 100, -1, ActiveColors, DrawLabel, ShowComponent, "Engine", engineFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.EngineMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawEngineRating, null, new IntRef(() => V.Engine)),
            Label(20, Row(1, 1), "Gyro"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.GyroMass)),
            Label(20, Row(1, 1), "Cockpit"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.CockpitMass)),
            F(20, Row(1, 1), 100, -1, ActiveColors, DrawLabel, ShowComponent, "Heat Sinks", heatSinkFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.HeatSinkMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawHeatSinkCount, null, new IntRef(() => V.HeatSinkType)),
            F(20, Row(1, 1), 100, -1, ActiveColors, DrawLabel, ShowComponent, "Jump Jets", jumpJetFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.JumpJetMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawNumber, null, new IntRef(() => V.JumpJets)),
            F(20, Row(1, 1), 100, -1, ActiveColors, DrawLabel, ShowComponent, "Internal", internalFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.InternalMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawInternalType, null, new IntRef(() => V.EndoSteel)),
            F(20, Row(1, 1), 100, -1, ActiveColors, DrawLabel, ShowArmor, "Armor", armorFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.ArmorMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawArmorType, null, new IntRef(() => V.FerroFibrous)),
            F(20, Row(1, 1), 100, -1, ActiveColors, DrawLabel, ShowWeapons, "Weapons", weaponFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.WeaponMass)),
            F(20, Row(1, 1), 100, -1, ActiveColors, DrawLabel, ShowWeapons, "Ammo", weaponFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.AmmoMass)),
            F(20, Row(1, 1), 100, -1, ActiveColors, DrawLabel, ShowComponent, "Equipment", equipmentFields),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.EquipmentMass)),
            Label(20, Row(2, 2), "Used Mass"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawUsedMass, null, new IntRef(() => V.UsedMass)),
            Label(20, Row(1, 1), "Max Mass"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.MaxMass)),
            F(20, Row(2, 2), -1, -1, ActiveColors, DrawLabel, ShowCriticals, "Assign Criticals", criticalFields),
        };

        // Mech bay screen: the component summary and the weapon list.
        mechBayFields = new ScreenField[47];
        // 47 entries: the 36 summary fields copied in here, a heading at 36 and ten weapon rows at
        // 37–46. BuildMercsTables takes the first 36 by position.
        new[]
        {
            F(320, 4, -1, -1, TextColors, DrawTitle, null, new TextRef(() => callsignLine)),
            F(320, 28, -1, -1, TextColors, DrawTitle, null, new TextRef(() => V.Title)),
            Label(20, 64, "Variant:"),
            F(65, 64, -1, -1, TextColors, DrawLabel, null, new TextRef(() => V.VariantName)),
            Label(20, Row(2, 2), "COMPONENT"),
            Label(98, Row(0, 0), "MASS"),
            Label(147, Row(0, 0), "NOTES"),
            Label(20, Row(2, 2), "Engine"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.EngineMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawEngineRating, null, new IntRef(() => V.Engine)),
            Label(20, Row(1, 1), "Gyro"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.GyroMass)),
            Label(20, Row(1, 1), "Cockpit"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.CockpitMass)),
            Label(20, Row(1, 1), "Heat Sinks"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.HeatSinkMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawHeatSinkCount, null, new IntRef(() => V.HeatSinkType)),
            Label(20, Row(1, 1), "Jump Jets"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.JumpJetMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawNumber, null, new IntRef(() => V.JumpJets)),
            Label(20, Row(1, 1), "Internal"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.InternalMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawInternalType, null, new IntRef(() => V.EndoSteel)),
            Label(20, Row(1, 1), "Armor"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.ArmorMass)),
            F(147, Row(0, 0), -1, -1, TextColors, DrawArmorType, null, new IntRef(() => V.FerroFibrous)),
            Label(20, Row(1, 1), "Weapons"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.WeaponMass)),
            Label(20, Row(1, 1), "Ammo"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.AmmoMass)),
            Label(20, Row(1, 1), "Equipment"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.EquipmentMass)),
            Label(20, Row(2, 2), "Used Mass"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawUsedMass, null, new IntRef(() => V.UsedMass)),
            Label(20, Row(1, 1), "Max Mass"),
            F(98, Row(0, 0), -1, -1, TextColors, DrawMass, null, new IntRef(() => V.MaxMass)),
        }.CopyTo(mechBayFields, 0);
        mechBayFields[36] = Label(444, 64, "WEAPONS AND AMMO");
        for (int entry = 0; entry < 10; ++entry)
        {
            // A per-iteration copy, so each row's lambda reads its own weapon index.
            int weapon = entry;
            mechBayFields[37 + entry] = F(444, entry == 0 ? Row(2, 2) : Row(1, 1), 130, -1, TextColors, DrawWeaponEntry, SelectWeapon, new IntRef(() => V.Weapons[weapon]));
        }
    }

    // Weapons component: the mech's weapon list, the add/delete buttons,
    // the info block of the selected weapon and the weapon table.
    static ScreenField[] BuildWeaponFields(int[] table, int rows, string info, string tableTitle)
    {
        // The size is 21 fixed fields plus one per row plus one per non-negative table entry: 1
        // heading, 4 buttons, 1 info heading, 14 info labels and values, and 1 table title. The
        // non-Gbl table gives 21 + 10 + 27 = 58.
        ScreenField[] result = new ScreenField[21 + rows + Array.FindAll(table, t => t >= 0).Length];
        int index = 0;
        result[index++] = Label(224, 64, "WEAPONS AND AMMO");
        for (int i = 0; i < rows; ++i)
        {
            int entry = i;
            result[index++] = F(224, i == 0 ? Row(2, 2) : Row(1, 1), 130, -1, TextColors, DrawWeaponEntry, SelectWeapon, new IntRef(() => V.Weapons[entry]));
        }
        result[index++] = F(224, Row(2, 2), -1, -1, ActiveColors, DrawLabel, ClickAddWeapon, "ADD WEAPON");
        result[index++] = F(324, Row(0, 0), -1, -1, ActiveColors, DrawLabel, ClickAddAmmo, "ADD AMMO");
        result[index++] = F(224, Row(1, 1), -1, -1, ActiveColors, DrawLabel, ClickDeleteWeapon, "DELETE WEAPON");
        result[index++] = F(324, Row(0, 0), -1, -1, ActiveColors, DrawLabel, ClickDeleteAmmo, "DELETE AMMO");
        result[index++] = Label(224, Row(2, 2), info);
        result[index++] = Label(224, Row(2, 2), "Type");
        result[index++] = F(264, Row(0, 0), -1, -1, TextColors, DrawWeaponInfo, null, 0);
        result[index++] = Label(224, Row(2, 2), "Heat");
        result[index++] = F(274, Row(0, 0), -1, -1, TextColors, DrawWeaponInfo, null, 1);
        result[index++] = Label(324, Row(0, 0), "Mass");
        result[index++] = F(374, Row(0, 0), -1, -1, TextColors, DrawWeaponInfo, null, 7);
        result[index++] = Label(224, Row(1, 1), "Damage");
        result[index++] = F(274, Row(0, 0), -1, -1, TextColors, DrawWeaponInfo, null, 2);
        result[index++] = Label(324, Row(0, 0), "Crit");
        result[index++] = F(374, Row(0, 0), -1, -1, TextColors, DrawWeaponInfo, null, 8);
        result[index++] = Label(224, Row(1, 1), "Range");
        result[index++] = F(274, Row(0, 0), -1, -1, TextColors, DrawWeaponInfo, null, 6);
        result[index++] = Label(324, Row(0, 0), "Ammo");
        result[index++] = F(374, Row(0, 0), -1, -1, TextColors, DrawWeaponInfo, null, 9);
        result[index++] = Label(444, 64, tableTitle);
        // The table's weapon names: they start the first column and a new
        // one after every break (negative tags).
        bool first = true;
        // Negative entries add no field; they only make the next name use the Row(2, 2) spacing of
        // a first entry.
        foreach (int type in table)
        {
            if (type < 0)
            {
                first = true;
                continue;
            }
            result[index++] = F(444, first ? Row(2, 2) : Row(1, 1), -1, -1, TextColors, DrawWeaponTableEntry, SelectWeaponType, type);
            first = false;
        }
        return result;
    }

    // The eight location-selection cells.
    static void LocationMap(ScreenField[] fields, int at)
    {
        // Invisible click cells, with no draw function, that select locations 0–7 on the body
        // outline. armorFields and criticalFields both append them.
        fields[at]     = F(291, 223, 100, 34, TextColors, null, SelectLocation, 0);
        fields[at + 1] = F(262, 258, 35, 100, TextColors, null, SelectLocation, 1);
        fields[at + 2] = F(301, 258, 35, 100, TextColors, null, SelectLocation, 2);
        fields[at + 3] = F(342, 258, 35, 100, TextColors, null, SelectLocation, 3);
        fields[at + 4] = F(226, 256, 35, 100, TextColors, null, SelectLocation, 4);
        fields[at + 5] = F(378, 256, 35, 100, TextColors, null, SelectLocation, 5);
        fields[at + 6] = F(255, 362, 60, 100, TextColors, null, SelectLocation, 6);
        fields[at + 7] = F(325, 362, 60, 100, TextColors, null, SelectLocation, 7);
    }

    // ----------------------------------------------------------------------
    // Mercenaries mech lab, used when MercsLab is set.
    // ----------------------------------------------------------------------
    public static bool MercsLab;
    /// <summary>
    /// The message the Mercs lab returns with on Exit, on Accept and when there is nothing to
    /// customize.
    /// </summary>
    public static ShellMessage MercsFrom = ShellMessage.ScreenFrame;

    /// <summary>
    /// Both the MercsLab request and the running game are required, so a MercsLab left set has no
    /// effect in other games.
    /// </summary>
    static bool Mercs
    { get { return MercsLab && MechWarriorGames.Current == MechWarriorGame.Mercenaries; } }

    // Mech index behind the chassis arrows.
    static int ChassisIndex
    {
        // In the Mercs lab the arrows step through mercsChassis, which maps a position to a
        // chassis index; elsewhere the position is the chassis index itself.
        get
        {
            return Mercs && selectedChassis >= 0 && selectedChassis < mercsChassis.Length
                ? mercsChassis[selectedChassis] : selectedChassis;
        }
    }

    // Variant title ("~" followed by the chassis name).
    static string VariantTitle()
    {
        // Gbl titles come from GblTitle; Mercs titles are cut at the first double space; other
        // chassis names are used whole. All get a "~" prefix.
        if (Gbl)
            return "~" + GblTitle(selectedChassis);
        string name = StarState.MechChassis[ChassisIndex].Name;
        // Mercenaries titles are shortened like GB's.
        if (Mercs)
        {
            int gap = name.IndexOf("  ", StringComparison.Ordinal);
            if (gap >= 0)
                name = name.Substring(0, gap);
        }
        return "~" + name;
    }

    /// <summary>
    /// Button ids 11 and 12 switch the Mercs weapon table; MercsAwfulSlot is the video slot
    /// FrameMercs flags while customizing.
    /// </summary>
    const int MercsClanWeapons = 11, MercsInnerSphereWeapons = 12, MercsAwfulSlot = 29;

    /// <summary>
    /// Same type order as the Gbl table, with no column breaks.
    /// </summary>
    static readonly int[] MercsClanTable =
        { 22, 23, 24, 21, 20, 25, 26, 27, 29, 11, 12, 13, 14, 15, 10, 16, 17, 18, 19, 6, 5, 4, 9, 8, 7, 3, 2, 1, 0, 28, 31, 33, 34, 30, 32 };

    /// <summary>
    /// Chassis indices the Mercs arrows walk through; DrawMercs fills it and chassisCount follows
    /// its length.
    /// </summary>
    static int[] mercsChassis = new int[0];
    static ScreenField[] mercsClanFields, mercsInnerSphereFields, mercsCustomizeFields;

    /// <summary>
    /// Turns the tables just built by BuildTables into the Mercs versions. It needs fresh arrays,
    /// because it copies the first 36 entries of mechBayFields and drops the first two of
    /// customizeFields by position; DrawMercs therefore runs BuildTables right before it.
    /// </summary>
    static void BuildMercsTables()
    {
        // The Inner Sphere table lists types 35 to 65 in order.
        int[] innerSphereTable = new int[31];
        for (int i = 0; i < innerSphereTable.Length; ++i)
            innerSphereTable[i] = 35 + i;
        mercsClanFields = BuildWeaponFields(MercsClanTable, 14, "CLAN WEAPON INFO", "CLAN WEAPONS TABLE");
        mercsInnerSphereFields = BuildWeaponFields(innerSphereTable,
            14, "INNER SPHERE WEAPON INFO", "INNER SPHERE WEAPONS TABLE");
        weaponFields = mercsInnerSphereFields;

        // The mech bay summary with a blank top title and a longer weapon list.
        List<ScreenField> main = new List<ScreenField>();
        // The summary keeps its first 36 fields, with the two titles replaced: a blank top line
        // and the variant title lower down. A heading and 14 weapon rows follow, 51 fields in all.
        for (int i = 0; i < 36; ++i)
            main.Add(mechBayFields[i]);
        main[0] = F(320, 4, -1, -1, TextColors, DrawTitle, null, new TextRef(() => ""));
        main[1] = F(320, 57, -1, -1, TextColors, DrawTitle, null, new TextRef(() => V.Title));
        main.Add(Label(444, 64, "WEAPONS AND AMMO"));
        for (int entry = 0; entry < 14; ++entry)
        {
            int weapon = entry;
            main.Add(F(444, entry == 0 ? Row(2, 2) : Row(1, 1), 130, -1, TextColors, DrawWeaponEntry, SelectWeapon, new IntRef(() => V.Weapons[weapon])));
        }
        mechBayFields = main.ToArray();

        // Customize screen without the titles; the Weapons and Ammo buttons
        // open the current weapon table.
        List<ScreenField> customize = new List<ScreenField>(customizeFields);
        // The two customize titles are dropped, and every ShowWeapons button is pointed at the
        // current table, which starts as Inner Sphere.
        customize.RemoveRange(0, 2);
        foreach (ScreenField field in customize)
            if (field.Click == ShowWeapons)
                field.Arg = weaponFields;
        mercsCustomizeFields = customize.ToArray();
        customizeFields = mercsCustomizeFields;
    }

    /// <summary>
    /// Mercs setup. It rebuilds the tables, collects the chassis from the campaign, sets sounds,
    /// colours, background, menu and videos, then preselects the star's chassis. With no chassis it
    /// shows a message whose callback closes the screen with MercsFrom, and returns before any
    /// video or field is set up.
    /// </summary>
    static MechBayScreen DrawMercs(MechBayScreen screen, ShellMain shell, ShellMessage wParam)
    {
        MercsGame game = MercsGame.Current;
        pickingStarMech = false;
        gblCustomizing = false;

        BuildTables();
        componentFields = null;
        BuildMercsTables();
        List<int> chassis = new List<int>();
        // Mode 2 offers every chassis. Otherwise each campaign mech adds its chassis, skipping
        // ones FindChassis cannot resolve, so a chassis appears once per mech that uses it.
        if (game != null && game.Mode == 2)
            for (int c = 0; c < StarState.MechChassis.Length; ++c)
                chassis.Add(c);
        else if (game != null)
            foreach (MercsMech mech in game.Mechs)
            {
                int c = MercsData.FindChassis(mech.Chassis);
                if (c >= 0)
                    chassis.Add(c);
            }
        mercsChassis = chassis.ToArray();
        chassisCount = mercsChassis.Length;

        variantSound = new ShellSample(shell.gameObject, shell.Database.GetItem(MercsShell.Item(51)), "Variant");
        locationSound = new ShellSample(shell.gameObject, shell.Database.GetItem(MercsShell.Item(50)), "Location");
        locationSound.SetVolume(40);
        ambience = null;
        acceptSound = null;

        for (int i = 0; i < 256; i++)
            TextColors[i] = ActiveColors[i] = WarningColors[i] = (byte)255;
        for (int i = 1; i < 256; i++)
            TextColors[i] = ActiveColors[i] = WarningColors[i] = (byte)i;
        TextColors[1] = 6;
        ActiveColors[1] = 1;
        WarningColors[1] = 202;

        shell.View.LoadBackground(shell.Database, MercsShell.Item(23));
        screen.menu = new ButtonMenu(shell.BodyFont, new MenuButton[0], 0);
        foreach (ValueTuple<MenuButton, int> button in MercsButtons)
            screen.menu.AddButton(button.Item1, button.Item2);
        screen.menu.DisableButton(8);
        screen.menu.DisableButton(9);
        screen.menu.DisableButton(MercsClanWeapons);
        screen.menu.DisableButton(MercsInnerSphereWeapons);

        ShellVideo.CloseAll();
        // chassisCount 0 would leave LoadChassis with no chassis, so the screen waits only for the
        // dialog.
        if (chassisCount == 0)
        {
            ShellDialog.ShowMessage("You have no mechs to customize.#Ok",
                delegate (int result) { screen.Done(MercsFrom); });
            return screen;
        }
        ShellVideo.Play(1, "cstboxaa", 13, 55, 70);
        ShellVideo.Play(10, "cstboxad", 216, 55, 100);
        ShellVideo.Play(11, "cstboxae", 436, 55, 100);
        ShellVideo.Play(12, "wgbmp4mp", 436, 55, 100);
        ShellVideo.Play(13, "cstboxab", 216, 55, 100);
        ShellVideo.Play(14, "cstboxac", 436, 55, 70);
        ShellVideo.Play(MercsAwfulSlot, "awful", 222, 105, 70);
        ShellVideo.SetFlags(12, 32, 32);
        ShellVideo.SetFlags(13, 32, 32);
        // Arrow videos and the plain/lit menu buttons.
        ShellVideo.Play(4, "cstbtnad", 171, 425, 1);
        ShellVideo.Play(0, "cstbtnae", 333, 425, 1);
        ShellVideo.Play(18, "cstbtnab", 24, 401, 68);
        ShellVideo.Play(21, "cstbtnbb", 24, 401, 100);
        ShellVideo.Play(17, "cstbtnaa", 24, 368, 68);
        ShellVideo.Play(20, "cstbtnba", 24, 368, 100);
        ShellVideo.Play(19, "cstbtnac", 24, 434, 68);
        ShellVideo.Play(22, "cstbtnbc", 24, 434, 100);
        ShellVideo.Play(23, "cstbtnah", 493, 434, 100);
        ShellVideo.Play(26, "cstbtnbh", 493, 434, 100);
        ShellVideo.Play(24, "cstbtnaf", 24, 385, 100);
        ShellVideo.Play(27, "cstbtnbf", 24, 385, 100);
        ShellVideo.Play(25, "cstbtnag", 24, 418, 100);
        ShellVideo.Play(28, "cstbtnbg", 24, 418, 100);

        chassisVideoFormat = "ashmp{0}";
        chassisVideoLeft = 310;
        chassisVideoTop = 383;

        selectedVariant = 0;
        // IndexOf gives -1 when the star's chassis is not in the list, and Max turns that into 0.
        selectedChassis = Math.Max(0, Array.IndexOf(mercsChassis, StarState.GetStarMechChassis(-1)));
        if (selectedChassis >= chassisCount)
            selectedChassis = 0;

        screen.menu.DisableButton(10);
        GblLabels(-1, screen.menu);

        callsignLine = "";
        LoadChassis();
        screenFields = mechBayFields;
        ScreenField.ShowFields(screenFields);
        mechBayWParam = wParam;
        return screen;
    }

    /// <summary>
    /// Mercs frame handler, structured like FrameGbl. Chassis changes also play the variant sound
    /// and always re-enable Customize, Accept stores the mech on the player star without a tonnage
    /// check, Save adds the mech to the campaign, and buttons 11 and 12 swap weapon tables.
    /// </summary>
    void FrameMercs()
    {
        ShellMouse mouse = shell.Mouse;
        ShellMessage message = ShellMessage.ScreenFrame;
        bool clicked = mouse.LeftPressed;
        if (clicked)
        {
            ScreenField field = ScreenField.FindFieldAt(screenFields, mouse.X, mouse.Y);
            if (field != null && field.Click != null)
                field.Click(field);
            else if (componentFields != null)
            {
                field = ScreenField.FindFieldAt(componentFields, mouse.X, mouse.Y);
                if (field != null && field.Click != null)
                {
                    field.Click(field);
                    ScreenField.RedrawFields(componentFields);
                    ScreenField.RedrawFields(screenFields);
                }
            }
        }
        int hovered = menu.HitTest(mouse.X, mouse.Y);
        GblLabels(hovered, menu);
        // The "awful" video is taken out of view while customizing and shown otherwise.
        ShellVideo.SetFlags(MercsAwfulSlot, 32,
            gblCustomizing ? 32 : 0);

        if (clicked)
        {
            switch (hovered)
            {
                case 0: // Exit
                    message = MercsFrom;
                    break;
                case 2:
                case 3:
                    variantSound.Start();
                    if (hovered == 2)
                        NextChassis();
                    else
                        PreviousChassis();
                    ScreenField.HideFields(componentFields);
                    componentFields = null;
                    ScreenField.RedrawFields(screenFields);
                    menu.EnableButton(6);
                    menu.DisableButton(10);
                    break;
                case 4:
                case 5:
                    variantSound.Start();
                    if (hovered == 4)
                        NextVariant();
                    else
                        PreviousVariant();
                    EnableDelete();
                    break;
                case 6: // Customize
                    gblCustomizing = Customize();
                    break;
                case 7: // Accept mech
                    // The player star is selected before SetStarMech, whose result is not checked
                    // here.
                    StarState.Selected = StarState.PlayerStar;
                    StarState.SetStarMech(-1, MechLab.VariantFiles[selectedVariant], null);
                    message = MercsFrom;
                    break;
                case 8:
                case 9:
                    if (hovered != 8 || SaveMercsVariant())
                    {
                        gblCustomizing = false;
                        EndCustomize();
                    }
                    break;
                case 10: // Delete mech
                    ShellDialog.ShowMessage("Delete this 'Mech?|Are you sure?#Yes|No",
                        delegate (int result)
                        {
                            if (result == 1 || done)
                                return;
                            MechLab.DeleteMekFile(MechLab.VariantFiles[selectedVariant]);
                            MechLab.VariantFiles[selectedVariant] = "";
                            NextVariant();
                            EnableDelete();
                        });
                    break;
                case 11: // Clan weapons
                case 12: // Inner Sphere weapons
                    // Swap the weapon table and open the weapons component.
                    weaponFields = hovered == MercsClanWeapons ? mercsClanFields : mercsInnerSphereFields;
                    // Every ShowWeapons button, both Weapons and Ammo, gets the new table so later
                    // clicks open it; the first one found is used to open the panel now.
                    ScreenField weaponsButton = null;
                    foreach (ScreenField field in customizeFields)
                        if (field.Click == ShowWeapons)
                        {
                            field.Arg = weaponFields;
                            if (weaponsButton == null)
                                weaponsButton = field;
                        }
                    if (weaponsButton != null)
                        ShowWeapons(weaponsButton);
                    break;
            }
        }

        if (message != ShellMessage.ScreenFrame)
            Done(message);
    }

    // Saves the user variant and adds it to the campaign's mechs as a new
    // mech. Returns false when the mech is not valid.
    static bool SaveMercsVariant()
    {
        // When SaveUserVariant returns true without moving to a new slot (slots full or write
        // failed), nothing is added. Otherwise the saved file is loaded as a campaign mech,
        // renamed, priced at 0, marked unwritten, renumbered and added along with a pristine copy.
        int previous = selectedVariant;
        if (!SaveUserVariant())
            return false;
        if (selectedVariant == previous)
            return true;
        MercsGame game = MercsGame.Current;
        string file = MechLab.VariantFiles[selectedVariant];
        MercsMech mech = game != null ? MercsMechs.Load(file) : null;
        if (mech == null)
            return true;
        mech.File = MercsMechs.MerName(file);
        mech.Price = 0;
        mech.Written = false;
        MercsMechs.Renumber(mech, game.Mechs);
        game.Mechs.Add(mech);
        game.PristineMechs.Add(mech.Copy());
        return true;
    }

    /// <summary>
    /// Same layout as GblButtons plus ids 11 and 12, the two weapon table buttons, which have
    /// visible text. They stay disabled outside customizing.
    /// </summary>
    static readonly ValueTuple<MenuButton, int>[] MercsButtons = new ValueTuple<MenuButton, int>[]
    {
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 434, 112, 458, 0, 0, ""), 0),
        new ValueTuple<MenuButton, int>(new MenuButton(287, 425, 307, 457, 0, 0, ""), 2),
        new ValueTuple<MenuButton, int>(new MenuButton(171, 425, 189, 457, 0, 0, ""), 3),
        new ValueTuple<MenuButton, int>(new MenuButton(449, 425, 469, 457, 0, 0, ""), 4),
        new ValueTuple<MenuButton, int>(new MenuButton(333, 425, 351, 457, 0, 0, ""), 5),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 401, 112, 425, 0, 0, ""), 6),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 368, 112, 392, 0, 0, ""), 7),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 418, 112, 442, 0, 0, ""), 8),
        new ValueTuple<MenuButton, int>(new MenuButton( 24, 385, 112, 409, 0, 0, ""), 9),
        new ValueTuple<MenuButton, int>(new MenuButton(493, 434, 581, 458, 0, 0, ""), 10),
        new ValueTuple<MenuButton, int>(new MenuButton(433, 13, 517, 46, 440, 20, "CLAN WEAPONS"), 11),
        new ValueTuple<MenuButton, int>(new MenuButton(528, 13, 597, 46, 535, 20, "ISPHERE WEAPONS"), 12),
    };
}
