/*
 * Runs an instant-action setup screen where the player assigns mechs to six points: points 0–2
 * fill the player star's three slots and points 3–5 the enemy star's. Open loads or clears the
 * random-mission config, generates a mission, builds the screen and writes all six points to the
 * star files. Tick turns clicks into row selection, chassis or variant stepping, mech-lab
 * customization, or leaving. The static points array and current index outlive each screen
 * instance, so choices carry over between visits until ResetStatics runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class MercsInstantAction : MercsScreen {
    /// <summary>
    /// Also reused by RowAt as the clickable height of each row.
    /// </summary>
    private const int Background = 21;
    private const int RowLeft = 32;
    private const int RowWidth = 200;
    /// <summary>
    /// Highest chassis index that stepping reaches before wrapping.
    /// </summary>
    private const int LastChassis = 61;
    /// <summary>
    /// Chassis values below zero are markers rather than indexes into MercsData.Chassis.
    /// </summary>
    private const int NoMech = -1;
    private const int RandomMech = -2;
    /// <summary>
    /// Hit indexes matter: 0–1 step the variant, 2–3 step the chassis, 4 exits, 5 launches, 6 opens
    /// the mech lab and 7 the mission screen, as dispatched in Tick.
    /// </summary>
    private static readonly MenuButton[] Buttons = new MenuButton[] {
        new MenuButton(428, 292, 522, 342, 0, 0, ""),
        new MenuButton(523, 292, 618, 342, 0, 0, ""),
        new MenuButton(428, 202, 522, 241, 0, 0, ""),
        new MenuButton(523, 202, 618, 241, 0, 0, ""),
        new MenuButton(499, 432, 605, 473, 0, 0, ""),
        new MenuButton(427, 380, 576, 430, 0, 0, ""),
        new MenuButton(16, 433, 123, 471, 0, 0, ""),
        new MenuButton(143, 431, 359, 473, 0, 0, ""),
        new MenuButton(395, 432, 498, 473, 0, 0, "") };
    private static readonly Point[] points = NewPoints();
    private static int current;
    private readonly List<ShellImage> texts = new List<ShellImage>();
    private int selectedRow;
    private int picture = -1;
    private int chassisPrev, chassisNext, variantPrev, variantNext, exit, mission, launch, lab;
    private ShellSample click, exitSound;
    private VfxFont font;
    /// <summary>
    /// Per-point selection. While Browsing is true, Variant indexes Variants and VariantCount
    /// bounds it; Loaded caches the mech last loaded for that variant.
    /// </summary>
    private sealed class Point {
        public int Chassis;
        public bool Browsing;
        public int Variant;
        public int VariantCount;
        public MercsMech Loaded;
        public readonly string[] Variants = new string[RowWidth];
    }
    /// <summary>
    /// Point 0 starts on chassis 0, points 1–2 empty, and the enemy points 3–5 start random.
    /// </summary>
    private static Point[] NewPoints() {
        Point[] created = new Point[6];
        for (int i = 0; i < 6; i++) created[i] = new Point {
            Chassis = i == 0 ? 0 : (i < 3 ? NoMech : RandomMech) };
        return created;
    }
    /// <summary>
    /// Unity calls this at subsystem registration, so the static points and current start from the
    /// same defaults as NewPoints in each play session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() {
        for (int i = 0; i < 6; i++) points[i] = new Point {
            Chassis = i == 0 ? 0 : (i < 3 ? NoMech : RandomMech) };
        current = 0;
    }
    private MercsInstantAction(ShellMain shell) : base(shell, 49193) {
    }
    public static void Open(ShellMain shell, int from) {
        MercsGame game = MercsGame.Current;
        MercsInstantAction view = new MercsInstantAction(shell);
        ((MercsScreen)view).Background(Background);
        MercsRandomMissions.Config rmg = MercsRandomMissions.Current;
        // Coming back from screen 49201 keeps the config already in memory; otherwise it is
        // reloaded, and the warning is suppressed only when returning from 49195.
        if (!(game != null && game.PreviousScreen == 49201)) {
            if (!rmg.Load()) {
                if (!(game != null && game.PreviousScreen == 49195))
                    ShellDialog.ShowMessage("Warning: Could not load RMG config#Ok");
                rmg.Clear();
            }
            rmg.Planet = "";
        }
        // Seeded from Unix seconds, so each opening generates a different mission.
        MercsRandom.Seed((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        rmg.FailPay = 0;
        rmg.Date = -1;
        rmg.SuccessPay = 0;
        // Generation runs before SetStars, so random enemy points read EnemyMek from this freshly
        // generated config.
        MercsRandomMissions.ShowError(MercsRandomMissions.Generate(rmg));
        MercsStarFiles.KeepGenerated();
        MercsRandomMissions.PrepareWorld("RAN0");
        StarState.SelectStar(0, -1, 3, 0, -1);
        StarState.SelectStar(1, -1, 3, 0, -1);
        view.selectedRow = 0;
        SetStars();
        view.Sample(54, 30, true, true);
        view.click = view.Sample(52, 50, false, false);
        view.exitSound = view.Sample(56, 50, false, false);
        view.variantPrev = view.Video("iaaprev", 437, 297, 33);
        view.variantNext = view.Video("iaanext", 528, 300, 33);
        view.chassisPrev = view.Video("iaaprev", 437, 208, 33);
        view.chassisNext = view.Video("iaanext", 528, 212, 33);
        view.exit = view.Video("iaaexit", 510, 440, 33);
        view.mission = view.Video("iaamisp", 157, 440, 33);
        view.launch = view.Video("iaalnch", 428, 393, 33);
        view.lab = view.Video("iaamlab", 25, 440, 33);
        ((MercsScreen)view).Buttons(Buttons, -1, 7);
        view.font = MercsShell.Font(shell, 7);
        view.Draw();
        view.Register();
    }
    private static string ChassisCode(int chassis) {
        return chassis < 0 || chassis >= MercsData.Chassis.Length ? "" : MercsData.Chassis[chassis].Code;
    }
    private static string ChassisName(int chassis) {
        return chassis < 0 || chassis >= MercsData.Chassis.Length ? "" : MercsData.Chassis[chassis].Name;
    }
    /// <summary>
    /// Puts a mech into one slot of a star. An unknown variant empties nothing but, for a non-first
    /// slot that is the last counted one, drops Count by one. A chassis heavier than the star's
    /// Tonnage is ignored. Labels keep at most 8 characters, and a bare 3-letter chassis code such
    /// as "abc" becomes "abc00std". The previous pilot name is kept.
    /// </summary>
    private static void SetMech(int star, int slot, string variant) {
        StarState.SelectStar(star, -1, -1, -1, -1);
        var custom = StarState.GetStar(star);
        if (slot < 0 || slot >= custom.Mechs.Length) return;
        custom.Selected = slot;
        int chassis = MercsData.FindChassis(variant);
        if (chassis < 0) {
            if (slot != 0 && custom.Count - slot == 1) custom.Count--;
            return;
        }
        if (custom.Tonnage < MercsData.Chassis[chassis].Tons) return;
        string label = variant.Length > 8 ? variant.Substring(0, 8) : variant;
        if (variant.Length == 3) label += "00std";
        var previous = custom.Mechs[slot];
        custom.Mechs[slot] = new StarMech(chassis, label, previous != null ? previous.Pilot : "");
        Recount(custom);
    }
    /// <summary>
    /// Keeps the pilot while marking the slot empty, then recounts.
    /// </summary>
    private static void ClearMech(int star, int slot) {
        var custom = StarState.GetStar(star);
        if (slot >= 0 && slot < custom.Mechs.Length)
            custom.Mechs[slot] = new StarMech(NoMech, "", custom.Mechs[slot].Pilot);
        Recount(custom);
    }
    /// <summary>
    /// Counts only slots within both Size and the array length whose chassis is not negative.
    /// </summary>
    private static void Recount(CustomStar star) {
        star.Count = 0;
        for (int i = 0; i < star.Size && i < star.Mechs.Length; i++)
            if (star.Mechs[i].Chassis >= 0) star.Count++;
    }
    /// <summary>
    /// Maps point 0–2 to star 0 and 3–5 to star 1 at slot index mod 3, e.g. point 4 → star 1, slot
    /// 1.
    /// </summary>
    private static void SetPoint(int index, bool useVariant) {
        Point point = points[index];
        int star = index < 3 ? 0 : 1;
        int slot = index < 3 ? index : index - 3;
        if (point.Chassis < 0) {
            // Random resolves only for enemy points, taking the first three characters of the
            // generated enemy mech; a random player point clears its slot.
            string code = point.Chassis == RandomMech && star == 1
                ? MercsRandomMissions.Current.EnemyMek(slot) : "";
            code = code.Length > 3 ? code.Substring(0, 3) : code;
            if (code.Length > 0) SetMech(star, slot, code); else ClearMech(star, slot);
        } else if (useVariant && point.Browsing) {
            SetMech(star, slot, point.Variants[point.Variant] ?? "");
        } else {
            SetMech(star, slot, ChassisCode(point.Chassis));
        }
        // Each change is written straight to the matching star file.
        if (star == 0) MercsStarFiles.WritePlayer();
        else MercsStarFiles.WriteEnemy();
    }
    private static void SetStars() {
        for (int i = 0; i < 6; i++) SetPoint(i, false);
    }
    /// <summary>
    /// Closes the previous picture video before opening the one for the new chassis; no picture
    /// opens for empty or random points.
    /// </summary>
    private void ShowPicture(int chassis) {
        if (picture >= 0) CloseVideo(picture);
        picture = -1;
        string code = ChassisCode(chassis);
        if (code.Length > 0) picture = Video("a" + code, 441, 26, 8);
    }
    /// <summary>
    /// Rows 0–2 start at y 54 and rows 3–5 at y 268, 44 pixels apart; row 4 gives 268 + 44 = 312.
    /// </summary>
    private static int RowTop(int row) {
        return row < 3 ? 54 + row * 44 : 268 + (row - 3) * 44;
    }
    /// <summary>
    /// Rebuilds all six overlay labels from scratch; the selected row uses color 17, the others 22.
    /// </summary>
    private void Draw() {
        MercsFunds.Clear(texts);
        if (font == null) return;
        for (int i = 0; i < 6; i++) {
            Point point = points[i];
            string label;
            if (point.Chassis == NoMech) label = "Point " + i + ": NO MECH ASSIGNED";
            else if (point.Chassis == RandomMech) label = "Point " + i + ": RANDOM MECH";
            else if (point.Browsing) {
                // Reloaded on every draw, so Loaded always matches the variant currently shown.
                point.Loaded = MercsMechs.Load(point.Variants[point.Variant]);
                label = point.Loaded != null
                    ? "Point " + i + ": Mech: " + point.Loaded.Variant.VariantName
                    : "Point " + i + ": Mech: " + ChassisName(point.Chassis);
            }
            else label = "Point " + i + ": Mech: " + ChassisName(point.Chassis);
            texts.Add(ShellText.AddOverlayText(font, RowLeft, RowTop(i), label,
                MercsShell.Colors(i == selectedRow ? 17 : 22)));
        }
    }
    /// <summary>
    /// Returns the row under the point, or -1 outside the 200-pixel-wide label column or between
    /// rows.
    /// </summary>
    private int RowAt(int x, int y) {
        if (font == null || x < RowLeft || x >= RowLeft + RowWidth) return -1;
        for (int i = 0; i < 6; i++)
            if (y >= RowTop(i) && y < RowTop(i) + Background) return i;
        return -1;
    }
    /// <summary>
    /// Fills Variants with stock variants found as project resources named like code01std to
    /// code99std, stored at their own number as index, and with user files matching code??usr.mek
    /// written from index 0 up. VariantCount counts only the user files, and IO or permission
    /// errors stop the scan silently.
    /// </summary>
    private static void LoadVariants(Point point, string code) {
        Array.Clear(point.Variants, 0, point.Variants.Length);
        point.VariantCount = 0;
        MWImporter.PrjFile prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : null;
        for (int number = 1; number < 100; number++) {
            string name = string.Format("{0}{1:00}std", code, number);
            if (prj != null && prj.FindResourceIdByName(6, name) >= 0) point.Variants[number] = name;
        }
        try {
            if (Directory.Exists(GameFiles.MekFolder)) {
                foreach (string path in Directory.GetFiles(
                    GameFiles.MekFolder, code + "??usr.mek")) {
                    string file = Path.GetFileNameWithoutExtension(path);
                    point.Variants[point.VariantCount++] = file.Length > 8
                        ? file.Substring(0, 8) : file;
                    if (point.VariantCount >= point.Variants.Length) break;
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Handles one arrow press for a row; callers pass either a variant step or a chassis step.
    /// </summary>
    private void Step(int row, int chassisStep, int variantStep) {
        Point point = points[row];
        current = row;
        if (variantStep != 0) {
            // The first variant press only enters browsing at index 0; later presses move within
            // 0..VariantCount-1.
            if (!point.Browsing) {
                if (point.Chassis >= 0) LoadVariants(point, ChassisCode(point.Chassis));
                // With nothing to browse, browsing state resets and the method returns without
                // redrawing.
                if (point.VariantCount == 0) {
                    point.Browsing = false;
                    point.Variant = 0;
                    point.VariantCount = 0;
                    point.Loaded = null;
                    return;
                }
                point.Browsing = true;
                point.Variant = 0;
            } else {
                point.Variant += variantStep;
                if (point.Variant < 0) point.Variant = 0;
                if (point.VariantCount <= point.Variant) point.Variant = point.VariantCount - 1;
            }
            SetPoint(row, true);
        }
        if (chassisStep == 0) { Draw(); return; }
        // Any chassis change leaves browsing mode, since the variant list belonged to the old
        // chassis.
        point.Browsing = false;
        point.Variant = 0;
        point.VariantCount = 0;
        point.Loaded = null;
        int chassis = point.Chassis + chassisStep;
        // Row 3 skips the empty value, e.g. stepping -1 from chassis 0 gives 61 instead of -1.
        if (row == 3 && chassis == NoMech) chassis = chassisStep >= 0 ? 0 : LastChassis;
        // Player rows wrap between -1 and 61; enemy rows between -2 and 61, e.g. -2 stepped back
        // becomes 61.
        if (row < 3) {
            if (chassis < NoMech) chassis = LastChassis; else if (chassis > LastChassis) chassis = NoMech;
        } else {
            if (chassis < RandomMech) chassis = LastChassis; else if (chassis > LastChassis) chassis = RandomMech;
        }
        point.Chassis = chassis;
        ShowPicture(chassis);
        SetPoint(row, false);
        Draw();
    }
    /// <summary>
    /// The config is saved before leaving; a failed save only shows a message and navigation still
    /// happens.
    /// </summary>
    private void Leave(int message) {
        if (!MercsRandomMissions.Current.Save())
            ShellDialog.ShowMessage("Could not save RMG config#Ok");
        Go(message);
    }
    protected override void Tick(float deltaTime) {
        // Cleared on every tick while this screen is active.
        MercsStarFiles.DifficultyOverride = -1;
        int hit = Hit();
        // A click on a label row selects it independently of any button hit.
        if (Clicked) {
            int row = RowAt(Shell.Mouse.X, Shell.Mouse.Y);
            if (row >= 0) {
                current = row;
                selectedRow = row;
                ShowPicture(points[row].Chassis);
                Draw();
            }
        }
        if (!Clicked) return;
        switch (hit) {
        case 0: case 1: case 2: case 3: {
            // Ordered to match Hit indexes 0–3, so leds[hit] is the pressed button's video.
            int[] leds = new int[] { variantPrev, variantNext, chassisPrev, chassisNext };
            ShellVideo.SetFrame(leds[hit], 1);
            if (selectedRow >= 0) {
                if (hit < 2) Step(selectedRow, 0, hit == 0 ? -1 : 1);
                else Step(selectedRow, hit == 2 ? -1 : 1, 0);
            }
            if (click != null) click.Start();
            ShellVideo.SetFrame(leds[hit], 0);
            break;
        }
        case 4:
            ShellVideo.SetFrame(exit, 1);
            if (exitSound != null) exitSound.Start();
            // Leaving waits until the exit sound stops playing.
            Shell.Block(() => exitSound != null && exitSound.IsPlaying,
                () => Leave(49195));
            break;
        case 5: {
            CustomStar player = StarState.PlayerStar;
            CustomStar enemy = StarState.EnemyStar;
            // Slot 0 of the player star must hold a mech before any count checks run.
            if (player.Mechs.Length == 0 || player.Mechs[0].Chassis < 0) {
                ShellDialog.ShowMessage("You must choose a mech|for yourself#Ok");
                break;
            }
            if (player.Count == 0) {
                ShellDialog.ShowMessage("You have no mech to pilot#Ok");
                break;
            }
            if (enemy.Count == 0) {
                ShellDialog.ShowMessage("You must select at least 1 enemy for combat!#Ok");
                break;
            }
            ShellVideo.SetFrame(launch, 1);
            if (exitSound != null) exitSound.Start();
            Shell.Block(() => exitSound != null && exitSound.IsPlaying,
                () => Leave(49169));
            break;
        }
        case 6:
            MechLab();
            break;
        case 7:
            ShellVideo.SetFrame(mission, 1);
            if (click != null) click.Start();
            // A failed reload falls back to a cleared config before switching to screen 49201.
            if (!MercsRandomMissions.Current.Load())
                MercsRandomMissions.Current.Clear();
            Shell.Block(() => click != null && click.IsPlaying, () => Leave(49201));
            break;
        }
    }
    /// <summary>
    /// Saves a copy of the selected point's mech under the first free user file name and assigns it
    /// to that point's slot before switching to screen 49199.
    /// </summary>
    private void MechLab() {
        if (selectedRow < 0) { ShellDialog.ShowMessage("Select point first!#Ok"); return; }
        Point point = points[selectedRow];
        if (point.Chassis == NoMech) { ShellDialog.ShowMessage("Select mech type first!#Ok"); return; }
        if (point.Chassis == RandomMech) {
            ShellDialog.ShowMessage("Random mechs cannot be customized!#Ok");
            return;
        }
        string code = ChassisCode(point.Chassis);
        // Without a browsed variant, the standard 00std variant of the chassis is loaded.
        if (point.Loaded == null) point.Loaded = MercsMechs.Load(code + "00std");
        if (point.Loaded == null) return;
        // Finds the first unused number, e.g. with abc00usr.mek and abc01usr.mek present, index 2
        // yields title "#3" and file "abc02usr.mek".
        int index = 0;
        while (index < RowWidth && File.Exists(Path.Combine(GameFiles.MekFolder,
            string.Format("{0}{1:00}usr.mek", code, index)))) index++;
        if (index >= RowWidth) { ShellDialog.ShowMessage("Error: Too many mechs|of this variant to customize.#Ok"); return; }
        MercsMech mech = point.Loaded.Copy();
        mech.Repairable = MercsData.Chassis[point.Chassis].Type;
        mech.Variant.VariantName = string.Format("{0} #{1}", mech.Variant.Title, index + 1);
        mech.File = string.Format("{0}{1:00}usr.mek", code, index);
        MercsCustomize.InstantMech = mech;
        int star = selectedRow < 3 ? 0 : 1;
        int slot = selectedRow < 3 ? selectedRow : selectedRow - 3;
        // SetMech truncates this 12-character file name to 8, so the slot label becomes e.g.
        // "abc02usr".
        SetMech(star, slot, mech.File);
        if (star == 0) MercsStarFiles.WritePlayer();
        else MercsStarFiles.WriteEnemy();
        ShellVideo.SetFrame(lab, 1);
        if (click != null) click.Start();
        StarState.SelectStar(0, -1, -1, -1, -1);
        Shell.Block(() => click != null && click.IsPlaying, () => Leave(49199));
    }
    /// <summary>
    /// Removes this screen's overlay labels when it closes.
    /// </summary>
    protected override void OnClose() {
        MercsFunds.Clear(texts);
    }
}
