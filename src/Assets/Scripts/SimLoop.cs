using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Entities;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Drives the whole game on a fixed simulation clock, independent of the rendering frame rate.  Every frame the
/// clock may run zero or more steps, at most MaxStepsPerFrame; the recorded poses are then blended for display
/// (SimInterpolation.Apply).  Under lockstep the frames are stepped as recorded instead.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class SimLoop : MonoBehaviour
{
	private static SimLoop s_instance;

	public static readonly TimedTaskList DetachedTasks = new TimedTaskList();

	private static readonly List<MotionPlayer> s_players = new List<MotionPlayer>();

	private static bool s_paused;

	public static bool TimeCompression;

	public static bool TimeExpansion;

	/// <summary>True while the mission is loading; the loop does nothing until it is cleared.</summary>
	public static bool Loading;

	/// <summary>Called before each simulation step the loop runs itself.</summary>
	public static Action BeforeStep;

	/// <summary>Called after each simulation step the loop runs itself.</summary>
	public static Action AfterStep;

	public static IReadOnlyList<MotionPlayer> Players { get { return s_players; } }

	private static void SetPaused(bool p_paused)
	{
		if (s_paused != p_paused)
		{
			s_paused = p_paused;
			AudioListener.pause = p_paused;
			MissionMusic.HoldForMenu(p_paused);
			Debug.Log(string.Format("[AudioDiag] sim paused={0} mode={1}", p_paused, AudioSettings.GetConfiguration().speakerMode));
		}
		// Pausing stops game time; the time modifiers speed it up or slow it down
		Time.timeScale = p_paused ? 0 : TimeCompression ? 8 : TimeExpansion ? 0.25f : 1;
	}

	public static void Ensure()
	{
		if (s_instance != null)
			return;
		s_instance = new GameObject("SimLoop").AddComponent<SimLoop>();
	}

	public static void AddPlayer(MotionPlayer p_player)
	{
		Ensure();
		if (!s_players.Contains(p_player))
			s_players.Add(p_player);
	}

	public static void RemovePlayer(MotionPlayer p_player)
	{
		s_players.Remove(p_player);
	}

	/// <summary>A motion-player index not yet in use; 59 if none is free among 60.</summary>
	public static int NextPlayerIndex()
	{
		// When all 60 are taken two players share index 59.
		for (int i = 0; i < 60; i++)
			if (!s_players.Exists(p => p.Index == i))
				return i;
		return 59;
	}

	void Update()
	{
		if (Loading)
			return;
		// Pausing applies only in a match with mechs, and never in a network match or a replay.
		bool paused = (SimMenus.Paused || DevConsole.Open) && Combat.Mechs.Count > 0 && !NetMatch.Active && !Lockstep.Replaying;
		SetPaused(paused);
		InputMap.PollFrame();
		if (s_paused)
		{
			SimMenus.UpdateMenuKey();
			// While paused no step runs, but keys are still sampled
			InputMap.Tick();
			InputMap.PollGameKeys();
			return;
		}
		if (Combat.Mechs.Count > 0 && !InputMap.DeadInMatch)
			SimMenus.UpdateMenuKey();
		InputMap.PollGameKeys();
		// Reset each frame so the frame's first RunStep restores true poses.
		s_restored = false;
		// Simulation steps run on the display frame, interpolated: this frame is rendered between two recorded
		// states (SimInterpolation.Apply).  Under lockstep the frames are stepped as recorded instead.
		if (Lockstep.Active)
			Lockstep.Frame();
		else
		{
			SimClock.Advance();
			int generation = SimClock.Generation;
			// At most 15 steps per frame.
			for (int done = 0; done < MaxStepsPerFrame && SimClock.StepDue; done++)
			{
				RunStep(BeforeStep);
				AfterStep?.Invoke();
				// A change of clock generation cancels the frame's remaining steps
				if (SimClock.Generation != generation)
					break;
			}
			SimClock.DropBacklog();   // cap the frame's catch-up; the rest of any long frame is dropped
		}
		if (Lockstep.Headless)
			return;
		// Runs even on frames with no step, as alpha still moves between the two recorded states.
		SimInterpolation.Apply(SimClock.Alpha);
		foreach (MechPilot mech in Combat.Mechs)
			if (mech != null)
				mech.UpdateRenderTorso();
		// Texture animations advance once per display frame
		AnimatedTextures.AdvanceAnimations();
		AnimatedFaceTexture.ShowFrames();
	}
	private static bool s_restored;

	// Steps not yet run are dropped rather than run flat out when the display stalls, so a long frame costs
	// bounded time.
	private const int MaxStepsPerFrame = 15;

	/// <summary>
	/// One simulation step.  The first step of a frame first restores the recorded transform poses
	/// (SimInterpolation.Restore): the step reads the true simulation pose, and only the final Apply shows the
	/// interpolated one.
	/// </summary>
	public static void RunStep(Action p_before)
	{
		// Steps must read true poses; physics is synced so its queries see the restored transforms
		// rather than the blended ones.
		if (!s_restored)
		{
			// The first step of the frame restores the previous frame's interpolated poses and syncs physics to them
			s_restored = true;
			SimInterpolation.Restore();
			UnityEngine.Physics.SyncTransforms();
		}
		SimClock.Step();
		foreach (MechPilot mech in Combat.Mechs)
			if (mech != null)
				mech.BeginStep();
		// Must come before any write in the step, so the first Touch captures the pre-step pose.
		SimInterpolation.BeginStep();
		try
		{
			if (p_before != null)
				p_before();
			Step();
		}
		finally
		{
			// In finally so Stepping is cleared even if the step throws; otherwise later writes
			// outside a step would be recorded.
			SimInterpolation.EndStep();
		}
	}

	private static void Step()
	{
		DetachedTasks.Run();   // detached timed tasks, on the simulation clock
		IReadOnlyList<MechPilot> mechs = Combat.Mechs;
		bool inMatch = mechs.Count > 0;
		if (inMatch)
		{
			MissionEnd.Update();
			// Not sampled here under lockstep or when following the host.
			if (!Lockstep.Active && !NetMatchDriver.FollowsHost)
				InputMap.Tick();    // sample gameplay keys, once per step
			foreach (MechPilot mech in mechs)
				if (mech != null)
					mech.UpdateMech();
		}
		// Motion players not driven by their own controller are animated here
		foreach (MotionPlayer mp in s_players)
			if (!mp.Driven)
				GPAnim.UpdateMotion(mp);
		Shots.UpdateAllShots();
		Effects.UpdateEffects();
		SoccerMatch.Step();
		if (inMatch)
		{
			foreach (MechPilot mech in mechs)
				if (mech != null && mech.IsPilot)
					mech.UpdateLocalMech();
			foreach (MechPilot mech in mechs)
				if (mech != null)
					mech.LateUpdateMech();
		}
		Debris.UpdateDebris();
		SceneModel.UpdateGeoCache();
		if (inMatch)
		{
			if (!SoccerMatch.Active)
				Combat.World?.UpdateObjectives();
			Combat.World?.DebugDumpFirstUpdate();
		}
	}

	private void OnDestroy()
	{
		// Only the registered instance resets the shared state, so destroying a stray duplicate
		// leaves the live loop intact.
		if (s_instance != this)
			return;
		s_instance = null;
		// Paused and slowed-down run states must not escape the loop that applied them.  timeScale is written
		// directly after SetPaused(false), which would otherwise keep the time modifiers.  Deferred tasks go with
		// the simulation they belonged to.
		SetPaused(false);
		Time.timeScale = 1;
		DetachedTasks.Clear();
		SimInterpolation.Clear();
		AfterStep = null;
		BeforeStep = null;
		s_players.Clear();
	}
}
