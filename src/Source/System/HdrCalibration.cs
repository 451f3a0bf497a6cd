using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

/// One of the three HDR brightness adjustments from the video settings (black level, peak brightness, paper
/// white) as a modal screen. The test images are drawn in the 3D world in linear light while the shell's canvas
/// is hidden, with a small label that shows the current value. The arrow keys and the mouse wheel step through
/// the preset values. Enter, Esc or the left mouse button ends the page. When it goes away, the preview goes back
/// to the edited settings.
public sealed class HdrCalibration : MonoBehaviour {

	public enum Step { Black, Peak, PaperWhite };

	// How far the test quads are from the camera, and the size of the logo square.
	const float Distance = 5f;
	const float LogoSize = 0.3f;
	// 10,000 nits is the top of the PQ range, so the peak step's background is as bright as a display can show.
	const float BackgroundNits = 10000f;
	// The peak brightness used for the preview while the black and peak steps run.
	const float OpenMaxNits = 5000f;

	Step step;
	GraphicsConfig.Settings edit;
	Action changed;
	Action done;
	Material logoMaterial;
	Material backgroundMaterial;
	GameObject label;
	Canvas screen;
	RectTransform dialogs;
	RectTransform menus;
	bool ended;
	readonly List<Material> made = new List<Material>();

	public static void Run(Step p_step, GraphicsConfig.Settings p_edit, Action p_changed, Action p_done) {
		GameObject owner = new GameObject("HDR calibration");
		HdrCalibration page = owner.AddComponent<HdrCalibration>();
		page.step = p_step;
		page.edit = p_edit;
		page.changed = p_changed;
		page.done = p_done;
		page.Build();
	}

	void Build() {
		// Far away from the rest of the world, so nothing else reaches the frame.
		transform.position = new Vector3(0f, -100000f, 0f);

		Camera camera = gameObject.AddComponent<Camera>();
		camera.orthographic = true;
		// The view is two units tall; the 10 × 10 background covers it up to an aspect of 5.
		camera.orthographicSize = 1f;
		camera.nearClipPlane = 0.1f;
		// The quads at 5 and 5.1 fall inside 0.1–10, with the background just behind the logo and
		// swatches.
		camera.farClipPlane = 10f;
		camera.depth = 1000f;

		HDAdditionalCameraData hd = gameObject.AddComponent<HDAdditionalCameraData>();
		hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
		hd.backgroundColorHDR = Color.black;
		hd.volumeLayerMask = 1;
		// Without this, the override mask below isn't applied.
		hd.customRenderingSettings = true;
		// Everything that would change the test image.
		foreach (FrameSettingsField field in new[] {
				FrameSettingsField.Bloom, FrameSettingsField.MotionBlur,
				FrameSettingsField.AtmosphericScattering, FrameSettingsField.ExposureControl,
				FrameSettingsField.Vignette, FrameSettingsField.ChromaticAberration,
				FrameSettingsField.FilmGrain, FrameSettingsField.Dithering,
				FrameSettingsField.LensDistortion, FrameSettingsField.SSAO,
				FrameSettingsField.SSR, FrameSettingsField.SSGI,
				FrameSettingsField.RayTracing,
				FrameSettingsField.DepthOfField}) {
			// The mask bit has to be set, or the SetEnabled value below is ignored for that field.
			hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint) field] = true;
			hd.renderingPathCustomFrameSettings.SetEnabled(field, false);
		}

		backgroundMaterial = FullBright();
		logoMaterial = FullBright();

		Quad("Background", backgroundMaterial, new Vector3(0f, 0f, Distance + 0.1f), new Vector3(10f, 10f, 1f));
		// The black and peak steps show the logo square against the background; the paper-white step shows
		// a row of colour swatches instead.
		if (step == Step.PaperWhite) {
			Color[] colors = {
				Color.white, new Color(0.75f, 0.75f, 0.75f), new Color(0.5f, 0.5f, 0.5f),
				new Color(0.25f, 0.25f, 0.25f), new Color(0.9f, 0.2f, 0.1f), new Color(0.2f, 0.75f, 0.2f),
				new Color(0.2f, 0.35f, 0.9f), new Color(0.95f, 0.8f, 0.25f)};
			for (int index = 0; index < colors.Length; index++) {
				Material material = FullBright();
				// The colours are written in sRGB and converted, since the quads are drawn in
				// linear light.
				SetEmission(material, colors[index].linear.r, colors[index].linear.g, colors[index].linear.b);
				float spacing = 0.47f;
				// Four per row at 0.47 spacing: x = -0.7, -0.23, 0.24, 0.71, with rows at ±0.25.
				// The 0.4-wide swatches leave 0.07 gaps.
				Quad("Swatch", material, new Vector3(-0.7f + (index % 4) * spacing, index < 4 ? 0.25f : -0.25f, Distance), new Vector3(0.4f, 0.4f, 1f));
			}
			// A grey backdrop behind the swatches.
			SetEmission(backgroundMaterial, 0.18f, 0.18f, 0.18f);
		} else {
			Quad("Logo", logoMaterial, new Vector3(0f, 0f, Distance), new Vector3(LogoSize, LogoSize, 1f));
		}

		ShellView view = ShellView.Current;
		screen = view.GetComponent<Canvas>();
		// OnDestroy switches these three back on.
		screen.enabled = false;
		dialogs = view.Dialogs;
		menus = view.Menus;
		dialogs.gameObject.SetActive(false);
		menus.gameObject.SetActive(false);

		Refresh();
	}

	Material FullBright() {
		// A black lit material whose emission alone gives the colour.
		Material material = new Material(Shader.Find("HDRP/Lit"));
		material.SetColor("_BaseColor", Color.black);
		// Keeps camera exposure from scaling the emission.
		material.SetFloat("_EmissiveExposureWeight", 0f);
		HDMaterial.ValidateMaterial(material);
		// Listed so OnDestroy can destroy it; the quads go with this object.
		made.Add(material);
		return material;
	}

	static void SetEmission(Material p_material, float p_r, float p_g, float p_b) {
		p_material.SetVector("_EmissiveColor", new Vector4(p_r, p_g, p_b, 1f));
	}

	void Quad(string p_name, Material p_material, Vector3 p_at, Vector3 p_scale) {
		GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
		quad.name = p_name;
		Destroy(quad.GetComponent<Collider>());
		quad.transform.SetParent(transform, false);
		quad.transform.localPosition = p_at;
		quad.transform.localScale = p_scale;
		MeshRenderer mesh = quad.GetComponent<MeshRenderer>();
		mesh.sharedMaterial = p_material;
		mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
	}

	float[] Steps {
		get {
			Step currentStep = step;
			if (currentStep != Step.Black) {
				if (currentStep != Step.Peak) {
					return GraphicsConfig.PaperWhiteSteps;
				}
				return GraphicsConfig.MaxNitsSteps;
			}
			return GraphicsConfig.MinNitsSteps;
		}
	}

	float Value {
		get {
			Step currentStep = step;
			if (currentStep != Step.Black) {
				if (currentStep != Step.Peak) {
					return edit.paperWhite;
				}
				return edit.maxNits;
			}
			return edit.minNits;
		}
		set {
			if (step == Step.Black) {
				edit.minNits = value;
			} else if (step == Step.Peak) {
				edit.maxNits = value;
			} else {
				edit.paperWhite = value;
			}
		}
	}

	/// <summary>
	/// Black level keeps up to three decimals; the others show whole nits. 0.005 shows as "0.005
	/// nits", 0.0004 as "0 nits".
	/// </summary>
	public static string Text(Step p_step, GraphicsConfig.Settings p_settings) {
		if (p_step == Step.Black) {
			return $"{p_settings.minNits:0.###} nits";
		} else if (p_step == Step.Peak) {
			return $"{p_settings.maxNits:0} nits";
		}
		return $"{p_settings.paperWhite:0} nits";
	}

	void Refresh() {
		// The overrides below go to a copy, so edit keeps only the user's choices.
		GraphicsConfig.Settings settings = edit.Clone();
		if (step != Step.PaperWhite) {
			settings.tonemap = 0;
			settings.minNits = 0f;
			settings.maxNits = OpenMaxNits;
			// The logo's level relative to paper white; the peak step puts the background at the top of the range.
			float level = Value / settings.paperWhite;
			SetEmission(logoMaterial, level, level, level);
			float background = step == Step.Peak ? BackgroundNits / settings.paperWhite : 0f;
			SetEmission(backgroundMaterial, background, background, background);
		}
		GraphicsConfig.Preview(settings);

		const string helpBlack = "BLACK LEVEL: lower until the square just disappears";
		const string helpPeak = "PEAK BRIGHTNESS: raise until the square just disappears";
		const string helpWhite = "PAPER WHITE: set the white swatch to a comfortable white";
		string help = step == Step.Black ? helpBlack : step == Step.Peak ? helpPeak : helpWhite;

		// The help line with the current value at the top of the screen.
		if (label != null) {
			// Rebuilt each time because its width follows the text.
			Destroy(label);
		}
		VfxFont font = ShellMain.Instance.BodyFont;
		string text = $"{help}    {Text(step, edit)}    < > adjust, Enter done";
		// Adds 6 px on each side, matching the text's x of 6; the height adds 4 px above and
		// below.
		int width = ShellChrome.Width(font, text) + 12;
		VfxImage image = new VfxImage(width, font.Height + 8, 13);
		ShellChrome.Bevel(image, 0, 0, image.Width, image.Height, false);
		ShellChrome.Label(image, font, text, 6, 4, 1);
		// (640 - width) / 2 centres it on a 640-pixel layout, 8 px from the top.
		label = ShellImage.Add((RectTransform) dialogs.parent, image, (640 - width) / 2, 8, "Calibration label").gameObject;
	}

	void Update() {
		if (ended) {
			return;
		}
		Keyboard keyboard = CheatCodes.GameKeyboard;
		Mouse mouse = Mouse.current;
		int move = 0;
		if (keyboard != null) {
			// One step per press: a held arrow doesn't repeat.
			if (keyboard.leftArrowKey.wasPressedThisFrame) {
				move = -1;
			}
			if (keyboard.rightArrowKey.wasPressedThisFrame) {
				move = 1;
			}
			// This is checked after the arrows, so an arrow pressed in the same frame is dropped.
			if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame) {
				End();
				return;
			}
		}
		if (mouse != null) {
			// The wheel steps like the arrows; the left button ends the page.
			float wheel = mouse.scroll.ReadValue().y;
			if (wheel != 0f) {
				// Only the sign counts, so one wheel event moves one step however far it scrolls.
				// It overrides an arrow press in that frame.
				move = System.Math.Sign(wheel);
			}
			if (mouse.leftButton.wasPressedThisFrame) {
				End();
				return;
			}
		}
		if (move == 0) {
			return;
		}

		float[] list = Steps;
		// This needs an exact float match; a value off the list gives -1.
		int current = Array.IndexOf(list, Value);
		if (current < 0) {
			// A value that isn't one of the steps moves from the nearest step.
			current = Nearest(list, Value);
		}
		int next = Mathf.Clamp(current + move, 0, list.Length - 1);
		// Only an exact step at either end stops here; an off-list value still snaps. With steps
		// ending at 1000 and a value of 1200, an upward press clamps to the last index and sets
		// 1000.
		if (next == current && Array.IndexOf(list, Value) >= 0) {
			return;
		}
		Value = list[next];
		Refresh();
		changed?.Invoke();
	}

	static int Nearest(float[] p_steps, float p_value) {
		int best = 0;
		for (int index = 1; index < p_steps.Length; index++) {
			// Strictly less, so a tie keeps the lower index.
			if (Mathf.Abs(p_steps[index] - p_value) < Mathf.Abs(p_steps[best] - p_value)) {
				best = index;
			}
		}
		return best;
	}

	void End() {
		// Stops Update for the rest of this frame and tells OnDestroy to report done.
		ended = true;
		// OnDestroy brings the canvas back and tells the caller it's over.
		Destroy(gameObject);
	}

	void OnDestroy() {
		if (label != null) {
			Destroy(label);
		}
		if (screen != null) {
			screen.enabled = true;
		}
		if (dialogs != null) {
			dialogs.gameObject.SetActive(true);
		}
		if (menus != null) {
			menus.gameObject.SetActive(true);
		}
		foreach (Material material in made) {
			Destroy(material);
		}
		// Back to the edited settings without the calibration's overrides.
		GraphicsConfig.Preview(edit);
		// Only a close through End reports done. A page destroyed any other way still restores the
		// screen but doesn't call done.
		if (ended) {
			done?.Invoke();
		}
	}
}
