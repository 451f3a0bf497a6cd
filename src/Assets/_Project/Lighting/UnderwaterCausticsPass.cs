using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>Runs the caustics material over what the camera drew, after post-processing.</summary>
public sealed class UnderwaterCausticsPass : CustomPass
{
    static readonly int SceneColorId = Shader.PropertyToID("_SceneColor");

    public Material Material;

    RTHandle sceneColor;
    MaterialPropertyBlock properties;

    /// <summary>Whether the water surface is drawn over the scene.</summary>
    public bool DrawWater = true;

    /// <summary>
    /// Pass indices into the material's shader, which must match its pass order.
    /// </summary>
    const int SurfacesPass = 0;
    const int ShaftsPass = 1;
    const int WaterPass = 2;

    protected override void Setup(ScriptableRenderContext p_renderContext, CommandBuffer p_cmd)
    {
        // A scale of one makes the copy track the camera's full size, with one slice per XR view.
        sceneColor = RTHandles.Alloc(
            Vector2.one, TextureXR.slices, dimension: TextureXR.dimension, colorFormat: GraphicsFormat.R16G16B16A16_SFloat,
            filterMode: FilterMode.Point, wrapMode: TextureWrapMode.Repeat, useDynamicScale: true, name: "Water scene color");
        properties = new MaterialPropertyBlock();
    }

    protected override void Execute(CustomPassContext p_context)
    {
        if (Material == null)
            return;

        // Surface pass over the camera's colour.
        CoreUtils.SetRenderTarget(p_context.cmd, p_context.cameraColorBuffer, ClearFlag.None);
        CoreUtils.DrawFullScreen(p_context.cmd, Material, null, SurfacesPass);

        if (DrawWater)
        {
            // The water pass reads a copy of the scene so far.
            CustomPassUtils.Copy(p_context, p_context.cameraColorBuffer, sceneColor);
            properties.SetTexture(SceneColorId, sceneColor);
            // Copy leaves the copy target bound, so the camera colour is bound again; the shaft
            // pass below also relies on this binding.
            CoreUtils.SetRenderTarget(p_context.cmd, p_context.cameraColorBuffer, ClearFlag.None);
            CoreUtils.DrawFullScreen(p_context.cmd, Material, properties, WaterPass);
        }

        // Shaft pass on top.
        CoreUtils.DrawFullScreen(p_context.cmd, Material, null, ShaftsPass);
    }

    protected override void Cleanup()
    {
        sceneColor?.Release();
        // Nulled so a second Cleanup does not release it again.
        sceneColor = null;
    }
}
