/*
 * Builds and runs the graphics settings dialog: a scrolling list of value rows with < and >
 * buttons plus a block of checkboxes, all editing a cloned copy of the current settings. Open
 * picks which rows appear for the current edition, lays them out, then fills each value through
 * Show when the dialog opens. Arrow buttons go through Step, which changes one field of the copy
 * and redraws that row and any row it gates, while Test starts HDR calibration for the three nits
 * rows. OK copies the checkboxes into the copy and saves it; Cancel previews the unchanged current
 * settings to undo any live preview Step made.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public static class GraphicsDialog
{
	/// <summary>
	/// Checkbox ids sit below 100, and each row's controls use a base plus the row number, so the
	/// value, previous, next and test ids stay in separate hundreds while RowCount is under 100.
	/// </summary>
	const int IdOk = 1, IdCancel = 2, IdVSync = 10, IdRayTracedShadows = 11, IdBloom = 12, IdContactShadows = 13;
	const int IdMotionBlur = 14, IdRealisticExplosions = 15, IdSimulateSun = 16, IdHdr = 17;
	const int IdEyeAdaptation = 18, IdFog = 19, IdCaustics = 20;
	const int ValueBase = 100, PrevBase = 200, NextBase = 300, TestBase = 400;
	/// <summary>
	/// Row numbers double as indexes into RowLabels and as offsets from the id bases; RowCount is
	/// one past the last row.
	/// </summary>
	const int Resolution = 0, Mode = 1, FrameCap = 2, Antialiasing = 3, RenderScale = 4;
	const int Shadows = 5, Reflections = 6, GlobalIllumination = 7, Occlusion = 8;
	const int SkyDetail = 9, SkyAmbient = 10, SkyLights = 11, Tonemap = 12, AcesPreset = 13;
	const int HighlightBoost = 14, BlackLevel = 15, PeakBrightness = 16, PaperWhite = 17, BloomIntensity = 18, EffectAlpha = 19, AdditiveEffects = 20;
	const int SkyStyle = 21, RecursiveDepth = 22, DistanceFade = 23, RowCount = 24;
	const float RowStep = 15f, Width = 255f, ViewHeight = 165f;
	/// <summary>
	/// Indexed by row number, so its order must match the row constants.
	/// </summary>
	static readonly string[] RowLabels = { "Resolution", "Display mode", "Frame cap", "Anti-aliasing",
		"Render scale", "Shadows", "Reflections", "Global illumination", "Ambient occlusion", "Sky detail",
		"Sky ambient", "Sky lights", "HDR tonemap", "ACES preset", "Highlight boost",
		"Black level", "Peak brightness", "Paper white", "Bloom intensity", "Effect Alpha Mode", "Additive effects", "Sky style", "Recursive depth", "Distance fade" };
	static readonly string[] ModeNames = { "Borderless", "Fullscreen", "Windowed" };
	static readonly string[] AaNames = { "Off", "FXAA", "SMAA", "TAA" };

	public static void Open()
	{
		// Edits go to a clone so Cancel can drop them; only OK hands the clone to Save.
		GraphicsConfig.Settings edit = GraphicsConfig.Current.Clone();
		List<Vector2Int> sizes = GraphicsConfig.Resolutions();
		bool titanium = GameEditions.IsTitanium(GameFiles.Edition);
		List<int> rows = new List<int>();
		// Builds the display order. Sky detail is dropped on non-Titanium editions with a gradient
		// sky, and sky ambient and sky lights outside Titanium. Recursive depth is inserted right
		// after reflections. Rows 18, 19, 20 and distance fade are inserted before Tonemap.
		// Example on a gradient-sky edition: reaching local 12 appends SkyStyle, 19, 20,
		// DistanceFade, 18, then 12.
		for (int local = 0; local < RowCount; ++local)
		{
			if (local == SkyDetail && !titanium && WorldEnvironment.GradientSky(GameFiles.Edition)) continue;
			if (local > SkyDetail && local <= SkyLights && !titanium) continue;
			if (local == SkyStyle || local == RecursiveDepth) continue;
			if (local == Tonemap && WorldEnvironment.GradientSky(GameFiles.Edition)) rows.Add(SkyStyle);
			if (local == 18 || local == 19 || local == 20 || local == DistanceFade) continue;
			if (local == Tonemap) { rows.Add(19); rows.Add(20); rows.Add(DistanceFade); rows.Add(18); }
			rows.Add(local);
			if (local == Reflections) rows.Add(RecursiveDepth);
		}
		ShellDialog.Template template = new ShellDialog.Template { caption = "GRAPHICS", x = 90f, y = 30f, width = Width, height = 195f };
		template.BeginScroll(2f, ViewHeight);
		float top = 4f;
		foreach (int local in rows)
		{
			// The checkbox block is drawn once, just above the Tonemap row, on six 12-unit lines
			// plus a gap, which is why top then advances by 78.
			if (local == Tonemap)
			{
				template.Check(IdVSync, "&VSync", 10f, top, 100f, 12f)
					.Check(IdContactShadows, "Con&tact shadows", 120f, top, 100f, 12f);
				template.Check(IdRayTracedShadows, "&Ray-traced shadows", 10f, top + 12f, 100f, 12f);
				template.Check(IdMotionBlur, "&Motion blur", 120f, top + 12f, 100f, 12f)
					.Check(IdBloom, "&Bloom", 10f, top + 24f, 100f, 12f)
					.Check(IdRealisticExplosions, "R&ealistic explosions", 120f, top + 24f, 100f, 12f)
					.Check(IdSimulateSun, "Simulate &sun", 10f, top + 36f, 100f, 12f)
					.Check(IdHdr, "&HDR output", 120f, top + 36f, 100f, 12f)
					.Check(IdEyeAdaptation, "E&ye adaptation", 10f, top + 48f, 100f, 12f)
					.Check(IdFog, "&Fog", 120f, top + 48f, 100f, 12f)
					.Check(IdCaustics, "Ca&ustics", 10f, top + 60f, 100f, 12f);
				top += 78f;
			}
			// The value text starts empty and is filled by Show; the < and > ids encode the row,
			// which the click handler decodes.
			template.Text(-1, RowLabels[local], 10f, top + 2f, 76f, 10f)
				.Text(ValueBase + local, "", 90f, top + 2f, 78f, 10f)
				.Button(PrevBase + local, "<", 172f, top, 16f, 12f)
				.Button(NextBase + local, ">", 192f, top, 16f, 12f);
			// Only black level, peak brightness and paper white (rows 15 to 17) get a Test button,
			// matching the three calibration steps Test can pick.
			if (local >= BlackLevel && local <= PaperWhite) template.Button(TestBase + local, "Test", 212f, top, 26f, 12f);
			top += RowStep;
		}
		template.EndScroll()
			.Button(IdOk, "OK", 67.5f, 175f, 50f, 14f, true)
			.Button(IdCancel, "&Cancel", 137.5f, 175f, 50f, 14f);
		// The first callback seeds the controls from the clone; the second handles clicks and
		// returns true for every id.
		ShellDialog.Open(template,
			dialog =>
		{
			dialog.SetChecked(IdVSync, edit.vSync); dialog.SetChecked(IdRayTracedShadows, edit.rayTracedShadows);
			dialog.SetChecked(IdBloom, edit.bloom); dialog.SetChecked(IdContactShadows, edit.contactShadows);
			// Motion blur and HDR show unchecked while locked or unavailable, whatever value is
			// stored.
			dialog.SetChecked(IdMotionBlur, edit.motionBlur && !GraphicsConfig.MotionBlurLocked);
			dialog.SetChecked(IdRealisticExplosions, edit.realisticExplosions); dialog.SetChecked(IdSimulateSun, edit.simulateSun);
			dialog.SetChecked(IdCaustics, edit.caustics);
			dialog.SetChecked(IdHdr, edit.hdr && GraphicsConfig.HdrAvailable);
			dialog.SetChecked(IdEyeAdaptation, edit.eyeAdaptation); dialog.SetChecked(IdFog, edit.fog);
			foreach (int local in rows) Show(dialog, edit, local);
		},
			(dialog, id) =>
		{
			switch (id)
			{
			case IdOk:
				edit.vSync = dialog.IsChecked(IdVSync); edit.rayTracedShadows = dialog.IsChecked(IdRayTracedShadows); edit.bloom = dialog.IsChecked(IdBloom);
				edit.contactShadows = dialog.IsChecked(IdContactShadows);
				// While locked, the stored motion blur value is kept instead of being read from
				// the forced-off box.
				edit.motionBlur = GraphicsConfig.MotionBlurLocked ? edit.motionBlur : dialog.IsChecked(IdMotionBlur);
				edit.realisticExplosions = dialog.IsChecked(IdRealisticExplosions); edit.simulateSun = dialog.IsChecked(IdSimulateSun);
				edit.caustics = dialog.IsChecked(IdCaustics);
				edit.eyeAdaptation = dialog.IsChecked(IdEyeAdaptation); edit.fog = dialog.IsChecked(IdFog);
				// HDR is written only when available, so an unavailable display leaves the stored
				// preference as it was.
				if (GraphicsConfig.HdrAvailable) edit.hdr = dialog.IsChecked(IdHdr);
				GraphicsConfig.Save(edit); dialog.End(0); return true;
			case IdCancel:
				// Step previews bloom intensity and distance fade live, so Cancel reapplies the
				// current settings to undo them.
				GraphicsConfig.Preview(GraphicsConfig.Current); dialog.End(1); return true;
			case IdMotionBlur:
				// The click has already toggled the box; if it became checked while locked, it is
				// unchecked again and the user is told why.
				if (GraphicsConfig.MotionBlurLocked && dialog.IsChecked(IdMotionBlur))
				{
					dialog.SetChecked(IdMotionBlur, false);
					ShellDialog.ShowMessage("Motion blur smears|Titanium's sky dome,|so it stays off.#OK");
				}
				return true;
			case IdHdr:
				if (!GraphicsConfig.HdrAvailable && dialog.IsChecked(IdHdr))
				{
					dialog.SetChecked(IdHdr, false);
					// Per-display HDR state is logged before refusing, to show why HDR is
					// unavailable.
					LogHdrDisplays();
					ShellDialog.ShowMessage("HDR needs a display|with HDR turned on|in Windows.#OK");
				}
				return true;
			}
			// Any other id inside a base's range is turned back into its row number; PrevBase
			// steps by -1 and NextBase by +1.
			if (id >= PrevBase && id < PrevBase + RowCount) Step(dialog, edit, sizes, id - PrevBase, -1);
			else if (id >= NextBase && id < NextBase + RowCount) Step(dialog, edit, sizes, id - NextBase, 1);
			else if (id >= TestBase && id < TestBase + RowCount) Test(dialog, edit, id - TestBase);
			return true;
		}, null);
	}

	/// <summary>
	/// Modular step that stays non-negative for negative steps: Wrap(0, -1, 4) gives ((-1 % 4) + 4)
	/// % 4 = 3, and Wrap(3, 1, 4) gives 0.
	/// </summary>
	static int Wrap(int index, int step, int count) { return ((index + step) % count + count) % count; }
	static int StepEffect(int value, int step) { return Wrap(value, step, GraphicsConfig.EffectCount); }

	// Next or previous allowed value, starting from the closest one.
	static float StepValue(float[] p_steps, float p_value, int p_step)
	{
		// Snaps to the first entry nearest the value, so values not in the table still find a
		// neighbor; the result is clamped, so stepping past either end stays on it. Example: steps
		// {1, 2, 4}, value 2.9, step +1 gives closest index 1 (0.9 against 1.1), so the result is
		// 4.
		int closest = 0;
		for (int i = 1; i < p_steps.Length; ++i)
			if (Mathf.Abs(p_steps[i] - p_value) < Mathf.Abs(p_steps[closest] - p_value)) closest = i;
		return p_steps[Mathf.Clamp(closest + p_step, 0, p_steps.Length - 1)];
	}

	static void Step(ShellDialog dialog, GraphicsConfig.Settings edit, List<Vector2Int> sizes, int row, int step)
	{
		switch (row)
		{
		case Resolution:
			// A resolution not in the list jumps to the first entry instead of stepping.
			int index = sizes.IndexOf(new Vector2Int(edit.width, edit.height));
			Vector2Int size = sizes[index < 0 ? 0 : Wrap(index, step, sizes.Count)];
			edit.width = size.x; edit.height = size.y; break;
		case Mode: edit.mode = (GraphicsConfig.WindowMode)Wrap((int)edit.mode, step, ModeNames.Length); break;
		// A value missing from its table gives IndexOf -1, which Wrap turns into index 0 for next,
		// or into Length - 2 for previous when the table has two or more entries.
		case FrameCap: edit.frameCap = GraphicsConfig.FrameCaps[Wrap(Array.IndexOf(GraphicsConfig.FrameCaps, edit.frameCap), step, GraphicsConfig.FrameCaps.Length)]; break;
		case Antialiasing: edit.antialiasing = (GraphicsConfig.Antialiasing)Wrap((int)edit.antialiasing, step, AaNames.Length); break;
		case RenderScale: edit.renderScale = GraphicsConfig.RenderScales[Wrap(Array.IndexOf(GraphicsConfig.RenderScales, edit.renderScale), step, GraphicsConfig.RenderScales.Length)]; break;
		case Shadows: edit.shadows = Wrap(edit.shadows, step, GraphicsConfig.ShadowNames.Length); break;
		// Also redraws recursive depth, whose text depends on whether reflections equals 2.
		case Reflections: edit.reflections = StepEffect(edit.reflections, step); Show(dialog, edit, RecursiveDepth); break;
		// Recursive depth changes only while reflections equals 2, cycling 0 to 10; otherwise the
		// return also skips the redraw.
		case RecursiveDepth: if (edit.reflections != 2) return; edit.recursiveDepth = Wrap(edit.recursiveDepth, step, 11); break;
		case GlobalIllumination: edit.globalIllumination = StepEffect(edit.globalIllumination, step); break;
		case Occlusion: edit.occlusion = StepEffect(edit.occlusion, step); break;
		case SkyDetail: edit.skyDetail = GraphicsConfig.SkyDetails[Wrap(Array.IndexOf(GraphicsConfig.SkyDetails, edit.skyDetail), step, GraphicsConfig.SkyDetails.Length)]; break;
		case SkyAmbient: edit.skyAmbient = Wrap(edit.skyAmbient, step, GraphicsConfig.SkyAmbientNames.Length); break;
		case SkyLights: edit.skyLights = Wrap(edit.skyLights, step, GraphicsConfig.SkyLightNames.Length); break;
		case SkyStyle: edit.skyStyle = Wrap(edit.skyStyle, step, GraphicsConfig.SkyStyleNames.Length); break;
		// Also redraws the ACES preset row, which can only be stepped while tonemap equals 1.
		case Tonemap: edit.tonemap = Wrap(edit.tonemap, step, GraphicsConfig.TonemapNames.Length); Show(dialog, edit, AcesPreset); break;
		case AcesPreset: if (edit.tonemap != 1) return; edit.acesPreset = Wrap(edit.acesPreset, step, GraphicsConfig.AcesPresetNits.Length); break;
		case HighlightBoost: edit.highlightBoost = StepValue(GraphicsConfig.HighlightBoosts, edit.highlightBoost, step); break;
		case BlackLevel: edit.minNits = StepValue(GraphicsConfig.MinNitsSteps, edit.minNits, step); break;
		case PeakBrightness: edit.maxNits = StepValue(GraphicsConfig.MaxNitsSteps, edit.maxNits, step); break;
		case PaperWhite: edit.paperWhite = StepValue(GraphicsConfig.PaperWhiteSteps, edit.paperWhite, step); break;
		// The stored value is an int, so the table value is rounded before being previewed.
		case BloomIntensity: edit.bloomIntensity = Mathf.RoundToInt(StepValue(GraphicsConfig.BloomSteps, edit.bloomIntensity, step));
			GraphicsConfig.Preview(edit); break;
		// Toggling alpha mode redraws additive effects, which can only be toggled while alpha mode
		// is on.
		case EffectAlpha: edit.alphaEffects = !edit.alphaEffects; Show(dialog, edit, AdditiveEffects); break;
		case AdditiveEffects: if (!edit.alphaEffects) return; edit.additiveEffects = !edit.additiveEffects; break;
		case DistanceFade: edit.alphaFade = !edit.alphaFade; GraphicsConfig.Preview(edit); break;
		}
		// Redraws the stepped row; the early returns above skip this and leave the row text as it
		// was.
		Show(dialog, edit, row);
	}

	static void Test(ShellDialog dialog, GraphicsConfig.Settings edit, int row)
	{
		// Calibration needs HDR both available and already active on the main display.
		if (!GraphicsConfig.HdrAvailable || !HDROutputSettings.main.active)
		{ ShellDialog.ShowMessage("Turn HDR output on|and press OK, then|open Graphics again.#OK"); return; }
		HdrCalibration.Step calibrationStep = row == BlackLevel ? HdrCalibration.Step.Black
			: row == PeakBrightness ? HdrCalibration.Step.Peak : HdrCalibration.Step.PaperWhite;
		// When calibration finishes, the callback redraws the row from the same edited settings
		// object.
		HdrCalibration.Run(calibrationStep, edit, () => Show(dialog, edit, row), null);
	}

	// Writes what each display reports about HDR to the log.
	static void LogHdrDisplays()
	{
		StringBuilder log = new StringBuilder(string.Format("HDR refused. API {0}, window on '{1}', editor {2}",
			SystemInfo.graphicsDeviceType, Screen.mainWindowDisplayInfo.name, Application.isEditor));
		for (int i = 0; i < HDROutputSettings.displays.Length; ++i)
		{
			HDROutputSettings display = HDROutputSettings.displays[i];
			log.AppendLine();
			// The main display is marked by reference, and format and luminance are only read from
			// displays that report HDR as available.
			log.Append(string.Format("  display {0}{1}: available {2}", i,
				ReferenceEquals(display, HDROutputSettings.main) ? " (main)" : "", display.available));
			if (display.available)
				log.Append(string.Format(", active {0}, format {1}, paper white {2}, max {3}",
					display.active, display.graphicsFormat, display.paperWhiteNits, display.maxToneMapLuminance));
		}
		UnityEngine.Debug.Log(log.ToString());
	}

	/// <summary>
	/// The value is mapped through ApplicableEffect and clamped, so an out-of-range value still
	/// shows a name instead of throwing.
	/// </summary>
	static string Effect(int value) { return GraphicsConfig.EffectNames[Mathf.Clamp(GraphicsConfig.ApplicableEffect(value), 0, GraphicsConfig.EffectCount - 1)]; }

	static void Show(ShellDialog dialog, GraphicsConfig.Settings edit, int row)
	{
		string text;
		switch (row)
		{
		case Resolution: text = string.Format("{0} x {1}", edit.width, edit.height); break;
		// Mode and anti-aliasing index their name arrays directly; Step keeps them in range by
		// wrapping with those array lengths.
		case Mode: text = ModeNames[(int)edit.mode]; break;
		case FrameCap: text = edit.frameCap < 0 ? "Unlimited" : edit.frameCap.ToString(); break;
		case Antialiasing: text = AaNames[(int)edit.antialiasing]; break;
		case RenderScale: text = edit.renderScale + "%"; break;
		case Shadows: text = GraphicsConfig.ShadowNames[Mathf.Clamp(edit.shadows, 0, GraphicsConfig.ShadowNames.Length - 1)]; break;
		case Reflections: text = Effect(edit.reflections); break;
		case RecursiveDepth: text = edit.reflections != 2 ? "(Ray traced only)" : edit.recursiveDepth <= 0 ? "Off" : edit.recursiveDepth.ToString(); break;
		case GlobalIllumination: text = Effect(edit.globalIllumination); break;
		case Occlusion: text = Effect(edit.occlusion); break;
		case SkyDetail: text = string.Format("{0} x {1}", edit.skyDetail, edit.skyDetail); break;
		case SkyAmbient: text = GraphicsConfig.SkyAmbientNames[Mathf.Clamp(edit.skyAmbient, 0, GraphicsConfig.SkyAmbientNames.Length - 1)]; break;
		case SkyLights: text = GraphicsConfig.SkyLightNames[Mathf.Clamp(edit.skyLights, 0, GraphicsConfig.SkyLightNames.Length - 1)]; break;
		case SkyStyle: text = GraphicsConfig.SkyStyleNames[Mathf.Clamp(edit.skyStyle, 0, GraphicsConfig.SkyStyleNames.Length - 1)]; break;
		case Tonemap: text = GraphicsConfig.TonemapNames[Mathf.Clamp(edit.tonemap, 0, GraphicsConfig.TonemapNames.Length - 1)]; break;
		case AcesPreset: text = edit.tonemap != 1 ? "(ACES only)" : GraphicsConfig.AcesPresetNits[Mathf.Clamp(edit.acesPreset, 0, GraphicsConfig.AcesPresetNits.Length - 1)] + " nits"; break;
		case HighlightBoost: text = string.Format("{0:0.#}x white", edit.highlightBoost); break;
		case BlackLevel: text = HdrCalibration.Text(HdrCalibration.Step.Black, edit); break;
		case PeakBrightness: text = HdrCalibration.Text(HdrCalibration.Step.Peak, edit); break;
		case BloomIntensity: text = Mathf.Clamp(edit.bloomIntensity, 0, 100) + "%"; break;
		case EffectAlpha: text = GraphicsConfig.EffectAlphaNames[edit.alphaEffects ? 1 : 0]; break;
		case AdditiveEffects: text = edit.alphaEffects ? (edit.additiveEffects ? "On" : "Off") : "(Alpha only)"; break;
		case DistanceFade: text = GraphicsConfig.DistanceFadeNames[edit.alphaFade ? 1 : 0]; break;
		// Paper white (row 17) has no case of its own and falls here.
		default: text = HdrCalibration.Text(HdrCalibration.Step.PaperWhite, edit); break;
		}
		dialog.SetText(ValueBase + row, text);
	}
}
