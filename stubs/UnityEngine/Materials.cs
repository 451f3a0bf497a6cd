// Stand-in for Unity's shaders and materials, written from the game's calls: Shader (Find by name, property ids,
// global properties and keywords), Material and MaterialPropertyBlock as property bags. The HDRP shaders the game
// finds by name (HDRP/Lit, HDRP/Unlit, HDRP/Decal) declare their properties with their defaults, so HasProperty,
// FindPropertyIndex and the getters answer as they do in Unity; any other shader declares what its materials
// have been given. Nothing is compiled or drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Property values by id: float, int, Vector4 (colours and vectors), Texture, Matrix4x4 and arrays.
    /// A texture's scale and offset live in the vector "name_ST", as in Unity.</summary>
    internal sealed class PropertyBag
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal void Set(int id, object value) => m_Values[id] = value;
        internal bool TryGet(int id, out object value) => m_Values.TryGetValue(id, out value);
        internal bool Has(int id) => m_Values.ContainsKey(id);
        internal void Clear() => m_Values.Clear();
        internal void CopyFrom(PropertyBag other)
        {
            foreach (var kv in other.m_Values) m_Values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
        }

        internal static float ToFloat(object v) => v is float f ? f : v is int i ? i : 0f;
        internal static Vector4 ToVector(object v) => v is Vector4 x ? x : default;
    }

    internal enum ShaderPropertyKind { Float, Int, Color, Vector, Texture }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_Names = new List<string>();
        private static readonly PropertyBag s_Globals = new PropertyBag();

        internal readonly List<(string name, ShaderPropertyKind kind, object value)> m_Properties = new List<(string, ShaderPropertyKind, object)>();
        /// <summary>True for the shaders whose properties are known; the others learn them from their materials.</summary>
        internal bool m_Known;
        internal string m_MainTexture = "_MainTex", m_MainColor = "_Color";
        private int m_RenderQueue = 2000;

        private Shader(string name) { this.name = name; }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_Shaders.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader(name);
            ShaderTable.Declare(s);
            s_Shaders[name] = s;
            return s;
        }

        public int renderQueue => m_RenderQueue;

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < m_Properties.Count; i++) if (m_Properties[i].name == propertyName) return i;
            return -1;
        }

        internal void Declare(string property, ShaderPropertyKind kind, object value)
        {
            if (FindPropertyIndex(property) < 0) m_Properties.Add((property, kind, value));
        }

        /// <summary>A shader not in the table takes on each property a material of it is given.</summary>
        internal void Learn(int id, ShaderPropertyKind kind)
        {
            if (m_Known) return;
            string property = IdToName(id);
            if (property.EndsWith("_ST")) return;
            Declare(property, kind, null);
        }

        internal bool Default(int id, out object value)
        {
            string property = IdToName(id);
            foreach (var p in m_Properties)
                if (p.name == property && p.value != null) { value = p.value; return true; }
            value = null;
            return false;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_Names.Count + 1;
                s_Ids[name] = id;
                s_Names.Add(name);
            }
            return id;
        }
        internal static string IdToName(int id) => id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : "";

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => s_Globals.TryGet(nameID, out object v) ? PropertyBag.ToFloat(v) : 0f;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);

    }

    /// <summary>The properties (with their defaults) of the shaders the game finds by name.</summary>
    internal static class ShaderTable
    {
        private const string Surface =
            "_AlphaCutoffEnable f 0; _AlphaCutoff f 0.5; _TransparentSortPriority f 0; _SurfaceType f 0; _BlendMode f 0; " +
            "_SrcBlend f 1; _DstBlend f 0; _AlphaSrcBlend f 1; _AlphaDstBlend f 0; _ZWrite f 1; _TransparentZWrite f 0; " +
            "_CullMode f 2; _CullModeForward f 2; _TransparentCullMode f 2; _OpaqueCullMode f 2; _ZTestDepthEqualForOpaque f 4; " +
            "_ZTestTransparent f 4; _DoubleSidedEnable f 0; _StencilRef f 0; _StencilWriteMask f 6; _StencilRefDepth f 8; " +
            "_StencilWriteMaskDepth f 8; _StencilRefMV f 40; _StencilWriteMaskMV f 40; _StencilRefDistortionVec f 4; " +
            "_StencilWriteMaskDistortionVec f 4; _AddPrecomputedVelocity f 0; _TransparentWritingMotionVec f 0; " +
            "_DistortionEnable f 0; _EmissiveColor c 0 0 0 1; _EmissiveColorMap t; _EmissiveColorLDR c 0 0 0 1; " +
            "_EmissiveIntensity f 1; _EmissiveIntensityUnit f 0; _UseEmissiveIntensity f 0; _EmissiveExposureWeight f 1; " +
            "_MainTex t; _Color c 1 1 1 1; _Cutoff f 0.5";

        private const string Lit =
            "_BaseColor c 1 1 1 1; _BaseColorMap t; _Metallic f 0; _Smoothness f 0.5; _MaskMap t; _MetallicRemapMin f 0; " +
            "_MetallicRemapMax f 1; _SmoothnessRemapMin f 0; _SmoothnessRemapMax f 1; _AlphaRemapMin f 0; _AlphaRemapMax f 1; " +
            "_AORemapMin f 0; _AORemapMax f 1; _NormalMap t; _NormalMapOS t; _NormalScale f 1; _BentNormalMap t; _BentNormalMapOS t; " +
            "_HeightMap t; _HeightAmplitude f 0.02; _HeightCenter f 0.5; _DetailMap t; _DetailAlbedoScale f 1; _DetailNormalScale f 1; " +
            "_DetailSmoothnessScale f 1; _TangentMap t; _TangentMapOS t; _Anisotropy f 0; _AnisotropyMap t; _SubsurfaceMask f 1; " +
            "_SubsurfaceMaskMap t; _Thickness f 1; _ThicknessMap t; _IridescenceThickness f 1; _IridescenceThicknessMap t; " +
            "_IridescenceMask f 1; _IridescenceMaskMap t; _CoatMask f 0; _CoatMaskMap t; _SpecularColor c 1 1 1 1; _SpecularColorMap t; " +
            "_AlbedoAffectEmissive f 0; _AlphaCutoffShadow f 0.5; _AlphaCutoffPrepass f 0.5; _AlphaCutoffPostpass f 0.5; " +
            "_TransparentDepthPrepassEnable f 0; _TransparentDepthPostpassEnable f 0; _TransparentBackfaceEnable f 0; " +
            "_EnableFogOnTransparent f 1; _EnableBlendModePreserveSpecularLighting f 1; _DoubleSidedNormalMode f 1; " +
            "_DoubleSidedConstants v 1 1 -1 0; _DoubleSidedGIMode f 0; _MaterialID f 1; _TransmissionEnable f 1; _DisplacementMode f 0; " +
            "_DepthOffsetEnable f 0; _ConservativeDepthOffsetEnable f 0; _UVBase f 0; _UVMappingMask v 1 0 0 0; _TexWorldScale f 1; " +
            "_InvTilingScale f 1; _ObjectSpaceUVMapping f 0; _NormalMapSpace f 0; _ReceivesSSR f 1; _ReceivesSSRTransparent f 0; " +
            "_SupportDecals f 1; _RayTracing f 0; _StencilRefGBuffer f 10; _StencilWriteMaskGBuffer f 14; _ZTestGBuffer f 4; " +
            "_UseShadowThreshold f 0; _DiffusionProfileHash f 0; _Ior f 1.5; _EmissionColor c 1 1 1 1; _SpecularOcclusionMode f 1; " +
            "_RefractionModel f 0; _LinkDetailsWithBase f 1";

        private const string Unlit =
            "_UnlitColor c 1 1 1 1; _UnlitColorMap t; _EnableFogOnTransparent f 0; _IncludeIndirectLighting f 1";

        private const string Decal =
            "_BaseColor c 1 1 1 1; _BaseColorMap t; _NormalMap t; _MaskMap t; _DecalBlend f 0.5; _NormalBlendSrc f 0; _MaskBlendSrc f 1; " +
            "_DecalMeshBiasType f 0; _DecalMeshDepthBias f 0; _DecalMeshViewBias f 0; _DrawOrder f 0; _AffectAlbedo f 1; _AffectNormal f 1; " +
            "_AffectAO f 0; _AffectMetal f 1; _AffectSmoothness f 1; _AffectEmission f 0; _EmissiveColor c 0 0 0 1; _EmissiveColorMap t; " +
            "_EmissiveColorLDR c 0 0 0 1; _EmissiveColorHDR c 0 0 0 1; _EmissiveIntensity f 1; _EmissiveIntensityUnit f 0; " +
            "_UseEmissiveIntensity f 0; _EmissiveExposureWeight f 1; _MetallicRemapMin f 0; _MetallicRemapMax f 1; " +
            "_SmoothnessRemapMin f 0; _SmoothnessRemapMax f 1; _AORemapMin f 0; _AORemapMax f 1; _DecalStencilRef f 16; " +
            "_DecalStencilWriteMask f 16";

        internal static void Declare(Shader s)
        {
            switch (s.name)
            {
                case "HDRP/Lit": s.m_MainTexture = "_BaseColorMap"; s.m_MainColor = "_BaseColor"; Add(s, Lit); Add(s, Surface); break;
                case "HDRP/Unlit": s.m_MainTexture = "_UnlitColorMap"; s.m_MainColor = "_UnlitColor"; Add(s, Unlit); Add(s, Surface); break;
                case "HDRP/Decal": s.m_MainTexture = "_BaseColorMap"; s.m_MainColor = "_BaseColor"; Add(s, Decal); break;
                default: return;
            }
            s.m_Known = true;
        }

        private static void Add(Shader s, string spec)
        {
            foreach (string entry in spec.Split(';'))
            {
                string[] w = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 2) continue;
                float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
                switch (w[1])
                {
                    case "f": s.Declare(w[0], ShaderPropertyKind.Float, F(2)); break;
                    case "c": s.Declare(w[0], ShaderPropertyKind.Color, new Vector4(F(2), F(3), F(4), F(5))); break;
                    case "v": s.Declare(w[0], ShaderPropertyKind.Vector, new Vector4(F(2), F(3), F(4), F(5))); break;
                    case "t": s.Declare(w[0], ShaderPropertyKind.Texture, null); break;
                }
            }
        }
    }

    public class Material : Object
    {
        internal readonly PropertyBag m_Bag = new PropertyBag();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private readonly Dictionary<string, bool> m_Passes = new Dictionary<string, bool>();
        private Shader m_Shader;
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        /// <summary>Instantiate's copy: its own properties, keywords and passes.</summary>
        internal override Object ShallowCopy() => new Material(this);

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public bool enableInstancing { get; set; }

        private string MainTex => m_Shader != null ? m_Shader.m_MainTexture : "_MainTex";
        private string MainColor => m_Shader != null ? m_Shader.m_MainColor : "_Color";
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTex); set => SetTextureOffset(MainTex, value); }
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }

        public string[] shaderKeywords
        {
            get => m_Keywords.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            set { m_Keywords.Clear(); if (value != null) foreach (string k in value) if (!string.IsNullOrEmpty(k)) m_Keywords.Add(k); }
        }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);

        public void SetShaderPassEnabled(string passName, bool enabled) => m_Passes[passName] = enabled;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            m_Bag.Clear();
            m_Bag.CopyFrom(mat.m_Bag);
            m_Keywords.Clear();
            foreach (string k in mat.m_Keywords) m_Keywords.Add(k);
            m_Passes.Clear();
            foreach (var kv in mat.m_Passes) m_Passes[kv.Key] = kv.Value;
            m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing;
        }

        // ---- properties ------------------------------------------------------------------------------------

        private void Put(int id, ShaderPropertyKind kind, object value)
        {
            m_Bag.Set(id, value);
            m_Shader?.Learn(id, kind);
        }

        private bool Value(int id, out object value)
        {
            if (m_Bag.TryGet(id, out value)) return true;
            return m_Shader != null && m_Shader.Default(id, out value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID)
        {
            if (m_Shader != null && m_Shader.FindPropertyIndex(Shader.IdToName(nameID)) >= 0) return true;
            return m_Shader != null && !m_Shader.m_Known && m_Bag.Has(nameID);
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Put(nameID, ShaderPropertyKind.Float, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Value(nameID, out object v) ? PropertyBag.ToFloat(v) : 0f;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Put(nameID, ShaderPropertyKind.Color, (Vector4)value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Value(nameID, out object v) ? PropertyBag.ToVector(v) : default(Vector4);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Put(nameID, ShaderPropertyKind.Vector, value);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Put(nameID, ShaderPropertyKind.Texture, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Bag.TryGet(nameID, out object v) ? v as Texture : null;

        private static int StId(int nameID) => Shader.PropertyToID(Shader.IdToName(nameID) + "_ST");
        private Vector4 St(int nameID) => m_Bag.TryGet(StId(nameID), out object v) ? PropertyBag.ToVector(v) : new Vector4(1, 1, 0, 0);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) { Vector4 st = St(nameID); m_Bag.Set(StId(nameID), new Vector4(value.x, value.y, st.z, st.w)); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { Vector4 st = St(nameID); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) { Vector4 st = St(nameID); m_Bag.Set(StId(nameID), new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { Vector4 st = St(nameID); return new Vector2(st.z, st.w); }

        public void SetVectorArray(int nameID, Vector4[] values) => m_Bag.Set(nameID, values?.Clone());
    }


    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyBag m_Bag = new PropertyBag();

        public bool isEmpty => m_Bag.m_Values.Count == 0;
        public void Clear() => m_Bag.Clear();

        public void SetColor(string name, Color value) => m_Bag.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetColor(int nameID, Color value) => m_Bag.Set(nameID, (Vector4)value);
        public void SetTexture(int nameID, Texture value) => m_Bag.Set(nameID, value);
    }
}
