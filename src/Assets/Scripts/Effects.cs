/*
 * Keeps a fixed pool of 256 effect slots, each bound to one effect type and usually to one
 * rendered shape, and drives their spawning, area damage, lifetime, camera flash and sound. At
 * load time AddXplode registers slots in order and BuildPendingShapes turns each measured node
 * into an entity prefab, giving an instance to every waiting slot; slots keep that binding until
 * FirstEffects rebuilds the pool. At play time SpawnEffectEx decodes flag bits from the requested
 * type, picks an inactive slot bound to the resulting type and activates it. UpdateEffects applies
 * area damage on each call, counts TimeLeft down and frees expired slots. Info and LocalInfo pick
 * the EffectInfo table from the game flags, and a separate nuke state grows its own damage radius
 * in UpdateNuke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Unity.Entities;
using Unity.Rendering;
public static class Effects
{
    /// <summary>
    /// Per-type constants read from the tables below; the seven-argument constructor fills classic
    /// defaults and the ten-argument one adds rates and flags for the extended tables.
    /// </summary>
    public readonly struct EffectInfo
    {
        /// <summary>
        /// Lifetime in SimClock units: a spawn sets TimeLeft to Duration plus one SimClock.Delta.
        /// </summary>
        public readonly int Duration;
        /// <summary>
        /// Palette passed to ScreenFlash.StartPaletteFlash when the effect takes the camera; -1
        /// means no flash.
        /// </summary>
        public readonly int Flash;
        // Legacy sound id for the classic table; the extended tables carry a
        // SoundIds slot here instead.
        public readonly int Sound;
        /// <summary>
        /// The sound plays only when SimRandom.Cosmetic.RandomIntBelow(100) returns less than this;
        /// -1 skips the roll and always plays it.
        /// </summary>
        public readonly int SoundChance;
        /// <summary>
        /// Marks a type that may take the effect camera and whose light sits at the spawn's camera
        /// point rather than at the effect.
        /// </summary>
        public readonly bool Camera;
        /// <summary>
        /// When set, SpawnEffectEx only uses a slot that already has a bound Object, except under
        /// net rules.
        /// </summary>
        public readonly bool NeedsObject;
        /// <summary>
        /// Enables area damage in UpdateEffects for active slots of this type.
        /// </summary>
        public readonly bool Damages;
        /// <summary>
        /// Damage per update as a float; DamageRateFx holds the same value scaled by 65536, so
        /// 0.125 becomes 8192.
        /// </summary>
        public readonly float DamageRate;
        /// <summary>
        /// Heat per update; its scaled form HeatRateFx (0.015625 becomes 1024) is passed only on
        /// the Gbl damage path.
        /// </summary>
        public readonly float HeatRate;
        public readonly int DamageRateFx;
        public readonly int HeatRateFx;
        /// <summary>
        /// Flag 1 makes a mech hit follow the struck shape and shortens the life of any other hit;
        /// flag 2 keeps the type out of the crowding limit in SpawnEffectEx.
        /// </summary>
        public readonly int Flags;
        // True for the extended tables, whose Sound is already a SoundIds slot.
        private readonly bool prjSound;

        /// <summary>
        /// The classic default rate 65536/16777216 is 1/256, which scales to DamageRateFx 256, the
        /// same fixed rate the non-extended damage path in UpdateEffects passes.
        /// </summary>
        public EffectInfo(int p_duration, int p_flash, int p_sound, int p_soundChance, int p_camera, int p_needsObject, int p_damages)
        {
            Duration = p_duration;
            Flash = p_flash;
            Sound = p_sound;
            SoundChance = p_soundChance;
            Camera = p_camera != 0;
            NeedsObject = p_needsObject != 0;
            Damages = p_damages != 0;
            DamageRate = 65536f / 16777216f;
            HeatRate = 0f;
            DamageRateFx = 256;
            HeatRateFx = 0;
            Flags = 0;
            prjSound = false;
        }

        public EffectInfo(int p_duration, int p_flash, int p_sound, int p_soundChance, int p_camera, int p_needsObject, int p_damages, float p_damageRate, float p_heatRate, int p_flags) : this(p_duration, p_flash, p_sound, p_soundChance, p_camera, p_needsObject, p_damages)
        {
            DamageRate = p_damageRate;
            HeatRate = p_heatRate;
            // A truncating cast: 0.001953125 gives 128 and 0.015625 gives 1024.
            DamageRateFx = (int)(p_damageRate * 65536f);
            HeatRateFx = (int)(p_heatRate * 65536f);
            Flags = p_flags;
            // Constructor chaining ran the classic constructor first; these lines override its
            // defaults and mark Sound as already being a SoundIds slot.
            prjSound = true;
        }

        // The SoundIds slot to play: classic ids are mapped through SoundIds.Of.
        public int SoundId => prjSound ? Sound : SoundIds.Of(Sound);
    }

    /// <summary>
    /// Mutable state of one pool slot. Type and Object form the slot's lasting binding, because
    /// ResetEffectSlot clears only the runtime fields, so a freed slot keeps its type, shape,
    /// animation and billboard mode for its next spawn.
    /// </summary>
    public sealed class Effect
    {
        /// <summary>
        /// -1 marks an unbound slot, the only kind Claim may take.
        /// </summary>
        public int Type = -1;
        public SimShapeObject Object;
        /// <summary>
        /// Fixed-point point the area damage is centred on; it is moved on each update while Follow
        /// is set.
        /// </summary>
        public FixVec Position;
        /// <summary>
        /// Reduced by SimClock.Delta in UpdateEffects; the slot is freed once it reaches zero or
        /// less.
        /// </summary>
        public int TimeLeft;
        public bool Active;
        /// <summary>
        /// Set on the slot that took the effect camera; on expiry that slot waits for the palette
        /// fade before it releases the camera.
        /// </summary>
        public bool HasCamera;
        public int Animation = -1;
        /// <summary>
        /// Damage source passed to the radius damage calls; spawns without a shooter pass -2.
        /// </summary>
        public int Owner = -1;
        /// <summary>
        /// Hit shape whose FxCenter the effect tracks while its type has flag 1.
        /// </summary>
        public CollisionShape Follow;
        public int Billboard; // 0 none, 1 yaw toward the eyepoint, 2 full turn toward the eyepoint
    }

    /// <summary>
    /// Flag bits carried in the high byte of a spawn type and also tested against
    /// CollisionShape.Kind.
    /// </summary>
    public const int c_impactMech = 256;
    public const int c_impactThing = 512;
    public const int c_impactGround = 1024;
    /// <summary>
    /// Pool size; g_effects is allocated with the same count.
    /// </summary>
    private const int SlotCount = 256;
    /// <summary>
    /// Classic table of 32 entries, indexed by the effect type after SpawnEffectEx has remapped it.
    /// </summary>
    public static readonly EffectInfo[] g_effectInfo = new EffectInfo[32]
    {
        new EffectInfo(271, -1, 251, -1, 0, 1, 0),
        new EffectInfo(271, -1, 251, -1, 0, 1, 0),
        new EffectInfo(271, -1, 251, -1, 0, 1, 0),
        new EffectInfo(253, 1, 210, -1, 1, 1, 1),
        new EffectInfo(253, 1, 210, -1, 1, 1, 1),
        new EffectInfo(90, -1, 250, -1, 0, 1, 0),
        new EffectInfo(579, 2, 235, -1, 1, 1, 1),
        new EffectInfo(398, 1, 188, -1, 0, 1, 1),
        new EffectInfo(90, -1, 248, -1, 0, 1, 0),
        new EffectInfo(162, -1, 239, 10, 0, 1, 0),
        new EffectInfo(0, -1, -1, -1, 0, 0, 0),
        new EffectInfo(1810, -1, -1, -1, 0, 1, 0),
        new EffectInfo(398, 1, 210, -1, 1, 1, 1),
        new EffectInfo(579, 1, 246, -1, 1, 1, 1),
        new EffectInfo(72, -1, 249, -1, 0, 1, 0),
        new EffectInfo(72, -1, 249, -1, 0, 1, 0),
        new EffectInfo(72, -1, 249, -1, 0, 1, 0),
        new EffectInfo(108, 1, 255, -1, 1, 1, 1),
        new EffectInfo(144, -1, 252, -1, 0, 1, 0),
        new EffectInfo(362, 1, 210, -1, 1, 1, 1),
        new EffectInfo(362, 1, 210, -1, 1, 1, 1),
        new EffectInfo(579, 2, 235, -1, 1, 1, 1),
        new EffectInfo(5430, -1, 209, -1, 1, 1, 1),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0),
        new EffectInfo(72, -1, -1, -1, 0, 1, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0)
    };
    /// <summary>
    /// Extended table of 36 entries with explicit damage and heat rates and flags; entries 10 and
    /// 22 carry heat and flags, and 34 and 35 are the types that VisualType may draw with type 3's
    /// template.
    /// </summary>
    public static readonly EffectInfo[] TitaniumEffectInfo = new EffectInfo[36]
    {
        new EffectInfo(271, -1, 272, -1, 0, 1, 0, 65536f / 16777216f,                    0f, 0),
        new EffectInfo(271, -1, 272, -1, 0, 1, 0, 65536f / 16777216f,                    0f, 0),
        new EffectInfo(271, -1, 272, -1, 0, 1, 0, 65536f / 16777216f,                    0f, 0),
        new EffectInfo(253, 1, 227, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(253, 1, 227, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(90, -1, 271, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(579, 2, 256, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(398, 1, 205, -1, 0, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(90, -1, 269, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(162, -1, 260, 10, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(905, -1, 95, -1, 1, 1, 1, 0f, 0.015625f, 3),
        new EffectInfo(1810, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(398, 1, 227, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(579, 1, 267, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, 270, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, 270, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, 270, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(108, 1, 277, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(144, -1, 273, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(362, 1, 227, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(362, 1, 227, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(579, 2, 256, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(1810, -1, 226, -1, 1, 1, 1, 0.125f, 0.015625f, 2),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(181, 1, 362, -1, 1, 1, 1, 0.015625f, 0f, 0),
        new EffectInfo(181, 1, 285, -1, 1, 1, 1, 0.125f, 0f, 2)
    };
    /// <summary>
    /// Same layout as the Titanium table, with slightly longer durations and mostly the classic
    /// table's sound numbers, here read directly as SoundIds slots; entry 10 has a non-zero damage
    /// rate.
    /// </summary>
    public static readonly EffectInfo[] GblEffectInfo = new EffectInfo[36]
    {
        new EffectInfo(273, -1, 251, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(273, -1, 251, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(273, -1, 251, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(254, 1, 210, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(254, 1, 210, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(91, -1, 250, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(582, 2, 235, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(400, 1, 188, -1, 0, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(91, -1, 248, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(163, -1, 239, 10, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(910, -1, 467, -1, 1, 1, 1, 0.001953125f, 0.015625f, 3),
        new EffectInfo(1820, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(400, 1, 210, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(582, 1, 246, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, 249, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, 249, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, 249, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(109, 1, 255, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(145, -1, 252, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(364, 1, 210, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(364, 1, 210, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(582, 2, 235, -1, 1, 1, 1, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(1820, -1, 209, -1, 1, 1, 1, 0.125f, 0.015625f, 2),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(72, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(36, -1, -1, -1, 0, 1, 0, 65536f / 16777216f,                              0f, 0),
        new EffectInfo(254, 1, 457, -1, 1, 1, 1, 0.015625f, 0f, 0),
        new EffectInfo(254, 1, 465, -1, 1, 1, 1, 0.125f, 0f, 2)
    };
    /// <summary>
    /// Static initialisers run in textual order, so TitaniumEffectInfo is already filled when this
    /// calls BuildMercsEffectInfo; placing this field above it would clone a null array.
    /// </summary>
    public static readonly EffectInfo[] MercsEffectInfo = BuildMercsEffectInfo();

    private static EffectInfo[] BuildMercsEffectInfo()
    {
        // Clone copies the struct elements, so replacing entry 10 leaves TitaniumEffectInfo
        // unchanged; the new entry differs only in its 0.001953125 damage rate.
        EffectInfo[] l_info = (EffectInfo[])TitaniumEffectInfo.Clone();
        l_info[10] = new EffectInfo(905, -1, 95, -1, 1, 1, 1, 0.001953125f, 0.015625f, 3);
        return l_info;
    }
    /// <summary>
    /// Entries stay null until FirstEffects runs; several methods test g_effects[0] for null to
    /// build the pool or to skip their work.
    /// </summary>
    public static readonly Effect[] g_effects = new Effect[256];
    /// <summary>
    /// Next slot AddXplode registers; Claim searches only from here upward, so it leaves the
    /// load-time slots alone.
    /// </summary>
    private static int g_nextEffectRecord;
    public static bool g_effectCameraEnabled = true;
    /// <summary>
    /// g_effectCameraActive, g_effectCameraEffect and g_effectCameraLight record which slot holds
    /// the effect camera and the camera point it lit; a new camera effect is ranked against that
    /// point.
    /// </summary>
    private static bool g_effectCameraActive;
    private static int g_effectCameraEffect = -1;
    private static Vector3 g_effectCameraLight;
    /// <summary>
    /// Set by SpawnLaunchEffect and consumed by the next spawn of type 23 or above that gets a slot
    /// with an object.
    /// </summary>
    private static Transform g_launchEffectFiringObj;
    /// <summary>
    /// Any value other than 1, outside deterministic lockstep, drops a spawn as soon as one active
    /// effect of the same type is nearby.
    /// </summary>
    public static int g_lodQuality = 1;
    /// <summary>
    /// Nuke state (time left, current radius, cap and centre) set by StartNuke and advanced by
    /// UpdateNuke.
    /// </summary>
    private static int g_nukeTimeLeft;
    private static long g_nukeMaxRadius;
    private static long g_nukeRadius;
    private static FixVec g_nukePosition;
    /// <summary>
    /// One-shot impact arc for the next SpawnEffectEx call, which clears it on entry even when that
    /// call spawns nothing.
    /// </summary>
    public static ImpactFx g_impactFx;
    /// <summary>
    /// Passed to EffectSound.PlaySoundAt; SpawnExplosion raises it only while its own call runs.
    /// </summary>
    public static bool g_explosionSound;
    /// <summary>
    /// Colour temperature handed to ExplosionLights; EmitWreckSmoke sets it around one spawn and
    /// puts it back to 0.
    /// </summary>
    private static float s_lightKelvin;

    /// <summary>
    /// Chooses the laser flag that Attach passes with each band group.
    /// </summary>
    private static bool IsLaserTargetImpact(int p_type)
    {
        // Laser impacts: the hit types 0-2 and their triggered variants 14-16.
        return (p_type >= 0 && p_type <= 2) || (p_type >= 14 && p_type <= 16);
    }

    /// <summary>
    /// Game mode switches that select tables and damage routines; Gbl is off under net rules, and
    /// TiFx widens the valid type range to 0x24 and selects the extended damage path.
    /// </summary>
    private static bool Titanium => WeaponDef.Titanium;
    private static bool Gbl => MechWarriorGames.IsGhostBearsLegacy && !Combat.NetRules;
    private static bool Mercs => WeaponDef.Mercs;
    private static bool TiFx => Titanium || Gbl;

    /// <summary>
    /// Mercs is tested first, so it wins if Titanium is also set; the classic table is the
    /// fallback.
    /// </summary>
    public static EffectInfo[] Info => Mercs ? MercsEffectInfo : Titanium ? TitaniumEffectInfo : Gbl ? GblEffectInfo : g_effectInfo;

    // Under net rules the native game's table is read, indexed by visual type.
    private static EffectInfo LocalInfo(int p_type)
    {
        // Outside net rules this is the same as Info[p_type].
        if(!Combat.NetRules) return Info[p_type];
        EffectInfo[] l_fx = WeaponDef.NativeMercs ? MercsEffectInfo : WeaponDef.NativeTitanium ? TitaniumEffectInfo : MechWarriorGames.IsGhostBearsLegacy ? GblEffectInfo : g_effectInfo;
        int l_visual = VisualType(p_type);
        // Example: type 35 with a template of its own keeps visual type 35, which lies beyond the
        // 32-entry classic table, so entry 3 is read instead.
        return l_fx[l_visual >= 0 && l_visual < l_fx.Length ? l_visual : 3];
    }

    /// <summary>
    /// Hides or shows every bound effect shape, whether a GameObject hierarchy or an entity,
    /// without touching Active.
    /// </summary>
    public static void SetRendered(bool p_rendered)
    {
        for (int l_i = 0; l_i < g_effects.Length; l_i++)
        {
            // The null-conditional skips slots that FirstEffects has not filled yet.
            SimShapeObject l_obj = g_effects[l_i]?.Object;
            if (l_obj == null) continue;
            if (l_obj.Transform != null)
            {
                // Includes inactive children, so parts hidden right now are covered too.
                foreach (Renderer l_renderer in l_obj.Transform.GetComponentsInChildren<Renderer>(true))
                    l_renderer.forceRenderingOff = !p_rendered;
            }
            else ShapeEntities.SetRendered(l_obj.Entity, p_rendered);
        }
    }

    /// <summary>
    /// Replaces every slot with a fresh Effect, dropping all type and object bindings, and clears
    /// templates, pending shapes, camera and nuke state and debris. AddXplode and SpawnEffectEx
    /// call it when slot 0 is null.
    /// </summary>
    public static void FirstEffects()
    {
        for (int l_i = 0; l_i < SlotCount; l_i++)
        {
            g_effects[l_i] = new Effect();
            ResetEffectSlot(l_i);
        }

        // Registration restarts at slot 0, so a new AddXplode pass refills the pool from the
        // front.
        g_nextEffectRecord = 0;
        s_templates.Clear();
        g_effectCameraActive = false;
        g_effectCameraEffect = -1;
        g_nukeTimeLeft = 0;
        s_pending.Clear();
        s_pendingOrder.Clear();
        Debris.ZeroChunx();
    }

    /// <summary>
    /// Frees a slot for reuse: only runtime fields are cleared, while Type, Object, Animation and
    /// Billboard stay bound.
    /// </summary>
    public static void ResetEffectSlot(int p_index)
    {
        Effect l_effect = g_effects[p_index];
        l_effect.Position = FixVec.Zero;
        l_effect.TimeLeft = 0;
        l_effect.Active = false;
        l_effect.HasCamera = false;
        l_effect.Owner = -1;
        l_effect.Follow = null;
    }

    /// <summary>
    /// Built templates keyed by effect type; the first shape registered for a type wins.
    /// </summary>
    private static readonly Dictionary<int, PendingShape> s_templates = new Dictionary<int, PendingShape>();
    /// <summary>
    /// Shapes waiting for BuildPendingShapes, keyed by node so that all slots of one node share a
    /// single measurement and prefab; s_pendingOrder keeps registration order for building.
    /// </summary>
    private static readonly Dictionary<Transform, PendingShape> s_pending = new Dictionary<Transform, PendingShape>();
    private static readonly List<PendingShape> s_pendingOrder = new List<PendingShape>();

    /// <summary>
    /// One node's measured bounds, its prefab once built and the slots that will each receive an
    /// instance of it.
    /// </summary>
    private sealed class PendingShape
    {
        public Transform Node;
        public Vector3 Center;
        public float Radius;
        public Entity Prefab;
        public ShapeBands[] Bands;
        public readonly List<int> Slots = new List<int>();
        public int Animation = -1;
    }

    /// <summary>
    /// Fixed radii per effect type used for damage and for the nuke cap under net rules; types
    /// without an entry (24 and 26 to 33) fall back to their shape's radius. LogTitaniumRadii
    /// prints measured radii in this same entry form.
    /// </summary>
    private static readonly Dictionary<int, float> TitaniumEffectRadius = new Dictionary<int, float>
    {
        { 0, 282.1365f }, { 1, 282.1365f }, { 2, 282.1365f }, { 3, 564.273f },
        { 4, 564.273f }, { 5, 141.06825f }, { 6, 1410.6825f }, { 7, 140.71425f },
        { 8, 141.06825f }, { 9, 141.06825f }, { 10, 707.1068f }, { 11, 47.92703f },
        { 12, 1410.6825f }, { 13, 1906.1377f }, { 14, 282.1365f }, { 15, 282.1365f },
        { 16, 282.1365f }, { 17, 2116.0237f }, { 18, 141.06825f }, { 19, 1410.6825f },
        { 20, 1410.6825f }, { 21, 1414.2136f }, { 22, 7071.068f }, { 23, 140.71425f },
        { 25, 258.0097f }, { 34, 564.273f }, { 35, 1410.6825f }
    };
    private static bool s_loggedRadii;

    /// <summary>
    /// Registers the next slot at load time: it records the type and, when a node is given, queues
    /// that node's shape so BuildPendingShapes can attach an instance later. Each call uses up one
    /// slot even when that slot is skipped, and calls after the 256th are ignored.
    /// </summary>
    public static void AddXplode(Transform p_node, WtbShape p_shape, Vector3 p_scale, Vector3 p_offset, int p_animation, int p_effectType)
    {
        if (g_effects[0] == null) FirstEffects();
        if (g_nextEffectRecord < 0 || g_nextEffectRecord >= SlotCount) return;

        // Unknown types fall back to type 3.
        if (p_effectType < 0 || p_effectType >= (TiFx ? 0x24 : 0x20)) p_effectType = 3;

        Effect l_effect = g_effects[g_nextEffectRecord];
        // A slot that already holds an object or waits on a pending shape is left alone.
        if(l_effect.Object == null && !Pending(g_nextEffectRecord))
        {
            if(p_node != null)
            {
                // The first slot of a node measures its shape; later slots share it.
                if(!s_pending.TryGetValue(p_node, out PendingShape l_shape))
                {
                    l_shape = new PendingShape{ Node = p_node };
                    // ShapeBounds returns the radius and writes the centre; both are later shared
                    // by every slot built from this node.
                    l_shape.Radius = SimShapeObject.ShapeBounds(p_shape, p_scale, p_offset, out l_shape.Center);
                    s_pending[p_node] = l_shape;
                    s_pendingOrder.Add(l_shape);
                }
                l_shape.Slots.Add(g_nextEffectRecord);

                // Animation resources use the first object's identity.
                if(l_shape.Animation == -1) l_shape.Animation = p_animation;

                // Every UseMesh under the node is flagged to clear its texels; one that has
                // already started logs a warning because it was built before the flag was set.
                foreach(UseMesh l_use in p_node.GetComponentsInChildren<UseMesh>(true))
                {
                    if(l_use.Started) Debug.LogWarning("[Effects] " + l_use.name + ": built before ClearAllTexels");
                    l_use.ClearAllTexels = true;
                }

                l_effect.Animation = p_animation;
                // Mode 2 is the mode SpawnEffectEx restarts animations with; only positive ids are
                // set here.
                if(p_animation > 0) AnimatedTextures.SetAnimMode(p_animation, 2);
            }

            // The type is recorded even without a node, so such a slot has a type but never gets
            // an object.
            l_effect.Type = p_effectType;
            l_effect.Active = false;
        }

        g_nextEffectRecord++;
    }

    /// <summary>
    /// Linear search over every pending shape's slot list; it returns false for every slot once
    /// BuildPendingShapes has cleared the pending lists.
    /// </summary>
    private static bool Pending(int p_slot)
    {
        foreach(PendingShape l_shape in s_pendingOrder)
            if(l_shape.Slots.Contains(p_slot)) return true;
        return false;
    }

    // Turns every pending node into one prefab and attaches each slot waiting on it.
    public static void BuildPendingShapes()
    {
        // Order matters within each shape: bands are baked and suppressed, the prefab is created
        // and Bands stored, and only then can Attach instantiate the prefab and register band
        // groups for each slot.
        foreach(PendingShape l_shape in s_pendingOrder)
        {
            if(l_shape.Node == null) continue;
            ShapeBands[] l_bands = l_shape.Node.GetComponentsInChildren<ShapeBands>();
            foreach(ShapeBands l_baked in l_bands)
            {
                if(!l_baked.EnsureBuilt()) Debug.LogWarning("[Effects] " + l_shape.Node.name + ": bands baked before their mesh");
                l_baked.Suppressed = true;
            }
            l_shape.Prefab = ShapeEntities.CreatePrefab(l_shape.Node);
            l_shape.Bands = l_bands;
            for (int i = 0; i < l_shape.Slots.Count; i++)
            {
                int l_record = l_shape.Slots[i];
                Attach(l_record, l_shape, g_effects[l_record].Type);
                // TryAdd keeps the first shape seen for a type, so later nodes of the same type
                // only serve their own slots.
                s_templates.TryAdd(g_effects[l_record].Type, l_shape);
            }

            // The effect shapes never collide.
            foreach(Collider l_collider in l_shape.Node.GetComponentsInChildren<Collider>())
                l_collider.enabled = false;
        }
        // Once cleared, Pending reports false for every slot and these nodes can no longer be
        // shared by later AddXplode calls.
        s_pending.Clear();
        s_pendingOrder.Clear();
        LogTitaniumRadii();
    }

    /// <summary>
    /// Gives one slot its own entity instance of the prefab, wrapped with the shared centre and
    /// radius, and registers each band group with BandRenderer together with that object.
    /// </summary>
    private static void Attach(int p_slot, PendingShape p_shape, int p_type)
    {
        Entity l_instance = ShapeEntities.Instantiate(p_shape.Prefab);
        SimShapeObject l_obj = new SimShapeObject(l_instance, p_shape.Center, p_shape.Radius);
        g_effects[p_slot].Object = l_obj;
        g_effects[p_slot].Billboard = BillboardOf(l_instance);
        foreach(ShapeBands l_bands in p_shape.Bands)
        {
            // Expresses each band transform relative to the node root: a band child placed 1 unit
            // above the node yields a translation of 1 in this matrix, wherever the node sits in
            // the world.
            Matrix4x4 l_local = p_shape.Node.worldToLocalMatrix * l_bands.transform.localToWorldMatrix;
            bool l_prj = IsLaserTargetImpact(p_type);
            BandRenderer.Add(new ObjectBands(l_obj, l_local, l_bands.Bands, l_bands.Template, l_bands.Prj, false, p_type, l_prj));
        }
    }

    // Binds the first untyped, objectless slot from the current record on to p_type,
    // attaching its type's template once that is built.
    private static int Claim(int p_type)
    {
        // Returns -1 when no slot from g_nextEffectRecord onward is both untyped and objectless;
        // SpawnEffectEx calls it under net rules.
        for(int l_i = g_nextEffectRecord; l_i < SlotCount; l_i++)
        {
            Effect l_effect = g_effects[l_i];
            if(l_effect.Type != -1 || l_effect.Object != null) continue;

            l_effect.Type = p_type;
            l_effect.Active = false;
            // Without a template, or with an Entity.Null prefab, the slot stays bound but has no
            // object; net rules still let SpawnEffectEx use such a slot.
            if(s_templates.TryGetValue(VisualType(p_type), out PendingShape l_shape) && l_shape.Prefab != Entity.Null)
            {
                Attach(l_i, l_shape, p_type);
                l_effect.Animation = l_shape.Animation;
            }
            return l_i;
        }
        return -1;
    }

    // A type without a template of its own borrows one: 32/33 use 26/27, 34/35 use 3.
    private static int VisualType(int p_type)
    {
        // A type's own template always wins over a borrowed one, so 34 maps to 3 only while no
        // template is registered for 34.
        if(s_templates.ContainsKey(p_type)) return p_type;
        switch(p_type)
        {
            case 32: return 26;
            case 33: return 27;
            case 34: return 3;
            case 35: return 3;
            default: return p_type;
        }
    }

    // Under net rules the fixed Titanium radii apply; otherwise the bound shape's radius.
    private static bool DamageRadius(Effect p_effect, out long p_radius)
    {
        // Example: under net rules type 3 resolves from 564.273 through Fixed.FromFloatL whatever
        // its shape measures, while type 24 has no entry and uses the object's radius.
        if(Combat.NetRules && TitaniumEffectRadius.TryGetValue(p_effect.Type, out float l_meters))
        {
            p_radius = Fixed.FromFloatL(l_meters);
            return true;
        }
        // With no object the radius is 0, and the false result makes UpdateEffects skip
        // fixed-radius damage for that slot.
        p_radius = p_effect.Object != null ? Fixed.FromFloatL(p_effect.Object.Radius) : 0;
        return p_effect.Object != null;
    }

    // Logs the measured template radii once, in the form TitaniumEffectRadius uses.
    private static void LogTitaniumRadii()
    {
        // Runs at most once per process, and only for native Titanium outside net rules and when
        // the current game is not MechWarriorGame.Mercenaries.
        if(s_loggedRadii || Combat.NetRules || !WeaponDef.NativeTitanium || MechWarriorGames.Current == MechWarriorGame.Mercenaries) return;
        if(s_templates.Count == 0) return;
        s_loggedRadii = true;
        List<int> l_types = new List<int>(s_templates.Keys);
        l_types.Sort();
        StringBuilder l_data = new StringBuilder("[TiBake] effect radii (" + GameFiles.Edition + "):");
        // Keys print as lowercase hex and radii in round-trip "R" format under the invariant
        // culture, e.g. " { 0x3, 564.273f },", matching the dictionary's entry syntax.
        foreach(int l_type in l_types) l_data.Append(" { 0x" + l_type.ToString("x") + ", " + s_templates[l_type].Radius.ToString("R", CultureInfo.InvariantCulture) + "f },");
        Debug.Log(l_data.ToString());
    }

    /// <summary>
    /// Picks the billboard mode from the name of the first CEL resource of each animated face: a
    /// name containing PPC returns 2 at once, any of the other listed fragments gives 1, and a
    /// shape with none of them gets 0.
    /// </summary>
    private static int BillboardOf(Entity p_instance)
    {
        EntityManager l_entityManager = ShapeEntities.Manager;
        DynamicBuffer<LinkedEntityGroup> l_linked = l_entityManager.GetBuffer<LinkedEntityGroup>(p_instance, false);
        int l_billboard = 0;
        for(int i = 0; i < l_linked.Length; i++)
        {
            Entity l_entity = l_linked[i].Value;
            if(!l_entityManager.HasComponent<FaceAnimation>(l_entity)) continue;
            int l_first = AnimatedTextures.FirstResource(l_entityManager.GetComponentData<FaceAnimation>(l_entity).Index);
            // Resource ids of 0 or below and missing names are skipped.
            string l_frame = l_first > 0 ? MWImporter.MWArchive.Instance.Prj.GetResourceName("CEL", l_first) : null;
            if(l_frame == null) continue;
            // Uppercased so that the substring tests ignore case.
            l_frame = l_frame.ToUpperInvariant();
            if(l_frame.Contains("PPC")) return 2;
            if(l_frame.Contains("FIR") || l_frame.Contains("EXP") || l_frame.Contains("FLAM") || l_frame.Contains("HPG") || l_frame.Contains("TRFG") || l_frame.Contains("EXB") || l_frame.Contains("EXC")) l_billboard = 1;
        }
        return l_billboard;
    }

    // On the satellite view billboards take a fixed tilt; otherwise they turn toward the eyepoint.
    public static void TurnBillboards()
    {
        // There is nothing to turn before the pool exists.
        if (g_effects[0] == null) return;
        bool l_detail = Cockpit.IsSatelliteView;
        Vector3 l_eye = Eyepoint;
        foreach (Effect l_effect in g_effects)
        {
            // Only shown, active effects with a billboard mode are turned.
            if (l_effect.Billboard == 0 || !l_effect.Active || l_effect.Object == null || !l_effect.Object.Shown) continue;
            if (l_detail)
            {
                l_effect.Object.SetRotation(Quaternion.Euler(-45f, 180f, 0f));
                continue;
            }
            Vector3 l_toEye = l_eye - l_effect.Object.Position;
            // Mode 1 turns about the vertical axis only, using the horizontal parts of the eye
            // direction; mode 2 points the shape fully at the eye and is skipped when the eye
            // coincides with the effect, since then no direction exists.
            if (l_effect.Billboard == 1)
                l_effect.Object.SetRotation(Quaternion.Euler(0f, TaskObject.Atan2(l_toEye.x, l_toEye.z), 0f));
            else if (l_toEye != Vector3.zero)
                l_effect.Object.SetRotation(Quaternion.LookRotation(l_toEye, Vector3.up));
        }
    }

    /// <summary>
    /// Spawns without a rotation; p_camera is the point used for the light and for camera ranking
    /// when the type has Camera set.
    /// </summary>
    public static void SpawnEffect(int p_owner, int p_type, FixVec p_at, FixVec p_camera, CollisionShape p_hit = null)
    {
        SpawnEffectEx(p_owner, p_type, p_at, p_camera, Vector3.zero, p_hit);
    }

    /// <summary>
    /// Only converts to fixed point with FixVec.FromFloat.
    /// </summary>
    public static void SpawnEffect(int p_owner, int p_type, Vector3 p_at, Vector3 p_camera, CollisionShape p_hit = null)
    {
        SpawnEffect(p_owner, p_type, FixVec.FromFloat(p_at), FixVec.FromFloat(p_camera), p_hit);
    }

    /// <summary>
    /// Owner -2, with the spawn point doubling as camera point; p_angles becomes the shape's Euler
    /// rotation.
    /// </summary>
    public static void SpawnRotatedEffect(int p_type, Vector3 p_angles, FixVec p_at)
    {
        SpawnEffectEx(-2, p_type, p_at, p_at, p_angles, null);
    }
    /// <summary>
    /// The position is zero because a slot of type 23 or above with an object takes the firing
    /// transform's world pose instead; if the spawn never reaches that step, the transform stays
    /// stored for a later spawn.
    /// </summary>
    public static void SpawnLaunchEffect(int p_type, Transform p_firingObj)
    {
        g_launchEffectFiringObj = p_firingObj;
        SpawnEffectEx(-2, p_type, FixVec.Zero, FixVec.Zero, Vector3.zero, null);
    }

    /// <summary>
    /// Raises g_explosionSound around SpawnEffect; the try/finally restores the caller's value even
    /// if spawning throws, and spawns nested inside, such as the add-on 267, also play as explosion
    /// sounds.
    /// </summary>
    public static void SpawnExplosion(int p_owner, int p_type, FixVec p_at, FixVec p_camera, CollisionShape p_hit = null)
    {
        // Explosions play their sound as explosion sounds.
        bool l_previous = g_explosionSound;
        g_explosionSound = true;
        try { SpawnEffect(p_owner, p_type, p_at, p_camera, p_hit); }
        finally { g_explosionSound = l_previous; }
    }

    public static void SpawnExplosion(int p_owner, int p_type, Vector3 p_at, Vector3 p_camera, CollisionShape p_hit = null)
    {
        SpawnExplosion(p_owner, p_type, FixVec.FromFloat(p_at), FixVec.FromFloat(p_camera), p_hit);
    }

    /// <summary>
    /// Decodes a spawn request and activates one slot. The low byte of p_type is the effect type
    /// and the high byte holds hit flags, which the switch uses to turn a base type into its
    /// ground, mech, thing or 0x2000 variant. The chosen type then needs an inactive slot bound to
    /// it, and crowded spots drop the spawn. Types 3, 4, 34 and 35 also spawn code 267 afterwards,
    /// and the sound comes last, read through LocalInfo.
    /// </summary>
    public static void SpawnEffectEx(int p_owner, int p_type, FixVec p_at, FixVec p_camera, Vector3 p_angles, CollisionShape p_hit = null)
    {
        if (g_effects[0] == null) FirstEffects();
        ImpactFx l_impactFx = g_impactFx;
        // Cleared before any early return, so an arc set for a rejected spawn is dropped rather
        // than carried to the next spawn.
        g_impactFx = null;  // one-shot
        bool l_forceRadio = false;
        bool l_addExplosion = false;
        int l_explosion = -1;

        if (p_type < 0) return;
        // Example: 0x2005 splits into flags 0x2000 and type 5, which the switch turns into 18
        // because neither the mech nor the ground bit is set.
        int l_flags = p_type & 0xFF00;
        p_type &= 0xFF;

        // Unknown types spawn nothing.
        if (p_type >= (TiFx ? 0x24 : 0x20)) return;

        // Bit 14 (0x4000) keeps the sound out of the own-view mix.
        if ((l_flags & 0x4000) != 0)
            l_forceRadio = true;

                // Where several bits are set the ground bit wins, except for type 5, where the
                // mech bit is checked first.
                switch (p_type)
                {
                    case 5:
                        if ((l_flags & c_impactMech) != 0)
                        {
                            // A mech hit on type 5 takes X and Z from p_camera, keeps its own Y
                            // and becomes type 8.
                            p_at.X = p_camera.X;
                            p_at.Z = p_camera.Z;
                            p_type = 8;
                            break;
                        }

                        if ((l_flags & c_impactGround) != 0)
                        {
                            p_type = 9;
                            break;
                        }

                        if ((l_flags & 0x2000) == 0)
                            break;

                        p_type = 18;
                        break;
                    case 4:
                        if ((l_flags & c_impactGround) != 0)
                        {
                            p_type = 12;
                        }
                        else if ((l_flags & 0x2000) != 0)
                        {
                            p_type = 17;
                        }
                        else if ((l_flags & c_impactThing) != 0)
                        {
                            p_type = 20;
                        }

                        // Code 267 is 0x100 + 11, so the add-on spawn decodes to type 11 with the
                        // 0x100 bit and scatters four debris pieces instead of using a slot.
                        l_addExplosion = true;
                        l_explosion = 267;
                        break;
                    // Types 0 to 2 become their 0x2000 variants 14 to 16, or type 9 on the ground;
                    // with neither bit they stay as they are.
                    case 0:
                        if ((l_flags & 0x2000) != 0)
                        {
                            p_type = 14;
                            break;
                        }

                        if ((l_flags & c_impactGround) == 0)
                            break;

                        p_type = 9;
                        break;
                    case 1:
                        if ((l_flags & 0x2000) != 0)
                        {
                            p_type = 15;
                            break;
                        }

                        if ((l_flags & c_impactGround) == 0)
                            break;

                        p_type = 9;
                        break;
                    case 2:
                        if ((l_flags & 0x2000) != 0)
                        {
                            p_type = 16;
                            break;
                        }

                        if ((l_flags & c_impactGround) == 0)
                            break;

                        p_type = 9;
                        break;
                    case 6:
                        if ((l_flags & c_impactGround) == 0)
                            break;

                        p_type = 21;
                        break;
                    // Types 34 and 35 get here only when TiFx is set, since the range check above
                    // rejects them otherwise; they take the same variants as type 3.
                    case 3:
                    case 34:
                    case 35:
                        if ((l_flags & c_impactGround) != 0)
                        {
                            p_type = 12;
                        }
                        else if ((l_flags & 0x2000) != 0)
                        {
                            p_type = 17;
                        }
                        else if ((l_flags & c_impactThing) != 0)
                        {
                            p_type = 19;
                        }

                        l_addExplosion = true;
                        l_explosion = 267;
                        break;
                    // Debris never takes a slot of its own: the piece count comes from the flags,
                    // with 0x1000 checked first, and the method returns before any sound.
                    case 11:
                        int l_pieces;
                        // 0x100 equals c_impactMech, so a mech hit throws 4 pieces, as a thing hit
                        // does; 8 is the default.
                        if((l_flags & 0x1000) != 0) l_pieces = 16;
                        else if((l_flags & 0x100) != 0) l_pieces = 4;
                        else if((l_flags & c_impactThing) != 0) l_pieces = 4;
                        else l_pieces = 8;
                        ScatterDebris(p_at, l_pieces);
                        return;
                }

        // Lifetime, camera and damage data come from Info, while the flash and the sound below
        // come from LocalInfo, which differs under net rules.
        EffectInfo info = Info[p_type];
        // Vector from the spawn point to the eye, taken before a followed hit may move p_at; it
        // places the sound and ranks camera effects.
        Vector3 l_eyePoint = Eyepoint - p_at.ToFloat();

                // Types that need neither an object nor the camera skip the slot search and only
                // get the add-on explosion and the sound.
                if (info.NeedsObject || info.Camera)
                {
                    int l_alive = 0;
                    int l_free = -1;
                    // Only slots already bound to p_type are looked at, either as live effects for
                    // the crowding limit or as the slot to use.
                    for (int i = 0; i < SlotCount; i++)
                    {
                        Effect l_effect = g_effects[i];
                        if (l_effect.Type != p_type) continue;
                        // Inactive slots are candidates instead: the first one with an object, or
                        // the first at all under net rules or when the type needs no object,
                        // becomes l_free.
                        if (l_effect.Active)
                        {
                            // A live effect counts toward the limit when within 32768000 fixed
                            // units of p_at; Titanium measures the exact Length, the other modes
                            // ApproxLength. Types 23 to 33 and flag-2 types never count in
                            // extended modes, and classic excludes 23 and above.
                            if ((Gbl || Mercs ? ((l_effect.Type < 23 || l_effect.Type > 33) && (info.Flags & 2) == 0 && (l_effect.Position - p_at).ApproxLength < 32768000L)
                                : !Titanium ? l_effect.Type < 23 && (l_effect.Position - p_at).ApproxLength < 32768000L
                                : !((l_effect.Type >= 23 && l_effect.Type <= 33) || (info.Flags & 2) != 0) && (l_effect.Position - p_at).Length < 32768000L))
                            {
                                l_alive++;
                                // The third nearby live effect rejects the spawn; at a
                                // g_lodQuality other than 1 outside deterministic lockstep, the
                                // first one already does.
                                if ((g_lodQuality != 1 && !Lockstep.Deterministic) || l_alive > 2) return;
                            }
                        }
                        else if (l_free < 0 && (!info.NeedsObject || l_effect.Object != null || Combat.NetRules))
                            l_free = i;
                    }

                    // Net rules claim a fresh slot when none is free.
                    if (l_free < 0 && Combat.NetRules) l_free = Claim(p_type);
                    // Without a free or claimed slot the method returns, so neither the add-on
                    // explosion nor the sound follows.
                    if (l_free < 0) return;

                    Effect l_slot = g_effects[l_free];
                    l_slot.Active = true;
                    l_slot.Position = p_at;
                    // TimeLeft starts one SimClock.Delta above Duration, e.g. 271 + Delta for type
                    // 0 in the classic table, and UpdateEffects subtracts Delta on each call.
                    l_slot.TimeLeft = info.Duration + SimClock.Delta;
                    l_slot.Owner = p_owner;
                    // Follow is cleared because the slot is reused from an earlier spawn.
                    l_slot.Follow = null;

                    if (l_slot.Object != null)
                    {
                        if ((info.Flags & 1) != 0)
                        {
                            // Only a shape whose Kind has the mech bit and not the ground bit is
                            // followed, and the effect moves onto its FxCenter at once.
                            if (p_hit != null && (p_hit.Kind & c_impactGround) == 0 && (p_hit.Kind & c_impactMech) != 0)
                            {
                                // A mech hit's burn-in follows the struck shape, so it
                                // keeps moving with the mech it hit for its whole life.
                                l_slot.Follow = p_hit;
                                p_at = p_hit.FxCenter;
                                l_slot.Position = p_at;
                            }
                            else
                            {
                                // Any other hit of a flag-1 type lives a fixed short span instead
                                // of its Duration, 0xb6 under Gbl and 0xb5 otherwise; Titanium
                                // type 10 drops from 905 to 181 + Delta.
                                l_slot.TimeLeft = SimClock.Delta + (Gbl ? 0xb6 : 0xb5);
                            }
                        }

                        // Types 23 and above take the firing object's world pose and use up the
                        // stored transform; the rest take p_angles and p_at.
                        if (p_type >= 23 && g_launchEffectFiringObj != null)
                        {
                            PlaceAtFiringObj(g_launchEffectFiringObj, l_slot.Object);
                            g_launchEffectFiringObj = null;
                        }
                        else
                        {
                            l_slot.Object.SetRotation(Quaternion.Euler(p_angles));
                            l_slot.Object.SetPosition(p_at.ToFloat());
                        }
                        l_slot.Object.Show(true);
                        // The emission boost comes per type from EffectHdr; the animation then
                        // restarts at frame 0 in mode 2.
                        ShapeEntities.SetEmissionBoost(l_slot.Object.Entity, EffectHdr.BoostFor(l_slot.Type));

                        if (l_slot.Animation != -1)
                        {
                            AnimatedTextures.SetAnimFrame(l_slot.Animation, 0);
                            AnimatedTextures.SetAnimMode(l_slot.Animation, 2);
                        }
                    }

                    // An impact arc rides the hit point and may hide the effect's own shape.
                    if (l_impactFx != null)
                    {
                        if (l_impactFx.ReplaceShape && l_slot.Object != null) l_slot.Object.Show(false);
                        ImpactArcs.Add(l_impactFx, p_at.ToFloat(), p_hit);
                    }

                    // An impact arc suppresses the type's light; otherwise FxLights.ForEffect
                    // decides whether the type has one.
                    FxLight l_fxLight = l_impactFx != null ? null : FxLights.ForEffect(p_type);
                    if (l_fxLight != null)
                    {
                        // Camera types are lit at p_camera, others at the shape's position or at
                        // the spawn point; the light lasts Duration and uses s_lightKelvin.
                        Vector3 l_lightPosition = info.Camera ? p_camera.ToFloat() : l_slot.Object != null ? l_slot.Object.Position : p_at.ToFloat();
                        ExplosionLights.Add(l_fxLight, l_lightPosition, l_slot.Object != null ? l_slot.Object.Radius : 0f, info.Duration, s_lightKelvin);
                    }

                    if (info.Camera && g_effectCameraEnabled)
                    {
                        bool l_targetEffect = true;
                        // One effect holds the camera at a time: a new one takes it only when
                        // closer to the eye in the horizontal plane than the current camera point,
                        // so a current point 30 away loses to an effect 20 away, while equal
                        // distances keep the old holder.
                        if (g_effectCameraActive)
                        {
                            Vector3 l_worldLight = g_effectCameraLight - Eyepoint;
                            if (l_worldLight.x * l_worldLight.x + l_worldLight.z * l_worldLight.z <= l_eyePoint.x * l_eyePoint.x + l_eyePoint.z * l_eyePoint.z)
                                l_targetEffect = false;
                        }

                        if (l_targetEffect)
                        {
                            g_effectCameraActive = true;
                            g_effectCameraEffect = l_free;
                            g_effectCameraLight = p_camera.ToFloat();
                            l_slot.HasCamera = true;

                            // The flash palette comes from LocalInfo, so under net rules the
                            // native table chooses it while the duration still comes from Info.
                            int l_flashPalette = LocalInfo(p_type).Flash;
                            if (l_flashPalette > -1)
                                ScreenFlash.StartPaletteFlash(l_flashPalette, info.Duration, 1);
                        }
                    }
                }

                // The add-on spawn reuses owner, position and camera point; p_at may already be
                // the followed shape's centre here.
                if (l_addExplosion)
                    SpawnEffect(p_owner, l_explosion, p_at, p_camera);

                EffectInfo l_fx = LocalInfo(p_type);
                // Sound values 0 and -1 both mean silence.
                if (l_fx.Sound > 0)
                {
                    // Example: type 9 has chance 10, so it sounds only when the roll is below 10.
                    if (l_fx.SoundChance == -1 || SimRandom.Cosmetic.RandomIntBelow(100) < l_fx.SoundChance)
                    {
                        // The 0x4000 flag forces the non-own-view mix even in cockpit view.
                        bool l_ownView = CockpitCamera.InCockpitView && !l_forceRadio;
                        EffectSound.PlaySoundAt(l_eyePoint, l_fx.SoundId, l_ownView, g_explosionSound);
                    }
                }
    }
    /// <summary>
    /// Copies the firing transform's world rotation and translation from SimNodes onto the effect
    /// shape.
    /// </summary>
    private static void PlaceAtFiringObj(Transform p_firingObj, SimShapeObject p_obj)
    {
        SimPose l_world = SimNodes.World(p_firingObj);
        p_obj.SetRotation(l_world.ToQuaternion());
        p_obj.SetPosition(l_world.Translation.ToFloat());
    }

    // Throws up to p_count idle debris effects (0: all of them) off p_at.
    public static void ScatterDebris(FixVec p_at, int p_count)
    {
        // Slots are visited from the front; one that Debris rejects with -1 is skipped without
        // counting, so fewer than p_count pieces may be thrown.
        int l_placed = 0;
        if (p_count == 0) p_count = SlotCount;
        for (int l_i = 0; l_i < SlotCount && l_placed < p_count; l_i++)
        {
            Effect l_effect = g_effects[l_i];
            // Only idle type-11 slots with an object serve as pieces.
            if (l_effect.Active || l_effect.Type != 0xB || l_effect.Object == null) continue;
            SimShapeObject l_shape = l_effect.Object;
            int l_chunk = Debris.AddDebrisPiece(l_shape, 1, p_at);
            if (l_chunk == -1) continue;
            l_effect.Active = true;
            // The lifetime is the plain Duration, without the extra Delta a normal spawn adds,
            // e.g. 1810 in the classic table.
            l_effect.TimeLeft = Info[0xB].Duration;
            Debris.ThrowDebrisPiece(l_chunk);
            l_shape.Show(true);
            l_placed++;
        }
    }

    /// <summary>
    /// Advances all effects by one step: the nuke first, then fire heat when heat tracking is on,
    /// then area damage and countdown per slot, and finally animated-face visibility. Expired slots
    /// are hidden and reset but keep their binding.
    /// </summary>
    public static void UpdateEffects()
    {
        if (g_effects[0] == null) return;

        UpdateNuke();
        bool l_heatTracking = Combat.Difficulty.HeatTracking;
        if (l_heatTracking)
            HeatMechsNearFires();

                for (int i = 0; i < SlotCount; i++)
                {
                    Effect l_effect = g_effects[i];
                    if (l_effect.Active)
                    {
                        // Read by the slot's current type, which the spawn path kept within the
                        // table's range.
                        EffectInfo l_info = Info[l_effect.Type];

                        if (TiFx)
                        {
                            // Flag-1 effects that follow a mech move with it before damage is
                            // applied at the new position.
                            if ((l_info.Flags & 1) != 0 && l_effect.Follow != null)
                            {
                                l_effect.Position = l_effect.Follow.FxCenter;
                                l_effect.Object?.SetPosition(l_effect.Position.ToFloat());
                            }

                            // Tracking types damage even without a bound radius because their
                            // radius grows with age; Mercs tracks only 35, the other extended
                            // modes 22 and 35. Splash types hit mechs even when the difficulty has
                            // splash damage off.
                            bool l_tracking = Mercs ? l_effect.Type == 35 : (l_effect.Type == 22 || l_effect.Type == 35);
                            bool l_splash = l_tracking || (Mercs && l_effect.Type == 22);
                            bool l_hasRadius = DamageRadius(l_effect, out long l_mcdRadius);
                            bool l_damaging = l_info.Damages && (l_tracking || l_hasRadius);
                            if (l_damaging)
                            {
                                // Example: Titanium type 22 (Duration 1810) at TimeLeft 1710 has
                                // radius 100 * 0x1C0000 = 183500800; type 35 grows by 0x180000 per
                                // unit of age instead.
                                long l_damageRadius;
                                // Growing blasts widen with their age; the rest use their fixed radius.
                                if (l_effect.Type == 22 && !Mercs) l_damageRadius = (l_info.Duration - l_effect.TimeLeft) * 0x1C0000L;
                                else if (l_effect.Type == 35) l_damageRadius = (l_info.Duration - l_effect.TimeLeft) * 0x180000L;
                                else l_damageRadius = l_mcdRadius;

                                    // Gbl passes the type's heat rate, Mercs passes 0 heat, and
                                    // Titanium uses its own routine without heat.
                                    if (Combat.Difficulty.SplashDamage || l_splash)
                                    {
                                        if (Gbl) MechPilot.DamageMechsInRadiusGbl(l_effect.Owner, l_effect.Position, l_damageRadius, l_info.DamageRateFx, l_info.HeatRateFx);
                                        else if (Mercs) MechPilot.DamageMechsInRadiusGbl(l_effect.Owner, l_effect.Position, l_damageRadius, l_info.DamageRateFx, 0);
                                        else MechPilot.DamageMechsInRadiusTitanium(l_effect.Owner, l_effect.Position, l_damageRadius, l_info.DamageRateFx);
                                    }

                                    // Things, the ball and debris chunks take damage whatever the
                                    // splash setting.
                                    Combat.World?.DamageThingsInRadius(l_effect.Owner, l_effect.Position, l_damageRadius, l_info.DamageRateFx);
                                    SoccerMatch.SplashBall(l_effect.Position, l_damageRadius, l_info.DamageRateFx);
                                Debris.DamageChunksInRadius(l_effect.Position, l_damageRadius, l_info.DamageRateFx);
                            }
                        }
                        else
                        {
                            // The classic path applies a fixed rate of 256 and needs a radius from
                            // DamageRadius.
                            if (l_info.Damages && DamageRadius(l_effect, out long l_radius))
                            {
                                if (Combat.Difficulty.SplashDamage)
                                    MechPilot.DamageMechsInRadius(l_effect.Owner, l_effect.Position, l_radius, 256);

                                Combat.World?.DamageThingsInRadius(l_effect.Owner, l_effect.Position, l_radius, 256);
                                SoccerMatch.SplashBall(l_effect.Position, l_radius, 256);
                                Debris.DamageChunksInRadius(l_effect.Position, l_radius, 256L);
                            }
                        }

                        l_effect.TimeLeft -= SimClock.Delta;
                        if (l_effect.TimeLeft <= 0)
                        {
                            if (l_effect.HasCamera)
                            {
                                    // While a palette fade is still running the camera holder
                                    // stays active past zero and its cleanup is put off until the
                                    // fade reports no steps.
                                    if (ScreenFlash.GetPaletteFadeSteps() != 0) continue;
                                    l_effect.HasCamera = false;
                                    g_effectCameraActive = false;
                                    g_effectCameraEffect = -1;
                            }

                            // Expired slots hide their shape and stop and rewind their animation,
                            // then return to the pool with their binding intact.
                            l_effect.Object?.Show(false);
                            if (l_effect.Animation > 0)
                            {
                                AnimatedTextures.SetAnimMode(l_effect.Animation, 0);
                                AnimatedTextures.SetAnimFrame(l_effect.Animation, 0);
                            }
                            ResetEffectSlot(i);
                        }
                    }
                }

        // Runs on every update, so faces follow their animation's drawn state even when no slot
        // changed.
        ShowAnimatedFaces();
    }

    // Hides the animated faces of live effects whose animation draws no frame, and shows them again once it does.
    private static void ShowAnimatedFaces()
    {
        // Does nothing until the entity world is ready; null or destroyed roots are skipped.
        if (!ShapeEntities.Ready) return;
        EntityManager l_entityManager = ShapeEntities.Manager;
        foreach (Effect l_effect in g_effects)
        {
            if (!l_effect.Active || l_effect.Object == null) continue;
            Entity l_root = l_effect.Object.Entity;
            if (l_root == Entity.Null || !l_entityManager.Exists(l_root)) continue;
            DynamicBuffer<LinkedEntityGroup> l_linked = l_entityManager.GetBuffer<LinkedEntityGroup>(l_root, false);
            for (int i = 0; i < l_linked.Length; i++)
            {
                Entity l_entity = l_linked[i].Value;
                if (!l_entityManager.HasComponent<FaceAnimation>(l_entity)) continue;
                bool l_drawn = AnimatedTextures.IsDrawn(l_entityManager.GetComponentData<FaceAnimation>(l_entity).Index);
                bool l_hidden = l_entityManager.HasComponent<DisableRendering>(l_entity);
                // A marker is added or removed only when the drawn state and the current marker
                // disagree, so steady faces cause no structural change.
                if (l_drawn && l_hidden) l_entityManager.RemoveComponent<DisableRendering>(l_entity);
                else if (!l_drawn && !l_hidden) l_entityManager.AddComponent<DisableRendering>(l_entity);
                // Structural changes invalidate the buffer, so fetch it again.
                l_linked = l_entityManager.GetBuffer<LinkedEntityGroup>(l_root, false);
            }
        }
    }

    /// <summary>
    /// On the first state step it spawns code 0xD as an explosion, lit with the given colour
    /// temperature; on later steps it rolls to emit, jitters the point in X and Z and spawns type 3
    /// or code 267.
    /// </summary>
    public static void EmitWreckSmoke(int p_killer, Vector3Int p_units, int p_stateTime, float p_kelvin = 0f)
    {
        FixVec l_smokeFx = FixVec.FromUnits(p_units);

        if(p_stateTime == 0)
        {
            s_lightKelvin = p_kelvin;
            SpawnExplosion(p_killer, 0xD, l_smokeFx, l_smokeFx);
            s_lightKelvin = 0f;
            return;
        }

        // Continues only when the roll is 20 or less, so most later steps emit nothing.
        if(SimRandom.RandomIntBelow(100) > 20) return;

        // The value is cast to long and shifted left 15 bits, so a value of 1 moves the point by
        // 32768 fixed units.
        l_smokeFx.X += (long)SimRandom.RandomNormal() << 15;
        l_smokeFx.Z += (long)SimRandom.RandomNormal() << 15;
        // Rolls below 60 spawn type 3; the rest spawn 267, which decodes to type 11 with the 0x100
        // bit and throws four debris pieces.
        if(SimRandom.RandomIntBelow(100) < 60)
            SpawnEffect(p_killer, 3, l_smokeFx, l_smokeFx);
        else SpawnEffect(p_killer, 267, l_smokeFx, l_smokeFx);
    }

    /// <summary>
    /// Starts the nuke: its damage lasts twice type 22's Duration and its radius grows from zero in
    /// UpdateNuke up to a cap, while a type 22 explosion with owner -2 and a palette fade mark it
    /// on screen.
    /// </summary>
    public static void StartNuke(Vector3Int p_at)
    {
        // Example: the Titanium table gives 1810 * 2 = 3620 and the classic one 5430 * 2 = 10860.
        int l_duration = Info[22].Duration * 2;
        // Default cap, kept when neither the net-rules radius nor a bound type 22 shape replaces
        // it.
        g_nukeMaxRadius = 26214400000L;
        // Under net rules the cap is 707.1068 * 100 converted by Fixed.FromFloatL; otherwise the
        // highest-numbered type 22 slot with an object sets it.
        if (Combat.NetRules && TitaniumEffectRadius.TryGetValue(22, out float l_meters)) g_nukeMaxRadius = Fixed.FromFloatL(l_meters * 100f);
        else
        {
            // Otherwise the radius of the last nuke effect's own shape.
            for (int l_i = SlotCount - 1; l_i >= 0; l_i--)
            {
                Effect l_effect = g_effects[l_i];
                if (l_effect.Type != 22 || l_effect.Object == null) continue;
                g_nukeMaxRadius = Fixed.FromFloatL(l_effect.Object.Radius * 100f);
                break;
            }
        }
        g_nukePosition = FixVec.FromUnits(p_at);
        g_nukeTimeLeft = l_duration;
        g_nukeRadius = 0L;
        ScreenFlash.StartPaletteFade(18, l_duration, 2);
        SpawnExplosion(-2, 22, g_nukePosition, g_nukePosition);
    }

    private static void UpdateNuke()
    {
        if (g_nukeTimeLeft <= 0) return;
        // Multiplication binds before the shift, so each call adds (Delta * 200) << 16, e.g.
        // 13107200 for a Delta of 1, until the cap is reached.
        g_nukeRadius += SimClock.Delta * 200L << 16;
        if (g_nukeRadius > g_nukeMaxRadius) g_nukeRadius = g_nukeMaxRadius;
        // Each mode has its own owner and rate: Mercs and Titanium pass -2, Gbl and classic -1,
        // and only Titanium uses 1 << 28 with its own routine.
        if (Mercs)
        {
            MechPilot.DamageMechsInRadiusGbl(-2, g_nukePosition, g_nukeRadius, 4096, 0);
            Combat.World?.DamageThingsInRadius(-2, g_nukePosition, g_nukeRadius, 4096);
            Debris.DamageChunksInRadius(g_nukePosition, g_nukeRadius, 4096L);
        }
        else if (Titanium)
        {
            MechPilot.DamageMechsInRadiusTitanium(-2, g_nukePosition, g_nukeRadius, 1 << 28);
            Combat.World?.DamageThingsInRadius(-2, g_nukePosition, g_nukeRadius, 1 << 28);
            Debris.DamageChunksInRadius(g_nukePosition, g_nukeRadius, 1L << 28);
        }
        else if (Gbl)
        {
            MechPilot.DamageMechsInRadiusGbl(-1, g_nukePosition, g_nukeRadius, 4096, 0);
            Combat.World?.DamageThingsInRadius(-1, g_nukePosition, g_nukeRadius, 4096);
            Debris.DamageChunksInRadius(g_nukePosition, g_nukeRadius, 4096L);
        }
        else
        {
            MechPilot.DamageMechsInRadius(-1, g_nukePosition, g_nukeRadius, 4096);
            Combat.World?.DamageThingsInRadius(-1, g_nukePosition, g_nukeRadius, 4096);
            Debris.DamageChunksInRadius(g_nukePosition, g_nukeRadius, 4096L);
        }
        // The nuke stops at zero time left; the radius keeps its last value until StartNuke resets
        // it.
        g_nukeTimeLeft -= SimClock.Delta;
    }

    // Burning shapes heat the mechs within twice their radius, the more the closer they stand.
    private static void HeatMechsNearFires()
    {
        foreach (CollisionShape l_shape in ShapeCollision.AllShapes)
        {
            // Only shapes of KindType 16 whose mesh is active in the hierarchy give heat.
            if (l_shape.KindType != 16) continue;
            if (l_shape.Mesh == null || !l_shape.Mesh.gameObject.activeInHierarchy) continue;
            long l_heatRadius = l_shape.FxRadius * 2;
            FixVec l_source = l_shape.FxCenter;
            foreach (MechPilot l_mech in Combat.Mechs)
            {
                // Mechs with bit 2 or 4 set in PlayerFlags gain no heat.
                if (l_mech == null || (l_mech.PlayerFlags & (2 | 4)) != 0) continue;
                // Reach is the mech radius in fixed point (shifted left 16) plus the heat radius.
                long l_sum = ((long)l_mech.Radius << 16) + l_heatRadius;
                long l_distance = (FixVec.FromUnits(l_mech.ObjectPosition) - l_source).ApproxLength;
                if(l_distance < l_sum)
                {
                    // Heat falls linearly from the full heat radius at zero distance to nothing at
                    // l_sum, then is scaled down; e.g. heat radius 100 units, mech radius 28 and
                    // distance 64 units give 100 - 50 = 50 units, shifted right 3 to 6, times
                    // Delta.
                    int l_raw = (int)((l_heatRadius - l_heatRadius * l_distance / l_sum) / 65536L) >> 3;
                    l_mech.DeltaHeat += l_raw * SimClock.Delta;
                }
            }
        }
    }

    // The main camera's position under the shape root, in centimetres.
    private static Vector3 Eyepoint
    {
        get
        {
            // Without a main camera the eye is the origin; without a shape root the camera's world
            // position is used.
            Camera l_camera = Camera.main;
            if(l_camera == null) return Vector3.zero;
            Transform l_root = SimShapeObject.Root;
            return (l_root != null ? l_root.InverseTransformPoint(l_camera.transform.position) : l_camera.transform.position) * 100f;
        }
    }

    public static float ApproximateVectorLength(Vector3 p_v)
    {
        // Sorts so that l_x holds the largest magnitude, then returns it plus a quarter of the
        // other two; (3, 4, 0) gives 4 + 3/4 = 4.75 against an exact 5.
        float l_x = Mathf.Abs(p_v.x), l_y = Mathf.Abs(p_v.y), l_z = Mathf.Abs(p_v.z), l_t;
        if(l_x < l_y) { l_t = l_x; l_x = l_y; l_y = l_t; }
        if(l_x < l_z) { l_t = l_x; l_x = l_z; l_z = l_t; }
        return (l_x * 4f + l_y + l_z) / 4f;
    }
}
