// Stand-in for HDRP's custom passes and the render-pipeline helpers they draw with, written from the game's
// calls: CustomPass, CustomPassVolume, DrawRenderersCustomPass, CustomPassContext, CustomPassUtils, CoreUtils,
// RTHandle(s), TextureXR, HDCamera and RenderPipelineManager's hooks. Plain: volumes keep their passes and
// settings, handles keep how they were allocated; nothing is rendered, so no pass is run and the hooks are not
// raised.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    public enum ClearFlag { None = 0, Color = 1, Depth = 2, Stencil = 4, DepthStencil = Depth | Stencil, ColorStencil = Color | Stencil, All = Color | Depth | Stencil }
    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    /// <summary>A render target sized relative to the screen. Nothing renders here, so no texture stands behind it.</summary>
    public class RTHandle
    {
        public string name { get; internal set; }
        public Vector2 scaleFactor { get; internal set; }
        public bool useScaling { get; internal set; }
        public RenderTexture rt => null;

        public void Release() { }

        public static implicit operator Texture(RTHandle handle) => handle?.rt;
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(Vector2 scaleFactor, int slices = 1, DepthBits depthBufferBits = DepthBits.None,
            GraphicsFormat colorFormat = GraphicsFormat.None, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, TextureDimension dimension = TextureDimension.Tex2D,
            bool enableRandomWrite = false, bool useMipMap = false, bool autoGenerateMips = true, bool isShadowMap = false,
            int anisoLevel = 1, float mipMapBias = 0f, bool bindTextureMS = false, bool useDynamicScale = false, string name = "")
        {
            return new RTHandle { name = name, scaleFactor = scaleFactor, useScaling = true };
        }
    }

    /// <summary>XR's view of textures: one view, so plain 2D textures of one slice.</summary>
    public static class TextureXR
    {
        public static int slices => 1;
        public static TextureDimension dimension => TextureDimension.Tex2D;
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null)
            {
                Debug.LogError("Cannot create required material because shader is null");
                return null;
            }
            return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }

        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer, ClearFlag clearFlag = ClearFlag.None, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) { }
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle colorBuffer, RTHandle depthBuffer, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) { }
        public static void SetRenderTarget(CommandBuffer cmd, RenderTargetIdentifier buffer, ClearFlag clearFlag = ClearFlag.None, int miplevel = 0, CubemapFace cubemapFace = CubemapFace.Unknown, int depthSlice = -1) { }
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, MaterialPropertyBlock properties = null, int shaderPassId = 0) { }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum CustomPassInjectionPoint
    {
        BeforeRendering = 0,
        AfterOpaqueDepthAndNormal = 5,
        AfterOpaqueColor = 7,
        BeforePreRefraction = 4,
        BeforeTransparent = 1,
        BeforePostProcess = 2,
        AfterPostProcess = 3,
    }

    public class HDCamera
    {
        public Camera camera;
    }

    /// <summary>What a pass draws with, handed to Execute.</summary>
    public struct CustomPassContext
    {
        public readonly CommandBuffer cmd;
        public readonly HDCamera hdCamera;
        public readonly RTHandle cameraColorBuffer;
        public readonly RTHandle cameraDepthBuffer;
        public readonly MaterialPropertyBlock propertyBlock;
    }

    [Serializable]
    public abstract class CustomPass
    {
        public enum TargetBuffer { Camera, Custom, None }
        public enum RenderQueueType
        {
            OpaqueNoAlphaTest, OpaqueAlphaTest, AllOpaque, AfterPostProcessOpaque, PreRefraction, Transparent,
            LowTransparent, AllTransparent, AllTransparentWithLowRes, AfterPostProcessTransparent, Overlay, All
        }

        public string name { get; set; } = "Custom Pass";
        public TargetBuffer targetColorBuffer;
        public TargetBuffer targetDepthBuffer;
        public ClearFlag clearFlags;

        protected virtual bool executeInSceneView => true;
        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }
    }

    public class DrawRenderersCustomPass : CustomPass
    {
        public enum OverrideMaterialMode { None, Material, Shader }

        public LayerMask layerMask = 1;
        public RenderQueueType renderQueueType = RenderQueueType.AllOpaque;
        public OverrideMaterialMode overrideMode = OverrideMaterialMode.Material;
        public Shader overrideShader;
        public string overrideShaderPassName = "Forward";
        public bool overrideDepthState;
        public CompareFunction depthCompareFunction = CompareFunction.LessEqual;
        public bool depthWrite = true;
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public Camera targetCamera;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public List<CustomPass> customPasses = new List<CustomPass>();
    }

    public static class CustomPassUtils
    {
        public static void Copy(in CustomPassContext ctx, RTHandle source, RTHandle destination, int sourceMip = 0, int destMip = 0) { }
    }
}
