using System;
using System.Collections.Generic;

/// <summary>
/// The star files of the Mercenaries games: the player's star (userstar.bwd) and the first enemy star
/// (en01star.bwd, which the random mission generator wrote first), written from StarState's stars as the
/// instant action and the unit's lance set them.  The player's star flies at the skill the star files give the
/// player (level 0); the enemy's at DifficultyOverride when one is set, otherwise at the skill the generator
/// gave the enemy commander.
/// </summary>
public static class MercsStarFiles
{
    /// <summary>An enemy skill level (1-8) to write the enemy star at; -1 for none.</summary>
    public static int DifficultyOverride = -1;

    /// <summary>The enemy's mechs as the random mission generator last wrote them: their callsigns and pilots.</summary>
    private static List<BwdRecord> generated = new List<BwdRecord>();

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => DifficultyOverride = -1;

    /// <summary>Keeps the enemy's mechs of the star the random mission generator has just written, before the star
    /// files rewrite it.</summary>
    public static void KeepGenerated()
    {
        generated = BwdStream.Read(SceneModel.ReadLooseBwd("en01star.bwd")).FindAll(r => r.Tag == "GPS");
    }

    public static void WritePlayer()
    {
        Write(StarState.PlayerStar, true, 0, "userstar.bwd");
    }

    public static void WriteEnemy()
    {
        int level = DifficultyOverride >= 0 ? DifficultyOverride : MercsRandomMissions.Current.EnemySkill;
        Write(StarState.EnemyStar, false, Math.Max(1, Math.Min(level, StarTemplates.DifficultySettings.GetLength(0) - 1)), "en01star.bwd");
    }

    private static void Write(CustomStar star, bool player, int level, string file)
    {
        // The enemy's mechs keep the callsigns and pilots the generator gave them, in its order.
        List<BwdRecord> named = player ? new List<BwdRecord>() : generated;
        // The five skill values of each level, as the star files give them.
        short[,] skills = StarTemplates.DifficultySettings;
        MercsBwdWriter writer = new MercsBwdWriter();
        writer.Begin();
        MercsBwdWriter.Group = player ? 0 : 1;
        for (int i = 0, n = 0; i < star.Count && i < star.Mechs.Length; i++)
        {
            StarMech mech = star.Mechs[i];
            if (mech.Chassis < 0 || mech.Chassis >= MercsData.Chassis.Length) continue;
            BwdRecord? name = n < named.Count ? named[n++] : null;
            writer.Gps(player && i == 0, name?.Text(54) ?? mech.Pilot, name?.Text(75) ?? mech.Pilot,
                MercsData.Chassis[mech.Chassis].File, i == 0, mech.Variant,
                skills[level, 0], skills[level, 1], skills[level, 2], skills[level, 3], skills[level, 4], 0, 0);
        }
        MercsRandomMissions.ShowError(writer.End(file));
    }
}
