using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

// The light-amplification overlay, as a post-process.
//
// A global volume's channel mixer turns the whole picture into the tint, by the
// luminance weights 21.26 / 71.52 / 7.22.
//
// Renderers the shader marks as unlit are drawn a second time after the lit
// scene has been saved, and a cross-fade pass blends the saved scene back over
// the buffer, so those objects keep their own colours.
//
// The weight is animated rather than switched, in SimClock ticks, so it scales
// with the clock and not the frame rate.
[RequireComponent(typeof(Camera))]
public sealed class LightAmp : MonoBehaviour
{
	/// <summary>
	/// A full fade from 0 to 1 takes 181 ticks: a frame spanning 10 ticks moves the weight by
	/// 10/181, about 0.055.
	/// </summary>
	private const int FadeTicks = 181;

	static readonly Color Green = new Color(0.25f, 1f, 0.25f);

	// The infrared tint of the native mercs setting, or green while it is off.
	private static Color Tint => WeaponDef.NativeMercs ? ScreenFlash.InfraredTint : Green;

	static readonly int FadeId = Shader.PropertyToID("_LightAmpFade");

	// The custom passes that redraw the unlit renderers. Attached at Awake and
	// left disabled until the effect is on.
	private CustomPassVolume unlit;
	private DrawRenderersCustomPass unlitDraw;
	private Camera camera;
	private Volume volume;

	public static void Attach(Camera p_camera)
	{
		// Repeated calls are harmless: a null camera or one that already has the component is left
		// alone.
		if (p_camera == null || p_camera.GetComponent<LightAmp>() != null) return;
		p_camera.gameObject.AddComponent<LightAmp>();
	}

	private const string UnlitShader = "Shaders/SatelliteUnlit";

	private void Awake()
	{
		camera = GetComponent<Camera>();
		unlit = DrawUnlit(camera);
		if (unlit != null)
		{
			unlitDraw = unlit.customPasses.Find(p => p is DrawRenderersCustomPass) as DrawRenderersCustomPass;
		}

		// One global volume, an override weight rather than toggling the volume
		// component so the animation is a single float. Priority above
		// every scene volume.
		var volumeObject = new GameObject("Light amplification volume");
		volumeObject.transform.SetParent(transform, false);
		volume = volumeObject.AddComponent<Volume>();
		volume.isGlobal = true;
		volume.priority = 1001f;
		volume.weight = 0f;

		var profile = ScriptableObject.CreateInstance<VolumeProfile>();
		mixer = profile.Add<ChannelMixer>(overrides: true);
		Mix(Tint);

		volume.sharedProfile = profile;
		// Seeded here so the first LateUpdate measures from Awake, not from tick 0.
		lastTime = SimClock.Current;
	}

	private float fade;
	private int lastTime;

	private void LateUpdate()
	{
		int now = SimClock.Current;
		// Clamped at zero so a clock that steps backwards never reverses the fade.
		float step = Mathf.Max(0, now - lastTime) / (float)FadeTicks;
		lastTime = now;

		fade = Mathf.MoveTowards(fade, SystemSettings.InfraredOn ? 1f : 0f, step);
		volume.weight = fade;
		// Re-mixed only when the tint changes, as when the native mercs setting is flipped.
		if (Tint != mixed) Mix(Tint);
		Shader.SetGlobalFloat(FadeId, fade);

		// The unlit passes run only while the overlay shows at all.
		if (unlit != null)
		{
			// With fade at 0 the three passes are skipped entirely.
			unlit.enabled = fade > 0f;
			// Follows the camera's culling mask each frame, so the redraw covers only layers this
			// camera draws.
			if (unlitDraw != null) unlitDraw.layerMask = camera.cullingMask;
		}
	}

	private ChannelMixer mixer;
	private Color mixed;

	private void Mix(Color p_tint)
	{
		mixed = p_tint;
		// Each output channel is the same luminance sum scaled by one tint component; the weights
		// add to 100, so a white pixel under Green gives 25 / 100 / 25.
		mixer.redOutRedIn.Override(p_tint.r * 21.26f);
		mixer.redOutGreenIn.Override(p_tint.r * 71.52f);
		mixer.redOutBlueIn.Override(p_tint.r * 7.22f);

		mixer.greenOutRedIn.Override(p_tint.g * 21.26f);
		mixer.greenOutGreenIn.Override(p_tint.g * 71.52f);
		mixer.greenOutBlueIn.Override(p_tint.g * 7.22f);

		mixer.blueOutRedIn.Override(p_tint.b * 21.26f);
		mixer.blueOutGreenIn.Override(p_tint.b * 71.52f);
		mixer.blueOutBlueIn.Override(p_tint.b * 7.22f);
	}

	// Three passes: save the lit scene, draw the unlit renderers into the
	// camera's buffer, then cross-fade from the saved copy.
	private static CustomPassVolume DrawUnlit(Camera p_camera)
	{
		var unlitShader = Resources.Load<Shader>(UnlitShader);
		var blend = Resources.Load<Shader>("Shaders/LightAmpBlend");
		if (unlitShader == null || blend == null)
		{
			Debug.LogError("LightAmp: Shaders/SatelliteUnlit or LightAmpBlend didn't load.");
			return null;
		}

		var volume = p_camera.gameObject.AddComponent<CustomPassVolume>();
		volume.isGlobal = true;
		volume.targetCamera = p_camera;
		volume.injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
		// Off at Awake, and held there until the effect is on.
		volume.enabled = false;

		// The blend's input. The buffer it draws into holds the lit scene, so
		// it has to be copied out first.
		var save = new SaveLitPass { name = "Light amp save lit" };
		// Pass order matters: save must run before the unlit draw overwrites the colour buffer,
		// and the cross-fade must run last.
		volume.customPasses.Add(save);
		var unlitPass = new DrawRenderersCustomPass
		{
			name = "Light amp unlit",
			layerMask = -1,
			renderQueueType = CustomPass.RenderQueueType.AllOpaque,
			overrideMode = DrawRenderersCustomPass.OverrideMaterialMode.Shader,
			overrideShader = unlitShader,
			overrideShaderPassName = "SatelliteUnlit"
		};
		unlitPass.targetColorBuffer = CustomPass.TargetBuffer.Camera;
		// Depth goes to the custom buffer, cleared each frame, so the unlit renderers are
		// depth-tested only against each other.
		unlitPass.targetDepthBuffer = CustomPass.TargetBuffer.Custom;
		unlitPass.clearFlags = ClearFlag.Depth;
		unlitPass.overrideDepthState = true;
		unlitPass.depthCompareFunction = CompareFunction.LessEqual;
		unlitPass.depthWrite = true;
		volume.customPasses.Add(unlitPass);
		volume.customPasses.Add(new BlendLitPass { name = "Light amp cross-fade", Saved = save, Shader = blend });
		return volume;
	}

	// What the lit scene was, before the unlit pass drew over the buffer it is
	// in.
	private sealed class SaveLitPass : CustomPass
	{
		public RTHandle Lit;

		protected override void Setup(ScriptableRenderContext p_renderContext, CommandBuffer p_cmd)
		{
			Lit = RTHandles.Alloc(Vector2.one, TextureXR.slices, dimension: TextureXR.dimension,
				colorFormat: UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat,
				useDynamicScale: true, name: "Light amp lit");
		}

		protected override void Execute(CustomPassContext p_ctx)
		{
			CustomPassUtils.Copy(p_ctx, p_ctx.cameraColorBuffer, Lit, 0, 0);
		}

		protected override void Cleanup()
		{
			Lit?.Release();
		}
	}

	// The cross-fade pass: reads the lit scene out of the copy the save pass
	// left and draws it full screen through its own shader.
	private sealed class BlendLitPass : CustomPass
	{
		private static readonly int LitId = Shader.PropertyToID("_LightAmpLit");

		public SaveLitPass Saved;
		public Shader Shader;

		private Material material;

		protected override void Setup(ScriptableRenderContext p_renderContext, CommandBuffer p_cmd)
		{
			material = CoreUtils.CreateEngineMaterial(Shader);
		}

		protected override void Execute(CustomPassContext p_ctx)
		{
			// Without a saved copy there is nothing to fade from, so the buffer keeps the unlit
			// draw.
			if (Saved?.Lit == null) return;
			p_ctx.propertyBlock.SetTexture(LitId, Saved.Lit);
			CoreUtils.SetRenderTarget(p_ctx.cmd, p_ctx.cameraColorBuffer, ClearFlag.None, 0, CubemapFace.Unknown, -1);
			CoreUtils.DrawFullScreen(p_ctx.cmd, material, p_ctx.propertyBlock, 0);
		}

		protected override void Cleanup()
		{
			CoreUtils.Destroy(material);
		}
	}

	private void OnDestroy()
	{
		// The profile was created in Awake and belongs to no asset, so it is destroyed here.
		if (volume != null) Destroy(volume.sharedProfile);
	}
}
