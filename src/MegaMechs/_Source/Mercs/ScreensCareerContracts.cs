/*
 * Runs two career screens and a mech mass calculator. The contract screen builds one entry per
 * mission name in the success or fail list. Each entry holds a hidden text page and an optional
 * employer logo video, and the screen shows one entry at a time for the player to page through.
 * Accepting a contract writes its index and seed into the shared MercsGame. MercsContractText
 * parses a tagged binary contract record and turns "RAN" names into generated "RND" contracts. The
 * news screen may play a letter video before starting its page and sounds, and MercsMechLab
 * recomputes a variant's masses, speed, armor and repair cost in an order where later steps read
 * fields written by earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MercsContracts : MercsScreen
{
    private const int BackgroundId = 33;

    /// <summary>
    /// Rectangle for each contract page, passed straight to MercsText.Page.
    /// </summary>
    private const int PageLeft = 47;
    private const int PageTop = 65;
    private const int PageWidth = 549;
    private const int PageHeight = 286;

    /// <summary>
    /// Order matters: Tick switches on the Hit() index, with 0 as Accept, 1 as Leave, 2 as Previous
    /// and 3 as Next.
    /// </summary>
    private static readonly MenuButton[] MenuButtons =
    {
        new MenuButton(401, 431, 500, 473, 0, 0, ""), //Accept
        new MenuButton(501, 431, 602, 473, 0, 0, ""), //Leave
        new MenuButton(36, 379, 129, 426, 0, 0, ""),  //Left
        new MenuButton(130, 379, 227, 426, 0, 0, ""), //Right
    };

    /// <summary>
    /// Index into entries of the contract on display; readers range-check it because entries may be
    /// empty.
    /// </summary>
    private int index;
    private int acceptPicture;
    private int exitPicture;
    private ShellSample exitSound;
    private ShellSample flip;

    private readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Video slot handles for the arrow graphics, -1 until Open assigns them.
    /// </summary>
    private int next = -1;
    private int previous = -1;
    /// <summary>
    /// Set on a page flip so the next Tick puts the arrow and accept videos back to frame 0 after
    /// they were set to the pressed frame 1.
    /// </summary>
    private bool reset;

    private MercsContracts(ShellMain shell)
        : base(shell, 49188)
    {
    }

    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        var contracts = new MercsContracts(shell);
        contracts.Background(BackgroundId);

        // The first two samples are not kept; exitSound and flip are stored for Tick.
        contracts.Sample(60 + 12, 50, false, true);
        contracts.Sample(60, 30, true, true);
        contracts.exitSound = contracts.Sample(60 - 4, 50, false, false);
        contracts.flip = contracts.Sample(60 - 8, 50, false, false);

        contracts.Buttons(MenuButtons, -1, 7);

        contracts.next = ShellVideo.PlayInFreeSlot("ocbcn", 138, 391, BackgroundId, 0);
        contracts.previous = ShellVideo.PlayInFreeSlot("ocbcp", 47, 389, BackgroundId, 0);
        contracts.acceptPicture = ShellVideo.PlayInFreeSlot("ocbca", 409, 440, BackgroundId, 0);
        contracts.exitPicture = contracts.Video("ocbce", 510, 440, BackgroundId, 0);


        // Must run before Load, which picks the mission list from UseSuccessList.
        if (game.NewCampaign && game.CampaignNumber == 3)
            game.UseSuccessList = true;

        // Load runs before the visibility choices below because the entry count decides whether
        // the arrows appear.
        contracts.Load(game);

        // With a single contract both arrows are hidden; otherwise only the next arrow is shown,
        // since browsing starts at index 0.
        if (game.NewCampaign)
        {
            contracts.index = 0;
            if (contracts.entries.Count == 1)
            {
                Hide(contracts.next);
                Hide(contracts.previous);
            }
            else
            {
                ShellVideo.Show(contracts.next);
            }
            ShellVideo.Show(contracts.acceptPicture);
        }
        else
        {
            // Once a contract has been accepted, the screen only shows it: NextMission holds the
            // index AcceptContract stored, and Tick ignores Accept, Previous and Next while
            // NewCampaign is false.
            contracts.index = game.NextMission;
            Hide(contracts.next);
            Hide(contracts.previous);
            Hide(contracts.acceptPicture);
        }

        contracts.ShowEntry();
        contracts.Register();
    }

    private static void Hide(int slot)
    {
        ShellVideo.SetFlags(slot, 32, 32);
    }

    /// <summary>
    /// The first time this screen loads (ContractsSeeded false), each contract's seed is stored in
    /// ContractSeeds[i]. OnClose then sets ContractsSeeded, so later visits reseed MercsRandom with
    /// the stored value before each load. ContractSeeds needs at least as many slots as there are
    /// missions.
    /// </summary>
    private void Load(MercsGame game)
    {
        List<string> missions = game.UseSuccessList ? game.SuccessMissions : game.FailMissions;
        for (int i = 0; i < missions.Count; i++)
        {
            if (game.ContractsSeeded && game.ContractSeeds[i] >= 0)
                MercsRandom.Seed(game.ContractSeeds[i]);

            var entry = new Entry();
            string source = MercsContractText.Load(missions[i], game, out entry.Employer, out entry.Seed);
            entry.Page = MercsText.Page(Shell, source, 11, MercsShell.Colors(22), PageLeft, PageTop, PageWidth, PageHeight);
            // Every page starts hidden, and ShowEntry reveals only the current one.
            entry.Page.Hide();

            if (!game.ContractsSeeded)
                game.ContractSeeds[i] = entry.Seed;

            // The upper-cased employer is both the logo video name and the LogoPlace key; an empty
            // employer leaves Logo at -1.
            string employer = entry.Employer.ToUpperInvariant();
            if (employer.Length > 0)
            {
                int left, top;
                (left, top) = LogoPlace(employer);
                entry.Logo = ShellVideo.PlayInFreeSlot(employer, left, top, BackgroundId + 64, 0);
                // A negative slot means no logo video was started, and every later use checks for
                // this.
                if (entry.Logo >= 0)
                    Hide(entry.Logo);
            }

            entries.Add(entry);
        }
    }

    /// <summary>
    /// Employers not listed get (0, 0).
    /// </summary>
    private static (int, int) LogoPlace(string employer)
    {
        switch (employer)
        {
        case "COMSTAR":
            return (492, 172);
        case "DRACONIS":
            return (402, 158);
        case "FEDCOM":
            return (383, 146);
        case "FREERASS":
            return (424, 160);
        default:
            return (0, 0);
        }
    }

    /// <summary>
    /// Everything is hidden first so that at most one page and one logo are visible; an
    /// out-of-range index leaves the screen blank.
    /// </summary>
    private void ShowEntry()
    {
        foreach (Entry e in entries)
        {
            e.Page.Hide();
            if (e.Logo >= 0)
                Hide(e.Logo);
        }

        if (index < 0 || index >= entries.Count)
            return;

        // The page is restarted rather than simply shown, and Tick advances it each frame with
        // TypeStep and Flush.
        entries[index].Page.Restart();

        if (entries[index].Logo >= 0)
            ShellVideo.Show(entries[index].Logo);
    }

    protected override void Tick(float deltaTime)
    {
        MercsGame game = Game;

        if (reset)
        {
            reset = false;
            ShellVideo.SetFrame(previous, 0);
            ShellVideo.SetFrame(next, 0);
            ShellVideo.SetFrame(acceptPicture, 0);
        }

        if (index >= 0 && index < entries.Count)
        {
            ShellPage page = entries[index].Page;
            page.TypeStep();
            page.Flush();
        }

        // Hit() is called every frame, but buttons act only on frames where Clicked is set.
        int button = Hit();
        if (!Clicked)
            return;

        switch (button)
        {
        case 0: // Accept
            if (game.NewCampaign)
            {
                ShellVideo.SetFrame(acceptPicture, 1);
                AcceptContract(game);
                PlayThenGo(exitSound, 49185);
            }
            break;

        case 1: // Leave
            ShellVideo.SetFrame(exitPicture, 1);
            PlayThenGo(exitSound, 49185);
            break;

        // Example with 3 entries at index 1: index becomes 0, previous is hidden, and entry 0 is
        // shown. At index 0 the index drops to -1 and is clamped back to 0, with ShowEntry
        // skipped, so the display stays the same while the flip sound still plays.
        case 2: // Previous
            if (game.NewCampaign)
            {
                if (entries.Count > 1)
                    ShellVideo.Show(next);
                ShellVideo.SetFrame(previous, 1);
                flip?.Start();
                reset = true;
                index--;
                if (index < 1)
                    Hide(previous);
                if (index < 0)
                    index = 0;
                else
                    ShowEntry();
            }
            break;

        // Example with 3 entries at index 1: index becomes 2, and since 2 <= 2 next is hidden and
        // entry 2 is shown. At index 2 the step to 3 is undone by the clamp below.
        case 3: // Next
            if (game.NewCampaign)
            {
                if (entries.Count > 1)
                    ShellVideo.Show(previous);
                ShellVideo.SetFrame(next, 1);
                flip?.Start();
                reset = true;
                index++;
                if (entries.Count - 1 <= index)
                    Hide(next);
                if (index >= entries.Count)
                {
                    index = entries.Count - 1; // Recede the increment
                    Hide(next);
                }
                else
                {
                    ShowEntry();
                }

            }
            break;
        }
    }

    /// <summary>
    /// NextMission stores the browsed index, which Open later uses to show this contract alone.
    /// RandomSeed is copied only from an entry with a non-negative seed. An upper-cased name that
    /// contains "RAN" and has a digit as its fourth character sets RandomDigit, so "RAN2B" gives 2.
    /// </summary>
    private void AcceptContract(MercsGame game)
    {
        game.NewCampaign = false;
        game.NextMission = index;

        Entry entry = index >= 0 && index < entries.Count ? entries[index] : null;
        if (entry != null && entry.Seed >= 0)
        {
            game.RandomSeed = entry.Seed;
            List<string> missions = game.UseSuccessList ? game.SuccessMissions : game.FailMissions;
            string name = index < missions.Count ? missions[index].ToUpperInvariant() : "";
            if (name.Contains("RAN") && name.Length > 3 && char.IsDigit(name[3]))
                game.RandomDigit = name[3] - '0';
        }

        game.InProgress = true;
    }

    /// <summary>
    /// Setting ContractsSeeded makes the next Load reuse the seeds recorded on this visit.
    /// </summary>
    protected override void OnClose()
    {
        Game.ContractsSeeded = true;

        foreach (Entry e in entries)
            e.Page.Dispose();
        entries.Clear();
    }

    /// <summary>
    /// Logo and Seed of -1 mean no logo video and no recorded seed.
    /// </summary>
    private sealed class Entry
    {
        public ShellPage Page;
        public int Logo = -1;
        public int Seed = -1;
        public string Employer = "";
    }
}

public static class MercsContractText
{
    /// <summary>
    /// Layout read here: bytes 4–7 give the total size, clamped to the array length. Chunks start
    /// at offset 12, and each has a 4-byte ASCII tag followed by a 4-byte length that includes this
    /// 8-byte header. When several CTNT chunks appear, the last one wins.
    /// </summary>
    public static string Load(string name, MercsGame game, out string employer, out int seed)
    {
        employer = "";
        seed = -1;

        if (string.IsNullOrEmpty(name))
            return "";

        byte[] data = name.StartsWith("RND", StringComparison.Ordinal) ? MercsFiles.LooseBwd(name) : MercsFiles.Bwd(name);
        // A missing record yields placeholder text instead of null, so the caller still gets a
        // page.
        if (data == null)
            return "No Contract on File for: " + name + "\\n\\n";

        string text = "";
        int size = Mathf.Min(BitConverter.ToInt32(data, 4), data.Length);
        int pos = 12;

        while (pos + 8 <= size)
        {
            string tag = System.Text.Encoding.ASCII.GetString(data, pos, 4);
            int length = BitConverter.ToInt32(data, pos + 4);
            if (tag == "CPGN")
            {
                employer = MercsGame.Str(data, pos + 144, 16);

                // The difficulty comes from the fourth character, defaulting to 0. MakeContract
                // receives two ints from the chunk at +100 and +104 and writes the outer seed. On
                // success the text is reloaded from the generated name, for example "RAN2A"
                // becomes "RND2A". That reload overwrites employer but discards its own seed. If
                // MakeContract returns null, parsing continues through this record.
                if (name.StartsWith("RAN", StringComparison.Ordinal))
                {
                    int difficulty = name.Length > 3 && char.IsDigit(name[3]) ? name[3] - '0' : 0;
                    if (MercsRandomMissions.MakeContract(game, difficulty, MercsGame.S32(data, pos + 100), MercsGame.S32(data, pos + 104), out seed) != null)
                        return Load($"RND{difficulty}{(name.Length > 4 ? name.Substring(4) : "")}", game, out employer, out _);
                }

                // CPGN is skipped by a fixed 160 bytes rather than by its length field.
                pos += 160;
                continue;
            }

            if (tag == "CTNT")
                text = MercsGame.Str(data, pos + 8, length - 8);

            // A non-positive length would never move pos forward, so the loop stops.
            if (length <= 0)
                break;
            pos += length;
        }

        return MercsText.Expand(text, null);
    }
}

public sealed class MercsNews : MercsScreen
{
    private const int BackgroundId = 36;

    private static readonly MenuButton[] MenuButtons =
    {
        new MenuButton(510, 423, 621, 474, 0, 0, ""),
        new MenuButton(493,   3, 623, 402, 0, 0, ""),
    };

    /// <summary>
    /// Passed whole to MercsChatter; 118 appears six times in the list.
    /// </summary>
    private static readonly int[] Chatter =
    {
        105, 106, 107, 108, 109, 110, 111, 112, 113, 114,
        85,  86,  87,  88,  89,  90,  91,  92,
        117, 118, 118, 118, 118, 118, 118
    };

    private ShellPage page;
    private ShellSample ambience;
    private ShellSample exitSound;
    private MercsChatter chatter;
    private int exitPicture;
    private bool letterShown;

    private int letter = -1;

    private MercsNews(ShellMain shell)
        : base(shell, 49190)
    {
    }

    public static void Open(ShellMain shell, int from)
    {
        MercsGame game = MercsGame.Current;
        var news = new MercsNews(shell);

        news.Background(BackgroundId);
        news.Buttons(MenuButtons, -1, 7);
        // Button 1, the large right-hand rectangle, is disabled; only button 0 acts in Tick.
        news.Menu.DisableButton(1);

        news.page = MercsText.Page(shell, MercsText.Expand(game.News, null), 11, MercsShell.Colors(17), 34, 67, 429, 378);
        news.exitPicture = news.Video("nsexit", 523, 438, 33, 0);

        // In campaign 3 with mode 1, the letter video plays first, and the page and both sounds
        // wait until Tick sees it finish.
        if (game.CampaignNumber == 3 && game.Mode == 1)
        {
            news.letter = news.Video("mletter", 0, 0, 4, 1000);
            news.page.Hide();
        }
        else
        {
            news.letterShown = true;

            news.ambience = news.Sample(62, 1, true, true);
            news.exitSound = news.Sample(56, 50, false, false);
            news.page.Restart();
        }

        news.chatter = new MercsChatter(news, Chatter);
        news.Register();
    }

    protected override void Tick(float deltaTime)
    {
        // Chatter and page typing run only after any letter video has ended.
        if (letter < 0)
            chatter.Tick();

        // When the letter ends, its slot is closed and cleared, and the same sounds and page
        // restart that Open's else branch performs are done here.
        if (letter >= 0 && !ShellVideo.IsPlaying(letter))
        {
            CloseVideo(letter);
            letter = -1;

            ambience = Sample(62, 1, true, true);
            exitSound = Sample(56, 50, false, false);
            page.Restart();
        }

        if (letter < 0)
        {
            page.TypeStep();
            page.Flush();
        }

        switch (Hit())
        {
        case 0:
            if (Clicked)
            {
                ShellVideo.SetFrame(exitPicture, 1);
                PlayThenGo(exitSound, 49180);
            }

            break;
        }
    }

    protected override void OnClose()
    {
        chatter?.Dispose();
        page?.Dispose();
    }
}
public static class MercsMechLab
{
    public static readonly int[] EquipmentCriticals =
    {
        -1, 1, 2, -1, -1, 1, 1, -1, -1, -1, 1, 0
    };

    /// <summary>
    /// Kept across calls so each armor trim picks up at the next location instead of always taking
    /// from location 0. ResetStatics clears it when the Unity subsystems register.
    /// </summary>
    private static int armorTrimLocation;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        armorTrimLocation = 0;
    }

    /// <summary>
    /// A variant with Repairable of 0 is treated as Clan, which picks the lighter ferro-fibrous
    /// factors.
    /// </summary>
    private static bool Clan(MercsMech mech)
    {
        return mech.Repairable == 0;
    }

    /// <summary>
    /// The engine is updated first because jump jets, speed and totals read EngineRating and
    /// EngineMass. Totals come last because they sum the other masses. Heat sinks, armor allocation
    /// and damage scales are not refreshed here.
    /// </summary>
    public static void Recompute(MercsMech mech)
    {
        UpdateEngine(mech);
        UpdateJumpJets(mech);
        UpdateWeaponMass(mech);
        UpdateArmorMass(mech);
        UpdateAmmoMass(mech);
        UpdateTotals(mech);
    }

    public static void UpdateEngine(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        // Engine codes of 10000 and above use the same table row as code % 10000 but at half
        // weight and with 7 XlSlots. For example, 10250 uses Engines[250] with its weight halved.
        MechLab.EngineType engine = MechLab.Engines[variant.Engine % 10000];
        variant.EngineRating = engine.Rating;
        variant.EngineMass = variant.Engine > 9999 ? engine.Weight / 2 : engine.Weight;
        variant.XlSlots = variant.Engine >= 10000 ? 7 : 0;
        variant.MassLessEngine = variant.MaxMass - variant.EngineMass;
    }

    public static void UpdateSpeed(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        // A MaxMass of 0 is written back as 1 so the division cannot fail.
        if (variant.MaxMass == 0)
            variant.MaxMass = 1;
        // Example: rating 300 and MaxMass 7500 give walking 300*100/7500 = 4 and running (4*3+2)/2
        // = 7.
        variant.WalkingSpeed = variant.EngineRating * 100 / variant.MaxMass;
        variant.RunningSpeed = (variant.WalkingSpeed * 3 + 2) / 2;
    }

    public static void UpdateJumpJets(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        UpdateSpeed(mech);
        // Jump jets are cut one at a time until they do not exceed the walking speed.
        while (variant.WalkingSpeed < variant.JumpJets)
            variant.JumpJets--;

        // Example: MaxMass 7500 falls in the 100 band, so 4 jets give JumpJetMass 400.
        if (variant.MaxMass < 5501)
            variant.JumpJetUnitMass = 50;
        else if (variant.MaxMass < 8501)
            variant.JumpJetUnitMass = 100;
        else
            variant.JumpJetUnitMass = 200;

        variant.JumpJetMass = variant.JumpJets * variant.JumpJetUnitMass;
    }

    public static void UpdateWeaponMass(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        variant.WeaponMass = 0;
        for (int i = 0; i < variant.Weapons.Length; i++)
        {
            // An empty mount is -1; other codes hold the weapon type in the hundreds, and types
            // out of range add 0.
            if (variant.Weapons[i] != -1)
                variant.WeaponMass += WeaponMass(variant.Weapons[i] / 100);
        }
    }

    public static int WeaponMass(int type)
    {
        return type >= 0 && type < MechLab.Weapons.Length ? MechLab.Weapons[type].Mass : 0;
    }

    public static int WeaponCriticals(int type)
    {
        return type >= 0 && type < MechLab.Weapons.Length ? MechLab.Weapons[type].Criticals : -1;
    }

    public static void UpdateArmorMass(MercsMech mech)
    {
        MekVariant variant = mech.Variant;

        int points = 0;
        // A negative rear value, which marks no rear facing, counts as 0.
        foreach (MekVariant.ArmorLocation arm in variant.Armor)
            points += arm.Front + Mathf.Max(arm.Rear, 0);

        // The per-point factors are 1/16, 1/(16*1.12) and 1/(16*1.2), the inverses of
        // UpdateArmor's scaling. The scaled total is doubled and has 50 added before
        // MechLab.RoundDownTons, then halved.
        double efficiency = variant.FerroFibrous == 1 ? (Clan(mech) ? 0.052083333333333336 : 0.055803571428571425) : 0.0625;
        int tons = (int)(points * efficiency * 100);
        variant.ArmorMass = MechLab.RoundDownTons(tons * 2 + 50) / 2;
    }

    public static void UpdateAmmoMass(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        variant.AmmoMass = 0;
        foreach (int a in variant.Ammo)
        {
            // Each non-empty ammo slot adds a fixed 100.
            if (a != -1)
                variant.AmmoMass += 100;
        }
    }

    public static void UpdateTotals(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        // EngineRating*0.01*100 is the rating itself, so rating 300 gives RoundUpTons(300).
        // Internal structure is MaxMass/10, or MaxMass/20 with endo steel, so 7500 gives 750 or
        // 375.
        variant.GyroMass = MechLab.RoundUpTons((int)(variant.EngineRating * 0.01 * 100));
        variant.CockpitMass = 300;
        variant.InternalMass = variant.MaxMass / (variant.EndoSteel == 0 ? 10 : 20);

        // HeatSinkMass and EquipmentMass are used as they stand; nothing in Recompute updates
        // them.
        variant.UsedMass =
            variant.JumpJetMass +
            variant.HeatSinkMass +
            variant.EquipmentMass +
            variant.WeaponMass +
            variant.ArmorMass +
            variant.AmmoMass +
            variant.EngineMass +
            variant.GyroMass +
            variant.CockpitMass +
            variant.InternalMass -
            MechLab.DamperCredit(variant);

        variant.FreeMass = variant.MaxMass - variant.UsedMass;
        UpdateSpeed(mech);
    }

    public static void UpdateHeatSinks(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        // Example: HeatSinkMass 500 and rating 300 give 5 - 12 + 10 = 3, and a result below 0
        // becomes 0.
        variant.ExternalHeatSinks = variant.HeatSinkMass / 100 - variant.EngineRating / 25 + 10;
        if (variant.ExternalHeatSinks < 0)
            variant.ExternalHeatSinks = 0;
    }

    public static void UpdateArmor(MercsMech mech)
    {
        MekVariant variant = mech.Variant;
        double efficiency = Clan(mech) ? 1.2 : 1.12;
        // Example: a standard ArmorMass of 1000 gives 1000<<4 = 16000 units, and (16000 + 49) /
        // 100 = 160 points.
        int units = variant.FerroFibrous == 0 ? variant.ArmorMass << 4 : (int)(variant.ArmorMass * efficiency * 16);
        variant.ArmorFactor = (units + 49) / 100;
        variant.ArmorAllocated = 0;
        foreach (MekVariant.ArmorLocation arm in variant.Armor)
        {
            variant.ArmorAllocated += arm.Front;
            if (arm.Rear >= 0)
                variant.ArmorAllocated += arm.Rear;
        }

        // Removes one front point and then one rear point per location, cycling through the 8
        // locations, until the allocated armor fits the factor.
        while (variant.ArmorFactor < variant.ArmorAllocated)
        {
            MekVariant.ArmorLocation arm = variant.Armor[armorTrimLocation];
            if (arm.Front > 0)
            {
                arm.Front--;
                variant.ArmorAllocated--;
            }
            if (variant.ArmorAllocated <= variant.ArmorFactor)
                break;

            if (arm.Rear > 0)
            {
                arm.Rear--;
                variant.ArmorAllocated--;
            }
            armorTrimLocation = (armorTrimLocation + 1) % 8;
        }
    }

    public static void UpdateDamageScales(MercsMech mech)
    {
        for (int at = 0; at < 8; at++)
        {
            MekVariant.ArmorLocation arm = mech.Variant.Armor[at];
            int flag = mech.LocationFlags[at] & 0xFF00;
            // Example: front 40 with internal 20 gives 12, and rear 10 with internal 20 gives 6.
            // The flags become the kept high byte | 12 | (6 << 4) | 0x800.
            int front = Mathf.Max(0, Mathf.Min((arm.Front + arm.Internal) / 5, 15));
            int rear = Mathf.Max(0, Mathf.Min((arm.Rear + arm.Internal) / 5, 15));
            mech.LocationFlags[at] = (ushort)(flag | front | (rear << 4) | 0x800);
        }
    }

    public static int Cost(MercsMech mech, MercsMech before)
    {
        int cost = 0;
        int parts = 0;
        for (int at = 0; at < 8; at++)
        {
            MekVariant.ArmorLocation v = mech.Variant.Armor[at];
            MekVariant.ArmorLocation was = before.Variant.Armor[at];
            // Compares each location's front-plus-rear total before and after, so moving points
            // between the front and rear of one location costs nothing.
            cost += Mathf.Abs(was.Front - v.Front - v.Rear + was.Rear);
            for (int c = 0; c < 12; c++)
            {
                int a = mech.Variant.Criticals[at, c];
                int o = before.Variant.Criticals[at, c];
                if (a != o)
                {
                    // A slot that changed from -1 to 0 is not charged.
                    if (a == 0 && o == -1)
                        continue;
                    parts += 1;
                }
            }
        }

        // Example: 4 armor points and 2 changed slots cost 4*625 + 2*50000 = 102500.
        return cost * 625 + parts * 50000;
    }
}
