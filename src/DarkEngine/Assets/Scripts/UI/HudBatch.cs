using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A UGUI mesh child drawing a prebuilt vertex and index stream with an optional
/// texture. Positions are top-down pixel coordinates inside the page rect; the parent
/// rect's scale factor maps them to the screen.
/// </summary>
public sealed class HudBatch : MaskableGraphic
{
    public Texture Source;

    public readonly List<UIVertex> Vertices = new();
    public readonly List<int> Indices = new();

    /// <summary>
    /// Untextured batches sample white, so vertex colours show unchanged.
    /// </summary>
    public override Texture mainTexture { get { return Source != null ? Source : Texture2D.whiteTexture; } }

    protected override void OnPopulateMesh(VertexHelper p_helper)
    {
        p_helper.Clear();
        if (Vertices.Count == 0) return;
        // Indices are read as triangles, three per triangle, into Vertices.
        p_helper.AddUIVertexStream(Vertices, Indices);
    }

    /// <summary>
    /// Only empties the lists; the mesh keeps its old content until the graphic is marked dirty and
    /// rebuilt.
    /// </summary>
    public void Clear() { Vertices.Clear(); Indices.Clear(); }
}
