using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Every impact's electric decoration, drawn as plain LineRenderers.
/// </summary>
public sealed class ImpactArcs : MonoBehaviour
{
	#region Fields

	/// <summary>
	/// Cap on forks per trunk, counted across all depths.
	/// </summary>
	const int MaxForks = 24;
	/// <summary>
	/// Rays tried per latch attempt before giving up for that frame.
	/// </summary>
	const int RaysPerTry = 6;
	readonly List<Impact> impacts = new List<Impact>();
	readonly Stack<Impact> pool = new Stack<Impact>();
	readonly Dictionary<UnityEngine.Object, Material> materials = new Dictionary<UnityEngine.Object, Material>();
	static ImpactArcs s_instance;

	#endregion

	#region Methods

	static Branching BranchingOf(ImpactFx p_fx)
	{
		return new Branching
		{
			Chance = p_fx.BranchChance, Depth = p_fx.BranchDepth, Length = p_fx.BranchLength,
			Angle = p_fx.BranchAngle, BendTaper = p_fx.BendTaper, BranchTaper = p_fx.BranchTaper,
		};
	}

	static Branching BranchingOf(FxLight p_fx)
	{
		return new Branching
		{
			Chance = p_fx.FlightBranchChance, Depth = p_fx.FlightBranchDepth, Length = p_fx.FlightBranchLength,
			Angle = p_fx.FlightBranchAngle, BendTaper = p_fx.FlightBendTaper, BranchTaper = p_fx.FlightBranchTaper,
		};
	}

	static void SetLit(LineRenderer p_line, bool p_lit)
	{
		p_line.enabled = p_lit;
		// Turning a trunk off takes its forks with it.
		if (!p_lit && s_forks.TryGetValue(p_line, out var bolted))
		{
			// Every slot of it, not only the ones used.
			foreach (var spare in bolted)
			{
				spare.enabled = false;
			}
		}
	}

	/// <summary>
	/// Branch a line off nothing, up to its seed's count of forks.
	/// </summary>
	static void Branch(LineRenderer p_line, in Branching p_branching, float p_jitter, int p_seed)
	{
		// Seeding the global generator would disturb every other user of it, so its state is saved
		// here and put back at the end. Between the two, the same seed always yields the same
		// forks.
		var saved = UnityEngine.Random.state;
		UnityEngine.Random.InitState(p_seed);
		if (!s_forks.TryGetValue(p_line, out var forks))
		{
			s_forks[p_line] = forks = new();
		}

		var used = 0;
		var points = new Vector3[p_line.positionCount];
		p_line.GetPositions(points);
		Grow(p_line, points, p_width: 1f, p_depth: 0, p_branching, p_jitter, forks, ref used);
		// Every slot of the bolt beyond what this seed uses; an earlier roll may have left
		// it lit.
		for (var i = used; i < forks.Count; i++)
		{
			forks[i].enabled = false;
		}
		UnityEngine.Random.state = saved;
	}

	/// <summary>
	/// Write this line's taper, and carve off what this local roll asks of it.
	/// </summary>
	static void Grow(LineRenderer p_root, Vector3[] p_points, float p_width, int p_depth,
		in Branching p_branching, float p_jitter, List<LineRenderer> p_forks, ref int p_used)
	{
		var count = p_points.Length;
		// The line's own taper, starting at its width and narrowing at every bend.
		var keys = new Keyframe[count];
		var showing = p_width;
		for (var i = 0; i < count; i++)
		{
			// Needs count of at least 2. Jag and the fork builder always supply that many.
			keys[i] = new(i / (float)(count - 1), showing);
			if (i > 0 && i < count - 1)
			{
				// Only interior points narrow the line after them. Example: 4 points, BendTaper
				// 0.8 and width 1 give 1, 1, 0.8, 0.64.
				showing *= p_branching.BendTaper;
			}
		}

		(p_depth == 0 ? p_root : p_forks[p_used - 1]).widthCurve = new(keys);

		// Fewer than three points leaves no interior joint to fork from.
		if (p_depth >= p_branching.Depth || count < 3)
		{
			return;
		}

		var length = 0f;
		for (var i = 1; i < count; i++)
		{
			length += (p_points[i] - p_points[i - 1]).magnitude;
		}

		// remaining is the road still ahead of joint i, so forks near the tail come out shorter.
		// Example: length 10 with joint i 4 along gives remaining 6, and Length 0.5 gives a reach
		// of 1.5 to 3.
		var remaining = length;
		for (var i = 1; i < count - 1; i++)
		{
			remaining -= (p_points[i] - p_points[i - 1]).magnitude;
			if (UnityEngine.Random.value >= p_branching.Chance || p_used >= MaxForks)
			{
				continue;
			}

			// The joint's own heading, which has already bent at every turn before it. A
			// fork springs off the road where it is.
			var along = p_points[i + 1] - p_points[i];
			if (along.sqrMagnitude < 1e-8f)
			{
				continue;
			}

			var roll = Vector3.Cross(along, UnityEngine.Random.onUnitSphere);
			if (roll.sqrMagnitude < 1e-8f)
			{
				continue;
			}

			// Rolled about the heading, not the world's Y: a road running straight up would
			// otherwise fork straight up.
			var direction = Quaternion.AngleAxis(UnityEngine.Random.Range(0.4f, 1f) * p_branching.Angle, roll) * along.normalized;
			var reach = remaining * p_branching.Length * UnityEngine.Random.Range(0.5f, 1f);
			if (reach <= 0f)
			{
				continue;
			}

			// Half the road's remaining segments, at least two.
			var segments = Mathf.Max(2, (count - 1 - i) / 2 + 1);
			// Jitter is scaled by the fork's share of the road's full length.
			var spread = length > 0f ? p_jitter * reach / length : 0f;
			var through = Vector3.Cross(direction, UnityEngine.Random.onUnitSphere).normalized;
			var across = Vector3.Cross(direction, through).normalized;
			var points = new Vector3[segments + 1];
			for (var s = 0; s <= segments; s++)
			{
				var at = s / (float)segments;
				// A quarter sine is zero at the joint, so the fork stays attached, and at full
				// sway at its free tip. Jag uses a half sine so that both of its ends stay put.
				var sway = Mathf.Sin(at * Mathf.PI * 0.5f) * spread;
				points[s] = p_points[i] + direction * reach * at + (through * UnityEngine.Random.Range(-1f, 1f) + across * UnityEngine.Random.Range(-1f, 1f)) * sway;
			}

			if (p_used >= p_forks.Count)
			{
				// Fork lines are made on demand under the trunk's transform and are kept for reuse
				// by later rolls.
				p_forks.Add(CreateLine(p_root.transform));
			}

			var fork = p_forks[p_used++];
			fork.sharedMaterial = p_root.sharedMaterial;
			fork.widthMultiplier = p_root.widthMultiplier;
			fork.positionCount = points.Length;
			fork.SetPositions(points);
			fork.enabled = true;

			// A fork starts as wide as its parent's taper at the joint, times BranchTaper, and
			// passes its own spread down as jitter. p_used is shared by every level, so MaxForks
			// caps the whole tree, not each level.
			Grow(p_root, points, keys[i].value * p_branching.BranchTaper, p_depth + 1, p_branching, spread, p_forks, ref p_used);
		}
	}

	/// <summary>
	/// The effects are drawn by nothing until one is wanted, so make sure there is one.
	/// </summary>
	public static void Ensure()
	{
		if (s_instance == null)
		{
			// Created lazily on first use.
			s_instance = new GameObject("ImpactArcs").AddComponent<ImpactArcs>();
		}
	}

	/// <summary>
	/// Start one.
	/// </summary>
	public static void Add(ImpactFx p_fx, Vector3 p_at, CollisionShape p_hit)
	{
		Ensure();
		// Only a shape with more than one world vertex is ridden. Roll draws that arc between its
		// vertices.
		var on = p_hit != null && (p_hit.Kind & 1024) == 0 && (p_hit.Kind & 256) != 0 && p_hit.WorldVertices.Length > 1;
		var arcs = s_instance.pool.Count > 0 ? s_instance.pool.Pop() : s_instance.CreateImpact();
		arcs.Fx = p_fx;
		arcs.At = p_at;
		// Only a mech rides its shell. Everything else is asked about where it was hit.
		arcs.Part = on ? p_hit : null;
		if (on)
		{
			// Kept in the mesh's local space so that the origin worked out each frame follows the
			// part as it moves.
			arcs.PartAt = p_hit.Mesh.InverseTransformPoint(EffectSound.ToWorld(p_at));
		}
		arcs.Start = SimClock.Current;
		// The first roll lands on the first frame after enabling rather than after a full
		// period of silence.
		arcs.NextRoll = 0f;
		foreach (var line in arcs.Lines)
		{
			SetLit(line, false);
		}

		arcs.Root.SetActive(true);
		s_instance.impacts.Add(arcs);
	}

	/// <summary>
	/// Whether a live impact is riding this player's machine.
	/// </summary>
	public static bool OnMech(int p_player)
	{
		if (s_instance == null)
		{
			return false;
		}

		foreach (var impact in s_instance.impacts)
		{
			if (impact.Part != null && impact.Part.Mesh != null && impact.Part.Owner == p_player)
			{
				return true;
			}
		}

		return false;
	}

	#region Impact arcs

	Impact CreateImpact()
	{
		var root = new GameObject("Impact arcs");
		root.transform.SetParent(transform, false);
		var light = root.AddComponent<Light>();
		root.AddComponent<HDAdditionalLightData>();
		light.type = LightType.Point;
		light.lightUnit = UnityEngine.Rendering.LightUnit.Lumen;
		light.shadows = LightShadows.None;
		return new() { Root = root, Light = light };
	}

	void LateUpdate()
	{
		UpdateFlights();

		// Runs backwards because finished impacts are removed in place.
		for (var i = impacts.Count - 1; i >= 0; i--)
		{
			var arcs = impacts[i];
			var fx = arcs.Fx;
			var now = (SimClock.RenderTicks - arcs.Start) / 181f;
			// Retires the impact once it has run its course, if the render clock reads earlier
			// than its start, or if a riding part's mesh is gone.
			if (now >= fx.Seconds || now < 0f || arcs.Part != null && arcs.Part.Mesh == null)
			{
				// Before going back, so the impact's bolt lines return to its own spares.
				ReleaseAll(arcs.Bolts, arcs.Spare);
				arcs.Root.SetActive(false);
				pool.Push(arcs);
				impacts.RemoveAt(i);
				continue;
			}

			// Driven by the intensity curve, like the point light.
			var dim = fx.FadeExponent > 0f ? Mathf.Pow(1f - now / Mathf.Max(0.01f, fx.Seconds), fx.FadeExponent) : 1f;
			var material = MaterialFor(fx, fx.Color);

			// Lines only ever grow. Those past ArcCount stay and are rolled unlit.
			while (arcs.Lines.Count < fx.ArcCount)
			{
				arcs.Lines.Add(CreateLine(arcs.Root.transform));
			}

			foreach (var line in arcs.Lines)
			{
				// Thickness tracks the effect rather than being baked into the renderer,
				// so it can be edited in play.
				line.widthMultiplier = fx.Width * fx.Scale;
				line.sharedMaterial = material;
			}

			var roll = now >= arcs.NextRoll;
			if (roll)
			{
				// A RegenHz below 1 is treated as 1, so rolls are never more than one second
				// apart. Example: 20 Hz puts the next roll 0.05 s later.
				arcs.NextRoll = now + 1f / Mathf.Max(1f, fx.RegenHz);
				for (var n = 0; n < arcs.Lines.Count; n++)
				{
					var line = arcs.Lines[n];
					// As dim falls, fewer arcs pass the second draw, so the crackle thins as it
					// fades.
					var lit = n < fx.ArcCount && UnityEngine.Random.value >= fx.Dropout && UnityEngine.Random.value <= dim;
					SetLit(line, lit);
					if (lit)
					{
						Roll(line, arcs, fx);
					}
				}
			}

			var origin = arcs.Part != null ? arcs.Part.Mesh.TransformPoint(arcs.PartAt) : EffectSound.ToWorld(arcs.At);
			var bolts = arcs.Bolts;
			var spare = arcs.Spare;
			var parent = arcs.Root.transform;
			// Without a riding part, int.MinValue is passed as the owner to exclude.
			Reach(bolts, spare, parent, ReachOf(fx, arcs.Part != null ? arcs.Part.Owner : int.MinValue), origin, roll, material);

			var at = arcs.Part != null ? arcs.Part.Center : arcs.At;
			var light = arcs.Light;
			light.enabled = fx.Light;
			light.transform.position = EffectSound.ToWorld(at);
			light.color = fx.LightColor;
			light.range = fx.Range;
			// The curve is applied to the light's intensity here, by hand, every frame.
			light.intensity = fx.Intensity * dim * (1f - fx.Flicker * FxLight.FlickerValue(now, arcs.Start, fx.FlickerHz));
			var casts = fx.Shadows ? LightShadows.Hard : LightShadows.None;
			// Written only when it changes.
			if (light.shadows != casts)
			{
				light.shadows = casts;
			}
		}
	}

	static void Roll(LineRenderer p_line, Impact p_impact, ImpactFx p_fx)
	{
		Vector3 from, to;
		// Over a mech, to one of its parts' own faces, so the arcs ride its shell.
		if (p_impact.Part != null)
		{
			var vertices = p_impact.Part.WorldVertices;
			var center = p_impact.Part.Center;
			// Arcs run over the face, between two of its vertices, not through the body.
			var reach = p_fx.ArcLength * p_fx.Scale * 100f;
			var from2 = vertices[UnityEngine.Random.Range(0, vertices.Length)];

			var to2 = from2;
			var span = -1f;
			// Eight random tries keep the farthest vertex that is still within reach. span starts
			// at -1, so from2 itself can qualify. If every try is out of reach, to2 stays from2
			// and the arc has no length.
			for (var i = 0; i < 8; i++)
			{
				var at = vertices[UnityEngine.Random.Range(0, vertices.Length)];
				var d = (at - from2).magnitude;
				if (d <= reach && d > span)
				{
					span = d;
					to2 = at;
				}
			}

			// Out past the face, so the hull's own verts don't bury the arcs.
			var push = p_fx.SurfaceOffset * p_fx.Scale * 100f;
			// Pushed outward from the part's centre. A vertex sitting on the centre gets no push.
			from = EffectSound.ToWorld(from2 + (from2 - center).normalized * push);
			to = EffectSound.ToWorld(to2 + (to2 - center).normalized * push);
		}
		else
		{
			from = EffectSound.ToWorld(p_impact.At) + UnityEngine.Random.insideUnitSphere * p_fx.Spread * p_fx.Scale;
			to = from + UnityEngine.Random.onUnitSphere * p_fx.ArcLength * p_fx.Scale * UnityEngine.Random.Range(0.4f, 1f);
		}

		Jag(p_line, from, to, p_fx.Segments, p_fx.Jitter * p_fx.Scale);

		{
			var branching = BranchingOf(p_fx);
			// The seed is drawn from the global generator so that each roll forks differently.
			// Branch restores the generator afterwards.
			Branch(p_line, branching, p_fx.Jitter * p_fx.Scale, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
		}
	}

	static void Jag(LineRenderer p_line, Vector3 p_from, Vector3 p_to, int p_segments, float p_jitter)
	{
		var from = p_from;
		var to = p_to;
		// At least two points. The half sine pins both ends exactly to from and to.
		var points = Mathf.Max(2, p_segments + 1);
		p_line.positionCount = points;
		var direction = to - from;
		var across = Vector3.Cross(direction, UnityEngine.Random.onUnitSphere).normalized;
		var through = Vector3.Cross(direction, across).normalized;
		for (var i = 0; i < points; ++i)
		{
			var at = i / (float)(points - 1);
			var sway = Mathf.Sin(at * Mathf.PI) * p_jitter;
			p_line.SetPosition(i, from + direction * at + (across * UnityEngine.Random.Range(-1f, 1f) + through * UnityEngine.Random.Range(-1f, 1f)) * sway);
		}
	}

	static LineRenderer CreateLine(Transform p_parent)
	{
		var line = new GameObject("arc", typeof(LineRenderer)).GetComponent<LineRenderer>();
		line.transform.SetParent(p_parent, false);
		// Positions are in world space. The parent only groups the line, so deactivating the root
		// hides it.
		line.useWorldSpace = true;
		line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		line.receiveShadows = false;
		line.enabled = false;
		return line;
	}

	Material MaterialFor(UnityEngine.Object p_asset, Color p_color)
	{
		// One per effect, so a hundred live effects don't become a hundred unlit materials.
		// The colour is written per frame, which also makes it editable in play.
		if (!materials.TryGetValue(p_asset, out var material))
		{
			material = new(Shader.Find("HDRP/Unlit"));
			materials[p_asset] = material;
		}

		material.SetColor("_UnlitColor", p_color);
		return material;
	}

	void OnDestroy()
	{
		if (s_instance == this)
		{
			s_instance = null;
		}

		foreach (var material in materials.Values)
		{
			// These materials are created by MaterialFor, one per asset, so they are destroyed
			// here.
			UnityEngine.Object.Destroy(material);
		}
	}

	sealed class Impact
	{
		#region Fields

		public ImpactFx Fx;
		public Vector3 At;
		// What was hit, so the roll can land the arcs on its surface. Set only when the
		// part rides a mesh that stays current; see Add.
		public CollisionShape Part;
		public Vector3 PartAt;
		public int Start;

		/// <summary>
		/// Seconds since the start at which the next roll comes.
		/// </summary>
		public float NextRoll;
		public Light Light;
		public GameObject Root;
		// Per-impact, so one impact's roads never stop one it didn't have.
		public readonly List<Bolt> Bolts = new();
		public readonly Stack<LineRenderer> Spare = new();
		public readonly List<LineRenderer> Lines = new();

		#endregion
	}

	#endregion

	/// <summary>
	/// A road that runs until something is there to land on.
	/// </summary>
	/// <remarks>
	/// MaxBolts counts what is on the air at once. Every other count here is per road.
	/// </remarks>
	sealed class Bolt
	{
		#region Fields

		public LineRenderer Line;
		public Transform Anchor;
		public Vector3 Point;
		public float Start;
		public Vector2[] Sway;
		public Vector3 Axis;
		// The road's own choice of forks, so they don't all run the same way.
		public int Forks;

		#endregion
	}

	/// <summary>
	/// One round's crackle and its bolts.
	/// </summary>
	sealed class Flight
	{
		#region Fields

		public float NextRoll;
		public bool Rolled;
		public GameObject Root;
		public readonly List<LineRenderer> Lines = new();
		public readonly List<Bolt> Bolts = new();
		public readonly Stack<LineRenderer> Spare = new();

		#endregion
	}

	/// <summary>
	/// How a line forks.
	/// </summary>
	struct Branching
	{
		public float Chance;
		public float Length;
		public float Angle;
		public float BendTaper;
		public float BranchTaper;
		public int Depth;
	}

	/// <summary>
	/// How bolts reach out from a subject to what is around it.
	/// </summary>
	struct Reaching
	{
		public int MaxBolts;
		public int Segments;
		public int Exclude;
		public float Reach;
		public float LatchesPerSecond;
		public float MaxBoltSeconds;
		public float Jitter;
		public float Width;
		public bool Ground;
		public bool Mechs;
		public bool Objects;
		public Branching Branching;
	}

	#region Reach

	/// <summary>
	/// Fork lines per trunk line, shared by impacts and flights alike.
	/// </summary>
	static readonly Dictionary<LineRenderer, List<LineRenderer>> s_forks = new();
	Flight[] flights = Array.Empty<Flight>();

	static Reaching ReachOf(FxLight p_fx, int p_shooter)
	{
		return new Reaching
		{
			MaxBolts = p_fx.MaxBolts, Segments = p_fx.FlightSegments, Exclude = p_shooter, Reach = p_fx.Reach,
			LatchesPerSecond = p_fx.LatchesPerSecond, MaxBoltSeconds = p_fx.MaxBoltSeconds,
			Jitter = p_fx.FlightJitter * p_fx.FlightScale, Width = p_fx.FlightWidth * p_fx.FlightScale,
			Ground = p_fx.ReachGround, Mechs = p_fx.ReachMechs, Objects = p_fx.ReachObjects, Branching = BranchingOf(p_fx),
		};
	}

	static Reaching ReachOf(ImpactFx p_fx, int p_exclude)
	{
		return new Reaching
		{
			MaxBolts = p_fx.MaxBolts, Segments = p_fx.Segments, Exclude = p_exclude, Reach = p_fx.Reach,
			LatchesPerSecond = p_fx.LatchesPerSecond, MaxBoltSeconds = p_fx.MaxBoltSeconds,
			Jitter = p_fx.Jitter * p_fx.Scale, Width = p_fx.Width * p_fx.Scale,
			Ground = p_fx.ReachGround, Mechs = p_fx.ReachMechs, Objects = p_fx.ReachObjects, Branching = BranchingOf(p_fx),
		};
	}

	/// <summary>
	/// Look for something within reach to land a new bolt on.
	/// </summary>
	static Bolt Latch(in Reaching p_reach, Vector3 p_at)
	{
		for (var i = 0; i < RaysPerTry; i++)
		{
			var direction = UnityEngine.Random.onUnitSphere;
			if (p_reach.Ground && i % 2 == 0)
			{
				// When the ground is wanted, even-numbered rays are forced downward. Example: y
				// 0.3 becomes -0.8 before normalising.
				direction.y = -Mathf.Abs(direction.y) - 0.5f;
			}
			direction.Normalize();

			// Only as many hits as s_rayHits holds are kept. Any more are dropped.
			var hits = Physics.RaycastNonAlloc(p_at, direction, s_rayHits, p_reach.Reach, ~0, QueryTriggerInteraction.Ignore);
			var nearest = -1;
			var landOn = false;
			for (var n = 0; n < hits; n++)
			{
				var hit = s_rayHits[n];
				// A zero distance means the ray began inside that collider.
				if (hit.distance <= 0f)
				{
					continue;
				}

				if (nearest < 0 || hit.distance < s_rayHits[nearest].distance)
				{
					var shape = ShapeCollision.ShapeOfCollider(hit.collider);
					var isMech = shape != null && (shape.Kind & 256) != 0;
					// The excluded mech is skipped rather than taken as nearest, so the ray looks
					// past the shooter's own machine to whatever lies behind it.
					if (isMech && shape.Owner == p_reach.Exclude)
					{
						// Never claimable.
						continue;
					}

					nearest = n;
					landOn = isMech
						? p_reach.Mechs
						: (shape == null || (shape.Kind & 1024) != 0)
							? p_reach.Ground
							: p_reach.Objects;
				}
			}

			// The ground wins only if the plane is met no farther than the nearest hit, or within
			// the full reach if nothing was hit.
			var limit = nearest >= 0 ? s_rayHits[nearest].distance : p_reach.Reach;
			if (p_reach.Ground && GroundAlong(p_at, direction, limit, out var ground, out var where))
			{
				// The ground plane is an infinite slab, met before anything else was hit.
				return new() { Anchor = ground, Point = ground.InverseTransformPoint(where) };
			}

			if (nearest >= 0 && landOn)
			{
				var hit = s_rayHits[nearest];
				var that = hit.collider.transform;
				return new() { Anchor = that, Point = that.InverseTransformPoint(hit.point) };
			}
		}

		return null;
	}

	/// <summary>
	/// Where a ray meets the ground, if it meets it before anything else was hit.
	/// </summary>
	static bool GroundAlong(Vector3 p_at, Vector3 p_dir, float p_limit, out Transform p_ground, out Vector3 p_point)
	{
		p_ground = WorldEnvironment.GroundPlane;
		p_point = default;
		if (p_ground == null || !p_ground.gameObject.activeInHierarchy)
		{
			return false;
		}

		var plane = new Plane(p_ground.up, p_ground.position);
		if (!plane.Raycast(new Ray(p_at, p_dir), out var at) || at > p_limit)
		{
			return false;
		}

		p_point = p_at + p_dir * at;
		if (p_ground.parent != null)
		{
			// Anchors to the ground's parent when there is one. The point is stored relative to
			// that anchor.
			p_ground = p_ground.parent;
		}
		return true;
	}

	/// <summary>
	/// Where a bolt's tip is now, and whether its anchor is gone.
	/// </summary>
	static Vector3 BoltEnd(Bolt p_bolt, out bool p_lost)
	{
		// An anchor counts as lost once it is destroyed or inactive. A destroyed anchor reports
		// the world origin, and Reach drops it before drawing.
		p_lost = p_bolt.Anchor == null || !p_bolt.Anchor.gameObject.activeInHierarchy;
		return p_bolt.Anchor == null ? Vector3.zero : p_bolt.Anchor.TransformPoint(p_bolt.Point);
	}

	static void RollSway(Bolt p_bolt, int p_segments)
	{
		var points = Mathf.Max(2, p_segments + 1);
		if (p_bolt.Sway == null || p_bolt.Sway.Length != points)
		{
			p_bolt.Sway = new Vector2[points];
		}
		for (var i = 0; i < points; ++i)
		{
			p_bolt.Sway[i] = new(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
		}
		p_bolt.Axis = UnityEngine.Random.onUnitSphere;
		// The fork seed is rerolled together with the sway, so forks change only at the roll
		// cadence.
		p_bolt.Forks = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
	}

	static void DrawBolt(Bolt p_bolt, Vector3 p_from, Vector3 p_to, float p_jitter)
	{
		var line = p_bolt.Line;
		var points = p_bolt.Sway.Length;
		line.positionCount = points;
		var direction = p_to - p_from;
		var across = Vector3.Cross(direction, p_bolt.Axis).normalized;
		var through = Vector3.Cross(direction, across).normalized;
		for (var i = 0; i < points; ++i)
		{
			var at = i / (float)(points - 1);
			var sway = Mathf.Sin(at * Mathf.PI) * p_jitter;
			line.SetPosition(i, p_from + direction * at + (across * p_bolt.Sway[i].x + through * p_bolt.Sway[i].y) * sway);
		}
	}

	static void Release(Stack<LineRenderer> p_spare, Bolt p_bolt)
	{
		if (p_bolt.Line == null)
		{
			return;
		}

		SetLit(p_bolt.Line, false);
		p_spare.Push(p_bolt.Line);
		// Cleared so that a second release does nothing.
		p_bolt.Line = null;
	}

	static void ReleaseAll(List<Bolt> p_bolts, Stack<LineRenderer> p_spare)
	{
		foreach (var bolt in p_bolts)
		{
			Release(p_spare, bolt);
		}
		p_bolts.Clear();
	}

	/// <summary>
	/// Turn one flight's crackle off, where its round vanished or stopped showing.
	/// </summary>
	static void End(Flight p_flight)
	{
		ReleaseAll(p_flight.Bolts, p_flight.Spare);
		foreach (var line in p_flight.Lines)
		{
			SetLit(line, false);
		}

		p_flight.Root.SetActive(false);
	}

	/// <summary>
	/// One round's crackle, at its own place. Each round's <see cref="FxLight"/>, so each
	/// reads that weapon's own count of arcs and fork settings.
	/// </summary>
	static void Crackle(Flight p_flight, FxLight p_fx, Vector3 p_at, Material p_material)
	{
		while (p_flight.Lines.Count < p_fx.FlightArcCount)
		{
			p_flight.Lines.Add(CreateLine(p_flight.Root.transform));
		}

		// Flights roll on Time.time, whereas impacts run on the sim clock.
		var t = Time.time;
		var roll = t >= p_flight.NextRoll;
		if (roll)
		{
			p_flight.NextRoll = t + 1f / Mathf.Max(1f, p_fx.FlightRegenHz);
		}
		// Kept so that Reach rerolls bolt sway on the same frames as the crackle.
		p_flight.Rolled = roll;

		var scale = p_fx.FlightScale;
		for (var i = 0; i < p_flight.Lines.Count; i++)
		{
			var line = p_flight.Lines[i];
			line.widthMultiplier = p_fx.FlightWidth * scale;
			line.sharedMaterial = p_material;
			if (!roll)
			{
				continue;
			}

			// Unlike impact arcs, flight arcs do not fade. Only dropout thins them.
			var lit = i < p_fx.FlightArcCount && UnityEngine.Random.value >= p_fx.FlightDropout;
			SetLit(line, lit);
			if (!lit)
			{
				continue;
			}

			var from = p_at + UnityEngine.Random.insideUnitSphere * p_fx.FlightSpread * scale;
			var to = from + UnityEngine.Random.onUnitSphere * p_fx.FlightArcLength * scale * UnityEngine.Random.Range(0.4f, 1f);
			Jag(line, from, to, p_fx.FlightSegments, p_fx.FlightJitter * scale);

			{
				var branching = BranchingOf(p_fx);
				Branch(line, branching, p_fx.FlightJitter * scale, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
			}
		}
	}

	/// <summary>
	/// Carry a shot's crackle along with it, for every live round that has one.
	/// </summary>
	void UpdateFlights()
	{
		// Grown with the shot table, one slot per round.
		if (flights.Length < Shots.SlotCount)
		{
			Array.Resize(ref flights, Shots.SlotCount);
		}

		for (var n = 0; n < Shots.SlotCount; n++)
		{
			var shot = Shots.g_shots[n];
			var fx = shot != null && shot.Flags != 0 && shot.Object != null && shot.Object.Shown
				? FxLights.ForFlight(shot.Weapon)
				: null;

			var flight = flights[n];
			if (fx == null)
			{
				// Only an active flight is ended, so a slot that stays empty is not torn down
				// every frame.
				if (flight != null && flight.Root.activeSelf)
				{
					End(flight);
				}
				continue;
			}

			if (flight == null)
			{
				flights[n] = flight = new() { Root = new("Flight arcs " + n) };
				flight.Root.transform.SetParent(transform, false);
			}

			if (!flight.Root.activeSelf)
			{
				flight.Root.SetActive(true);
				// Roll on the first live frame once more, not after a full period of the silence.
				flight.NextRoll = 0f;
			}

			var at = EffectSound.ToWorld(shot.Object.Position);
			// One material per round's colour, edited in play like the impact's.
			var material = MaterialFor(fx, fx.FlightColor);
			Crackle(flight, fx, at, material);

			var bolts = flight.Bolts;
			var spare = flight.Spare;
			var parent = flight.Root.transform;
			Reach(bolts, spare, parent, ReachOf(fx, shot.Shooter), at, flight.Rolled, material);
		}
	}

	/// <summary>
	/// Keep a subject's bolts latched onto what is around it, drop the lost and the
	/// expired, and draw the rest.
	/// </summary>
	static void Reach(List<Bolt> p_bolts, Stack<LineRenderer> p_spare, Transform p_parent,
		in Reaching p_reach, Vector3 p_at, bool p_roll, Material p_material)
	{
		var t = Time.time;
		for (var i = p_bolts.Count - 1; i >= 0; i--)
		{
			var bolt = p_bolts[i];
			BoltEnd(bolt, out var lost);
			if (lost || p_reach.MaxBoltSeconds > 0f && t - bolt.Start > p_reach.MaxBoltSeconds)
			{
				Release(p_spare, bolt);
				p_bolts.RemoveAt(i);
				continue;
			}
			// Trims the bolts that sit past MaxBolts, as happens when the limit is lower than the
			// list.
			if (i >= p_reach.MaxBolts)
			{
				Release(p_spare, bolt);
				p_bolts.RemoveAt(i);
				continue;
			}
		}

		// At most one new bolt per frame, with a chance of rate × deltaTime. Example: 10 per
		// second at 60 fps gives about 0.17.
		if (p_bolts.Count < p_reach.MaxBolts && UnityEngine.Random.value < p_reach.LatchesPerSecond * Time.deltaTime)
		{
			var bolt = Latch(p_reach, p_at);
			if (bolt != null)
			{
				bolt.Line = p_spare.Count > 0 ? p_spare.Pop() : CreateLine(p_parent);
				bolt.Start = t;
				p_bolts.Add(bolt);
			}
		}

		foreach (var bolt in p_bolts)
		{
			// Rolled at the cadence, so the road doesn't redraw every frame.
			if (p_roll || bolt.Sway == null || bolt.Sway.Length != Mathf.Max(2, p_reach.Segments + 1))
			{
				RollSway(bolt, p_reach.Segments);
			}
			var line = bolt.Line;
			line.widthMultiplier = p_reach.Width;
			line.sharedMaterial = p_material;
			line.enabled = true;
			DrawBolt(bolt, p_at, BoltEnd(bolt, out _), p_reach.Jitter);
			// The seed is kept on the bolt and rerolled only with its sway. The forks are redrawn
			// every frame as the anchor moves, but they keep one shape between rolls.
			Branch(line, p_reach.Branching, p_reach.Jitter, bolt.Forks);
		}
	}

	#endregion

	/// <summary>
	/// The hits a road's rays are written to. Main thread only, read before the next ray
	/// is fired.
	/// </summary>
	static readonly RaycastHit[] s_rayHits = new RaycastHit[16];

	#endregion
}
