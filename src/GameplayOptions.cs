using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The game's switches the shell and the simulation read, set in the Gameplay dialog and saved to
/// <c>gameplay.json</c> beside graphics.json.
/// </summary>
public static class GameplayOptions
{
    /// <summary>The Moon Bunny edition's rules: the mech lab offers the SLDF field damper.</summary>
    public static bool MoonBunnyEdition;

    /// <summary>The local pilot's weapons start grouped by family when none is grouped.</summary>
    public static bool AutoWeaponGroups;

    /// <summary>Shots test their hits through the physics scene instead of the shapes' own segment test.</summary>
    public static bool UnityPhysicsHitDetection;

    /// <summary>The Moon Bunny rules in force this mission: the match's in a network match, else the edition's.</summary>
    public static bool MoonBunnyActive => NetMatch.Active ? NetMatch.Lobby != null && NetMatch.Lobby.MoonBunny : MoonBunnyEdition;

    /// <summary>Whether any switch departs from the original game's play.</summary>
    public static bool NonStandard => NonStandardOptions().Count > 0;

    /// <summary>The switches on that depart from the original game's play, by name.</summary>
    public static List<string> NonStandardOptions()
    {
        List<string> options = new List<string>();
        if (AutoWeaponGroups) options.Add("auto weapon groups");
        if (UnityPhysicsHitDetection) options.Add("physics hit detection");
        return options;
    }

    /// <summary>Every lockstep session is recorded and, when it ends, replayed twice to check that it comes out the same.</summary>
    public static bool VerifyDeterminism;

    /// <summary>Every lockstep session is kept as a movie under GameRecordings.</summary>
    public static bool RecordMovies;

    /// <summary>The switches as gameplay.json holds them.</summary>
    [Serializable]
    private sealed class Settings
    {
        public bool moonBunnyEdition;
        public bool autoWeaponGroups;
        public bool unityPhysicsHitDetection;
        public bool verifyDeterminism;
        public bool recordMovies;
    }

    public static string FilePath => GameFiles.SimFile("gameplay.json");

    /// <summary>Takes the switches from the file, where there is one: at the start, and again once the shell has
    /// chosen the game whose folder holds it.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            Settings settings = JsonUtility.FromJson<Settings>(File.ReadAllText(FilePath));
            MoonBunnyEdition = settings.moonBunnyEdition;
            AutoWeaponGroups = settings.autoWeaponGroups;
            UnityPhysicsHitDetection = settings.unityPhysicsHitDetection;
            VerifyDeterminism = settings.verifyDeterminism;
            RecordMovies = settings.recordMovies;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            Debug.LogWarning("GameplayOptions: " + FilePath + " could not be read: " + e.Message);
        }
    }

    /// <summary>Writes the switches to the file.</summary>
    public static void Save()
    {
        Settings settings = new Settings
        {
            moonBunnyEdition = MoonBunnyEdition,
            autoWeaponGroups = AutoWeaponGroups,
            unityPhysicsHitDetection = UnityPhysicsHitDetection,
            verifyDeterminism = VerifyDeterminism,
            recordMovies = RecordMovies,
        };
        try
        {
            File.WriteAllText(FilePath, JsonUtility.ToJson(settings, true));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("GameplayOptions: " + FilePath + " could not be written: " + e.Message);
        }
    }
}
