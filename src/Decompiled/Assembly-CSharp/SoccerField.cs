using System;
using System.IO;
using UnityEngine;

/// <summary>
/// A soccer map's field: the ball's physics, the walls, the spawn point and the goals. Positions and lengths are
/// in centimetres in the arena's local space, speeds per second. Each map that is a soccer field has its data
/// file, SoccerFields/{code}.json in the streaming assets; a map without one is no soccer map.
/// </summary>
[Serializable]
public sealed class SoccerField
{
    public const int MinMinutes = 1;
    public const int MaxMinutes = 30;
    public const int DefaultMinutes = 10;

    /// <summary>One goal: a line across the field at <see cref="line"/> on X (OnX) or on Z, its mouth
    /// <see cref="width"/> wide about <see cref="center"/> and <see cref="Crossbar"/> high. A ball through it scores
    /// for the team that does not defend it.</summary>
    [Serializable]
    public sealed class Goal
    {
        public float line;
        public bool OnX;
        public float center;
        public float width = 2400f;
        public float Crossbar = 1000f;
        public int defendingTeam;
    }

    /// <summary>The ball's radius; 0 takes the ball shape's size.</summary>
    public float radius;
    public float gravity = 981f;
    public float drag = 0.1f;
    public float friction = 0.8f;
    public float restitution = 0.6f;
    public float ceiling = 100000f;
    public float wallMinX = -100000f, wallMaxX = 100000f;
    public float wallMinZ = -100000f, wallMaxZ = 100000f;
    public float spawnX, spawnZ, spawnHeight;
    public float mass = 1f;
    public float mechPush = 1f;
    public float weaponPush = 100f;
    public float splashPush = 100f;
    public float minHitPush = 200f;
    public Goal[] goals = new Goal[0];

    /// <summary>Where map <paramref name="p_code"/>'s field data is kept.</summary>
    public static string PathOf(string p_code)
    {
        return Path.Combine(Application.streamingAssetsPath, "SoccerFields", (p_code ?? "").ToUpperInvariant() + ".json");
    }

    /// <summary>Whether map <paramref name="p_code"/> is a soccer field: it has its data file.</summary>
    public static bool IsSoccerMap(string p_code)
    {
        return !string.IsNullOrEmpty(p_code) && File.Exists(PathOf(p_code));
    }

    /// <summary>Map <paramref name="p_code"/>'s field; a default field when it has none or it cannot be read.</summary>
    public static SoccerField Load(string p_code)
    {
        SoccerField field = new SoccerField();
        string path = PathOf(p_code);
        if (!File.Exists(path))
            return field;
        try
        {
            JsonUtility.FromJsonOverwrite(File.ReadAllText(path), field);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            Debug.LogWarning("SoccerField: could not read " + path + ": " + e.Message);
        }
        return field;
    }

    /// <summary>Writes this field as map <paramref name="p_code"/>'s data file.</summary>
    public void Save(string p_code)
    {
        string path = PathOf(p_code);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonUtility.ToJson(this, true));
    }

    /// <summary>A match length in minutes the lobby allows: out of range is the default.</summary>
    public static int CheckMinutes(int p_minutes)
    {
        return p_minutes < MinMinutes || p_minutes > MaxMinutes ? DefaultMinutes : p_minutes;
    }
}
