/*
 * Builds and reads mw2prm.cfg, the fixed 836-byte record passed to the simulator. Write sets Msg
 * and a command line from the scenario, saves the stars, keeps SimHandoff's own command line when
 * it begins with the built one, and writes Build's bytes to the sim folder. Read runs on the
 * return from the simulator: it folds the mission record, damage and salvage into the current
 * game, rebuilds the next contract from its stored seed and posts a screen message.
 * ReadCommandLine extracts the first token of such a file.
 */
using System;
using System.Text;
using UnityEngine;

/// <summary>
/// mw2prm.cfg — the Mercenaries' hand-off to the simulator: a message,
/// the player-star flag, a player star, an enemy star and a command line.
/// </summary>
public static class MercsHandoff
{
    public const int Size = 836;
    public static int Msg;
    public static string CmdLine = "";

    /// <summary>
    /// Clears the statics at subsystem registration, so no message or command line survives into a
    /// session entered without a domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Msg = 0;
        CmdLine = "";
    }

    public const int CmdLineAt = 576;

    /// "CUSTOM_STAR": formation, picked flag, size, mech count, total tons,
    /// and four 64-byte mechs at +20.
    public const int StarSize = 20 + 64 * 4;
    public const int MechSize = 64;
    private const string FileName = "mw2prm.cfg";

    public static void Read(ShellMain shell, bool fromSim)
    {
        MercsGame game = MercsGame.Current;
        // Does nothing unless the call comes back from the simulator while a game exists.
        if (!fromSim || game == null) return;

        game.FromSim = true;
        game.InProgress = true;
        game.Field239A = game.Field239B = false;
        game.Record.Take();
        MercsDamage.Collect(game);
        MercsSalvage.Take(game);
        game.SalvageRolled = false;

        // Reseeding with the stored seed makes MakeContract draw the same random sequence for a
        // given mission index. This is skipped for a freshly started campaign or an index outside
        // 0–19.
        if (game.Mode == MercsGame.Mercenary && !game.NewCampaign
            && game.NextMission >= 0 && game.NextMission < game.ContractSeeds.Length)
        {
            MercsRandom.Seed(game.ContractSeeds[game.NextMission]);
            MercsRandomMissions.MakeContract(
                game, game.RandomDigit, game.SuccessPay, game.FailPay, false, false);
        }

        int screen = game.Mode == MercsGame.Instant ? 49193 : 49162;
        game.PreviousScreen = game.CurrentScreen = game.Screen23CB = game.Screen23BF = screen;
        shell.PostMessage(MercsShell.Message(screen), MercsShell.Message(screen));
    }

    public static void Write(ShellMain shell, MercsGame game)
    {
        Msg = 49162;

        // Example: scenario "ran0scn1" gives "ran0scn1 -b=launch.scr".
        CmdLine = game.Scenario + " -b=launch.scr";

        StarState.SaveStars();
        // Instant mode writes no unit star.
        if (game.Mode != MercsGame.Instant) MercsStars.WriteUnitStar(game);

        // SimHandoff's line wins only when it starts with the built line, so switches added after
        // it are kept, while a line for another scenario is ignored.
        CmdLine = (SimHandoff.CmdLine.Length > 0 && SimHandoff.CmdLine.StartsWith(CmdLine))
            ? SimHandoff.CmdLine : CmdLine;

        string file = GameFiles.SimFile(FileName);
        try { System.IO.File.WriteAllBytes(file, Build()); }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("MercsHandoff: could not write " + file + ": " + ex.Message);
        }
    }

    private static byte[] Build()
    {
        byte[] data = new byte[Size];
        BitConverter.GetBytes(Msg).CopyTo(data, 0);
        BitConverter.GetBytes(SimHandoff.PlayerStarSelected ? 1 : 0).CopyTo(data, 12);
        WriteStar(data, 4 + 4 + 4 + 4, SimHandoff.PlayerStar);
        WriteStar(data, 4 + 4 + 4 + 4 + StarSize, SimHandoff.EnemyStar);
        byte[] line = Encoding.ASCII.GetBytes(CmdLine ?? "");
        // At most 259 bytes, ending by 834, so in the zeroed 836-byte buffer the line is followed
        // by at least one zero byte.
        Array.Copy(line, 0, data, CmdLineAt, Math.Min(line.Length, 259));
        return data;
    }

    internal static void WriteStar(byte[] data, int at, CustomStar star)
    {
        BitConverter.GetBytes(star.Formation).CopyTo(data, at + 0);
        BitConverter.GetBytes(star.Selected).CopyTo(data, at + 4);
        BitConverter.GetBytes(star.Size).CopyTo(data, at + 8);
        BitConverter.GetBytes(star.Count).CopyTo(data, at + 12);
        BitConverter.GetBytes(star.Tonnage).CopyTo(data, at + 16);
        for (int i = 0; i < 4; i++)
        {
            int m = at + 20 + i * 64;
            // The fourth mech ends at at + 20 + 4 * 64 = at + 276, exactly StarSize, so this only
            // stops the loop if the constants change.
            if (m + 64 > at + StarSize) break;
            bool has = star.Mechs != null && i < star.Mechs.Length;
            // +0 is the chassis (-1 = no mech), the variant name at +4 and
            // the pilot name at +20.
            BitConverter.GetBytes(has ? star.Mechs[i].Chassis : -1).CopyTo(data, m);
            // Slots past the array get chassis -1 and no names. Variant and pilot names are capped
            // at 15 and 21 bytes, so in Build's zeroed buffer each is followed by a zero byte.
            if (has)
            {
                byte[] variant = Encoding.ASCII.GetBytes(star.Mechs[i].Variant ?? "");
                byte[] pilot = Encoding.ASCII.GetBytes(star.Mechs[i].Pilot ?? "");
                Array.Copy(variant, 0, data, m + 4, Math.Min(variant.Length, 15));
                Array.Copy(pilot, 0, data, m + 20, Math.Min(pilot.Length, 21));
            }
        }
    }

    /// <summary>
    /// The command line's first token, read from a hand-off file's bytes.
    /// Returns null where the data is missing or too short.
    /// </summary>
    public static string ReadCommandLine(byte[] data)
    {
        // Files shorter than Size are rejected.
        if (data == null || data.Length < Size) return null;
        int at = CmdLineAt, end = at;
        while (end < Size && data[end] > 32) end++;
        return Encoding.ASCII.GetString(data, at, end - at);
    }
}
