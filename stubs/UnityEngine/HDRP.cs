// Stand-in for the Scriptable Render Pipeline's volume framework and HDRP's volume components, written from the
// game's calls: Volume, VolumeProfile (Add, TryGet, Has), VolumeComponent and the parameter classes, and
// the sky, fog, shadow, lighting and post-processing overrides the game sets. Plain: each keeps what is set, with
// HDRP's defaults until then, and nothing is drawn. Volume.profile hands out the volume's own copy of the shared
// profile, as Unity does.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public virtual bool overrideState { get; set; }
        internal VolumeParameter Copy() => (VolumeParameter)MemberwiseClone();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() : this(default, false) { }
        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override string ToString() => $"{value} ({overrideState})";
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedIntParameter : IntParameter
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class NoInterpClampedIntParameter : ClampedIntParameter
    {
        public NoInterpClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, min, max, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
            this.showEyeDropper = showEyeDropper;
        }
    }

    public class LayerMaskParameter : VolumeParameter<LayerMask>
    {
        public LayerMaskParameter(LayerMask value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class CubemapParameter : VolumeParameter<Texture>
    {
        public CubemapParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class TextureCurveParameter : VolumeParameter<TextureCurve>
    {
        public TextureCurveParameter(TextureCurve value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>A curve the post-processing reads as a texture: here it keeps the curve it was made from.</summary>
    public class TextureCurve
    {
        private readonly AnimationCurve m_Curve;
        private readonly float m_ZeroValue;
        private readonly bool m_Loop;
        private readonly Vector2 m_Range;

        public TextureCurve(AnimationCurve baseCurve, float zeroValue, bool loop, in Vector2 bounds)
        {
            m_Curve = baseCurve;
            m_ZeroValue = zeroValue;
            m_Loop = loop;
            m_Range = bounds;
        }
    }

    public enum HDRACESPreset { ACES1000Nits = 2, ACES2000Nits = 3, ACES4000Nits = 4 }

    /// <summary>A set of overrides a profile holds; its parameters are the fields of type VolumeParameter.</summary>
    public class VolumeComponent : ScriptableObject
    {
        private ReadOnlyCollection<VolumeParameter> m_Parameters;

        public bool active { get; set; } = true;

        public ReadOnlyCollection<VolumeParameter> parameters => m_Parameters ??= new ReadOnlyCollection<VolumeParameter>(CollectParameters());

        private List<VolumeParameter> CollectParameters()
        {
            var list = new List<VolumeParameter>();
            for (Type t = GetType(); t != null && t != typeof(VolumeComponent); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p)
                        list.Add(p);
            return list;
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }

        /// <summary>A copy whose parameters are its own (the profile copy Volume.profile makes).</summary>
        internal VolumeComponent Copy()
        {
            var copy = (VolumeComponent)ShallowCopy();
            copy.ResetIdentity();
            copy.m_Parameters = null;
            for (Type t = GetType(); t != null && t != typeof(VolumeComponent); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p)
                        f.SetValue(copy, p.Copy());
            return copy;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty = true;

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type))
                throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(type);
            component.name = type.Name;
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            isDirty = true;
            return component;
        }

        public bool Has(Type type) => components.Exists(c => c.GetType() == type);

        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);

        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
            {
                if (c.GetType() == type)
                {
                    component = (T)c;
                    return true;
                }
            }
            component = null;
            return false;
        }

        internal VolumeProfile Copy()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name + "(Clone)";
            foreach (VolumeComponent c in components) copy.components.Add(c.Copy());
            return copy;
        }
    }

    public class Volume : MonoBehaviour
    {
        private VolumeProfile m_InternalProfile;

        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        /// <summary>The volume's own profile: a copy of the shared one, made on first use.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (m_InternalProfile == null)
                {
                    m_InternalProfile = sharedProfile != null ? sharedProfile.Copy() : ScriptableObject.CreateInstance<VolumeProfile>();
                }
                return m_InternalProfile;
            }
            set => m_InternalProfile = value;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static, Dynamic }
    public enum SkyIntensityMode { Exposure, Multiplier, Lux }
    public enum EnvironmentUpdateMode { OnChanged = 0, OnDemand, Realtime }
    public enum FogColorMode { ConstantColor, SkyColor }
    public enum RayCastingMode { RayMarching = 1, RayTracing = 2, Mixed = 4 }
    public enum ExposureMode { Fixed = 0, Automatic = 1, AutomaticHistogram = 4, CurveMapping = 2, UsePhysicalCamera = 3 }
    public enum TonemappingMode { None, Neutral, ACES, Custom, External }

    public sealed class SkyAmbientModeParameter : VolumeParameter<SkyAmbientMode>
    {
        public SkyAmbientModeParameter(SkyAmbientMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class SkyIntensityParameter : VolumeParameter<SkyIntensityMode>
    {
        public SkyIntensityParameter(SkyIntensityMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class EnvUpdateParameter : VolumeParameter<EnvironmentUpdateMode>
    {
        public EnvUpdateParameter(EnvironmentUpdateMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class FogColorParameter : VolumeParameter<FogColorMode>
    {
        public FogColorParameter(FogColorMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class RayCastingModeParameter : VolumeParameter<RayCastingMode>
    {
        public RayCastingModeParameter(RayCastingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class ExposureModeParameter : VolumeParameter<ExposureMode>
    {
        public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class HDRACESPresetParameter : VolumeParameter<HDRACESPreset>
    {
        public HDRACESPresetParameter(HDRACESPreset value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public SkyAmbientModeParameter skyAmbientMode = new SkyAmbientModeParameter(SkyAmbientMode.Dynamic);
    }

    public abstract class SkySettings : VolumeComponent
    {
        public SkyIntensityParameter skyIntensityMode = new SkyIntensityParameter(SkyIntensityMode.Exposure);
        public MinFloatParameter multiplier = new MinFloatParameter(1f, 0f);
        public MinFloatParameter upperHemisphereLuxValue = new MinFloatParameter(1f, 0f);
        public FloatParameter desiredLuxValue = new FloatParameter(20000f);
        public EnvUpdateParameter updateMode = new EnvUpdateParameter(EnvironmentUpdateMode.OnChanged);
    }

    public sealed class HDRISky : SkySettings
    {
        public CubemapParameter hdriSky = new CubemapParameter(null);
    }

    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public FogColorParameter colorMode = new FogColorParameter(FogColorMode.SkyColor);
        public ColorParameter color = new ColorParameter(Color.grey, true, false, true);
        public MinFloatParameter maxFogDistance = new MinFloatParameter(5000f, 0f);
        public ClampedFloatParameter mipFogMaxMip = new ClampedFloatParameter(0.5f, 0f, 1f);
        public FloatParameter baseHeight = new FloatParameter(0f);
        public FloatParameter maximumHeight = new FloatParameter(50f);
        public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);
    }

    public sealed class IndirectLightingController : VolumeComponent
    {
        public MinFloatParameter indirectDiffuseLightingMultiplier = new MinFloatParameter(1f, 0f);
    }

    public sealed class HDShadowSettings : VolumeComponent
    {
        public MinFloatParameter maxShadowDistance = new MinFloatParameter(500f, 0f);
        public NoInterpClampedIntParameter cascadeShadowSplitCount = new NoInterpClampedIntParameter(4, 1, 4);
    }

    public sealed class ScreenSpaceReflection : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(true);
        public RayCastingModeParameter tracing = new RayCastingModeParameter(RayCastingMode.RayMarching);
    }

    public sealed class RecursiveRendering : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        public LayerMaskParameter layerMask = new LayerMaskParameter(-1);
        public ClampedIntParameter maxDepth = new ClampedIntParameter(4, 1, 10);
        public MinFloatParameter rayLength = new MinFloatParameter(10f, 0f);
        public ClampedFloatParameter minSmoothness = new ClampedFloatParameter(0.5f, 0f, 1f);
    }

    public sealed class GlobalIllumination : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        public RayCastingModeParameter tracing = new RayCastingModeParameter(RayCastingMode.RayMarching);
    }

    public sealed class ScreenSpaceAmbientOcclusion : VolumeComponent
    {
        public BoolParameter rayTracing = new BoolParameter(false);
    }

    public sealed class ContactShadows : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
    }

    public sealed class Bloom : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
        public FloatParameter compensation = new FloatParameter(0f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
        public HDRACESPresetParameter acesPreset = new HDRACESPresetParameter(HDRACESPreset.ACES1000Nits);
        public BoolParameter detectPaperWhite = new BoolParameter(false);
        public ClampedFloatParameter paperWhite = new ClampedFloatParameter(300f, 0f, 400f);
        public BoolParameter detectBrightnessLimits = new BoolParameter(true);
        public ClampedFloatParameter minNits = new ClampedFloatParameter(0.005f, 0f, 50f);
        public ClampedFloatParameter maxNits = new ClampedFloatParameter(1000f, 0f, 5000f);
    }

    public sealed class ColorCurves : VolumeComponent
    {
        public TextureCurveParameter master = new TextureCurveParameter(new TextureCurve(new AnimationCurve(), 0f, false, new Vector2(0f, 1f)));
    }

    public sealed class ChannelMixer : VolumeComponent
    {
        public ClampedFloatParameter redOutRedIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter redOutGreenIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter redOutBlueIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter greenOutRedIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter greenOutGreenIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter greenOutBlueIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutRedIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutGreenIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutBlueIn = new ClampedFloatParameter(100f, -200f, 200f);
    }
}
