// Stand-in for Unity's cameras, lights and drawing calls, written from the game's calls: Camera (its matrices
// and the world/viewport/screen conversions worked out for real from the transform and projection), Light,
// LayerMask, Graphics (Blit and CopyTexture move pixels; nothing else draws), GL, CommandBuffer, compute
// shaders and buffers, the render pipeline hooks, RenderSettings, QualitySettings, SystemInfo (compute support, no
// GPU), HDROutputSettings, Gizmos, AnimationCurve (evaluated as Unity does) and ColorUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        private float m_Aspect = -1f;
        private Rect m_Rect = new Rect(0, 0, 1, 1);
        private Matrix4x4? m_Projection, m_WorldToCamera;
        private float[] m_LayerCullDistances = new float[32];

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowDynamicResolution { get; set; }
        public float[] layerCullDistances
        {
            get => (float[])m_LayerCullDistances.Clone();
            set
            {
                if (value == null || value.Length != 32) { Debug.LogError("Array needs to contain exactly 32 floats for layerCullDistances."); return; }
                m_LayerCullDistances = (float[])value.Clone();
            }
        }

        /// <summary>The first enabled camera tagged MainCamera, as in Unity.</summary>
        public static Camera main => Engine.FindObjects(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        internal override void OnCloned(Component original) { m_LayerCullDistances = (float[])m_LayerCullDistances.Clone(); }

        // ---- viewport ------------------------------------------------------------------------------------

        private Vector2 TargetSize => targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);

        public Rect rect
        {
            get => m_Rect;
            set
            {
                float x = Mathf.Clamp01(value.x), y = Mathf.Clamp01(value.y);
                m_Rect = new Rect(x, y, Mathf.Clamp(value.xMax, x, 1f) - x, Mathf.Clamp(value.yMax, y, 1f) - y);
            }
        }

        public Rect pixelRect
        {
            get { Vector2 s = TargetSize; return new Rect(m_Rect.x * s.x, m_Rect.y * s.y, m_Rect.width * s.x, m_Rect.height * s.y); }
            set { Vector2 s = TargetSize; rect = new Rect(value.x / s.x, value.y / s.y, value.width / s.x, value.height / s.y); }
        }

        public float aspect
        {
            get { Rect r = pixelRect; return m_Aspect > 0f ? m_Aspect : r.height > 0f ? r.width / r.height : 1f; }
            set => m_Aspect = value;
        }

        // ---- matrices ------------------------------------------------------------------------------------

        /// <summary>World to camera space, OpenGL's way: the camera looks down -Z; the transform's scale is left out.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        // ---- conversions ---------------------------------------------------------------------------------

        /// <summary>x, y in 0..1 across the camera's rect; z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1f);
            float w = clip.w != 0f ? clip.w : 1e-7f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -cam.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 inverse = projectionMatrix.inverse;
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
            Vector3 near = inverse.MultiplyPoint(new Vector3(x, y, -1f)), far = inverse.MultiplyPoint(new Vector3(x, y, 1f));
            float t = far.z != near.z ? (-position.z - near.z) / (far.z - near.z) : 0f;
            return cameraToWorldMatrix.MultiplyPoint3x4(near + (far - near) * t);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(position.x * r.width + r.x, position.y * r.height + r.y, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Matrix4x4 toWorld = cameraToWorldMatrix, inverse = projectionMatrix.inverse;
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
            Vector3 near = toWorld.MultiplyPoint3x4(inverse.MultiplyPoint(new Vector3(x, y, -1f)));
            Vector3 far = toWorld.MultiplyPoint3x4(inverse.MultiplyPoint(new Vector3(x, y, 1f)));
            return new Ray(near, far - near);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4, Pyramid = 5, Box = 6, Tube = 7 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        private LightUnit? m_Unit;

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public Texture cookie { get; set; }
        /// <summary>The unit intensity is in: as set, else HDRP's default for the type.</summary>
        public LightUnit lightUnit
        {
            get => m_Unit ?? (type == LightType.Directional ? LightUnit.Lux : type == LightType.Point || type == LightType.Spot ? LightUnit.Lumen : LightUnit.Nits);
            set => m_Unit = value;
        }
    }

    /// <summary>Layer masks and the layer names: Unity's built-in layers, and the project's own layers (its tag
    /// manager is not in the repository) given the next free user layer the first time the game names them.</summary>
    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] s_Names = new string[32];
        private int m_Mask;

        static LayerMask()
        {
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
        }

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };


        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = Array.IndexOf(s_Names, layerName);
            if (i >= 0) return i;
            for (i = 8; i < 32; i++)
                if (s_Names[i] == null) { s_Names[i] = layerName; return i; }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames ?? new string[0])
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Graphics
    {
        /// <summary>Draws source over dest with no material, as Unity's copy does: each pixel of dest samples the
        /// source's GPU copy (the mip its size calls for, where it has mips), colour spaces converted; dest becomes
        /// the active render texture.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            if (source == null || dest == null) return;
            int w = dest.width, h = dest.height;
            float lod = Mathf.Log(Mathf.Max(source.width / (float)w, source.height / (float)h), 2f);
            _ = source.Gpu;
            _ = dest.Gpu;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dest.Store(0, x, y, source.Sample(0, (x + 0.5f) / w, (y + 0.5f) / h, lod));
            dest.Touched();
        }

        /// <summary>Copies one slice (cube face or array layer) of src's GPU copy into one of dst's as stored; mip 0 only.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (!SameSize(src, dst) || srcMip != 0 || dstMip != 0) return;
            TexturePixels from = src.Gpu, to = dst.Gpu;
            if (srcElement < 0 || srcElement >= from.slices || dstElement < 0 || dstElement >= to.slices)
            {
                Debug.LogError("Graphics.CopyTexture called with invalid element index");
                return;
            }
            from.CopySlice(srcElement, to, dstElement);
            dst.Touched();
        }

        private static bool SameSize(Texture src, Texture dst)
        {
            if (src == null || dst == null) { Debug.LogError("Graphics.CopyTexture called with null source or destination texture"); return false; }
            if (src.width == dst.width && src.height == dst.height) return true;
            Debug.LogError($"Graphics.CopyTexture called with mismatching texture sizes (src {src.width}x{src.height} dst {dst.width}x{dst.height})");
            return false;
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public static class GL
    {
        /// <summary>The projection as the graphics API takes it; the stand-in's device (none) takes OpenGL's, unchanged.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class RenderSettings
    {
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>What the machine reports: compute shaders are supported, so the game's code around them runs; their
    /// dispatches draw nothing (ComputeShader).</summary>
    public static class SystemInfo
    {
        public static bool supportsComputeShaders => true;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, Color32> s_Named = new Dictionary<string, Color32>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", new Color32(255, 0, 0, 255) }, { "cyan", new Color32(0, 255, 255, 255) }, { "blue", new Color32(0, 0, 255, 255) },
            { "darkblue", new Color32(0, 0, 160, 255) }, { "lightblue", new Color32(173, 216, 230, 255) }, { "purple", new Color32(128, 0, 128, 255) },
            { "yellow", new Color32(255, 255, 0, 255) }, { "lime", new Color32(0, 255, 0, 255) }, { "fuchsia", new Color32(255, 0, 255, 255) },
            { "white", new Color32(255, 255, 255, 255) }, { "silver", new Color32(192, 192, 192, 255) }, { "grey", new Color32(128, 128, 128, 255) },
            { "black", new Color32(0, 0, 0, 255) }, { "orange", new Color32(255, 165, 0, 255) }, { "brown", new Color32(165, 42, 42, 255) },
            { "maroon", new Color32(128, 0, 0, 255) }, { "green", new Color32(0, 128, 0, 255) }, { "olive", new Color32(128, 128, 0, 255) },
            { "navy", new Color32(0, 0, 128, 255) }, { "teal", new Color32(0, 128, 128, 255) }, { "aqua", new Color32(0, 255, 255, 255) },
            { "magenta", new Color32(255, 0, 255, 255) },
        };

        /// <summary>#RGB, #RGBA, #RRGGBB, #RRGGBBAA or a colour name, as Unity reads them.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                if (!s_Named.TryGetValue(htmlString, out Color32 named)) return false;
                color = named;
                return true;
            }
            string hex = htmlString.Substring(1);
            if (hex.Length != 3 && hex.Length != 4 && hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            byte r, g, b, a = 255;
            if (hex.Length <= 4)
            {
                int shift = hex.Length == 4 ? 4 : 0;
                r = (byte)(((v >> (8 + shift)) & 0xF) * 17); g = (byte)(((v >> (4 + shift)) & 0xF) * 17); b = (byte)(((v >> shift) & 0xF) * 17);
                if (hex.Length == 4) a = (byte)((v & 0xF) * 17);
            }
            else
            {
                int shift = hex.Length == 8 ? 8 : 0;
                r = (byte)(v >> (16 + shift)); g = (byte)(v >> (8 + shift)); b = (byte)(v >> shift);
                if (hex.Length == 8) a = (byte)v;
            }
            color = new Color32(r, g, b, a);
            return true;
        }

    }


    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    /// <summary>Keys sorted by time, evaluated as cubic Hermite segments from the keys' tangents (an infinite tangent
    /// holds the value, a step), clamped before the first key and after the last.</summary>
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve() { m_Keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray();
        }
        public int length => m_Keys.Length;

        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (time <= m_Keys[0].time || n == 1) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time >= m_Keys[i + 1].time) i++;
            Keyframe k0 = m_Keys[i], k1 = m_Keys[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f || float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * k0.value + (s3 - 2 * s2 + s) * k0.outTangent * dt
                 + (-2 * s3 + 3 * s2) * k1.value + (s3 - s2) * k1.inTangent * dt;
        }

        /// <summary>Sets the key's in and out tangents to one slope: the slopes to its neighbours blended by weight
        /// (0 evens them out); an end key takes the slope to its one neighbour.</summary>
        public void SmoothTangents(int index, float weight)
        {
            int n = m_Keys.Length;
            if (n < 2 || index < 0 || index >= n) return;
            float Slope(Keyframe a, Keyframe b) => b.time != a.time ? (b.value - a.value) / (b.time - a.time) : 0f;
            float m = index == 0 ? Slope(m_Keys[0], m_Keys[1])
                    : index == n - 1 ? Slope(m_Keys[n - 2], m_Keys[n - 1])
                    : (1f + weight) * 0.5f * Slope(m_Keys[index - 1], m_Keys[index]) + (1f - weight) * 0.5f * Slope(m_Keys[index], m_Keys[index + 1]);
            Keyframe k = m_Keys[index];
            k.inTangent = m; k.outTangent = m;
            m_Keys[index] = k;
        }
    }

    /// <summary>A compute shader: it keeps its kernels' names; nothing runs (the stand-in has no GPU).</summary>
    public sealed class ComputeShader : Object
    {
        private readonly List<string> m_Kernels;

        /// <summary>A compute shader asset with these kernels (the Player's placeholders: the sources are not here).</summary>
        internal ComputeShader(params string[] kernels) { m_Kernels = new List<string>(kernels); }

        public bool HasKernel(string name) => m_Kernels.Contains(name);
        public int FindKernel(string name)
        {
            int i = m_Kernels.IndexOf(name);
            if (i < 0) throw new ArgumentException("Kernel '" + name + "' not found.");
            return i;
        }
        public bool IsSupported(int kernelIndex) => SystemInfo.supportsComputeShaders;
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetTexture(int kernelIndex, string name, Texture texture) { }
        public void SetFloat(string name, float val) { }
        public void SetInt(string name, int val) { }
        public void SetVector(string name, Vector4 val) { }
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    /// <summary>A GPU buffer held in memory: count elements of stride bytes, keeping what is set.</summary>
    public sealed class ComputeBuffer : IDisposable
    {
        private byte[] m_Data;

        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be greater than 0");
            this.count = count; this.stride = stride;
            m_Data = new byte[count * stride];
        }

        public int count { get; }
        public int stride { get; }
        public void Release() { m_Data = null; }
        public void Dispose() => Release();

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (m_Data == null) throw new InvalidOperationException("ComputeBuffer has been released");
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            int bytes = Math.Min(count * size, m_Data.Length - computeBufferStartIndex * stride);
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject() + managedBufferStartIndex * size, m_Data, computeBufferStartIndex * stride, Math.Max(bytes, 0)); }
            finally { h.Free(); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, XboxOne = 14, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Switch = 22 }

    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, BufferPtr = -3, RenderTexture = -2, BindableTexture = -1, None = 0, CurrentActive = 1, CameraTarget = 2,
        Depth = 3, DepthNormals = 4, ResolvedDepth = 5, PrepassNormalsSpec = 7, PrepassLight = 8, PrepassLightSpec = 9,
        GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15
    }

    /// <summary>What a command buffer draws into: a built-in target, a shader property id or a texture.</summary>
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        internal BuiltinRenderTextureType m_Type;
        internal int m_NameID;
        internal Texture m_Texture;

        public RenderTargetIdentifier(Texture tex) : this()
        {
            m_Type = tex is RenderTexture ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.BindableTexture;
            m_NameID = -1; m_Texture = tex;
        }

        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);

        public bool Equals(RenderTargetIdentifier o) => m_Type == o.m_Type && m_NameID == o.m_NameID && ReferenceEquals(m_Texture, o.m_Texture);
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_Type, m_NameID, m_Texture);
    }

    /// <summary>A list of rendering commands; recorded and executed as nothing, since nothing is drawn.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "Unnamed command buffer";

        public void Clear() { }
        public void Release() { }
        public void Dispose() { }

        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
    }

    /// <summary>The render pipeline's context for a frame; nothing is submitted anywhere.</summary>
    public struct ScriptableRenderContext
    {
    }
}
