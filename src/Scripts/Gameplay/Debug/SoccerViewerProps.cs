using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The soccer dev mission's decoration: `teams` teams each `perTeam` mechs strong, every mech a
/// *random* chassis from the running install's PRJ (`Reroll` re-randomises them), placed around
/// their team's start nav and built in their team's faction colours. The mechs are decoration —
/// no AI/controller attaches.
/// </summary>
public sealed class SoccerViewerProps : MonoBehaviour
{
	/// <summary>The number of teams, and each team's roster size on its spawn.</summary>
	public int teams = 2;
	public int perTeam = 4;
	/// <summary>Distance between adjacent figures of a team, in the navs' position units.</summary>
	public float spacing = 2500.0f;

	/// <summary>The factions the teams are built for, cycled by team.</summary>
	private static readonly MWImporter.BWD.BWDStar.Star.Faction[] TeamFactions = new MWImporter.BWD.BWDStar.Star.Faction[]
	{
		MWImporter.BWD.BWDStar.Star.Faction.Clan_Wolf,
		MWImporter.BWD.BWDStar.Star.Faction.Clan_Jade_Falcon
	};

	/// <summary>Every mech chassis whose BWD the running install's PRJ holds, by its PRJ name in
	/// upper case, each once.</summary>
	private static List<string> Chassis ()
	{
		List<string> names = new List<string> ();
		MWImporter.PrjFile prj = AssetSource.Local.Prj;
		StarState.Chassis[] chassis = StarState.MechChassis;

		for (int i = 0; i < chassis.Length; i++)
		{
			string bwd = chassis[i].BwdChassis;

			if (string.IsNullOrEmpty (bwd))
			{
				continue;
			}

			// The comparison is case-insensitive; this one name is rewritten before the lookup.
			if (string.Equals (bwd, "btllmstr", System.StringComparison.OrdinalIgnoreCase))
			{
				bwd = "bttlmstr";
			}

			// Resource type 14: the BWD chassis files.
			int id = PrjCache.FindResourceIdByName (prj, 14, bwd);
			// Any id from 0 up counts as found.
			string name = id >= 0 ? prj.GetResourceName ("BWD", id) : null;

			// Names are deduplicated by upper case, so a BWD shared by several chassis entries is
			// drawn no more often than any other.
			if (name != null && !names.Contains (name.ToUpper ()))
			{
				names.Add (name.ToUpper ());
			}
		}

		return names;
	}

	private readonly List<GameObject> mechs = new List<GameObject> ();
	private SceneModel world;

	private void Update ()
	{
		// This polls each frame until a SceneModel exists, spawns once, and then does nothing
		// further; later spawns come only from Reroll.
		if (world != null)
		{
			return;
		}

		world = FindFirstObjectByType<SceneModel> ();

		if (world != null)
		{
			Spawn ();
		}
	}

	public void Reroll ()
	{
		if (world != null)
		{
			Spawn ();
		}
	}

	private void Spawn ()
	{
		// The previous figures go first; the null check covers ones already destroyed elsewhere.
		foreach (GameObject figure in mechs)
		{
			if (figure != null)
			{
				Destroy (figure);
			}
		}

		mechs.Clear ();

		List<string> pool = Chassis ();

		// With an empty pool the old figures are already gone, so the scene is left with none.
		if (pool.Count == 0)
		{
			Debug.LogWarning ("SoccerViewerProps: no chassis in the running install's PRJ");
			return;
		}

		// Each team's own start nav — a team whose first objective has no start-nav target
		// earns no mechs rather than a guessed pad.
		List<SceneModel.NavPoint> stars = new List<SceneModel.NavPoint> ();

		for (int team = 0; team < teams; team++)
		{
			SceneModel.StarMission mission = world.MissionOf (team);
			SceneModel.MissionObjective objective = mission != null && mission.Objectives.Count > 0 ? mission.Objectives[0] : null;
			// The objective's target id: the high byte is the object class (0x01 for a nav), the
			// low byte the nav index.
			int target = objective != null && objective.TargetCount > 0 ? objective.Targets[0] : -1;
			// For example, target 0x0103 is nav 3.
			int navIndex = target & 0xFF;

			if (target < 0 || (target & 0xFF00) != 0x0100 || navIndex >= world.Navs.Count)
			{
				Debug.LogWarning ("SoccerViewerProps: star " + team + " has no start nav (first objective's target 0x" + target.ToString ("x") + "); its mechs aren't placed");
				continue;
			}

			stars.Add (world.Navs[navIndex]);
		}

		if (stars.Count == 0)
		{
			return;
		}

		// Figure origins: each team in rings around its own start nav, facing the centroid of
		// all start navs; the terrain, when there is one, seats the feet.
		Vector3 centre = Vector3.zero;

		foreach (SceneModel.NavPoint star in stars)
		{
			centre += (Vector3)star.Position;
		}

		centre /= stars.Count;

		// teamIndex counts placed teams only, so a skipped team shifts every later team to the
		// next faction in the cycle.
		for (int teamIndex = 0; teamIndex < stars.Count; teamIndex++)
		{
			Vector3 teamOrigin = (Vector3)stars[teamIndex].Position;
			Vector3 outward = centre - teamOrigin;
			outward.y = 0.0f;
			// A lone team, or one sitting at the centroid, has no direction to the centre and
			// faces +Z instead.
			outward = outward.sqrMagnitude > 1.0f ? outward.normalized : Vector3.forward;
			Vector3 along = new Vector3 (outward.z, 0.0f, -outward.x);
			Vector3[] dirs = new Vector3[]
			{
				outward,
				along,
				-along,
				-outward
			};

			for (int i = 0; i < perTeam; i++)
			{
				// Each ring holds four figures in the order out, side, other side, back, and ring
				// n sits at n × spacing. For example, i = 5 is the side slot of ring 2, 5000 out.
				Vector3 pos = teamOrigin + dirs[i % 4] * spacing * (1 + i / 4);

				if (Combat.Terrain != null)
				{
					pos.y = Combat.Terrain.GetTerrainHeight (pos);
				}

				Vector3 toCentre = centre - pos;
				toCentre.y = 0.0f;
				string chassis = pool[Random.Range (0, pool.Count)];
				GameObject figure;

				try
				{
					figure = MechViewer.SpawnMech (chassis, TeamFactions[teamIndex % TeamFactions.Length]);
				}
				catch (System.Exception exc)
				{
					// A chassis the importer can't build — skip the figure rather than the whole
					// spawn.
					Debug.LogWarning ("SoccerViewerProps: " + chassis + " didn't build: " + exc.Message);
					// The figure index still advances, so names may skip numbers.
					continue;
				}

				figure.name = "player soccer " + teamIndex + "." + i + " (" + chassis + ")";

				Transform world = this.world.transform;

				figure.transform.SetPositionAndRotation (
					world.TransformPoint (pos / 100.0f),
					world.rotation * Quaternion.LookRotation (toCentre.sqrMagnitude > 1.0f ? toCentre : outward));

				mechs.Add (figure);
			}
		}
	}

	// --- Dev GUI -----------------------------------------------------------------

	private void OnGUI ()
	{
		if (world != null && GUI.Button (new Rect (10.0f, 10.0f, 120.0f, 26.0f), "Reroll mechs"))
		{
			Reroll ();
		}
	}
}
