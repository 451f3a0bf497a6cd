using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MWImporter;
using UnityEngine;

/// <summary>
/// The mission's world, on the world root: the players and their stars, the nav points, the game
/// things, the statics and blocks the builder placed, the world's settings, and each star's
/// mission with its objectives. <see cref="WorldBuilder"/> fills it from the mission's BWD tree;
/// the simulation reads and changes it while the mission runs.
/// <para>Ids of targets carry the class in the high byte: 0x100 a nav point, 0x200 a player, 0x400 a
/// game thing; the low byte is the index.</para>
/// </summary>
public sealed class SceneModel : MonoBehaviour
{
    public const int NavClass = 0x100;
    public const int PlayerClass = 0x200;
    public const int ThingClass = 0x400;

    /// <summary>Objective actions of the MTBL records.</summary>
    public const int ActionAnnihilate = 1 << 0;
    public const int ActionDestroy = 1 << 1;
    public const int ActionDefend = 1 << 2;
    public const int ActionRecon = 1 << 3;
    public const int ActionReturn = 1 << 5;
    public const int ActionGoto = 1 << 8;
    public const int ActionMissionSucceeds = 1 << 16;
    public const int ActionMissionFails = 1 << 17;

    /// <summary>Outcomes of the mission results.</summary>
    public const int OutcomeNone = 0;
    public const int OutcomeSuccess = 2;
    public const int OutcomeFailure = 3;

    /// <summary>The results' size: a 20-byte header, then 48 objectives of 52 bytes.</summary>
    public const int ResultsSize = 20 + MaxObjectives * ObjectiveSize;
    public const int MaxObjectives = 48;
    public const int ObjectiveSize = 52;

    /// <summary>Player flags: dead, ejected.</summary>
    public const int PlayerDead = 1 << 1;
    public const int PlayerEjected = 1 << 2;
    /// <summary>Thing flag: destroyed.</summary>
    public const int ThingDestroyed = 1 << 2;

    public sealed class Player
    {
        public int Index;
        public int Team;
        /// <summary>The mech's place in its star: 0 for the leader.</summary>
        public int Slot;
        /// <summary>0 the player, 1 a remote player, 2 the computer.</summary>
        public int Ai;
        /// <summary>Gunnery, leash range, rest alert range, alert range, piloting, and three more words.</summary>
        public int[] AiParams = new int[8];
        /// <summary>The chassis BWD, as the archive names it (TIMBRWLF.BWD).</summary>
        public string Chassis;
        /// <summary>The variant (MEK) name.</summary>
        public string Config;
        /// <summary>The MEK resource id; -2 for a MEK file of the mek folder, -1 for none.</summary>
        public int MekId = -1;
        public string Name;
        public GameObject Model;
        public MechPilot Mech;
        public int Flags;
        /// <summary>Where the feet stand, in world units.</summary>
        public Vector3Int Position;
        /// <summary>Degrees with 16 fraction bits.</summary>
        public int Heading;
        public bool Leader;
    }

    public sealed class NavPoint
    {
        public string Name;
        public Vector3Int Position;
        public int Heading;
        public int Radius;
        public int Flags;
        /// <summary>Who placed it: a player index with bit 9, or -1 for the mission's own.</summary>
        public int Owner = -1;
        public int Team = -1;
        public int TeamsReached;
        public int Used;
        /// <summary>The object the point follows, if any.</summary>
        public Transform Object;
    }

    public sealed class GameThing
    {
        public string Name;
        public int ObjectId;
        public int AlternateId;
        public int Team = -1;
        public int Flags;
        /// <summary>16.16 fixed units.</summary>
        public long Radius;
        public int Health;
        public int TeamsReached;
        public Transform Object;
        public CollisionShape Shape;
    }

    public sealed class MissionObjective
    {
        public int Action;
        public int Type;
        public string Target;
        public readonly List<int> Targets = new List<int>();
        public int TargetCount => Targets.Count;
        /// <summary>Mission seconds it must be done by; -1 for no limit.</summary>
        public int Time = -1;
        public int Priority;
        public bool Critical;
        public string Description;
        /// <summary>0 open, 1 done, -1 failed.</summary>
        public int Status;
        /// <summary>Mission seconds it was settled at; -1 while open.</summary>
        public int DoneAt = -1;
    }

    public sealed class StarMission
    {
        public int Team;
        public int Time = -1;
        public readonly List<MissionObjective> Objectives = new List<MissionObjective>();
    }

    public sealed class WorldSettings
    {
        public int Temperature = 25;
        public int Gravity;
        public bool HostileAtmosphere;
        public int MusicResource = -1;
        public bool HasStart;
        public Vector3 StartPosition;
        public Vector2 StartAngles;
        public int TimeOfDay = -1;
        public int DayOfYear = -1;
        public bool HasLight;
        public Vector3 Light;
        public int Directional;
        public int Ambient = 64;
        public int FadeDistance;
        public bool DrawSky = true;
        public bool DrawGround = true;
        public int SkyColor;
        public int GroundColor;
        public bool HorizonBand;
        public int HorizonBandHeight;
        public int HorizonIndex = -1;
        /// <summary>What a jump jet's climb is divided by for its drag (16.16).</summary>
        public int JumpJetDrag = 4 << 16;
        /// <summary>The slope (16.16 sine) beyond which a mech on the ground slides.</summary>
        public int SlideSlope = 0x8000;
        /// <summary>Damaged parts are drawn brighter rather than darker (Titanium).</summary>
        public bool BrightenDamage;
    }

    public sealed class StaticEntry
    {
        public Transform Node;
        public Transform Mesh;
        public int Resource;
        public int Kind;
        public int ShapeKind;
        public int Block;
        public int Parent;
        public int Thing = -1;
        /// <summary>The OBJ record's scale, angles (16.16 degrees) and position (units).</summary>
        public int[] Xform = new int[9];
        public CollisionShape Shape;
    }

    public sealed class Block
    {
        public Vector3 Min;
        public Vector3 Max;
        public Matrix4x4 Matrix = Matrix4x4.identity;
    }

    public readonly List<Player> Players = new List<Player>();
    public readonly List<NavPoint> Navs = new List<NavPoint>();
    public readonly List<GameThing> GameThings = new List<GameThing>();
    public readonly List<StaticEntry> Statics = new List<StaticEntry>();
    public readonly List<Block> Blocks = new List<Block>();
    public readonly List<Transform> ClassObjects = new List<Transform>();
    public readonly List<StarMission> Missions = new List<StarMission>();
    public readonly List<string> Problems = new List<string>();
    public WorldSettings Settings = new WorldSettings();

    /// <summary>Each star's disposition to the player's star (0 friendly, 1 enemy, 2 neutral), and its formation.</summary>
    public readonly List<int> TeamSides = new List<int>();
    public readonly List<int> TeamFormations = new List<int>();
    /// <summary>Each star's faction, for its mechs' colours.</summary>
    public readonly List<int> TeamFactions = new List<int>();

    /// <summary>The player's star.</summary>
    public int LocalStar;

    public Transform Sky;
    public Transform SkyDome;
    public Transform SkyDomeMesh;
    public WtbShape SkyDomeShape;
    /// <summary>The object the world's light follows, if the world names one.</summary>
    public Transform LightObject;

    public static bool ForceMissionSuccess;
    public static bool InertDiagEnabled;

    /// <summary>The world being flown, for the per-step statics.</summary>
    private static SceneModel s_current;

    private int lastObjectivesSecond = -1;
    private bool resolved;
    private bool firstUpdateDumped;

    /// <summary>Whole seconds of mission time.</summary>
    public static int MissionTime => SimClock.Current / SimClock.TicksPerSecond;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        ForceMissionSuccess = false;
        s_current = null;
    }

    private void Awake()
    {
        s_current = this;
    }

    private void OnDestroy()
    {
        if (s_current == this)
        {
            s_current = null;
        }
    }

    /// <summary>A transform's place in world units.</summary>
    public static Vector3Int NodeUnits(Transform p_node)
    {
        return SimNodes.Units(p_node).ToUnits();
    }

    /// <summary>Keeps the nav points that follow an object on it.</summary>
    public static void UpdateGeoCache()
    {
        if (s_current == null)
        {
            return;
        }
        foreach (NavPoint nav in s_current.Navs)
        {
            if (nav.Object != null)
            {
                nav.Position = NodeUnits(nav.Object);
            }
        }
    }

    // ---- sides and teams ----

    public int PlayerSide(int p_index)
    {
        return p_index < 0 || p_index >= Players.Count ? 2 : TeamSide(Players[p_index].Team);
    }

    public int ThingSide(int p_index)
    {
        return p_index < 0 || p_index >= GameThings.Count ? 2 : TeamSide(GameThings[p_index].Team);
    }

    public int ThingTeam(int p_index)
    {
        return p_index < 0 || p_index >= GameThings.Count ? -1 : GameThings[p_index].Team;
    }

    private int TeamSide(int p_team)
    {
        return p_team >= 0 && p_team < TeamSides.Count ? TeamSides[p_team] : 2;
    }

    public bool OnSameSide(int p_a, int p_b)
    {
        return PlayerSide(p_a) == PlayerSide(p_b);
    }

    /// <summary>Each team's leader as chosen in the mission; -1 until one is.</summary>
    private readonly Dictionary<int, int> teamLeaders = new Dictionary<int, int>();

    public void SetTeamLeader(int p_team, int p_leader)
    {
        teamLeaders[p_team] = p_leader;
    }

    /// <summary>The lead mech of a team: the one chosen while it lives, else the star's leader, else its first
    /// living member; -1 for none.</summary>
    public int TeamLeader(int p_team)
    {
        if (teamLeaders.TryGetValue(p_team, out int chosen) && chosen >= 0 && chosen < Players.Count
            && (Players[chosen].Flags & (PlayerDead | PlayerEjected)) == 0)
        {
            return chosen;
        }
        int first = -1;
        foreach (Player player in Players)
        {
            if (player.Team != p_team || (player.Flags & (PlayerDead | PlayerEjected)) != 0)
            {
                continue;
            }
            if (player.Leader)
            {
                return player.Index;
            }
            if (first < 0)
            {
                first = player.Index;
            }
        }
        return first;
    }

    /// <summary>For a net match: each team is friendly to the local player's team and hostile to the rest.</summary>
    public void SideTeamsByLocalStar()
    {
        Player local = Players.Find(p => p.Index == Combat.LocalPlayerId);   // before Combat has this world
        LocalStar = local != null ? local.Team : 0;
        int teams = TeamSides.Count;
        foreach (Player player in Players)
        {
            teams = Math.Max(teams, player.Team + 1);
        }
        TeamSides.Clear();
        for (int team = 0; team < teams; team++)
        {
            TeamSides.Add(team == LocalStar ? 0 : 1);
        }
    }

    /// <summary>In a net match, the last team standing wins; the winner's index goes to the career record.</summary>
    public void ChooseNetworkWinner()
    {
        if (!Combat.NetRules)
        {
            return;
        }
        int winner = -1;
        foreach (Player player in Players)
        {
            if ((player.Flags & (PlayerDead | PlayerEjected)) != 0 || player.Model == null)
            {
                continue;
            }
            if (winner >= 0 && Players[winner].Team != player.Team)
            {
                return;
            }
            if (winner < 0)
            {
                winner = player.Index;
            }
        }
        Combat.Career.Winner = winner < 0 ? -2 : winner;
    }

    public int GetTeamFormation(int p_team)
    {
        return p_team >= 0 && p_team < TeamFormations.Count ? TeamFormations[p_team] : 0;
    }

    public void SetTeamFormation(int p_team, int p_formation)
    {
        while (TeamFormations.Count <= p_team)
        {
            TeamFormations.Add(0);
        }
        TeamFormations[p_team] = p_formation;
    }

    /// <summary>A slot's offset from its leader in a formation, as (right, ahead) in spacings.</summary>
    private static Vector2Int FormationOffset(int p_formation, int p_slot)
    {
        int rank = (p_slot + 1) / 2;
        int side = (p_slot & 1) != 0 ? -1 : 1;
        switch (p_formation)
        {
            case 0: return new Vector2Int(-p_slot, -p_slot);      // echelon left
            case 1: return new Vector2Int(p_slot, -p_slot);       // echelon right
            case 2: return new Vector2Int(side * rank, 0);        // line abreast
            case 3: return new Vector2Int(0, -p_slot);            // line astern
            case 4: return new Vector2Int(side * rank, -rank);    // V
            default: return new Vector2Int(side * rank, -2 * rank); // wedge
        }
    }

    /// <summary>Formation spacing, in world units.</summary>
    public const int FormationSpacing = 3000;

    /// <summary>Where a player's place in its star's formation is, behind its leader; false for a leader or a lone mech.</summary>
    public bool GetTeamSlotPosition(int p_index, out int p_x, out int p_z, out int p_y)
    {
        p_x = p_y = p_z = 0;
        if (p_index < 0 || p_index >= Players.Count)
        {
            return false;
        }
        Player player = Players[p_index];
        int leader = TeamLeader(player.Team);
        if (leader < 0 || leader == p_index)
        {
            return false;
        }
        int slot = 0;
        foreach (Player other in Players)
        {
            if (other.Team == player.Team && other.Index != leader && (other.Flags & (PlayerDead | PlayerEjected)) == 0)
            {
                slot++;
                if (other.Index == p_index)
                {
                    break;
                }
            }
        }
        Player lead = Players[leader];
        Vector2Int offset = FormationOffset(GetTeamFormation(player.Team), slot) * FormationSpacing;
        int sin = Fixed.Sin(lead.Heading);
        int cos = Fixed.Cos(lead.Heading);
        p_x = lead.Position.x + Fixed.Mul16(offset.x, cos) + Fixed.Mul16(offset.y, sin);
        p_z = lead.Position.z - Fixed.Mul16(offset.x, sin) + Fixed.Mul16(offset.y, cos);
        p_y = lead.Position.y;
        return true;
    }

    /// <summary>The team's home: the target of its mission's first objective, or its first own nav point; -1 for none.</summary>
    public int GetTeamHomeTarget(int p_team)
    {
        StarMission mission = MissionOf(p_team);
        if (mission != null && mission.Objectives.Count > 0 && mission.Objectives[0].TargetCount > 0
            && (mission.Objectives[0].Targets[0] & 0xFF00) == NavClass)
        {
            return mission.Objectives[0].Targets[0];
        }
        for (int i = 0; i < Navs.Count; i++)
        {
            if (Navs[i].Used != 0 && Navs[i].Team == p_team && Navs[i].Owner < 0)
            {
                return NavClass | i;
            }
        }
        return -1;
    }

    // ---- nav points ----

    /// <summary>A nav point of a player's own, in a free slot; its index, or -1 when the table is full.</summary>
    public int AddNavPoint(int p_owner, int p_x, int p_y, int p_z)
    {
        Player owner = p_owner >= 0 && p_owner < Players.Count ? Players[p_owner] : null;
        NavPoint nav = new NavPoint
        {
            Name = "",
            Position = new Vector3Int(p_x, p_y, p_z),
            Owner = p_owner | (1 << 9),
            Team = owner != null ? owner.Team : -1,
            Radius = 2000,
            Used = 1,
        };
        for (int i = 0; i < Navs.Count; i++)
        {
            if (Navs[i].Used == 0 && Navs[i].Owner >= 0)
            {
                Navs[i] = nav;
                return i;
            }
        }
        if (Navs.Count >= 255)
        {
            return -1;
        }
        Navs.Add(nav);
        return Navs.Count - 1;
    }

    /// <summary>Frees a player's nav point (the id may carry its class bits); another's is left alone.</summary>
    public void RemoveNavPoint(int p_owner, int p_nav)
    {
        int index = p_nav & 0xFF;
        if (p_nav < 0 || index >= Navs.Count)
        {
            return;
        }
        NavPoint nav = Navs[index];
        if (nav.Owner == (p_owner | (1 << 9)))
        {
            nav.Used = 0;
            nav.Object = null;
        }
    }

    // ---- game things ----

    public CollisionShape ThingShape(int p_index)
    {
        return p_index < 0 || p_index >= GameThings.Count ? null : GameThings[p_index].Shape;
    }

    public Transform ThingObject(int p_index)
    {
        return p_index < 0 || p_index >= GameThings.Count ? null : GameThings[p_index].Object;
    }

    public Vector3Int ThingPosition(int p_index)
    {
        Transform thing = ThingObject(p_index);
        return thing != null ? NodeUnits(thing) : Vector3Int.zero;
    }

    /// <summary>Whether a thing still stands, and where.</summary>
    public bool ThingStanding(int p_index, out Vector3Int p_position)
    {
        p_position = Vector3Int.zero;
        if (p_index < 0 || p_index >= GameThings.Count)
        {
            return false;
        }
        GameThing thing = GameThings[p_index];
        if ((thing.Flags & ThingDestroyed) != 0 || thing.Object == null)
        {
            return false;
        }
        p_position = NodeUnits(thing.Object);
        return true;
    }

    /// <summary>Damage to the shape of a game thing, as a shot or a collision deals it (16.16 points); in a net
    /// match it is reported to the other players too.</summary>
    public void DamageGameThing(int p_shooter, CollisionShape p_shape, int p_damage, FixVec p_at)
    {
        for (int i = 0; i < GameThings.Count; i++)
        {
            if (GameThings[i].Shape == p_shape)
            {
                if (NetMatch.Active)
                {
                    NetMatchDriver.ThingDamaged(p_shooter, i, p_shape.Kind, p_damage, p_at);
                }
                DamageGameThing(p_shooter, i, p_shape.Kind, p_damage, p_at);
                return;
            }
        }
    }

    /// <summary>
    /// Damage (16.16 points) to game thing p_thing; at no health left the thing is destroyed, its shape
    /// stops colliding and its object gives way to its wreck, and the kill goes to the tally.
    /// </summary>
    public void DamageGameThing(int p_shooter, int p_thing, int p_kind, int p_damage, FixVec p_at)
    {
        if (p_thing < 0 || p_thing >= GameThings.Count)
        {
            return;
        }
        GameThing thing = GameThings[p_thing];
        if ((thing.Flags & ThingDestroyed) != 0)
        {
            return;
        }
        thing.Health -= p_damage >> 16;
        if (thing.Health > 0)
        {
            return;
        }
        thing.Flags |= ThingDestroyed;
        ShapeCollision.Disable(thing.Shape);
        Transform wreck = FindStatic(thing.AlternateId)?.Node;
        if (wreck != null)
        {
            wreck.gameObject.SetActive(true);
            if (thing.Object != null && thing.Object != wreck)
            {
                thing.Object.gameObject.SetActive(false);
            }
        }
        int side = ThingSide(p_thing);
        CareerRecord career = Combat.Career;
        if (p_shooter == Combat.LocalPlayerId)
        {
            if (side == 0) career.DirectFriendlyThingKills++;
            else if (side == 1) career.DirectThingKills++;
            else career.DirectNeutralThingKills++;
        }
        else if (p_shooter >= 0 && p_shooter < Players.Count && Players[p_shooter].Team == LocalStar)
        {
            if (side == 0) career.TeamFriendlyThingKills++;
            else if (side == 1) career.TeamThingKills++;
            else career.TeamNeutralThingKills++;
        }
    }

    /// <summary>Splash damage: every standing thing whose shape reaches within p_radius (16.16 units) of p_at
    /// takes p_rate for the step.</summary>
    public void DamageThingsInRadius(int p_owner, FixVec p_at, long p_radius, int p_rate)
    {
        for (int i = 0; i < GameThings.Count; i++)
        {
            GameThing thing = GameThings[i];
            if ((thing.Flags & ThingDestroyed) != 0 || thing.Shape == null)
            {
                continue;
            }
            if ((thing.Shape.FxCenter - p_at).ApproxLength < thing.Shape.FxRadius + p_radius)
            {
                long damage = (long)p_rate * SimClock.Delta;
                DamageGameThing(p_owner, i, thing.Shape.Kind, (int)Math.Min(damage, int.MaxValue), p_at);
            }
        }
    }

    /// <summary>The static whose object has id p_objectId; null for none.</summary>
    internal StaticEntry FindStatic(int p_objectId)
    {
        if (p_objectId < 0)
        {
            return null;
        }
        foreach (StaticEntry entry in Statics)
        {
            if (entry.Xform != null && entry.Node != null && entry.Node.TryGetComponent(out ObjectParams parameters)
                && parameters.objID == p_objectId)
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>Where the world's light is, seen from the world's origin; false when the world has no light object.</summary>
    public bool LightObjectPosition(out Vector3 p_toLight)
    {
        p_toLight = LightObject != null ? transform.InverseTransformPoint(LightObject.position) : Vector3.zero;
        return LightObject != null;
    }

    /// <summary>The (mesh, collision type, colliding) of every static shape, for the ground's height.</summary>
    public IEnumerable<(Transform Mesh, int Kind, bool Collides)> GroundShapes()
    {
        foreach (StaticEntry entry in Statics)
        {
            if (entry.Mesh != null)
            {
                yield return (entry.Mesh, entry.Kind, entry.Shape != null && entry.Shape.Collides);
            }
        }
    }

    // ---- objectives ----

    public StarMission MissionOf(int p_team)
    {
        foreach (StarMission mission in Missions)
        {
            if (mission.Team == p_team)
            {
                return mission;
            }
        }
        return null;
    }

    /// <summary>The index of the team's first open objective, -1 when none is open.</summary>
    public int CurrentObjective(int p_team)
    {
        StarMission mission = MissionOf(p_team);
        if (mission == null)
        {
            return -1;
        }
        for (int i = 0; i < mission.Objectives.Count; i++)
        {
            if (mission.Objectives[i].Status == 0)
            {
                return i;
            }
        }
        return -1;
    }

    public MissionObjective CurrentObjectiveOf(int p_team)
    {
        int index = CurrentObjective(p_team);
        return index < 0 ? null : MissionOf(p_team).Objectives[index];
    }

    /// <summary>Puts a team's mission back to the start, for a respawned star in a net match.</summary>
    public void RestartStarMission(int p_team)
    {
        StarMission mission = MissionOf(p_team);
        if (mission == null)
        {
            return;
        }
        foreach (MissionObjective objective in mission.Objectives)
        {
            objective.Status = 0;
            objective.DoneAt = -1;
        }
    }

    /// <summary>Whether a target id's mech or thing is gone.</summary>
    private bool TargetDestroyed(int p_target)
    {
        int index = p_target & 0xFF;
        switch (p_target & 0xFF00)
        {
            case PlayerClass:
                return index < Players.Count && (Players[index].Flags & (PlayerDead | PlayerEjected)) != 0;
            case ThingClass:
                return index < GameThings.Count && (GameThings[index].Flags & ThingDestroyed) != 0;
            default:
                return false;
        }
    }

    /// <summary>Whether a team has reached (a nav) or inspected (a mech or thing) a target.</summary>
    private bool TargetReached(int p_target, int p_team)
    {
        int index = p_target & 0xFF;
        int bit = 1 << p_team;
        switch (p_target & 0xFF00)
        {
            case NavClass:
                return index < Navs.Count && (Navs[index].TeamsReached & bit) != 0;
            case ThingClass:
                return index < GameThings.Count && (GameThings[index].TeamsReached & bit) != 0;
            case PlayerClass:
                return index < Players.Count && Players[index].Mech != null && (Players[index].Mech.InspectedBy & bit) != 0;
            default:
                return false;
        }
    }

    /// <summary>
    /// Settles the objectives once a mission second: an attack objective is done when every target is
    /// destroyed, a goto or recon one when the team has reached them all, a defence one fails when any
    /// target is lost and is done when its time runs out; any other objective with a time limit fails
    /// when the time passes. The local star's mission succeeds when its critical objectives are all
    /// done (or an objective says so), and fails when one of them fails; a settled mission ends.
    /// </summary>
    public void UpdateObjectives()
    {
        int now = MissionTime;
        if (now == lastObjectivesSecond || resolved)
        {
            return;
        }
        lastObjectivesSecond = now;
        foreach (StarMission mission in Missions)
        {
            foreach (MissionObjective objective in mission.Objectives)
            {
                if (objective.Status == 0)
                {
                    objective.Status = Settle(objective, mission.Team, now);
                    if (objective.Status != 0)
                    {
                        objective.DoneAt = now;
                    }
                }
            }
        }
        int outcome = ForceMissionSuccess ? OutcomeSuccess : MissionOutcome();
        if (outcome != OutcomeNone)
        {
            resolved = true;
            Outcome = outcome;
            MissionEnd.Resolve();
            if (outcome == OutcomeSuccess && NetMatch.Active && !NetMatchDriver.Spectator && Combat.Career.Winner < 0)
            {
                // The local pilot's success, unless another won first: on this screen and every other.
                Combat.Career.Winner = Combat.LocalPlayerId;
                NetMatchDriver.SendSuccessMsg();
            }
        }
    }

    /// <summary>The mission's outcome so far, from the local star's point of view.</summary>
    public int Outcome { get; private set; }

    /// <summary>An open objective's state at mission second p_now: 1 done, -1 failed, 0 still open.</summary>
    private int Settle(MissionObjective p_objective, int p_team, int p_now)
    {
        bool timeUp = p_objective.Time >= 0 && p_now >= p_objective.Time;
        int action = p_objective.Action;
        if ((action & ActionDefend) != 0)
        {
            foreach (int target in p_objective.Targets)
            {
                if (TargetDestroyed(target))
                {
                    return -1;
                }
            }
            return timeUp ? 1 : 0;
        }
        bool all = p_objective.TargetCount > 0;
        if ((action & (ActionAnnihilate | ActionDestroy)) != 0)
        {
            foreach (int target in p_objective.Targets)
            {
                all &= TargetDestroyed(target);
            }
        }
        else if ((action & (ActionGoto | ActionRecon | ActionReturn)) != 0)
        {
            foreach (int target in p_objective.Targets)
            {
                all &= TargetReached(target, p_team);
            }
        }
        else
        {
            all = false;
        }
        if (all)
        {
            return 1;
        }
        return timeUp ? -1 : 0;
    }

    private int MissionOutcome()
    {
        StarMission mission = MissionOf(LocalStar);
        if (mission == null || mission.Objectives.Count == 0)
        {
            return OutcomeNone;
        }
        bool allCritical = true;
        bool anyCritical = false;
        foreach (MissionObjective objective in mission.Objectives)
        {
            if (objective.Status == 1 && (objective.Action & ActionMissionSucceeds) != 0)
            {
                return OutcomeSuccess;
            }
            if (objective.Status == 1 && (objective.Action & ActionMissionFails) != 0)
            {
                return OutcomeFailure;
            }
            if (objective.Critical)
            {
                anyCritical = true;
                if (objective.Status == -1)
                {
                    return OutcomeFailure;
                }
                allCritical &= objective.Status == 1;
            }
        }
        return anyCritical && allCritical ? OutcomeSuccess : OutcomeNone;
    }

    /// <summary>
    /// The mission's results for the debriefing, into <see cref="SimHandoff.MissionResults"/>: the
    /// objective count at 4 and the outcome at 16 (2 for success), then per objective of the local
    /// star 52 bytes: its status (1 done, 0 failed or not done by the end) at 0, its priority at 4, its target count
    /// at 8, the mission second it was settled at (-1 while open) at 12, and its description at 20.
    /// </summary>
    public void WriteMissionResult()
    {
        byte[] data = new byte[ResultsSize];
        StarMission mission = MissionOf(LocalStar);
        int count = mission != null ? Math.Min(mission.Objectives.Count, MaxObjectives) : 0;
        int outcome = ForceMissionSuccess ? OutcomeSuccess : Outcome;
        BitConverter.GetBytes(count).CopyTo(data, 4);
        BitConverter.GetBytes(MissionTime).CopyTo(data, 8);
        BitConverter.GetBytes(outcome).CopyTo(data, 16);
        for (int i = 0; i < count; i++)
        {
            MissionObjective objective = mission.Objectives[i];
            int at = 20 + i * ObjectiveSize;
            int status = objective.Status == 1 ? 1 : 0;
            BitConverter.GetBytes(status).CopyTo(data, at);
            BitConverter.GetBytes(objective.Priority).CopyTo(data, at + 4);
            BitConverter.GetBytes(objective.TargetCount).CopyTo(data, at + 8);
            BitConverter.GetBytes(objective.DoneAt).CopyTo(data, at + 12);
            byte[] text = Encoding.ASCII.GetBytes(objective.Description ?? "");
            Array.Copy(text, 0, data, at + 20, Math.Min(text.Length, 31));
        }
        SimHandoff.MissionResults = data;
    }

    // ---- diagnostics ----

    public void DebugDumpMechs(string p_when)
    {
        StringBuilder text = new StringBuilder("SceneModel: mechs " + p_when + ":");
        foreach (Player player in Players)
        {
            text.Append($"\n  #{player.Index} {player.Name} {player.Chassis}/{player.Config} team {player.Team} ai {player.Ai} at {player.Position} heading {player.Heading / 65536f:0.#}");
        }
        Debug.Log(text.ToString());
    }

    public void DebugDumpFirstUpdate()
    {
        if (firstUpdateDumped)
        {
            return;
        }
        firstUpdateDumped = true;
        DebugDumpMechs("after the first step");
    }

    // ---- building ----

    /// <summary>Builds one scene BWD of the archive under p_root: its objects, as the mech viewer shows a scene.</summary>
    public static void Create(PrjFile p_prj, int p_bwd, GameObject p_root)
    {
        SceneModel model = p_root.GetComponent<SceneModel>();
        if (model == null) model = p_root.AddComponent<SceneModel>();
        WorldBuilder.AddObjects(model, p_prj, BwdStream.Read(p_prj, p_bwd).FindAll(r => r.Tag == "OBJ"), p_root.transform, -1);
    }

    /// <summary>The scene BWDs a world's tree holds: those with objects and no scenario of their own, by name.</summary>
    public static List<KeyValuePair<string, int>> ListScenes(PrjFile p_prj, List<int> p_tree)
    {
        List<KeyValuePair<string, int>> scenes = new List<KeyValuePair<string, int>>();
        foreach (int id in p_tree)
        {
            string name = p_prj.GetResourceName("BWD", id);
            if (name == null || name.EndsWith("SCN1.BWD", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (BwdStream.Has(p_prj, id, "OBJ"))
            {
                scenes.Add(new KeyValuePair<string, int>(name.ToUpperInvariant(), id));
            }
        }
        scenes.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return scenes;
    }

    /// <summary>Every *SCN1 world of the archive, by name.</summary>
    public static List<KeyValuePair<string, int>> ListScenarios(PrjFile p_prj)
    {
        List<KeyValuePair<string, int>> worlds = new List<KeyValuePair<string, int>>();
        foreach (int id in p_prj.GetResourceIds("BWD"))
        {
            string name = p_prj.GetResourceName("BWD", id);
            if (name != null && Path.GetFileNameWithoutExtension(name).EndsWith("SCN1", StringComparison.OrdinalIgnoreCase))
            {
                worlds.Add(new KeyValuePair<string, int>(name.ToUpperInvariant(), id));
            }
        }
        worlds.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return worlds;
    }

    /// <summary>A loose BWD (a star or formation file, a generated mission) of the world's install.</summary>
    public static byte[] ReadLooseBwd(string p_name)
    {
        return ReadLooseBwd(p_name, AssetSource.World);
    }

    /// <summary>
    /// A loose BWD by name: the star file given on the command line, a net match's generated star files,
    /// then the file in the sim folder, the game folder or the source's own files; null when none has it.
    /// </summary>
    public static byte[] ReadLooseBwd(string p_name, AssetSource p_source)
    {
        if (string.IsNullOrEmpty(p_name))
        {
            return null;
        }
        string name = WorldBuilder.WithExtension(p_name);
        byte[] data = SimCommandLine.ReadStar(name) ?? NetHandoff.Read(name);
        if (data != null)
        {
            return data;
        }
        if (p_source != null && !p_source.IsLocal)
        {
            return p_source.ReadFile(name);
        }
        foreach (string path in new[] { GameFiles.SimFile(name), Path.Combine(GameFiles.Root ?? "", name) })
        {
            try
            {
                if (GameFs.FileExists(path))
                {
                    return GameFs.ReadAllBytes(path);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }
        return p_source != null ? p_source.ReadFile(name) : null;
    }
}
