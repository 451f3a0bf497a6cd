/*
 * Collects armor and internal-structure snapshots of mechs during a Mercenaries sim mission. At
 * mission end it hands them to MercsSalvage with random rolls attached. Add appends to a static
 * list; Write fills the rolls, publishes a copy to MercsSalvage.FromSim and clears the list.
 * WriteDamage works separately, writing live damage of the player's team back into their mek
 * files. In this document MissionEnd.Quit calls Write and then WriteDamage.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MercsSalvageCapture
{
    private static readonly List<MercsSalvageRecord> s_records = new List<MercsSalvageRecord>();

    private const float WreckedAt = 0f;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_records.Clear();
    }

    public static void Reset()
    {
        s_records.Clear();
    }

    /// <summary>
    /// Mek keeps the first five characters of the player's Config, and a null Config becomes empty.
    /// Armor is divided by 65536 and a difficulty factor (1, 3 or 4 for EnemySkill 0 to 2,
    /// otherwise 3), then truncated; internals are not divided by the factor. Example: 24·65536
    /// front armor at skill 1 becomes 8.
    /// </summary>
    public static void Add(SceneModel.Player p_player, MechConfig p_config)
    {
        if (!MercsSim.Active || p_player == null || p_config == null)
        {
            return;
        }

        string cc = p_player.Config ?? "";
        MercsSalvageRecord record = new MercsSalvageRecord();
        record.Mek = cc.Length > 5 ? cc.Substring(0, 5) : cc;
        record.Title = p_config.TrailerName ?? "";

        int factor = 3;
        switch (Combat.Difficulty.EnemySkill)
        {
            case 0: factor = 1; break;
            case 1: factor = 3; break;
            case 2: factor = 4; break;
        }

        for (int section = 0; section < 8; section++)
        {
            MechSection s = p_config.Sections[section];
            float front = s.Armor[0] / 65536f / factor;
            float rear = s.Armor[1] / 65536f / factor;
            float inner = s.Internal / 65536f;
            // A section counts as wrecked when its internals are gone and either armor face is
            // gone; then all three values become zero.
            if (inner <= 0f && (front <= 0f || rear <= 0f))
            {
                // Destroyed, not recovered.
                front = rear = inner = WreckedAt;
            }

            record.Front[section] = (int)front;
            record.Rear[section] = (int)rear;
            record.Internal[section] = (int)inner;
        }

        s_records.Add(record);
    }

    // Mission end: unix seconds seed the 214013 / 2531011 step, 15 bits per level roll.
    public static void Write()
    {
        // FromSim is cleared first, so a mission with no records publishes nothing. One seed
        // advances across every roll of every record, and each roll takes bits 16 to 30. Example:
        // seed 1 becomes 2745024, which gives 41.
        MercsSalvage.FromSim = null;
        if (s_records.Count == 0)
        {
            return;
        }

        uint seed = (uint)System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (MercsSalvageRecord record in s_records)
        {
            for (int i = 0; i < record.Rolls.Length; i++)
            {
                seed = seed * 214013u + 2531011u;
                record.Rolls[i] = (int)((seed >> 16) & 0x7FFF);
            }
        }

        // The published list is a copy, so clearing s_records does not empty it.
        MercsSalvage.FromSim = new List<MercsSalvageRecord>(s_records);
        s_records.Clear();
    }

    // Mission end: each mech of the player's star loaded from the mek folder has its armor and internals written back
    // into its .mek, in the points ParseMercs scaled (the pilot's by the local level, a starmate's by its side's), for
    // the shell's repairs (MercsDamage.Collect).
    public static void WriteDamage()
    {
        SceneModel.Player local = Combat.PlayerOf(Combat.LocalPlayerId);
        if (!MercsSim.Active || !MechConfig.SaveConfigsAtEnd || local == null)
        {
            return;
        }

        foreach (MechPilot mech in Combat.Mechs)
        {
            MechConfig config = mech.Config;
            if (config == null || !config.FromFile || mech.Player.Team != local.Team)
            {
                continue;
            }

            // Division binds tighter than the shift, so armor is divided by level and then shifted
            // right 16. Example: 24·65536 / 3 >> 16 = 8.
            int level = mech.IsLocal ? MechConfig.LocalArmorPerLevel : (Combat.Difficulty.EnemySkill == 2 ? 4 : 3);
            MekVariant saved = MechLab.Variant;
            MechLab.LoadMekFile(config.ConfigName);
            // The mek file is written only if LoadMekFile replaced the variant; the saved variant
            // is restored after each mech.
            if (!ReferenceEquals(MechLab.Variant, saved))
            {
                for (int section = 0; section < 8; section++)
                {
                    MechSection s = config.Sections[section];
                    MekVariant.ArmorLocation armor = MechLab.Variant.Armor[section];
                    armor.Front = s.Armor[0] / level >> 16;
                    armor.Rear = s.Armor[1] / level >> 16;
                    armor.Internal = s.Internal >> 16;
                }

                MechLab.SaveMekFile(config.ConfigName);
            }

            MechLab.Variant = saved;
        }
    }
}
