using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using MWImporter;
using UnityEngine;

/// <summary>
/// Builds a mission's world from its BWD tree: the scenario's *SCN1 BWD and everything it includes
/// (from the PRJ, or loose: the star files, userstar.bwd, generated missions). STAR records make the
/// stars, GPS records their mechs, NAVP the nav points, BLKX/BLK/OBJ the statics, GT the game things,
/// MTBL each star's mission and objectives, MUSI the music; each mech's chassis BWD gives its parts.
/// </summary>
public static class WorldBuilder
{
    /// <summary>
    /// The simulation's command line: the mission first, then -of= and -oe= the player's and the other
    /// stars' formation files, and -b= the mission's barrier (its loading screen), with the button
    /// after a comma.
    /// </summary>
    public static void ParseCommandLine(string p_cmdLine, out string p_mission, out string p_playerFormation,
        out string p_otherFormation, out string p_barrier, out string p_button)
    {
        p_mission = p_playerFormation = p_otherFormation = p_barrier = p_button = null;
        foreach (string token in (p_cmdLine ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (token[0] != '-' && token[0] != '/')
            {
                p_mission ??= token;
                continue;
            }
            int equals = token.IndexOf('=');
            if (equals < 0)
            {
                continue;
            }
            string key = token.Substring(1, equals - 1).ToLowerInvariant();
            string value = token.Substring(equals + 1);
            switch (key)
            {
                case "of": p_playerFormation = value; break;
                case "oe": p_otherFormation = value; break;
                case "b":
                    int comma = value.IndexOf(',');
                    p_barrier = comma < 0 ? value : value.Substring(0, comma);
                    p_button = comma < 0 ? null : value.Substring(comma + 1);
                    break;
            }
        }
    }

    /// <summary>The formation a formation file names, as an index of the star builder's options; 0 when unknown.</summary>
    public static int FormationOf(string p_file)
    {
        if (string.IsNullOrEmpty(p_file))
        {
            return 0;
        }
        string name = System.IO.Path.GetFileNameWithoutExtension(p_file);
        for (int i = 0; i < StarState.FormationOptions.Length; i++)
        {
            if (string.Equals(StarState.FormationOptions[i].File, name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>The BWD resources of a mission's tree in the PRJ, root first; a mission loose in the folders joins
    /// the PRJ as a loose resource; empty when neither has it.</summary>
    public static List<int> Tree(PrjFile p_prj, string p_mission, MechWarriorGame p_game)
    {
        int root = p_prj != null ? PrjCache.FindResourceIdByName(p_prj, 14, Stem(p_mission)) : -1;
        byte[] loose = root < 0 && p_prj != null ? SceneModel.ReadLooseBwd(Stem(p_mission), AssetSource.Of(p_prj)) : null;
        if (loose != null)
        {
            root = p_prj.AddLooseResource("BWD", WithExtension(Stem(p_mission)), loose);
        }
        return root < 0 ? new List<int>() : BwdStream.Includes(p_prj, root);
    }

    /// <summary>A BWD name as the archive lists it: with its extension.</summary>
    internal static string WithExtension(string p_name)
    {
        return p_name.IndexOf('.') < 0 ? p_name + ".BWD" : p_name;
    }

    private static string Stem(string p_name)
    {
        int dot = p_name.IndexOf('.');
        return (dot >= 0 ? p_name.Substring(0, dot) : p_name).ToUpperInvariant();
    }

    /// <summary>Military time (hhmm) in seconds of the day.</summary>
    public static int ClockSeconds(int p_time)
    {
        int hours = Mathf.Clamp(p_time / 100, 0, 23);
        int minutes = Mathf.Clamp(p_time % 100, 0, 59);
        return hours * 3600 + minutes * 60;
    }

    /// <summary>The phase of a military time: 0 dawn (5-8), 1 day (8-17), 2 dusk (17-20), 3 night.</summary>
    public static int PhaseOf(int p_time)
    {
        if (p_time < 0)
        {
            return -1;
        }
        int hour = ClockSeconds(p_time) / 3600;
        if (hour >= 5 && hour < 8) return 0;
        if (hour >= 8 && hour < 17) return 1;
        if (hour >= 17 && hour < 20) return 2;
        return 3;
    }

    /// <summary>Builds the whole world at once.</summary>
    public static SceneModel Build(string p_mission, int p_phase, SceneLoad p_textures, WorldEnvironment p_environment)
    {
        SceneModel world = null;
        LoadSteps.Drain(BuildSteps(p_mission, p_phase, p_textures, p_environment, p_world => world = p_world,
            null, null, null));
        return world;
    }

    /// <summary>
    /// The world's build as steps for <see cref="LoadSteps"/>: the mission's records, the players'
    /// mechs and the environment; hands the model to p_done at the end. A missing file is kept in the
    /// model's Problems and the build goes on without it.
    /// </summary>
    public static IEnumerator BuildSteps(string p_mission, int p_phase, SceneLoad p_textures,
        WorldEnvironment p_environment, Action<SceneModel> p_done, Action<string> p_status,
        string p_playerFormation, string p_otherFormation)
    {
        p_status?.Invoke("Reading " + p_mission);
        if (AssetSource.World.IsLocal && MWArchive.Instance.Prj == null)
        {
            MWArchive.Instance.Open(GameFiles.Prj);
        }
        PrjFile prj = AssetSource.World.Prj;
        // The world's shapes are the only ones to collide with.
        ShapeCollision.Reset();
        GameObject root = new GameObject("World " + p_mission);
        SceneModel world = root.AddComponent<SceneModel>();
        SimShapeObject.Root = root.transform;

        string stem = Stem(p_mission ?? "");
        List<BwdRecord> records = new List<BwdRecord>();
        int id = prj != null ? PrjCache.FindResourceIdByName(prj, 14, stem) : -1;
        if (id >= 0)
        {
            AddTree(world, prj, BwdStream.Read(prj, id), records, new HashSet<string> { stem });
        }
        else
        {
            byte[] loose = SceneModel.ReadLooseBwd(stem);
            if (loose != null)
            {
                AddTree(world, prj, BwdStream.Read(loose), records, new HashSet<string> { stem });
            }
            else
            {
                world.Problems.Add("The mission " + p_mission + " isn't in the archive or the game folder.");
            }
        }
        yield return LoadSteps.NextFrame;

        // The mission's textures into the scene's holder, for the shapes' meshes to take theirs from.
        if (id >= 0 && p_textures != null)
        {
            List<int> tree = BwdStream.Includes(prj, id);
            yield return ScenarioTextures.Load(prj, tree, stem.Length >= 4 ? stem.Substring(0, 4) : stem, p_textures,
                MWImporter.BWD.BWDPalg.PaletteID.DAY_STANDARD, AssetSource.World.IsLocal ? null : AssetSource.World);
            if (p_textures.textures.Count > 0)
            {
                MechViewer.ApplyLooseBitmaps(prj, tree, p_textures.textures[0]);
            }
        }

        p_status?.Invoke("Placing the world");
        ReadRecords(world, prj, records, root.transform, p_playerFormation, p_otherFormation);
        yield return LoadSteps.NextFrame;

        p_status?.Invoke("Building mechs");
        foreach (SceneModel.Player player in world.Players)
        {
            BuildMech(world, AssetSource.Local.Prj, player, root.transform,   // mechs spawn from the running install
                player.Team < world.TeamFactions.Count ? world.TeamFactions[player.Team] : -1);
            yield return null;
        }
        ResolveObjectives(world);
        root.AddComponent<WorldEntities>().SetStatics(WorldEntities.StaticsAsEntities);
        world.Settings.BrightenDamage = GameEditions.IsTitanium(AssetSource.World.Edition);

        if (p_environment != null)
        {
            p_status?.Invoke("Lighting");
            p_environment.Apply(world, p_phase >= 0 ? p_phase : Math.Max(PhaseOf(world.Settings.TimeOfDay), 1),
                p_textures, stem.Length >= 4 ? stem.Substring(0, 4) : stem);
        }
        p_done?.Invoke(world);
    }

    /// <summary>The records of a BWD and, in place of each INCL, the records of the file it includes.</summary>
    private static void AddTree(SceneModel p_world, PrjFile p_prj, List<BwdRecord> p_records, List<BwdRecord> p_into,
        HashSet<string> p_seen)
    {
        foreach (BwdRecord record in p_records)
        {
            if (record.Tag != "INCL")
            {
                p_into.Add(record);
                continue;
            }
            BwdResourceRef include = record.Ref(8);
            string name = Stem(include.Name ?? "");
            if (!p_seen.Add(name))
            {
                continue;
            }
            List<BwdRecord> included = null;
            if (include.Id >= 0 || include.Id == -1)
            {
                int id = p_prj != null ? include.Resolve(p_prj, 14) : -1;
                if (id >= 0)
                {
                    included = BwdStream.Read(p_prj, id);
                }
            }
            if (included == null)
            {
                byte[] loose = SceneModel.ReadLooseBwd(include.Name);
                if (loose != null)
                {
                    included = BwdStream.Read(loose);
                }
            }
            if (included == null)
            {
                p_world.Problems.Add("Included file " + include.Name + " is missing.");
                continue;
            }
            AddTree(p_world, p_prj, included, p_into, p_seen);
        }
    }

    /// <summary>Decodes the mission's records into the model.</summary>
    private static void ReadRecords(SceneModel p_world, PrjFile p_prj, List<BwdRecord> p_records, Transform p_root,
        string p_playerFormation, string p_otherFormation)
    {
        Vector3Int place = Vector3Int.zero;
        int heading = 0;
        Transform block = p_root;
        List<BwdRecord> objects = new List<BwdRecord>();
        List<BwdRecord> booyows = new List<BwdRecord>();
        int slot = 0, lastTeam = -1;
        foreach (BwdRecord record in p_records)
        {
            switch (record.Tag)
            {
                case "STAR":
                    for (int at = 8; at + 24 <= record.Size; at += 24)
                    {
                        p_world.TeamFactions.Add(record.S32(at));
                        p_world.TeamSides.Add(record.S32(at + 4));
                        p_world.TeamFormations.Add(FormationOf(Text(record, at + 8, 16)));
                    }
                    break;
                case "BLKX":
                    heading = record.S16(24) * 65536;
                    place = new Vector3Int(record.S32(32), record.S32(36), record.S32(40));
                    break;
                case "BLK":
                    AddObjects(p_world, p_prj, objects, block, p_world.Blocks.Count - 1);
                    objects.Clear();
                    block = new GameObject("block " + p_world.Blocks.Count).transform;
                    block.SetParent(p_root, false);
                    block.localPosition = (Vector3)place / 100f;
                    block.localRotation = Quaternion.Euler(0f, heading / 65536f, 0f);
                    Vector3 corner = new Vector3(record.S32(8), record.S32(12), record.S32(16));
                    Vector3 size = new Vector3(record.S32(20), record.S32(24), record.S32(28));
                    p_world.Blocks.Add(new SceneModel.Block
                    {
                        Min = corner, Max = corner + size,
                        Matrix = Matrix4x4.TRS(place, block.localRotation, Vector3.one),
                    });
                    break;
                case "ENDB":
                    AddObjects(p_world, p_prj, objects, block, p_world.Blocks.Count - 1);
                    objects.Clear();
                    block = p_root;
                    break;
                case "OBJ":
                    objects.Add(record);
                    break;
                case "GT":
                    p_world.GameThings.Add(new SceneModel.GameThing
                    {
                        ObjectId = record.S16(8),
                        AlternateId = record.S16(10),
                        Team = record.S16(12),
                        Health = record.S16(24),
                        Name = record.Text(32),
                    });
                    break;
                case "BTHG":
                case "XPLO":
                    booyows.Add(record);
                    break;
                case "GPS":
                    int team = record.Data[record.Offset + 12];
                    slot = team == lastTeam ? slot + 1 : 0;
                    lastTeam = team;
                    SceneModel.Player player = new SceneModel.Player
                    {
                        Index = p_world.Players.Count,
                        MekId = record.S16(8),
                        Team = team,
                        Leader = record.Data[record.Offset + 13] != 0,
                        Ai = record.S16(14),
                        Flags = record.S16(34),
                        Slot = slot,
                        Chassis = WithExtension(record.Text(36)),
                        Config = record.Text(45),
                        Name = record.Text(54),
                        Position = place,
                        Heading = heading,
                    };
                    for (int i = 0; i < player.AiParams.Length; i++)
                    {
                        player.AiParams[i] = record.S16(16 + i * 2);
                    }
                    p_world.Players.Add(player);
                    break;
                case "NAVP":
                    p_world.Navs.Add(new SceneModel.NavPoint
                    {
                        Position = new Vector3Int(record.S32(8), record.S32(12), record.S32(16)),
                        Heading = (int)(-record.S16(22) / 65.535 * 65536),
                        Team = record.S16(30),
                        Flags = record.S16(26),
                        Radius = record.S16(32) * 100,
                        Name = record.Text(36),
                        Used = 1,
                    });
                    break;
                case "MTBL":
                    p_world.Missions.Add(ReadMission(record));
                    break;
                case "MUSI":
                    p_world.Settings.MusicResource = record.Ref(8).Id;
                    break;
            }
        }
        AddObjects(p_world, p_prj, objects, block, p_world.Blocks.Count - 1);
        AddBooyows(p_world, p_prj, booyows);
        if (p_world.TeamSides.Count == 0)
        {
            // A world without stars: the player's team against every other.
            int teams = 0;
            foreach (SceneModel.Player player in p_world.Players)
            {
                teams = Math.Max(teams, player.Team + 1);
            }
            for (int team = 0; team < teams; team++)
            {
                p_world.TeamSides.Add(team == 0 ? 0 : 1);
                p_world.TeamFormations.Add(0);
            }
        }
        SceneModel.Player local = p_world.Players.Find(p => p.Ai == 0);
        p_world.LocalStar = local != null ? local.Team : 0;
        // The shell's formations stand in for the stars' own: -of= the player's star's, -oe= the others'.
        for (int team = 0; team < p_world.TeamSides.Count; team++)
        {
            string formation = team == p_world.LocalStar ? p_playerFormation : p_otherFormation;
            if (!string.IsNullOrEmpty(formation))
            {
                p_world.SetTeamFormation(team, FormationOf(formation));
            }
        }
        PlacePlayers(p_world);
        for (int i = 0; i < p_world.GameThings.Count; i++)
        {
            SceneModel.GameThing thing = p_world.GameThings[i];
            SceneModel.StaticEntry entry = p_world.FindStatic(thing.ObjectId);
            if (entry != null)
            {
                thing.Object = entry.Node;
                thing.Shape = entry.Shape;
                entry.Thing = i;
                thing.Radius = entry.Shape != null ? entry.Shape.FxRadius : 0;
                if (entry.Shape != null)
                {
                    // A game thing's shape: kind bit 512 and the thing's index, as shots and targeting read it.
                    entry.Shape.Kind |= 1 << 9;
                    entry.Shape.Owner = entry.Thing;
                }
            }
            Transform wreck = thing.AlternateId > 0 ? p_world.FindStatic(thing.AlternateId)?.Node : null;
            if (wreck != null && wreck != thing.Object)
            {
                wreck.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// BTHG and XPLO records, in file order (the shots' and the explosions' slot order): the shape of a shot
    /// (BTHG: the object id at 8, the shot type at 10) or of an explosion (XPLO: the object id at 8, the
    /// animation at 10, the effect type at 12), an OBJ built in the world. The layout is this project's own
    /// reading: no code of the game reads these records. Their objects are no statics of the world: they
    /// neither collide nor stand as ground; the shots and effects build their shapes from them.
    /// </summary>
    private static void AddBooyows(SceneModel p_world, PrjFile p_prj, List<BwdRecord> p_records)
    {
        bool is3Dfx = MWArchive.Instance.Version == MWArchive.ArchiveVersion.MW_3DFX;
        Dictionary<int, SceneModel.StaticEntry> byId = new Dictionary<int, SceneModel.StaticEntry>();
        foreach (SceneModel.StaticEntry entry in p_world.Statics)
        {
            byId.TryAdd(entry.Node.GetComponent<ObjectParams>().objID, entry);
        }
        foreach (BwdRecord record in p_records)
        {
            byId.TryGetValue(record.S16(8), out SceneModel.StaticEntry entry);
            WtbShape shape = entry != null && entry.Resource > 0 && p_prj != null
                ? WtbShape.Read(PrjCache.Resource(p_prj, "POLY", entry.Resource), is3Dfx) : null;
            if (entry != null)
            {
                p_world.Statics.Remove(entry);
                ShapeCollision.Disable(entry.Shape);
            }
            if (record.Tag == "BTHG")
            {
                Shots.AddBooyowThing(entry?.Node, shape, Vector3.one, Vector3.zero, record.S16(10));
            }
            else
            {
                Effects.AddXplode(entry?.Node, shape, Vector3.one, Vector3.zero, record.S16(10), record.S16(12));
            }
        }
    }

    /// <summary>
    /// Each star's leader stands on the star's start nav (the first nav point of its group), facing
    /// the nav's way, and the others take their places in the star's formation behind it; a star
    /// without a start nav stays where its blocks put it. The start view is the player's eye, else the
    /// first nav's.
    /// </summary>
    private static void PlacePlayers(SceneModel p_world)
    {
        foreach (SceneModel.Player player in p_world.Players)
        {
            if (player.Index != p_world.TeamLeader(player.Team))
            {
                continue;
            }
            SceneModel.NavPoint start = p_world.Navs.Find(n => n.Team == player.Team);
            if (start != null)
            {
                player.Position = start.Position;
                player.Heading = start.Heading;
            }
        }
        foreach (SceneModel.Player player in p_world.Players)
        {
            if (p_world.GetTeamSlotPosition(player.Index, out int x, out int z, out int y))
            {
                SceneModel.Player leader = p_world.Players[p_world.TeamLeader(player.Team)];
                player.Position = new Vector3Int(x, y, z);
                player.Heading = leader.Heading;
            }
        }
        SceneModel.Player local = p_world.Players.Find(p => p.Ai == 0);
        if (local != null)
        {
            p_world.Settings.HasStart = true;
            p_world.Settings.StartPosition = local.Position + new Vector3(0f, EyeHeight, 0f);
            p_world.Settings.StartAngles = new Vector2(local.Heading / 65536f, 0f);
        }
        else if (p_world.Navs.Count > 0)
        {
            p_world.Settings.HasStart = true;
            p_world.Settings.StartPosition = p_world.Navs[0].Position + new Vector3(0f, EyeHeight, 0f);
            p_world.Settings.StartAngles = new Vector2(p_world.Navs[0].Heading / 65536f, 0f);
        }
    }

    /// <summary>How far above the feet the start view is, in units.</summary>
    private const int EyeHeight = 1000;

    /// <summary>An MTBL record: the star's id and time limit, then 151-byte objectives from byte 38.</summary>
    private static SceneModel.StarMission ReadMission(BwdRecord p_record)
    {
        SceneModel.StarMission mission = new SceneModel.StarMission
        {
            Team = p_record.S32(8),
            Time = p_record.S32(12),
        };
        for (int at = 38; at + 151 <= p_record.Size; at += 151)
        {
            int time = p_record.S32(at + 42);
            mission.Objectives.Add(new SceneModel.MissionObjective
            {
                Action = p_record.S32(at),
                Type = p_record.S16(at + 4),
                Time = time < 0 ? -1 : time,
                Priority = p_record.Data[p_record.Offset + at + 46],
                Critical = p_record.Data[p_record.Offset + at + 47] != 0,
                Target = Text(p_record, at + 74, 9),
                Description = Text(p_record, at + 87, 64),
            });
        }
        return mission;
    }

    private static string Text(BwdRecord p_record, int p_at, int p_length)
    {
        int start = p_record.Offset + p_at;
        int end = start;
        while (end < start + p_length && p_record.Data[end] != 0)
        {
            end++;
        }
        return Encoding.ASCII.GetString(p_record.Data, start, end - start).Trim();
    }

    /// <summary>
    /// Each objective's targets by the name it gives: a nav point's text, a game thing's name, or a
    /// mech's callsign or chassis; of the class its type names (0x100 navs, 0x200 mechs, 0x400 things),
    /// of any class when it names none. A name the world lacks is a problem of the mission.
    /// </summary>
    private static void ResolveObjectives(SceneModel p_world)
    {
        foreach (SceneModel.StarMission mission in p_world.Missions)
        {
            foreach (SceneModel.MissionObjective objective in mission.Objectives)
            {
                string target = objective.Target;
                if (string.IsNullOrEmpty(target))
                {
                    continue;
                }
                int classes = (objective.Type & 0x700) != 0 ? objective.Type & 0x700 : 0x700;
                if ((classes & SceneModel.NavClass) != 0)
                {
                    for (int i = 0; i < p_world.Navs.Count; i++)
                    {
                        if (string.Equals(p_world.Navs[i].Name, target, StringComparison.OrdinalIgnoreCase))
                        {
                            objective.Targets.Add(SceneModel.NavClass | i);
                        }
                    }
                }
                if ((classes & SceneModel.ThingClass) != 0)
                {
                    for (int i = 0; i < p_world.GameThings.Count; i++)
                    {
                        if (string.Equals(p_world.GameThings[i].Name, target, StringComparison.OrdinalIgnoreCase))
                        {
                            objective.Targets.Add(SceneModel.ThingClass | i);
                        }
                    }
                }
                if ((classes & SceneModel.PlayerClass) != 0)
                {
                    foreach (SceneModel.Player player in p_world.Players)
                    {
                        if (string.Equals(player.Name, target, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Stem(player.Chassis ?? ""), target, StringComparison.OrdinalIgnoreCase))
                        {
                            objective.Targets.Add(SceneModel.PlayerClass | player.Index);
                        }
                    }
                }
                if (objective.Targets.Count == 0)
                {
                    p_world.Problems.Add("Objective \"" + objective.Description + "\" names " + target + ", which the world lacks.");
                }
            }
        }
    }

    /// <summary>
    /// OBJ records as objects under p_parent: each with its ObjectParams, placed by its record
    /// (position in units, angles in 16.16 degrees), under the object its parent id names; the
    /// POLY shape as a mesh and a collision shape of the record's type.
    /// </summary>
    internal static void AddObjects(SceneModel p_world, PrjFile p_prj, List<BwdRecord> p_objects, Transform p_parent, int p_block)
    {
        Dictionary<int, Transform> byId = new Dictionary<int, Transform>();
        bool is3Dfx = MWArchive.Instance.Version == MWArchive.ArchiveVersion.MW_3DFX;
        ShapeMaterials materials = p_prj != null ? new ShapeMaterials(p_prj, new Material(Shader.Find("HDRP/Lit"))) : null;
        foreach (BwdRecord record in p_objects)
        {
            int poly = record.S32(56);
            string name = p_prj != null && poly > 0 ? p_prj.GetResourceName("POLY", poly) : null;
            GameObject node = new GameObject(name ?? "object " + record.S16(8));
            int parentId = record.S16(10);
            Transform parent = byId.TryGetValue(parentId, out Transform found) ? found : p_parent;
            node.transform.SetParent(parent, false);
            int[] xform = new int[9];
            for (int i = 0; i < 9; i++)
            {
                xform[i] = record.S32(14 + i * 4);
            }
            node.transform.localPosition = new Vector3(xform[6], xform[7], xform[8]) / 100f;
            node.transform.localRotation = Quaternion.Euler(xform[3] / 65536f, xform[4] / 65536f, xform[5] / 65536f);
            ObjectParams parameters = node.AddComponent<ObjectParams>();
            parameters.objID = record.S16(8);
            parameters.parentID = parentId;
            parameters.scrounge = record.S16(50);
            parameters.objPos = node.transform.localPosition;
            byId[parameters.objID] = node.transform;

            SceneModel.StaticEntry entry = new SceneModel.StaticEntry
            {
                Node = node.transform,
                Resource = poly,
                Kind = record.S16(12),
                ShapeKind = record.S32(52),
                Block = p_block,
                Parent = parentId,
                Xform = xform,
            };
            WtbShape shape = poly > 0 && p_prj != null
                ? WtbShape.Read(PrjCache.Resource(p_prj, "POLY", poly), is3Dfx) : null;
            if (shape == null && poly > 0)
            {
                p_world.Problems.Add("Object " + parameters.objID + "'s shape POLY " + poly + " is missing.");
            }
            if (shape != null)
            {
                GameObject mesh = new GameObject(shape.Name);
                mesh.transform.SetParent(node.transform, false);
                // Sprites and beams are drawn as bands, and textured faces take their cels' overrides, as a mech part's do.
                ShapeBands bands = ShapeBands.Attach(mesh.transform, shape);
                mesh.AddComponent<MeshFilter>().sharedMesh = ShapeMesh.Build(p_prj, bands != null ? bands.CutOut(shape) : shape, 0, materials, out Material[] used);
                mesh.AddComponent<MeshRenderer>().sharedMaterials = used;
                // The collider the world viewer's picking and the physics hit tests meet, as UseMesh gives its shapes.
                mesh.AddComponent<MeshCollider>().sharedMesh = mesh.GetComponent<MeshFilter>().sharedMesh;
                foreach (Material face in used)
                {
                    Texture2D frame = face.GetTexture("_BaseColorMap") as Texture2D;
                    if (face.name != "Colors" && frame != null && TextureOverrides.Of(face) == null)
                        TextureOverrides.Apply(face, TextureOverrides.For(frame.name), frame);
                }
                entry.Mesh = mesh.transform;
                entry.Shape = ShapeCollision.Add(new CollisionShape(node.transform, shape, false)
                {
                    Kind = entry.ShapeKind & 0xFF,
                    CollisionType = entry.Kind,
                    BuildQuadtreeOnEnable = true,
                }, entry.Kind != 4);
            }
            p_world.Statics.Add(entry);
        }
    }

    /// <summary>A player's mech, as the mech viewer spawns one: the chassis BWD's parts under its MechLoad root, in
    /// its star's colours, at its place.</summary>
    private static void BuildMech(SceneModel p_world, PrjFile p_prj, SceneModel.Player p_player, Transform p_root, int p_faction)
    {
        if (p_prj == null || MechModel.FindBwd(p_prj, p_player.Chassis) < 0)
        {
            p_world.Problems.Add("Player " + p_player.Index + "'s chassis " + p_player.Chassis + " is missing.");
            return;
        }
        GameObject model = MechViewer.SpawnMech(p_player.Chassis, (MWImporter.BWD.BWDStar.Star.Faction)p_faction);
        model.transform.SetParent(p_root, false);
        model.transform.localPosition = (Vector3)p_player.Position / 100f;
        model.transform.localRotation = Quaternion.Euler(0f, p_player.Heading / 65536f, 0f);
        p_player.Model = model;
    }
}
