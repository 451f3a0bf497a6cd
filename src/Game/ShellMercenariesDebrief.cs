using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The debriefing shown after a mission, in novice and in mercenary mode: the
/// objectives table, the finances, the salvage and the losses, and the exit
/// that carries the campaign on.
/// </summary>
public sealed class MercsDebrief : MercsScreen
{
    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(400,314,600,359),
        new MenuButton(400,360,600,405),
        new MenuButton(104,416,275,470),
        new MenuButton(338,423,503,471),
        new MenuButton(338,423,503,471),
        new MenuButton(504,423,600,471),
    };

    private static readonly MenuButton SalvageButton = new MenuButton(251, 423, 421, 471);
    private const int SalvageButtonId = 6;

    /// <summary>
    /// Whether the fate video has already been played for this debriefing. A
    /// static, so it outlives the screen being opened twice: once before the
    /// video and once after it.
    /// </summary>
    private static bool fateShown;

    /// <summary>
    /// Runs before the first scene loads, so an editor session without domain reload does not start
    /// with fateShown still true.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { fateShown = false; }

    private const int Background = 38;
    private const int PageLeft = 46;
    private const int PageTop = 38;
    private const int PageWidth = 558;
    private const int PageHeight = 355;
    /// <summary>
    /// The right-hand column's edge, written into the text markup by Right.
    /// </summary>
    private const int RightEdge = 514; // 0x202

    // Game modes, mission outcomes and player states as the mission record gives them.
    private const int MercenaryMode = 1;
    private const int Success = 2;
    /// <summary>
    /// Ejected and Success share 2 because they are read from different fields, PlayerStatus and
    /// Outcome.
    /// </summary>
    private const int Ejected = 2;
    private const int Destroyed = 4;

    // The shell messages this screen sends and receives.
    private const int DebriefMessage = 49162;
    private const int SalvageMessage = 49209;
    private const int EndMessage = 49195;
    private const int StarportMessage = 49180;
    private const int MissionMessage = 49170;

    /// <summary>
    /// The two pages of the debriefing. Which one is showing decides which
    /// panel video is up.
    /// </summary>
    private ShellPage first;
    private ShellPage second;
    private bool onSecond;
    private bool drawn;

    private int pageFirst;
    private int pageSecond;
    private int toStarport;
    private int toDock;
    private int retry;
    /// <summary>
    /// A video slot number; -1 means none. The same holds for anim and salvage.
    /// </summary>
    private int next = -1;
    private int anim = -1;
    private int salvage = -1;
    private MercsPlainButton salvagePlain;

    private ShellSample click;

    // Everything earned on this mission: objectives, bounties and compensation.
    private int income;

    /// <summary>The contract compensation for this outcome.</summary>
    private int compensation;

    private MercsDebrief(ShellMain shell) : base(shell, 49162) { }

    /// <summary>
    /// Opens the debriefing. On the first pass an ejected or destroyed player
    /// gets the fate video first, which reopens this screen when it ends; a
    /// mercenary who ejected loses the mech.
    /// </summary>
    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        ShellVideo.CloseAll();
        game.Record.Take();

        // Returning from the salvage screen, or any pass after the debriefing was done, skips the
        // fate video and the loss of the mech.
        if (!game.DebriefDone && from != SalvageMessage)
        {
            if (game.Record.PlayerStatus == Ejected)
            {
                // The fate video reopens this screen through DebriefMessage. The flag makes the
                // second call fall through to the page and clears it for the next debriefing.
                if (!fateShown)
                {
                    fateShown = true;
                    ShellFullscreenVideo.Play(shell, "meject", MercsShell.Message(DebriefMessage), MercsShell.Message(DebriefMessage));
                    return;
                }
                fateShown = false;
                if (game.Mode == MercenaryMode)
                    LosePlayerMech(game);
            }
            else if (game.Record.PlayerStatus == Destroyed)
            {
                if (game.Mode == 0)
                {
                    if (!fateShown)
                    {
                        fateShown = true;
                        ShellFullscreenVideo.Play(shell, "mdeath", MercsShell.Message(DebriefMessage), MercsShell.Message(DebriefMessage));
                        return;
                    }
                    fateShown = false;
                }
                else if (game.Mode == MercenaryMode)
                {
                    // A destroyed mercenary never sees the debriefing page: the video goes
                    // straight to the end.
                    ShellFullscreenVideo.Play(shell, "mdeath", MercsShell.Message(EndMessage), MercsShell.Message(EndMessage));
                    return;
                }
            }
        }

        MercsDebrief page = new MercsDebrief(shell);
        page.Build(game);
        page.Register();
    }

    /// <summary>
    /// Takes the player's mech out of the roster and its pristine copy with it.
    /// </summary>
    private static void LosePlayerMech(MercsGame game)
    {
        // Without a player pilot nothing is lost.
        MercsPilot player = game.Pilots.Find(p => p.IsPlayer);
        if (player == null) return;

        MercsMech mech = game.Mechs.Find(m => m.Pilot == player.Id);
        if (mech != null)
        {
            // The pristine copy goes with the mech, so no orphan copy is left to repair against.
            game.PristineMechs.Remove(MercsMechs.Find(game.PristineMechs, mech.Id));
            game.Mechs.Remove(mech);
        }
        player.Mech = -1;
    }

    // ---------------------------------------------------------- Building

    private void Build(MercsGame game)
    {
        MercsMissionRecord record = game.Record;
        StringBuilder text = new StringBuilder();

        // Pay and the kill bounty add to income while the table is built. So the reset comes
        // first, and the table must be built before Finances adds the compensation.
        income = 0;
        ObjectivesTable(game, record, text);

        // The debriefing text is named after the scenario: its first four
        // letters, then DBFS on a success and DBFF otherwise.
        string prefix = game.Scenario ?? "";
        int dot = prefix.IndexOf('.');
        if (dot >= 0) prefix = prefix.Substring(0, dot);
        if (prefix.Length > 4) prefix = prefix.Substring(0, 4);
        prefix = prefix.PadRight(4, '_');
        // The name runs up to the first dot and is cut or padded to four letters. "m3.scn" on a
        // success gives "M3__DBFS".
        string fallback = (prefix + (record.Outcome == 2 ? "DBFS" : "DBFF")).ToUpperInvariant();

        List<ShellPage> briefing = MercsBriefing.Load(Shell, fallback, PageLeft, PageTop, PageWidth, PageHeight, MercsShell.Colors(22), text.ToString());
        // Missing pages become empty pages, so first and second are never null. Pages past the
        // second are never shown and are disposed here.
        first = briefing.Count > 0 ? briefing[0] : EmptyPage();
        second = briefing.Count > 1 ? briefing[1] : EmptyPage();
        for (int i = 2; i < briefing.Count; i++) briefing[i].Dispose();

        click = Sample(52, 50, false, false);
        Sample(63, 30, true, true);

        // Both page videos and the three exit videos share one position each. Show and Hide keep
        // just one of each group visible.
        pageFirst = ShellVideo.PlayInFreeSlot("lbbdb", 114, 422, 33, 1000, null);
        pageSecond = ShellVideo.PlayInFreeSlot("lbba", 114, 422, 33, 1000, null);
        toStarport = ShellVideo.PlayInFreeSlot("lbcsp", 351, 433, 33, 1000, null);
        toDock = ShellVideo.PlayInFreeSlot("lbbn", 351, 433, 33, 1000, null);
        retry = ShellVideo.PlayInFreeSlot("lbrp", 351, 433, 33, 1000, null);
        ShellVideo.PlayInFreeSlot("lbbe", 510, 440, 33, 1000, null);

        // Entries 3 and 4 share one rectangle. The results code disables 4 wherever no retry is
        // offered.
        base.Buttons(Buttons, -1, 7);
        Menu.DisableButton(5);

        if (MercsSalvage.Available(game))
        {
            GameEdition? farm = MercsSalvageArt.From;
            if (MercsSalvageArt.Available && ShellVideo.Exists("salv", farm))
                salvage = ShellVideo.PlayInFreeSlot("salv", 250, 422, 1, 1000, farm);
            else
                salvagePlain = new MercsPlainButton(MercsShell.Font(Shell, 11), SalvageButton.Left, SalvageButton.Top, SalvageButton.Right, SalvageButton.Bottom, "SALVAGE", 1);
            // Registered under SalvageButtonId whether the art video or the plain button is drawn.
            Menu.AddButton(SalvageButton, 6);
        }

        if (game.Mode == 0)
            NoviceResults(game);
        else if (game.Mode == MercenaryMode)
            MercenaryResults(game, record);
    }

    private ShellPage EmptyPage()
    {
        return MercsText.Page(Shell, "", 11, MercsShell.Colors(22), PageLeft, PageTop, PageWidth, PageHeight);
    }

    /// <summary>
    /// The objectives table: Time, Type, Objective, Status and, in mercenary
    /// mode, Reward, followed by the kill bounty or the total confirmed kills.
    /// </summary>
    private void ObjectivesTable(MercsGame game, MercsMissionRecord record, StringBuilder text)
    {
        bool mercenary = game.Mode == MercenaryMode;
        VfxFont font = MercsShell.Font(Shell, 11);

        string rewardHead = mercenary ? "Reward" : "";
        text.Append("Time\\g040Type\\g110Objective\\g400Status" + Right(font, rewardHead) + "\\n");

        List<(int Achieved, int Action, int Time, string Name)> objectives = new List<(int, int, int, string)>();
        for (int i = 0; i < record.ObjectiveCount; i++)
            objectives.Add(record.Objective(i));

        // By mission time, the objectives without a time last.
        objectives.Sort((x, y) => x.Time >= 0 ? (y.Time >= 0 ? x.Time.CompareTo(y.Time) : -1) : 1);
        int kills = record.Kills;

        for (int i = 0; i < objectives.Count; i++)
        {
            (int achieved, int action, int time, string name) = objectives[i];
            string type, reward;
            switch (action)
            {
                case 0:
                    type = "Default";
                    reward = "";
                    break;
                case 1:
                    type = "Target";
                    reward = Pay(font, mercenary, achieved != 0, game.TargetPay);
                    break;
                case 2:
                    type = "Bonus";
                    reward = Pay(font, mercenary, achieved != 0, game.BonusPay);
                    break;
                case 4:
                    type = "Bounty";
                    reward = Pay(font, mercenary, achieved != 0, game.BountyPay);
                    break;
                case 8:
                    type = "Return";
                    reward = Pay(font, mercenary, false, 0);
                    break;
                default:
                    type = "Unknown";
                    reward = Pay(font, mercenary, false, 0);
                    break;
            }
            string status = achieved == 1 ? "Successful" : achieved == 0 ? "Failed" : "Unknown";
            // Minutes wrap at the hour: 3725 seconds reads "02:05".
            string clock = time < 0 ? "DNF" : string.Format("{0:00}:{1:00}", time / 60 % 60, time % 60);
            text.Append(clock + "\\g040" + type + "\\g110" + Squeeze(name) + reward + "\\g400" + status);
            // A row ends with a line break unless it is the last and no kill line follows. This
            // keeps a trailing break off the table.
            if (i < objectives.Count - 1 || kills != 0) text.Append("\\n");
        }

        if (mercenary)
        {
            // With no kills, mercenary mode adds neither a bounty line nor any bounty income.
            if (kills == 0) return;
            string bounty = kills == 1 ? string.Format("Cash bounty for {0} confirmed kill", kills)
                                       : string.Format("Cash bounty for {0} confirmed kills", kills);
            // Each confirmed kill earns BountyPay on top of any Bounty objectives.
            income += game.BountyPay * kills;
            text.Append("\\n\\g110" + bounty + Right(font, MercsFunds.Format(game.BountyPay * kills)));
        }
        else text.Append($"\\n\\n\\g110Total confirmed kills: {kills}");
    }

    /// <summary>
    /// One reward figure in the Reward column: a failed objective is listed, but
    /// reads 0 C-Bills and adds nothing to the income.
    /// </summary>
    private string Pay(VfxFont font, bool mercenary, bool earned, int amount)
    {
        if (!mercenary) return Right(font, "");
        if (!earned) return Right(font, MercsFunds.Format(0));
        income += amount;
        return Right(font, MercsFunds.Format(amount));
    }

    /// <summary>
    /// Puts a value in the right-hand column ending at x 514. The text's own width goes after "\b"
    /// as three digits, so a width of 40 gives "\g514\b040" before the value. A missing font counts
    /// as width 0.
    /// </summary>
    private static string Right(VfxFont font, string value)
    {
        int width = font != null ? font.TextWidth(value) : 0;
        return "\\g" + RightEdge.ToString("000", CultureInfo.InvariantCulture)
             + "\\b" + width.ToString("000", CultureInfo.InvariantCulture)
             + value;
    }

    /// <summary>
    /// Turns each run of whitespace and control characters into a single space.
    /// </summary>
    private static string Squeeze(string text)
    {
        StringBuilder result = new StringBuilder();
        bool inRun = false;
        foreach (char c in text)
        {
            // Every character below '!' (space, tab, line breaks and other controls) belongs to a
            // run. "A\t\n B" becomes "A B", and a leading run still leaves one space.
            if (c >= '!')
            {
                result.Append(c);
                inRun = false;
            }
            else if (!inRun)
            {
                result.Append(' ');
                inRun = true;
            }
        }
        return result.ToString();
    }

    // ---------------------------------------------------------- Novice

    /// <summary>
    /// The novice results. The lance is restored from the pristine copies on the
    /// first pass, a success moves on and any other outcome offers a retry.
    /// </summary>
    private void NoviceResults(MercsGame game)
    {
        // The novice lance is rebuilt only once. A rebuilt screen must not overwrite mechs changed
        // after the first pass.
        if (!game.DebriefDone)
        {
            foreach (MercsMech shadow in game.PristineMechs)
            {
                MercsMech mech = MercsMechs.Find(game.Mechs, shadow.Id);
                // The pilot assignment is carried over to the restored copy. Mechs without a
                // pristine copy are left as they are.
                int pilot = mech != null ? mech.Pilot : -1;
                if (mech != null) game.Mechs.Remove(mech);

                // A copy, so damage in the next mission never reaches the pristine copy.
                MercsMech back = shadow.Copy();
                back.Pilot = pilot;
                game.Mechs.Add(back);
            }
        }

        switch (game.Record.Outcome)
        {
            case Success:
                game.UseSuccessList = true;
                Menu.DisableButton(4);
                Hide(retry);
                break;

            case 0:
            case 3:
            case 4:
                game.UseSuccessList = false;
                Menu.EnableButton(4);
                ShellVideo.Show(retry);
                // A retry takes priority as the highlighted exit. The campaign switch below only
                // fills next when it is still -1.
                next = retry;
                break;
        }

        switch (game.CampaignNumber)
        {
            case 1:
                if (!game.DebriefDone) game.LeftStarport = true;
                if (next < 0) next = toDock;
                break;

            case 2:
            case 3:
                if (!game.DebriefDone)
                {
                    game.NewCampaign = false;
                    game.LeftStarport = false;
                }
                if (next < 0) next = toStarport;
                break;

            case 4:
                if (next < 0) next = toStarport;
                break;

            default:
                // For an unknown campaign, next may stay -1, and then no exit video is shown.
                ShellDialog.ShowMessage($"Novice Mode: Invalid Campaign Type: {game.CampaignNumber}#Ok", null);
                break;
        }

        Menu.DisableButton(0);

        if (next >= 0) ShellVideo.Show(next);
        ShellVideo.Show(pageFirst);
    }

    // ---------------------------------------------------------- Mercenary

    /// <summary>
    /// The mercenary results: compensation, finances, the salvage roll and the
    /// losses, then the case that leads on.
    /// </summary>
    private void MercenaryResults(MercsGame game, MercsMissionRecord record)
    {
        StringBuilder text = new StringBuilder();
        VfxFont font = MercsShell.Font(Shell, 11);

        switch (record.Outcome)
        {
            case Success:
                game.UseSuccessList = true;
                compensation = game.SuccessPay;
                Finances(game, font, text);
                RollSalvage(game);
                SalvagedWeapons(game, text);
                SalvagedMechs(game, text);
                break;

            case 0:
            case 3:
            case 4:
                game.UseSuccessList = false;
                compensation = game.FailPay;
                Finances(game, font, text);
                break;

            default:
                ShellDialog.ShowMessage("Regular mode: Unknown mission outcome#Ok", null);
                break;
        }

        Losses(game, text);
        first.Layout(MercsText.Expand(text.ToString(), null), 0);

        switch (game.CampaignNumber)
        {
            case 1:
                if (!game.DebriefDone) game.LeftStarport = true;
                // With an empty roster the exit leads to the starport instead of the dock.
                next = game.Mechs.Count == 0 ? toStarport : toDock;
                break;

            case 2:
                if (!game.DebriefDone)
                {
                    game.NewCampaign = true;
                    game.LeftStarport = false;
                }
                next = toStarport;
                break;

            case 3:
                if (game.UseSuccessList)
                {
                    next = toDock;
                }
                else
                {
                    if (!game.DebriefDone)
                    {
                        game.NewCampaign = true;
                        game.LeftStarport = false;
                    }
                    next = toStarport;
                }
                break;

            case 4:
                next = toStarport;
                break;

            default:
                ShellDialog.ShowMessage($"Regular Mode: Invalid Campaign Type: {game.CampaignNumber}#Ok", null);
                break;
        }

        Menu.DisableButton(4);

        if (next >= 0) ShellVideo.Show(next);
        ShellVideo.Show(pageFirst);

        if (!string.IsNullOrEmpty(game.AnimFlic))
            anim = Video(game.AnimFlic, PageHeight, 22, 72, 1000);
    }

    /// <summary>
    /// The finances: funds, compensation, income, expenses and the balance.
    /// </summary>
    private void Finances(MercsGame game, VfxFont font, StringBuilder text)
    {
        income += compensation;
        int costs = MercsCosts.Expenses(game, false);

        text.Append("Funds: " + Right(font, MercsFunds.Format(game.Funds)) + "\\n");
        text.Append("Contract compensation: " + Right(font, MercsFunds.Format(compensation)) + "\\n");
        text.Append("Total Income: " + Right(font, MercsFunds.Format(income)) + "\\n");
        text.Append("Total expenses:  " + Right(font, MercsFunds.Format(-costs)) + "\\n");
        text.Append(Right(font, "--------------") + "\\n");
        text.Append("Balance: " + Right(font, MercsFunds.Format(game.Funds - costs + income)) + "\\n");
    }

    /// <summary>
    /// The salvage roll: each item and mech on offer is kept when a 0..99 roll
    /// does not exceed its chance. Rolled once, on the first pass only.
    /// </summary>
    private void RollSalvage(MercsGame game)
    {
        // SalvageRolled is kept by the game, so the roll stays fixed across reopened screens,
        // including the return from the salvage screen.
        if (game.DebriefDone || game.SalvageRolled) return;
        game.SalvageRolled = true;

        foreach (MercsItem item in game.Salvage)
            item.Kept = (MercsRandom.Next() % 100) <= item.Field12;

        foreach (MercsMech mech in game.SalvageMechs)
            mech.Kept = (MercsRandom.Next() % 100) <= mech.SalvageField;
    }

    /// <summary>
    /// Lists the salvaged weapons and ammunition, each kind once.
    /// </summary>
    private void SalvagedWeapons(MercsGame game, StringBuilder text)
    {
        List<MercsItem> taken = new List<MercsItem>();
        foreach (MercsItem item in game.Salvage)
            if (item.Kept) taken.Add(item);

        if (taken.Count < 1)
        {
            text.Append("\\nThere were no weapons salvaged.\\n");
            return;
        }

        text.Append("\\nSalvaged weapons:\\n");
        HashSet<MercsItem> dropped = new HashSet<MercsItem>();
        bool first = false;
        string phrase = "";
        int listed = 0;
        for (int i = 0; i < game.Salvage.Count; i++)
        {
            MercsItem item = game.Salvage[i];
            // Later kept items with the same Id are marked as dropped, so each kind is listed
            // once.
            if (!item.Kept || dropped.Contains(item)) continue;
            listed++;

            for (int j = i + 1; j < game.Salvage.Count; j++)
                if (game.Salvage[j].Id == item.Id && game.Salvage[j].Kept)
                    dropped.Add(game.Salvage[j]);

            // An entry with a negative Id is counted in listed but never printed.
            if (item.Id < 0) continue;

            if (!first)
            {
                text.Append("\\t");
                first = true;
            }

            // An Id outside the table gives an empty name rather than an exception.
            string name = item.Kind == 2 ? (item.Id < MercsData.Equipment.Length ? MercsData.Equipment[item.Id].Name : "")
                : item.Id < MercsData.Weapons.Length ? MercsData.Weapons[item.Id].Name : "";
            if (item.Kind == 0 || item.Kind == 2)
                phrase = "1 " + name;
            else if (item.Kind == 1)
                phrase = "1 tons (" + name + ") ammo";
            text.Append(phrase);

            if (listed < taken.Count) text.Append(", ");
        }
    }

    private void SalvagedMechs(MercsGame game, StringBuilder text)
    {
        List<MercsMech> taken = game.SalvageMechs.FindAll(m => m.Kept);
        if (taken.Count < 1)
        {
            text.Append("\\nThere were no mechs salvaged.\\n");
            return;
        }

        // One line, the variant names joined by ", ", the chassis name where a
        // mech has no variant name.
        text.Append("\\nSalvaged Mechs:\\n\\t");
        for (int i = 0; i < taken.Count; i++)
        {
            MercsMech mech = taken[i];
            string name = mech.Variant.VariantName.Length != 0 ? mech.Variant.VariantName : ChassisName(mech.File);
            text.Append(name);
            if (i < taken.Count - 1) text.Append(", ");
        }
        text.Append("\\n");
    }

    private static string ChassisName(string file)
    {
        int index = MercsData.FindChassis(file);
        return index >= 0 ? MercsData.Chassis[index].Name : file;
    }

    private void Losses(MercsGame game, StringBuilder text)
    {
        foreach (MercsPilot pilot in game.Pilots)
        {
            if (pilot.IsPlayer) continue;
            MercsMech mech = game.Mechs.Find(m => m.Pilot == pilot.Id);
            if (mech != null && MercsDamage.Destroyed(mech))
                text.Append(pilot.Name + " died in battle losing a " + ChassisName(mech.Chassis) + "\\n");
        }
        foreach (MercsAeroPilot pilot in game.AeroPilots)
        {
            // Only assigned air pilots flew. The craft is loaded from its file to judge the
            // damage.
            if (!pilot.Assigned) continue;
            MercsMech craft = MercsMechs.Load(MercsMechs.MerName(pilot.Aircraft));
            if (craft != null && MercsDamage.Destroyed(craft))
            {
                // Marks the air pilot for removal when the dead are buried.
                pilot.Field5D = true;
                text.Append(pilot.Name + " died in battle losing a " + ChassisName(craft.Chassis) + " aerotech\\n");
            }
        }
    }

    // ---------------------------------------------------------- Navigation

    private static void Hide(int slot)
    {
        ShellVideo.SetFlags(slot, 32, 32);
    }

    // ---------------------------------------------------------- Overrides

    protected override void Tick(float deltaTime)
    {
        // The background and the first page's restart wait for the first tick, not Build.
        if (!drawn)
        {
            drawn = true;
            base.Background(Background);
            first.Restart();
        }

        ShellPage page = onSecond ? second : first;
        page.TypeStep();
        page.Flush();

        int button = Hit();
        if (!Clicked) return;

        switch (button)
        {
            case 2: // next page
                click?.Start();
                page.Hide();
                // Toggles between the two pages. Each switch swaps the page video and restarts the
                // newly shown page.
                onSecond = !onSecond;
                if (onSecond)
                {
                    Hide(pageFirst);
                    ShellVideo.Show(pageSecond);
                }
                else
                {
                    Hide(pageSecond);
                    ShellVideo.Show(pageFirst);
                }
                (onSecond ? second : first).Restart();
                break;

            case 3: // return to starport / dock
                if (next >= 0) ShellVideo.SetFrame(next, 1);
                // A dock exit leaves to the mission. A retry or no exit does nothing here.
                if (next == toStarport) { PlayThenLeave(StarportMessage); break; }
                if (next != toDock) break;
                PlayThenLeave(MissionMessage);
                break;

            case 4: // retry
                if (next >= 0) ShellVideo.SetFrame(next, 1);
                PlayThenLeave(MissionMessage);
                break;

            case 6: // salvage
                if (salvage >= 0) ShellVideo.SetFrame(salvage, 1);
                salvagePlain?.SetDown(true);
                click?.Start();
                // Waits for the click sample before leaving. Without a click sample the wait ends
                // at once.
                Shell.Block(() => click != null && click.IsPlaying, () => Go(SalvageMessage));
                break;
        }
    }

    /// <summary>
    /// Plays the click, then leaves once it has finished.
    /// </summary>
    private void PlayThenLeave(int message)
    {
        click?.Start();
        Shell.Block(() => click != null && click.IsPlaying, () => Leave(message));
    }

    /// <summary>
    /// Leaves the debriefing. Being broke, finishing the campaign, losing the
    /// whole lance and landing each get first refusal; otherwise the campaign
    /// progresses and the screen goes on to the message.
    /// </summary>
    private void Leave(int message)
    {
        MercsGame game = Game;

        // These two messages leave at once, with no funds, campaign or progress handling.
        if (message == 49198 || message == 49154)
        {
            Done(game, message);
            return;
        }

        // The order matters, and each check that handles the exit has already left or closed the
        // screen. Being broke is tested before the final campaign, and both come before an empty
        // roster.
        if (Broke(game) || Finished(game, message) || Disbanded(game))
            return;

        message = Landing(game, message);
        if (message < 0)
            return;

        if (Progress(game))
            return;

        Done(game, message);
    }

    /// <summary>
    /// Marks the debriefing done and goes on to the message.
    /// </summary>
    private void Done(MercsGame game, int message)
    {
        // Clearing ContractsSeeded makes the next screen seed its contracts afresh.
        game.DebriefDone = true;
        game.ContractsSeeded = false;
        Go(message);
    }

    /// <summary>
    /// Marks the debriefing done and abandons the screen.
    /// </summary>
    private void Close(MercsGame game)
    {
        game.DebriefDone = true;
        game.ContractsSeeded = false;
        Abandon();
    }

    /// <summary>
    /// A mercenary unit that cannot pay its expenses disbands: the high score is
    /// recorded and the poor ending plays.
    /// </summary>
    private bool Broke(MercsGame game)
    {
        // A destroyed mercenary is not charged here.
        if (game.Mode != MercenaryMode || game.Record.PlayerStatus == Destroyed)
            return false;
        // The same sum as the Balance line: funds, less expenses, plus this mission's income. A
        // result of exactly 0 still counts as solvent.
        if (game.Funds - MercsCosts.Expenses(game, false) + income >= 0) return false;

        Close(game);
        ShellDialog.ShowMessage("You don't have enough funds to maintain your lance" +
                                "|Your unit disbands in disgrace!#Ok", _ =>
        {
            MercsHighScores.Record(game);
            ShellFullscreenVideo.Play(Shell, "mpoorw", MercsShell.Message(EndMessage), MercsShell.Message(DebriefMessage));
        });
        return true;
    }

    /// <summary>
    /// The last campaign passed: the ending plays, in mercenary mode the rich or
    /// the poor one by the unit's worth.
    /// </summary>
    private bool Finished(MercsGame game, int message)
    {
        if (game.CampaignNumber != 4) return false;

        if (game.Mode == 0)
        {
            if (!game.UseSuccessList) return false;
            Close(game);
            ShellFullscreenVideo.Play(Shell, "mend", MercsShell.Message(EndMessage), MercsShell.Message(DebriefMessage));
            return true;
        }

        if (game.Mode != MercenaryMode) return false;

        // Read before Close sets DebriefDone. Only the first pass plays "mend" ahead of the
        // ending.
        bool again = !game.DebriefDone;
        Close(game);
        MercsHighScores.Record(game);
        // A unit worth at least 15,000,000 in funds plus assets gets the rich ending. At
        // 14,999,999 it gets the poor one.
        string poor = game.Funds + MercsValue.Assets(game) > 14999999 ? "mrich" : "mpoorw";
        if (again) MercsMovies.Play(Shell, new[] { "mend", poor }, EndMessage);
        else ShellFullscreenVideo.Play(Shell, poor, MercsShell.Message(EndMessage), MercsShell.Message(DebriefMessage));
        return true;
    }

    /// <summary>
    /// A mercenary unit with no mechs left: the contract is terminated and the
    /// skip contract is loaded in its place.
    /// </summary>
    private bool Disbanded(MercsGame game)
    {
        if (game.Mode != MercenaryMode) return false;
        if (game.Record.PlayerStatus == Destroyed) return false;
        if (game.CampaignNumber == 4 || game.Mechs.Count > 0) return false;

        // A skip contract named DEATH ends the game instead of loading a new contract.
        if (string.Equals(game.Skip, "DEATH", StringComparison.OrdinalIgnoreCase))
        {
            Done(game, EndMessage);
            return true;
        }

        Close(game);
        ShellDialog.ShowMessage("Your unit is too damaged to continue|Contract terminated!#Ok", null);
        Shell.PostMessage(MercsShell.Message(StarportMessage), MercsShell.Message(DebriefMessage));

        // The skip contract replaces the current one and starts as a fresh campaign in the
        // starport.
        game.LoadCampaign(game.Skip);
        game.NewCampaign = true;
        game.UseSuccessList = false;
        game.LeftStarport = false;
        return true;
    }

    /// <summary>
    /// Campaigns 2 and 3: the landing video plays after the campaign has
    /// progressed, then the screen goes on to the message.
    /// </summary>
    private int Landing(MercsGame game, int message)
    {
        if (game.CampaignNumber <= 1 || game.CampaignNumber >= 4) return message;

        if (game.Mode == MercenaryMode)
        {
            if (game.FailMissions.Count > 0 && string.Equals(game.FailMissions[0], "DEATH", StringComparison.OrdinalIgnoreCase)
                && !game.UseSuccessList)
                return EndMessage;
        }
        else if (game.Mode != 0 || !game.UseSuccessList)
            return message;

        // Progress runs here because this path leaves by video and never reaches the Progress call
        // in Leave. Its result is ignored because the DEATH failure has already returned
        // EndMessage above.
        Progress(game);
        game.DebriefDone = true;
        game.ContractsSeeded = false;
        Abandon();
        ShellFullscreenVideo.Play(Shell, "mland", MercsShell.Message(message), MercsShell.Message(DebriefMessage));
        return -1;
    }

    private bool progressed;

    /// <summary>
    /// Carries the campaign on, once: pays the income, buries the dead, takes
    /// the salvage and loads the next mission. True when it already left.
    /// </summary>
    private bool Progress(MercsGame game)
    {
        // Only the first call does the work. Later calls return false, meaning "did not leave", so
        // Leave goes on to Done. The flag belongs to this instance, so a rebuilt screen starts
        // unguarded.
        if (progressed) return false;
        progressed = true;

        if (game.Mode == 0)
        {
            switch (game.CampaignNumber)
            {
                // A novice first campaign moves on only after a success, and only when a success
                // mission is listed.
                case 1 when game.UseSuccessList && game.SuccessMissions.Count > 0:
                    game.LoadCampaign(game.SuccessMissions[0]);
                    break;
                case 2 or 3:
                    if (game.UseSuccessList)
                    {
                        KeepNoviceMechs(game);
                        KeepPlayerOnly(game);
                    }
                    break;
            }
            return false;
        }

        if (game.Mode != MercenaryMode)
        {
            ShellDialog.ShowMessage("Unknown Shell Mode of Operation:#Ok", null);
            return false;
        }

        // Income is added before expenses are charged, the same order as the Balance line and the
        // Broke test. So the figure the player saw is the one applied.
        game.Funds += income;
        MercsCosts.Expenses(game, true);
        BuryTheDead(game);
        // A fail list that starts with DEATH ends the campaign on failure.
        bool die = game.FailMissions.Count > 0 && string.Equals(game.FailMissions[0], "DEATH", StringComparison.OrdinalIgnoreCase);

        switch (game.CampaignNumber)
        {
            // Campaign 4 loads nothing: the ending in Finished has already left.
            case 0:
                if (game.SuccessMissions.Count > 0)
                    game.LoadCampaign(game.SuccessMissions[0]);
                break;

            case 1:
                if (game.UseSuccessList)
                {
                    TakeSalvage(game);
                    if (game.SuccessMissions.Count > 0)
                        game.LoadCampaign(game.SuccessMissions[0]);
                }
                else if (!die)
                {
                    if (game.FailMissions.Count > 0)
                        game.LoadCampaign(game.FailMissions[0]);
                }
                else
                {
                    Done(game, EndMessage);
                    return true;
                }
                break;

            // Campaign 2 always starts a new campaign, unless a DEATH failure has ended the game.
            case 2:
                if (!game.UseSuccessList)
                {
                    if (die)
                    {
                        Done(game, EndMessage);
                        return true;
                    }
                }
                else
                    TakeSalvage(game);
                game.NewCampaign = true;
                break;

            case 3:
                if (game.UseSuccessList)
                {
                    TakeSalvage(game);
                    if (game.SuccessMissions.Count > 0)
                        game.LoadCampaign(game.SuccessMissions[0]);
                }
                else
                {
                    game.NewCampaign = true;
                }
                break;
        }

        return false;
    }

    /// <summary>
    /// Keeps the novice mechs marked for the next contract.
    /// </summary>
    private static void KeepNoviceMechs(MercsGame game)
    {
        game.KeepField814Mechs();
    }

    /// <summary>
    /// Leaves the player as the only pilot, with no mech assigned.
    /// </summary>
    private static void KeepPlayerOnly(MercsGame game)
    {
        MercsPilot player = game.Pilots.Find(p => p.IsPlayer);
        if (player == null) return;

        player.Mech = -1;
        // Every other pilot is dropped, and the player keeps no mech.
        game.Pilots.Clear();
        game.Pilots.Add(player);
    }

    /// <summary>
    /// Removes the pilots whose mechs were destroyed, together with the mechs,
    /// and the air pilots who fell, deleting their craft files.
    /// </summary>
    private static void BuryTheDead(MercsGame game)
    {
        // Runs backwards so RemoveAt does not skip the next pilot.
        for (int i = game.Pilots.Count - 1; i >= 0; i--)
        {
            MercsPilot pilot = game.Pilots[i];
            if (pilot.IsPlayer) continue;

            MercsMech mech = game.Mechs.Find(m => m.Pilot == pilot.Id);
            if (mech != null && MercsDamage.Destroyed(mech))
            {
                game.PristineMechs.Remove(MercsMechs.Find(game.PristineMechs, mech.Id));
                game.Mechs.Remove(mech);
                game.Pilots.RemoveAt(i);
            }
        }

        for (int i = game.AeroPilots.Count - 1; i >= 0; i--)
        {
            MercsAeroPilot pilot = game.AeroPilots[i];
            if (!pilot.Assigned) continue;

            try
            {
                // The craft file of every assigned air pilot is deleted, whether or not the pilot
                // died. A failed delete is ignored.
                File.Delete(Path.Combine(GameFiles.MekFolder, MercsMechs.MerName(pilot.Aircraft)));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }

            // Only pilots that Losses marked are removed.
            if (pilot.Field5D) game.AeroPilots.RemoveAt(i);
        }
    }

    /// <summary>
    /// Moves the kept salvage into the unit: items into the weapon and ammo
    /// lists at their price, mechs into the roster with a pristine copy to
    /// repair against.
    /// </summary>
    private static void TakeSalvage(MercsGame game)
    {
        foreach (MercsItem item in game.Salvage)
        {
            if (!item.Kept) continue;
            switch (item.Kind)
            {
                case 2:
                    MercsItems.SetEquipmentPrice(item);
                    game.Weapons.Add(item);
                    break;
                case 1:
                    MercsItems.SetAmmoPrice(item);
                    game.Ammo.Add(item);
                    break;
                case 0:
                    MercsItems.SetWeaponPrice(item);
                    game.Weapons.Add(item);
                    break;
            }
        }
        // The whole offer is cleared, kept or not, so salvage cannot carry into the next mission.
        game.Salvage.Clear();

        foreach (MercsMech mech in game.SalvageMechs)
        {
            if (!mech.Kept) continue;

            // The pristine copy is the chassis' standard variant where there is
            // one, else a copy of the mech itself.
            string standardKey = (mech.File.Length >= 3 ? mech.File.Substring(0, 3) : mech.File) + "00STD";
            // Renumber runs before the pristine copy takes the mech's Id, so both carry the new
            // number and MercsMechs.Find pairs them later.
            MercsMechs.Renumber(mech, game.Mechs);
            // The standard variant shares the first three letters of the mech's file, so "ABC12"
            // looks for "ABC00STD". Without that file, a copy of the salvaged mech itself becomes
            // the pristine copy.
            MercsMech pristine = MercsMechs.Load(standardKey) ?? mech.Copy();
            pristine.Id = mech.Id;

            game.Mechs.Add(mech);
            game.PristineMechs.Add(pristine);

            // The salvaged mech's maximum armour is reset from the pristine copy in all eight
            // locations, so repairs aim at the standard figures. A location that is null on either
            // side keeps its own value.
            for (int i = 0; i < 8; i++)
                if (mech.Variant.Armor[i] != null && pristine.Variant.Armor[i] != null)
                    mech.Variant.Armor[i].MaxArmor = pristine.Variant.Armor[i].MaxArmor;
        }
        game.SalvageMechs.Clear();
    }

    protected override void OnClose()
    {
        salvagePlain?.Dispose();
        first?.Dispose();
        second?.Dispose();
    }
}

/// <summary>
/// Plays a list of fullscreen videos one after the other, then posts a message.
/// </summary>
public static class MercsMovies
{
    private static string[] list;
    private static int index;
    private static int next;

    /// <summary>
    /// Replaces any list still playing. The shell must call Step on the Continue message to play
    /// the next video. The message is posted after the last one.
    /// </summary>
    public static void Play(ShellMain shell, string[] names, int message)
    {
        list = names;
        index = 0;
        next = message;
        Step(shell);
    }

    public static void Step(ShellMain shell)
    {
        if (list == null || index >= list.Length)
        {
            list = null;
            shell.PostMessage(MercsShell.Message(next), MercsShell.Message(next));
            return;
        }

        string name = list[index++];
        ShellFullscreenVideo.Play(shell, name, MercsShell.Message(Continue), MercsShell.Message(next));
    }

    public const int Continue = 49407;
}

/// <summary>
/// One item on offer for salvage.
/// </summary>
[Serializable]
public sealed class MercsItem
{
    public const int Weapon = 0;
    public const int Ammo = 1;
    public const int Equipment = 2;

    /// <summary>The kinds a stored raw value denotes (MercsItems.KindOf); AllDone ends a list.</summary>
    public const int KindWeapon = Weapon, KindAmmo = Ammo, KindEquipment = Equipment, KindAllDone = 3;

    public int Id;
    public int Price;
    public int Kind;
    public int Field0A;
    public int Field0E;

    /// <summary>The 0-99 chance the salvage roll is judged against.</summary>
    public int Field12;
    public int Field16;
    public bool Kept;

    /// <summary>
    /// All fields are values, so the clone shares nothing with the original.
    /// </summary>
    public MercsItem Copy() { return (MercsItem) MemberwiseClone(); }
}

/// <summary>
/// One mech on offer for salvage, or one kept in the roster.
/// </summary>
public sealed class MercsMech
{
    public MekVariant Variant = new MekVariant();
    /// <summary>
    /// 14 weapon flags, all starting at -1.
    /// </summary>
    public int[] WeaponFlags = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
    public ushort[] LocationFlags = new ushort[8];

    public int Pilot = -1;

    public string Chassis = "";
    public string File = "";
    public int MascSlots;
    public int Field814;

    public int Id;
    public int Price;
    public int TechYear;
    public int SalvageField;

    public bool Written;

    public int Repairable;

    public bool Repaired;

    public bool Field84D;

    /// <summary>Whether the salvage roll let the unit keep this mech.</summary>
    public bool Kept;

    /// <summary>
    /// Variant and both arrays are copied, so editing the copy never changes the original. The
    /// strings stay shared because they cannot change.
    /// </summary>
    public MercsMech Copy()
    {
        MercsMech copy = (MercsMech) MemberwiseClone();
        copy.Variant = MercsMechs.DeepCopy(Variant);
        copy.WeaponFlags = (int[]) WeaponFlags.Clone();
        copy.LocationFlags = (ushort[]) LocationFlags.Clone();
        return copy;
    }
}

/// <summary>A pilot of the lance.</summary>
public sealed class MercsPilot
{
    public string Name = "";
    public int Mech = -1;
    public int Id = -1;
    public readonly short[] Skills = new short[8];
    public string Field44 = "";
    public string Field54 = "";
    public int Field38;
    public int Salary;
    public int Field40;
    public string Dossier = "";
    public bool IsPlayer;
}

/// <summary>An aerospace pilot of the unit.</summary>
public sealed class MercsAeroPilot
{
    public string Name = "";
    public int Field20 = -1;
    public readonly short[] Skills = new short[8];
    public string Field3D = "";
    public string Aircraft = "";
    public int Salary;
    public string Dossier = "";
    public int Field28;
    public bool Assigned;
    public bool Field5D;
}
