using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Shape face colour cycling (§fl11): the palette is shared by every shape, so one cycle task
/// recolours its own slots, one per shape face in face order. Surface faces take the colour as their
/// emission (or base colour); one-point faces show it through a coloured point light whose intensity
/// follows the colour's luma relative to the brightest entry of the cycle.
/// </summary>
public sealed class ColorCycleTask : TimedTask
{
    /// <summary>Root <see cref="Transform"/>s carrying a running cycle (§fl11), so lookalike shapes
    /// can tell theirs apart.</summary>
    public static readonly HashSet<Transform> Cycled = new HashSet<Transform>();

    private readonly Func<int, Transform> findObject;
    private readonly Func<int, WtbShape> findShape;
    private Transform m_object;
    private int m_shapeId = -1;
    private int m_faceCount = -1;
    /// <summary>One material per shape face in face order, and whether each follows the emissive
    /// convention (§fl11).</summary>
    private Material[] faceMaterials;
    private bool[] emissive;
    /// <summary>The palette entry each face currently shows, so a repaint happens only on change.</summary>
    private int[] shown;
    private Light[] pointLights;
    private LensFlareComponentSRP[] pointFlares;
    private float m_maxLuma;
    private readonly List<int> m_colors = new List<int>();

    /// <summary>Colours overriding the mission palette, when given.</summary>
    private readonly Color[] palette;

    public ColorCycleTask(Func<int, Transform> p_findObject, Func<int, WtbShape> p_findShape,
        Color[] p_palette = null)
    {
        findObject = p_findObject;
        findShape = p_findShape;
        palette = p_palette;
    }

    /// <summary>
    /// p_data for event 0 is "&lt;shape id&gt;;&lt;colour&gt;,&lt;colour&gt;,...". For example,
    /// "12;0x1f,3,010" gives shape 12 and colours 31, 3 and 8. Without a ';' no colours are read,
    /// and the first repaint then ends the task.
    /// </summary>
    public override bool Run(int p_event, string p_data, int p_clock, int p_period)
    {
        // A zero period would divide by zero in the slot calculation below.
        if (p_period == 0)
        {
            p_period = 1; // be safe against authored zeros
        }
        switch (p_event)
        {
            case 0:
                string parts = p_data;
                int separator = p_data.IndexOf(';');
                if (separator >= 0)
                {
                    parts = p_data.Substring(0, separator);
                    foreach (string entry in p_data.Substring(separator + 1)
                        .Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Only the first 16 colours are kept; the rest of the list is ignored.
                        if (m_colors.Count >= 16)
                        {
                            break; // maximum face count, bounding the materials too
                        }
                        // A value above int.MaxValue turns negative in this cast, and PaletteColor
                        // then shows it as magenta.
                        m_colors.Add((int)Strtoul(entry));
                    }
                }
                m_shapeId = Atoi(parts);
                // An unknown shape ends the task.
                m_object = findObject(m_shapeId);
                if (m_object != null)
                {
                    Cycled.Add(m_object);
                }
                return m_object != null;
            case 1:
                // Repaints to the state at the current sim clock.
                if (m_object == null || m_colors.Count == 0)
                {
                    return false;
                }
                // The shape's meshes need splitting at the first repaint — meshes may not be built yet
                // in a mission's very first instants (§mi03).
                if (m_faceCount == -1 && !SplitFaces())
                {
                    return true; // retry at the next timer pass
                }
                // The pattern advances one slot per period, and each face is offset by its index.
                // For example, clock 250, period 100 and 3 colours give slot 2: face 0 shows
                // colour 2, face 1 colour 0, face 2 colour 1.
                int slot = (p_clock / p_period) % m_colors.Count;
                for (int face = 0; face < m_faceCount; face++)
                {
                    SetFaceColor(face, m_colors[(slot + face) % m_colors.Count]);
                }
                return true;
            default:
                return true;
        }
    }

    /// <summary>Repaints one face. Surface faces rewrite the split face's colour; one-point light-source
    /// faces show their relative palette luma through a point light, which entry 0 switches off.</summary>
    private void SetFaceColor(int p_face, int p_entry)
    {
        Material mat = faceMaterials[p_face];
        Light pointLight = pointLights[p_face];
        // Faces with neither a material nor a light are never painted. Prepared faces start at
        // shown = -1, so their first repaint always applies.
        if ((mat == null && pointLight == null) || shown[p_face] == p_entry)
        {
            return;
        }
        shown[p_face] = p_entry;
        Color color = PaletteColor(p_entry);
        if (pointLight != null)
        {
            // Light faces return here and never touch a material.
            SetPointLight(p_face, p_entry, color);
            return;
        }
        if (emissive[p_face])
        {
            // The emissive path takes the linear-space form of the palette colour; the base-colour
            // path takes it as is.
            mat.SetColor(EmissiveColor, color.linear);
        }
        else
        {
            mat.color = color;
        }
    }

    /// <summary>Prepares the per-face state: splits polygon faces into their own sub-meshes and creates
    /// the point lights of one-point faces. Returns false when the shape or its mesh is not ready.</summary>
    private bool SplitFaces()
    {
        WtbShape shape = findShape(m_shapeId);
        if (shape == null)
        {
            return false;
        }
        bool split = false;
        foreach (WtbShape.Face face in shape.Faces)
        {
            // Faces with 1 or 2 indices make no triangles, so the mesh is split only when some
            // face has at least 3.
            split |= face.Indices.Length >= 3;
        }
        faceMaterials = new Material[shape.Faces.Length];
        emissive = new bool[shape.Faces.Length];
        shown = new int[shape.Faces.Length];
        pointLights = new Light[shape.Faces.Length];
        pointFlares = new LensFlareComponentSRP[shape.Faces.Length];
        // The lights are created only after a successful split, and m_faceCount is set last. A
        // failed attempt therefore retries from scratch with fresh arrays and no leftover lights.
        if (split && !SplitPolygons(shape))
        {
            return false;
        }
        CreatePointLights(shape);
        m_faceCount = shape.Faces.Length;
        return true;
    }

    /// <summary>Rebuilds the shape's renderer with one sub-mesh and one material per polygon face, so a
    /// cycle recolours one face rather than every face sharing a material. Returns false when the mesh
    /// is not built yet.</summary>
    private bool SplitPolygons(WtbShape shape)
    {
        if (!m_object.TryGetComponent(out MeshFilter meshFilter) || meshFilter.sharedMesh == null
            || !m_object.TryGetComponent(out MeshRenderer renderer))
        {
            return false;
        }
        // The walk below assumes each group's triangles are stored in face order, n - 2 triangles
        // per n-sided face.
        int[] groups = LegacyMeshGroups.FaceGroups(shape, out int groupCount);
        Mesh original = meshFilter.sharedMesh;
        Material[] materials = renderer.sharedMaterials;
        var substrings = new List<int[]>();
        var substringMaterials = new List<Material>();
        for (int group = 0; group < groupCount && group < original.subMeshCount; group++)
        {
            int[] triangles = original.GetTriangles(group);
            Material sourceMaterial = group < materials.Length ? materials[group] : null;
            int offset = 0;
            for (int face = 0; face < shape.Faces.Length; face++)
            {
                if (groups[face] != group)
                {
                    continue;
                }
                // A quad takes (4 - 2) * 3 = 6 indices; a pentagon takes 9.
                int count = Math.Max(0, shape.Faces[face].Indices.Length - 2) * 3;
                // A face whose triangles would run past its group's buffer is skipped, keeps no
                // material, and is never recoloured.
                if (count == 0 || offset + count > triangles.Length)
                {
                    continue;
                }
                var sub = new int[count];
                Array.Copy(triangles, offset, sub, 0, count);
                offset += count;
                substrings.Add(sub);
                faceMaterials[face] = Unlit(sourceMaterial);
                emissive[face] = faceMaterials[face].HasProperty(EmissiveColor);
                substringMaterials.Add(faceMaterials[face]);
                shown[face] = -1;
            }
        }
        if (substrings.Count > 0)
        {
            // Painting works on a copy, so the shared original mesh keeps its sub-meshes for any
            // other shape using it.
            var split = UnityEngine.Object.Instantiate(original);
            // Sub-mesh s pairs with substringMaterials[s]; both lists are filled in the same
            // order.
            split.subMeshCount = substrings.Count;
            for (int s = 0; s < substrings.Count; s++)
            {
                split.SetTriangles(substrings[s], s);
            }
            meshFilter.sharedMesh = split;
            Material[] substituted = substringMaterials.ToArray();
            WorldFade.Adopt(substituted);
            renderer.sharedMaterials = substituted;
        }
        return true;
    }

    /// <summary>Palette colour for a cycle entry (§fl11): indices outside the table flag an error
    /// with magenta.</summary>
    private Color PaletteColor(int p_entry)
    {
        // A palette given to the constructor takes precedence over the mission palette.
        Color[] table = palette ?? MissionData.pal;
        if (table == null || p_entry < 0 || p_entry >= table.Length)
        {
            return Color.magenta;
        }
        return table[p_entry];
    }

    private static float Luma(Color p_color)
    {
        // These are the Rec. 601 luma weights.
        return 0.299f * p_color.r + 0.587f * p_color.g + 0.114f * p_color.b;
    }

    private void CreatePointLights(WtbShape shape)
    {
        // Entry 0 is left out because it switches the light off. If every other entry has zero
        // luma, all lights stay dark.
        m_maxLuma = 0f;
        foreach (int entry in m_colors)
        {
            if (entry != 0)
            {
                m_maxLuma = Math.Max(m_maxLuma, Luma(PaletteColor(entry)));
            }
        }
        for (int face = 0; face < shape.Faces.Length; face++)
        {
            ushort[] indices = shape.Faces[face].Indices;
            // Only single-index faces whose vertex exists get a light. A polygon face never has
            // one, so the two paths in SetFaceColor never overlap.
            if (indices.Length != 1 || indices[0] >= shape.Vertices.Length)
            {
                continue;
            }
            WtbShape.Vertex vertex = shape.Vertices[indices[0]];
            var markerObject = new GameObject("Color cycle light");
            markerObject.transform.SetParent(m_object, false);
            markerObject.transform.localPosition = new Vector3((float)vertex.X, (float)vertex.Y, (float)vertex.Z);
            Light light = markerObject.AddComponent<Light>();
            markerObject.AddComponent<HDAdditionalLightData>();
            light.type = LightType.Point;
            light.lightUnit = LightUnit.Lumen;
            light.shadows = LightShadows.None;
            light.range = PointLightRange;
            light.cookie = PointLightCookie;
            // Lights start off; the first repaint decides visibility.
            light.enabled = false;
            var flareComponent = markerObject.AddComponent<LensFlareComponentSRP>();
            flareComponent.lensFlareData = PointLightFlare;
            flareComponent.enabled = false;
            pointLights[face] = light;
            pointFlares[face] = flareComponent;
            shown[face] = -1;
        }
    }

    private void SetPointLight(int p_face, int p_entry, Color p_color)
    {
        Light light = pointLights[p_face];
        LensFlareComponentSRP flareComponent = pointFlares[p_face];
        // For example, a colour luma of 0.3 against a maximum of 0.6 gives scale 0.5: 10000 lumens
        // and a flare intensity of 0.5.
        float scale = p_entry == 0 || m_maxLuma <= 0f ? 0f : Luma(p_color) / m_maxLuma;
        bool visible = scale > 0f;
        light.enabled = visible;
        flareComponent.enabled = visible;
        if (!visible)
        {
            return;
        }
        light.color = p_color;
        light.intensity = PointLightLumens * scale;
        flareComponent.intensity = scale;
    }

    /// <summary>The point-source beacon: lumens at full luma over a constant range.</summary>
    private const float PointLightLumens = 20000f;
    private const float PointLightRange = 40f;

    private static Cubemap s_pointCookie;
    private static LensFlareDataSRP s_pointFlare;

    /// <summary>A smooth round falloff on every cube face, so the light fades out rather than showing
    /// the cube's corners.</summary>
    private static Cubemap PointLightCookie
    {
        get
        {
            if (s_pointCookie != null)
            {
                return s_pointCookie;
            }
            // The cookie is built once and shared by every cycle task.
            var cookie = new Cubemap(64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
            s_pointCookie = cookie;
            var pixels = new Color[64 * 64];
            for (int i = 0; i < 64; i++)
            {
                for (int j = 0; j < 64; j++)
                {
                    // Pixel centres map to -1..1, and 1 / sqrt(1 + x² + y²) runs from 1 at a face
                    // centre down to about 0.577 at a corner. After SmoothStep(0.35, 1), that is 1
                    // at the centre and about 0.28 at the corners.
                    float x = ((j + 0.5f) / 64f) * 2f - 1f;
                    float y = ((i + 0.5f) / 64f) * 2f - 1f;
                    float circled = 1f / Mathf.Sqrt(1f + x * x + y * y);
                    float value = Mathf.SmoothStep(0.35f, 1f, circled);
                    pixels[i * 64 + j] = new Color(value, value, value, value);
                }
            }
            for (int face = 0; face < 6; face++)
            {
                s_pointCookie.SetPixels(pixels, (CubemapFace)face);
            }
            // The CPU copy is released, so the pixels cannot be set again after this.
            s_pointCookie.Apply(false, true);
            return s_pointCookie;
        }
    }

    /// <summary>A plain round flare around the light, tinted by the light's colour.</summary>
    private static LensFlareDataSRP PointLightFlare
    {
        get
        {
            if (s_pointFlare != null)
            {
                return s_pointFlare;
            }
            s_pointFlare = ScriptableObject.CreateInstance<LensFlareDataSRP>();
            s_pointFlare.elements = new[]
            {
                new LensFlareDataElementSRP
                {
                    flareType = SRPLensFlareType.Circle,
                    tint = Color.white,
                    modulateByLightColor = true,
                    fallOff = 1f,
                    uniformScale = 1f,
                    localIntensity = 1f,
                    blendMode = SRPLensFlareBlendMode.Additive,
                },
            };
            return s_pointFlare;
        }
    }

    /// <summary>Copies the face's material (or a new HDRP Lit one). For emissive materials the base
    /// colour map is blackened, so the cycle colour carried as emission reads on its own.</summary>
    private static Material Unlit(Material p_template)
    {
        // Each face gets its own material copy, so a recolour does not affect renderers sharing
        // the template.
        var material = p_template != null ? new Material(p_template) : new Material(Shader.Find("HDRP/Lit"));
        if (material.HasProperty("_EmissiveColor"))
        {
            if (s_black == null)
            {
                s_black = new Texture2D(1, 1);
                s_black.SetPixel(0, 0, Color.black);
                s_black.Apply();
            }
            if (material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap", s_black);
            }
            material.SetFloat("_EmissiveExposureWeight", 0f);
        }
        return material;
    }

    private static Texture2D s_black;
    private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");

    /// <summary>An unsigned C integer literal (§fl11): `0x`/`0X` hex, leading-`0` octal, decimal
    /// otherwise.</summary>
    private static uint Strtoul(string p_text)
    {
        string text = p_text.Trim();
        try
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt32(text.Substring(2), 16);
            }
            // A lone "0" falls through to the decimal path and still gives 0.
            if (text.Length > 1 && text[0] == '0')
            {
                return Convert.ToUInt32(text, 8);
            }
            // Parsing stops at the first non-digit, so "12px" gives 12, and text with no leading
            // digits gives 0.
            int et = 0;
            while (et < text.Length && char.IsDigit(text[et]))
            {
                et++;
            }
            return et == 0 ? 0 : uint.Parse(text.Substring(0, et), CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return 0; // strtoul consuming nothing
        }
    }

    /// <summary>A C `int` textual conversion: optional sign, leading digits, no digits means 0 (§fl11).</summary>
    private static int Atoi(string p_text)
    {
        string text = p_text.Trim();
        // For example, "-3abc" gives -3, while "abc" or a lone sign gives 0.
        int start = text.Length > 0 && (text[0] == '-' || text[0] == '+') ? 1 : 0;
        int end = start;
        while (end < text.Length && char.IsDigit(text[end]))
        {
            end++;
        }
        return end == start ? 0 : int.Parse(text.Substring(0, end), CultureInfo.InvariantCulture);
    }
}
