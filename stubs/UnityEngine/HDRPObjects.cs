// Stand-in for HDRP's per-object data and helpers, written from the game's calls: HDAdditionalCameraData and its
// frame settings, HDAdditionalLightData, HDMaterial, DecalProjector, the data-driven lens flares, HDR output
// settings, the dynamic resolution hook and light units. Plain: they keep what is set, draw nothing. HDMaterial
// writes the material properties HDRP's helpers write, since the game reads them back.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>What each display reports about HDR output. No display here takes HDR, so none is available.</summary>
    public class HDROutputSettings
    {
        public static HDROutputSettings main = new HDROutputSettings();
        public static HDROutputSettings[] displays = { main };

        public bool available => false;
        public bool active { get; private set; }
        public GraphicsFormat graphicsFormat { get; private set; }
        public float paperWhiteNits { get; set; }
        public int maxToneMapLuminance { get; private set; }

        /// <summary>Takes the request only where the display is available, as Unity does.</summary>
        public void RequestHDRModeChange(bool enabled)
        {
            if (available) active = enabled;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public delegate float PerformDynamicRes();
    public enum DynamicResScalePolicyType { ReturnsPercentage, ReturnsMinMaxLerpFactor }

    public class DynamicResolutionHandler
    {
        private static PerformDynamicRes s_Scaler;
        private static DynamicResScalePolicyType s_ScalerType;

        public static void SetDynamicResScaler(PerformDynamicRes scaler, DynamicResScalePolicyType scalerType = DynamicResScalePolicyType.ReturnsMinMaxLerpFactor)
        {
            s_Scaler = scaler;
            s_ScalerType = scalerType;
        }
    }

    public enum SRPLensFlareType { Image, Circle, Polygon, Ring, LensFlareDataSRP }
    public enum SRPLensFlareBlendMode { Additive, Screen, Premultiply, Lerp }

    [Serializable]
    public sealed class LensFlareDataElementSRP
    {
        public SRPLensFlareType flareType = SRPLensFlareType.Circle;
        public Color tint = Color.white;
        public bool modulateByLightColor = true;
        public float fallOff = 1f;
        public float uniformScale = 1f;
        public float localIntensity = 1f;
        public SRPLensFlareBlendMode blendMode = SRPLensFlareBlendMode.Additive;
    }

    public sealed class LensFlareDataSRP : ScriptableObject
    {
        public LensFlareDataElementSRP[] elements = new LensFlareDataElementSRP[0];
    }

    public sealed class LensFlareComponentSRP : MonoBehaviour
    {
        public LensFlareDataSRP lensFlareData;
        public float intensity = 1f;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField
    {
        None = -1,
        CustomPass = 6,
        ContactShadows = 21,
        SSR = 23,
        SSAO = 24,
        AtmosphericScattering = 27,
        ExposureControl = 32,
        DepthOfField = 81,
        MotionBlur = 82,
        Bloom = 84,
        LensDistortion = 85,
        ChromaticAberration = 86,
        Vignette = 87,
        FilmGrain = 89,
        Dithering = 90,
        RayTracing = 92,
        TransparentSSR = 94,
        SSGI = 95,
    }

    /// <summary>128 flags, one per frame-settings field.</summary>
    public struct BitArray128
    {
        private ulong m_Data1, m_Data2;

        public bool this[uint index]
        {
            get => index < 64 ? (m_Data1 & (1UL << (int)index)) != 0 : (m_Data2 & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) m_Data1 = value ? m_Data1 | (1UL << (int)index) : m_Data1 & ~(1UL << (int)index);
                else m_Data2 = value ? m_Data2 | (1UL << (int)(index - 64)) : m_Data2 & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct FrameSettings
    {
        private BitArray128 m_BitDatas;

        public bool IsEnabled(FrameSettingsField field) => field != FrameSettingsField.None && m_BitDatas[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value)
        {
            if (field != FrameSettingsField.None) m_BitDatas[(uint)field] = value;
        }

        /// <summary>A camera's defaults: every effect on but transparent SSR and SSGI.</summary>
        internal static FrameSettings CameraDefault()
        {
            var settings = new FrameSettings();
            foreach (FrameSettingsField field in Enum.GetValues(typeof(FrameSettingsField)))
                settings.SetEnabled(field, field != FrameSettingsField.TransparentSSR && field != FrameSettingsField.SSGI);
            return settings;
        }
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public LayerMask volumeLayerMask = 1;
        public AntialiasingMode antialiasing = AntialiasingMode.None;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings = FrameSettings.CameraDefault();
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        private int m_ShadowResolution = 512;
        private int m_ShadowResolutionLevel;
        private bool m_ShadowResolutionOverride;

        public bool affectsVolumetric { get; set; } = true;
        public bool useRayTracedShadows { get; set; }

        public void SetShadowResolution(int resolution) => m_ShadowResolution = resolution;
        public void SetShadowResolutionLevel(int level) => m_ShadowResolutionLevel = level;
        public void SetShadowResolutionOverride(bool useOverride) => m_ShadowResolutionOverride = useOverride;
    }

    /// <summary>HDRP's material helpers: each writes the property HDRP's Lit shaders keep the setting in.</summary>
    public static class HDMaterial
    {
        public static void SetAlphaClipping(Material material, bool value) => material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f);
        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);
        public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1f : 0f);

        /// <summary>Whether the material is one of HDRP's: the keywords it would set up change nothing here.</summary>
        public static bool ValidateMaterial(Material material) =>
            material != null && material.shader != null && material.shader.name.StartsWith("HDRP/", StringComparison.Ordinal);
    }

    public class DecalProjector : MonoBehaviour
    {
        private float m_FadeFactor = 1f;
        private float m_DrawDistance = 1000f;

        public Material material { get; set; }
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public Vector3 size { get; set; } = Vector3.one;
        public Vector2 uvScale { get; set; } = Vector2.one;
        public Vector2 uvBias { get; set; } = Vector2.zero;
        public bool affectsTransparency { get; set; }
        public float fadeFactor { get => m_FadeFactor; set => m_FadeFactor = Mathf.Clamp01(value); }
        public float drawDistance { get => m_DrawDistance; set => m_DrawDistance = Mathf.Max(0f, value); }
    }
}
