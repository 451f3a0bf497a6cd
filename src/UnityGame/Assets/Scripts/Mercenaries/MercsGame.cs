/*
 * Holds one Mercenaries campaign's state in public fields and lists, with the static Current
 * pointing at the live game. New first deletes files a previous game generated and creates the
 * game. It sets the game as Current and then calls LoadCampaign, which walks a .bwd chunk by chunk
 * to fill the mission lists, pay figures and the for-sale and for-hire stock. The mode then
 * decides which of that stock the player owns at once. The Take and Keep methods move mechs and
 * items from the for-sale lists into the owned lists, pairing each owned mech with a Copy in
 * PristineMechs. S32 and Str are bounds-checked readers that pilot loading also uses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// The shell's in-progress Mercenaries game: the campaign state the
/// SolarSystem screen, the dropships and GameStats read.
/// </summary>
public sealed class MercsGame
{
    /// <summary>
    /// The three values Mode can hold; New switches on them, and CareerMode only gives them other
    /// names.
    /// </summary>
    public const int Novice = 0;
    public const int Mercenary = 1;
    public const int Instant = 2;

    /// <summary>The modes by what they play: the novice tutorial, the mercenary campaign, instant action's free battle.</summary>
    public static class CareerMode
    {
        public const int Tutorial = Novice, Campaign = Mercenary, FreeBattle = Instant;
    }

    /// <summary>The shell's Mercenaries game.</summary>
    public static MercsGame Current;

    /// <summary>
    /// Runs at subsystem registration, so a play session entered without a domain reload starts
    /// with no game instead of the previous session's one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Current = null;
    }

    public bool InProgress;
    public bool Registered;
    public bool FromSim;
    public int Year;
    public int Month;
    public int Funds;
    public int NextMechId;
    public int SuccessPay;
    public int FailPay;
    public int TargetPay;
    public int BonusPay;
    public int BountyPay;
    public int Upkeep;
    public int CampaignNumber;

    /// <summary>Set for the novice campaign.</summary>
    public bool UseSuccessList;

    /// <summary>
    /// MercsHandoff.Read uses this as an index into ContractSeeds, and only when it lies from 0 to
    /// 19.
    /// </summary>
    public int NextMission;

    /// <summary>Set when a Mercenary campaign has just been started.</summary>
    public bool NewCampaign;
    public bool Field239A, Field239B;
    public bool LeftStarport;
    public bool Field23B9, Field23BA;

    public int Mode;
    public int Screen23BF;
    public bool DebriefDone;

    public int RandomDigit;

    public bool ContractsSeeded;

    public bool DynamicSalvagePending;

    public bool SalvageRolled;
    public int MaxStarmates = 3;

    public string SaveName = "";
    public string UnitName = "";
    public int RandomSeed = -1;

    public string Scenario = "";

    public readonly List<string> SuccessMissions = new List<string>();
    public readonly List<string> FailMissions = new List<string>();
    public readonly MercsMissionRecord Record = new MercsMissionRecord();
    /// <summary>
    /// Twenty seeds, all -1 until set; MercsHandoff.Read reseeds MercsRandom from the one at
    /// NextMission before it rebuilds a contract.
    /// </summary>
    public readonly int[] ContractSeeds = new int[20] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
    public string NewsFlic = "", NewsBmp = "", StarMap = "", AnimFlic = "", ContractFlic = "", Skip = "";
    public string News = "";
    public string Contract = "";

    /// <summary>
    /// New assigns these same figures again when it starts a Mercenary game.
    /// </summary>
    public int MaintenanceCost = 10000;
    public int TechnicianCost = 2000;
    public int TravelCost = 1000;
    public int BrokerFee = 500;
    public int GuildDues = 720;
    public int PreviousScreen = 49195;
    public int CurrentScreen = 49195;
    public int Screen23CB = 49195;
    public bool Field8E7 = true;

    /// <summary>
    /// Owned mechs and their pristine copies: the methods here add each owned mech together with
    /// m.Copy() to PristineMechs, and KeepField814Mechs matches the copies back by Id; MechsForSale
    /// and PristineForSale are paired the same way.
    /// </summary>
    public readonly List<MercsMech> Mechs = new List<MercsMech>();
    public readonly List<MercsMech> PristineMechs = new List<MercsMech>();
    public readonly List<MercsMech> MechsForSale = new List<MercsMech>();
    public readonly List<MercsMech> PristineForSale = new List<MercsMech>();
    public readonly List<MercsMech> SalvageMechs = new List<MercsMech>();
    public readonly List<MercsPilot> Pilots = new List<MercsPilot>();
    public readonly List<MercsAeroPilot> AeroPilots = new List<MercsAeroPilot>();
    public readonly List<MercsPilot> PilotsForHire = new List<MercsPilot>();
    public readonly List<MercsAeroPilot> AeroPilotsForHire = new List<MercsAeroPilot>();
    public readonly List<MercsItem> Weapons = new List<MercsItem>();
    public readonly List<MercsItem> Ammo = new List<MercsItem>();
    public readonly List<MercsItem> Salvage = new List<MercsItem>();
    public readonly List<MercsItem> ItemsForSale = new List<MercsItem>();
    public readonly List<MercsItem> AmmoForSale = new List<MercsItem>();
    public readonly List<MercsSalvageRecord> DynamicSalvage = new List<MercsSalvageRecord>();

    /// <summary>
    /// Starts a new game in the given mode: clears the files an old game
    /// left behind and loads the mode's campaign.
    /// </summary>
    public static MercsGame New(int mode)
    {
        // Clearing the old game's renumbered .mek copies and star .bwd files first means the new
        // game cannot pick them up.
        MercsFiles.DeleteGeneratedFiles();
        MercsGame game = new MercsGame { Mode = mode };
        // Current must be set before LoadCampaign, because MercsMechs.NextId reads Current while
        // the mechs are loaded; set afterwards, every loaded mech would get id 0.
        Current = game;
        switch (mode)
        {
            case Novice:
                game.LoadCampaign("NOVICE");
                game.Funds = 0;
                game.UseSuccessList = true;
                break;
            case Mercenary:
                game.LoadCampaign("CAMP");
                // Starting funds equal the SuccessPay read from the campaign's CPGN chunk; the
                // salvage items are then split by kind into owned Ammo or Weapons, and the salvage
                // mechs become owned mechs.
                game.Funds = game.SuccessPay;
                game.MaintenanceCost = 10000;
                game.TechnicianCost = 2000;
                game.TravelCost = 1000;
                game.BrokerFee = 500;
                game.GuildDues = 720;
                foreach (MercsItem item in game.Salvage)
                    (item.Kind == MercsItem.KindAmmo ? game.Ammo : game.Weapons).Add(item);
                game.Salvage.Clear();
                game.TakeSalvageMechs();
                game.NewCampaign = true;
                game.LeftStarport = false;
                break;
            case Instant:
                // CAMP does not contain "RAN", so LoadCampaign takes the scenario from CPGN; this
                // replaces it. Funds stay 0, and unlike Mercenary mode, Salvage items stay where
                // they are.
                game.LoadCampaign("CAMP");
                game.Scenario = "ran0scn1";
                game.TakeSalvageMechs();
                break;
        }
        return game;
    }

    /// <summary>
    /// Drops owned mechs whose Field814 is zero or less, then moves every for-sale mech into the
    /// owned list with a fresh copy of it; the old PristineForSale copies are discarded.
    /// </summary>
    public void TakeFactoryMechs()
    {
        KeepField814Mechs();
        foreach (MercsMech m in MechsForSale)
        {
            Mechs.Add(m);
            PristineMechs.Add(m.Copy());
        }
        MechsForSale.Clear();
        PristineForSale.Clear();
    }

    public void KeepField814Mechs()
    {
        // The new lists are built first and then copied back with Clear and AddRange, because the
        // fields are readonly and the same list objects have to be kept. A pristine copy with no
        // matching Id is dropped.
        List<MercsMech> kept = new List<MercsMech>();
        List<MercsMech> pristine = new List<MercsMech>();
        foreach (MercsMech m in Mechs)
        {
            if (m.Field814 <= 0) continue;
            kept.Add(m);
            MercsMech p = MercsMechs.Find(PristineMechs, m.Id);
            if (p != null) pristine.Add(p);
        }
        Mechs.Clear();
        Mechs.AddRange(kept);
        PristineMechs.Clear();
        PristineMechs.AddRange(pristine);
    }

    public void HireEveryone()
    {
        foreach (MercsPilot p in PilotsForHire)
        {
            // Pilot ids come from the same NextMechId counter as mech ids.
            p.Id = MercsMechs.NextId();
            Pilots.Add(p);
        }
        PilotsForHire.Clear();
    }

    public void TakeDealerStock()
    {
        // ItemsForSale also holds the EQUP equipment, so equipment ends up in Weapons too.
        Weapons.AddRange(ItemsForSale);
        ItemsForSale.Clear();
        Ammo.AddRange(AmmoForSale);
        AmmoForSale.Clear();
    }

    private void TakeSalvageMechs()
    {
        // Taking from the front keeps the SMHL order. Renumber runs before Add, so the mech's own
        // file name does not count as taken. Example: owned ATL00MER.MEK and HBK01MER.MEK turn a
        // landed LOK00MER.MEK into LOK02MER.MEK, because ordinals are compared across all chassis.
        while (SalvageMechs.Count > 0)
        {
            MercsMech m = SalvageMechs[0];
            SalvageMechs.RemoveAt(0);
            MercsMechs.Renumber(m, Mechs);
            Mechs.Add(m);
            PristineMechs.Add(m.Copy());
        }
    }

    /// <summary>
    /// Reads a campaign .bwd chunk by chunk and loads the mechs, items and
    /// pilots it names.
    /// </summary>
    public bool LoadCampaign(string name)
    {
        ShellMain shell = ShellMain.Instance;

        // Any name containing RAN, in any case, is a random campaign, and its fourth character is
        // read as a digit: "RAN3" gives randomIndex 3 and the scenario "ran3scn1".
        bool random = name.ToUpperInvariant().Contains("RAN");
        int randomIndex = random && name.Length > 3 ? name[3] - '0' : 0;

        // MercsFiles.Bwd prefers the prj's own chunk to loose files.
        byte[] bwd = MercsFiles.Bwd(name);
        if (bwd == null)
        {
            ShellDialog.ShowMessage(
                "The campaign chunk: " + name + " was not on file|Shell crash imminent!#Ok",
                null);
            // On a missing file the game's lists are left as they were.
            return false;
        }

        // Only the for-sale and for-hire lists are cleared; SalvageMechs and Salvage are not, so
        // SMHL and SWNL entries add to whatever they already hold.
        MechsForSale.Clear(); PristineForSale.Clear();
        ItemsForSale.Clear(); AmmoForSale.Clear();
        PilotsForHire.Clear(); AeroPilotsForHire.Clear();
        NewCampaign = false;

        // The int at offset 4 is the end offset that bounds the walk. Chunks start at 12, each a
        // 4-byte ASCII tag and an int size that includes the 8-byte header, so the next chunk
        // begins at p + size. The array length also bounds the loop.
        int end = BitConverter.ToInt32(bwd, 4);
        int p = 12;
        while (p + 8 <= end && p + 8 <= bwd.Length)
        {
            string tag = Encoding.ASCII.GetString(bwd, p, 4);
            int size = BitConverter.ToInt32(bwd, p + 4);
            int body = p + 8;
            switch (tag)
            {
                // Offsets are counted from p, the header start. The record is taken as 160 bytes:
                // p moves on by 160, and continue skips both the size check and the size-based
                // step below.
                case "CPGN":
                    CampaignNumber = S32(bwd, p + 8);
                    Year = S32(bwd, p + 12);
                    Month = S32(bwd, p + 16);
                    Scenario = random ? string.Format("ran{0}scn1", randomIndex) : Str(bwd, p + 20, 16);
                    NewsFlic = Str(bwd, p + 36, 16);
                    NewsBmp = Str(bwd, p + 52, 16);
                    StarMap = Str(bwd, p + 68, 16);
                    SuccessPay = S32(bwd, p + 100);
                    FailPay = S32(bwd, p + 104);
                    Upkeep = S32(bwd, p + 112);
                    Skip = Str(bwd, p + 116, 16);
                    TargetPay = S32(bwd, p + 132);
                    BonusPay = S32(bwd, p + 136);
                    BountyPay = S32(bwd, p + 140);
                    ContractFlic = Str(bwd, p + 144, 16);
                    AnimFlic = "";
                    p += 160;
                    continue;
                case "SLST":
                    // break rather than continue, so these chunks advance by their size.
                    ReadNames(bwd, body, size, SuccessMissions);
                    break;
                case "FLST":
                    ReadNames(bwd, body, size, FailMissions);
                    break;
                // size - 8 is the body length; Str may stop sooner, at the first zero byte.
                case "NEWS": News = Str(bwd, body, size - 8); break;
                case "CTNT": Contract = Str(bwd, body, size - 8); break;
                case "MHLT":
                    // 24-byte records: a 16-byte .mek name, the price at +16 and the tech year at
                    // +20. Bounding by p + size keeps only whole records, so a chunk of size 56
                    // yields two mechs. Names that MercsMechs.Load cannot load are skipped.
                    for (int q = body; q + 24 <= p + size; q += 24)
                    {
                        MercsMech m = MercsMechs.Load(Str(bwd, q, 16));
                        if (m != null)
                        {
                            // MerName keeps the first five letters, so "HBK4G" becomes
                            // "HBK4GMER.MEK"; Written is cleared because that file has not been
                            // saved yet.
                            m.File = MercsMechs.MerName(m.File);
                            m.Price = S32(bwd, q + 16);
                            m.TechYear = S32(bwd, q + 20);
                            m.Written = false;
                            MechsForSale.Add(m);
                            PristineForSale.Add(m.Copy());
                        }
                    }
                    break;
                case "SMHL":
                    // 28-byte records: an extra int at +16 goes to SalvageField and moves the
                    // price and year to +20 and +24. No pristine copy is made here;
                    // TakeSalvageMechs makes one when the mech is taken.
                    for (int q = body; q + 28 <= p + size; q += 28)
                    {
                        MercsMech m = MercsMechs.Load(Str(bwd, q, 16));
                        if (m != null)
                        {
                            m.File = MercsMechs.MerName(m.File);
                            m.Price = S32(bwd, q + 20);
                            m.TechYear = S32(bwd, q + 24);
                            m.Written = false;
                            m.SalvageField = S32(bwd, q + 16);
                            SalvageMechs.Add(m);
                        }
                    }
                    break;
                case "WNLT":
                    for (int q = body; q + 12 <= p + size; q += 12)
                    {
                        MercsItem it = new MercsItem
                        {
                            Kind = MercsItem.KindWeapon, Id = S32(bwd, q),
                            Price = S32(bwd, q + 4),
                        };
                        // SetWeaponPrice replaces the price read at +4 with the table price,
                        // falling back to 10000, and resets Field0A and Field0E; that is why
                        // Field0E is assigned after the call.
                        MercsItems.SetWeaponPrice(it);
                        it.Field0E = S32(bwd, q + 8);
                        it.Field0A = -1;
                        ItemsForSale.Add(it);
                    }
                    break;
                case "AMMO":
                    for (int q = body; q + 16 <= p + size; q += 16)
                    {
                        // 16-byte records: id, count, price and a value for Field12. Each record
                        // expands into count single items, so a count of 0 or less adds none.
                        int ammoCount = S32(bwd, q + 4);
                        for (int a = 0; a < ammoCount; a++)
                        {
                            MercsItem it = new MercsItem
                            {
                                Kind = MercsItem.KindAmmo, Id = S32(bwd, q),
                                Field0E = 1, Price = S32(bwd, q + 8),
                            };
                            // SetAmmoPrice overwrites the price read at +8 and zeroes Field12, so
                            // Field12 has to be set after it.
                            MercsItems.SetAmmoPrice(it);
                            it.Field12 = S32(bwd, q + 12);
                            it.Field16 = 0x64;
                            AmmoForSale.Add(it);
                        }
                    }
                    break;
                case "EQUP":
                    // 20-byte equipment records are stored exactly as read, prices included, with
                    // no price helper.
                    for (int q = body; q + 20 <= p + size; q += 20)
                        ItemsForSale.Add(new MercsItem
                        {
                            Kind = MercsItem.KindEquipment, Id = S32(bwd, q),
                            Price = S32(bwd, q + 4), Field0A = S32(bwd, q + 8),
                            Field0E = S32(bwd, q + 12), Field12 = S32(bwd, q + 16),
                        });
                    break;
                case "SWNL":
                    // Only the first int of each 16-byte record is read. KindOf splits it by
                    // range: under 7000 a weapon, 10000 and up ammo, in between equipment, with 0
                    // and -1 dropped. For ammo, IdOf gives (raw - 10000) / 10000, so raw 20000 is
                    // ammo id 1.
                    for (int q = body; q + 16 <= p + size; q += 16)
                    {
                        int raw = S32(bwd, q);
                        int kind = MercsItems.KindOf(raw);
                        int id = MercsItems.IdOf(kind, raw);
                        if (kind == MercsItem.KindWeapon || kind == MercsItem.KindEquipment)
                        {
                            MercsItem it = new MercsItem
                            { Kind = kind, Id = kind == MercsItem.KindEquipment ? id : raw };
                            MercsItems.SetWeaponPrice(it);
                            Salvage.Add(it);
                        }
                        else if (kind == MercsItem.KindAmmo)
                        {
                            MercsItem a = new MercsItem
                            {
                                Kind = MercsItem.KindAmmo, Id = id,
                                Field0E = 1, Field0A = -1,
                            };
                            MercsItems.SetAmmoPrice(a);
                            Salvage.Add(a);
                        }
                    }
                    break;
                case "PTLT":
                    // body - 8 + size equals p + size, the same bound the other chunks use. Each
                    // 16-byte name is a separate pilot .bwd that MercsPilots loads.
                    for (int q = body; q + 16 <= body - 8 + size; q += 16)
                    {
                        MercsPilot pilot = MercsPilots.LoadPilot(Str(bwd, q, 16));
                        if (pilot != null) PilotsForHire.Add(pilot);
                    }
                    break;
                case "THLT":
                    for (int q = body; q + 16 <= body - 8 + size; q += 16)
                    {
                        MercsAeroPilot aero = MercsPilots.LoadAeroPilot(Str(bwd, q, 16));
                        if (aero != null) AeroPilotsForHire.Add(aero);
                    }
                    break;
            }
            if (size <= 0) break; // a malformed chunk cannot loop forever
            p += size;
        }

        // Random campaigns get their further setup only after every chunk has been read.
        if (random)
            MercsRandomMissions.LoadRandomCampaign(this, name);
        return true;
    }

    private static void ReadNames(byte[] bwd, int body, int size, List<string> names)
    {
        // Replaces rather than appends, so a second SLST or FLST chunk discards the first one's
        // names.
        names.Clear();
        for (int q = body; q + 16 <= body - 8 + size; q += 16)
            names.Add(Str(bwd, q, 16));
    }

    public static int S32(byte[] data, int at)
    {
        // A read outside the array returns 0 instead of throwing.
        return at >= 0 && at + 4 <= data.Length ? BitConverter.ToInt32(data, at) : 0;
    }

    public static string Str(byte[] data, int at, int max)
    {
        // Reads until the first zero byte, max bytes, or the array's end, whichever comes first:
        // "ABC\0XYZ" with max 16 gives "ABC". A start outside the array, or max ≤ 0, gives "".
        if (at < 0 || at >= data.Length) return "";
        int end = at;
        while (end < data.Length && end - at < max && data[end] != 0) end++;
        return Encoding.ASCII.GetString(data, at, end - at);
    }
}
