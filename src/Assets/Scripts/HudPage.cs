using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// One flight display: a Width x Height page of pixels on a runtime-created
/// screen-space canvas, fitted to the screen at a 4:3 aspect.
///
/// Every primitive is drawn by the HudVector shader.  Images and glyphs are
/// rasterized once, on first use, into one 2048^2 atlas over HudArt's
/// palette; a full atlas is cleared and refilled.
///
/// Batching: primitives append quads into a batch bound to a texture.  A
/// texture switch starts a new batch, so batch creation order is draw order.
/// While glitching, the batches are hidden and each element is rendered into
/// a render texture that the glitch layer shows instead.
/// </summary>
public sealed class HudPage : MonoBehaviour, ICockpitSurface
{
    public int Width { get; private set; }
    public int Height { get; private set; }

    const int AtlasSize = 2048;

    float pixelHeight = 1f;
    Vector2 spread;     // canvas beyond the page on each side, in page pixels
    Vector2 shift;      // spread of the pane being drawn

    Canvas canvas;
    CanvasScaler scaler;
    RectTransform page;
    readonly List<HudBatch> batches = new List<HudBatch>();
    int batchCount;
    HudBatch current;   // the batch being filled
    public bool Glitching { get; set; }

    /// <summary>Positional glitch key shared across panes: primitives with the
    /// same nonzero value glitch together.</summary>
    public int GlitchGroup { get; set; }

    /// <summary>Summary of the last glitch pass.</summary>
    public string GlitchStats { get; private set; } = "No glitch frame yet";

    readonly VertexHelper glitchVertices = new VertexHelper();
    readonly List<HudGlitchLayer.Element> glitchElements = new List<HudGlitchLayer.Element>();
    readonly List<HudGlitchLayer.Element> glitchElementPool = new List<HudGlitchLayer.Element>();
    readonly Dictionary<int, int> glitchElementIndex = new Dictionary<int, int>();
    readonly Dictionary<int, int> glitchShapeCounts = new Dictionary<int, int>();
    /// <summary>
    /// A value of -1 means primitives are not being recorded for glitching.
    /// </summary>
    int glitchElement = -1;

    // One atlas holds every image and glyph drawn, packed onto shelves left
    // to right; when it fills up it is cleared and refilled on demand.
    Texture2D atlas;
    Color32[] atlasPixels;
    int atlasPalette = -1;      // the baked table, against HudArt.PaletteVersion
    bool atlasDirty;
    int shelfX, shelfY, shelfHeight;
    readonly Dictionary<(int shape, int frame, int remap6), AtlasRect> shapeRects
        = new Dictionary<(int, int, int), AtlasRect>();
    readonly Dictionary<(VfxFont font, int glyph, int color), AtlasRect> glyphRects
        = new Dictionary<(VfxFont, int, int), AtlasRect>();

    struct AtlasRect { public int X, Y, Width, Height; }

    static Material s_material;
    static Material s_glitchMaterial;
    RenderTexture glitchAtlas;
    HudGlitchLayer glitchLayer;
    CommandBuffer glitchCommands;
    MaterialPropertyBlock glitchProperties;
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    const int GlitchSlotBorder = 2;
    const int GlitchAtlasMaxHeight = 8192;
    Pane glitchDisplay;

    static Material GlitchMaterial
    {
        get
        {
            if (s_glitchMaterial == null)
            {
                Shader shader = Resources.Load<Shader>("Shaders/HudGlitch");
                if (shader == null) Debug.LogError("HudPage: no Resources/Shaders/HudGlitch shader");
                else s_glitchMaterial = new Material(shader) { name = "HUD glitch" };
            }
            return s_glitchMaterial;
        }
    }

    // Pixel types; must match Shaders/HudVector.shader.
    private const int ArtType = 0;
    private const int FillType = 1;
    private const int LineType = 2;
    private const int EllipseType = 3;
    private const int FilledEllipseType = 4;
    private const int ViewType = 5;

    static Material Material
    {
        get
        {
            if (s_material == null)
            {
                Shader shader = Resources.Load<Shader>("Shaders/HudVector");
                if (shader == null) Debug.LogError("HudPage: no Resources/Shaders/HudVector shader");
                else s_material = new Material(shader) { name = "HUD" };
            }
            return s_material;
        }
    }

    // A runtime canvas has no layer of its own; put it on the UI layer,
    // falling back to Unity's default UI layer number.
    static int UiLayer
    {
        get
        {
            int layer = LayerMask.NameToLayer("UI");
            return layer < 0 ? 5 : layer;
        }
    }

    /// <summary>Everything over the page.</summary>
    public Pane Screen { get { return new Pane(0, 0, Width - 1, Height - 1); } }

    /// <summary>The canvas pixels visible right now, in page terms: the page
    /// itself plus whatever the screen shows beyond its edges.</summary>
    public Pane Display
    {
        get
        {
            Vector2 size = ((RectTransform)canvas.transform).rect.size;   // pixels, in page terms
            // Canvas rows are divided by pixelHeight to get page rows. For a 426x240 canvas over a
            // 320x200 page (pixelHeight 1.2), size.y becomes 200, left is 53 and bottom is 0,
            // giving a Pane of (-53, 0, 372, 199).
            size.y /= pixelHeight;
            int left = Mathf.Max(0, Mathf.RoundToInt((size.x - Width) / 2f));
            int bottom = Mathf.Max(0, Mathf.RoundToInt((size.y - Height) / 2f));
            return new Pane(-left, -bottom, Width - 1 + left, Height - 1 + bottom);
        }
    }

    /// <summary>Canvas pixels -> page terms.</summary>
    public Vector2 ScreenToPage(Vector2 screen)
    {
        float scale = canvas.scaleFactor;
        Vector2 center = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f;
        Vector2 d = (screen - center) / scale;
        // Screen y runs up and page y runs down, so the vertical offset is negated and divided by
        // the row stretch.
        return new Vector2(d.x + Width / 2f, Height / 2f - d.y / pixelHeight);
    }

    /// <summary>What any symbol's off-center displacement is multiplied by: the spread
    /// over a weight that is zero within a quarter of the half-extent of the centre and
    /// rises to full at half of it.</summary>
    public Vector2 SpreadOf(Pane pane)
    {
        float Weight(float middle, float half)
        {
            // t runs from -1 at the low edge to +1 at the high edge. The weight is 0 while |t| <=
            // 0.25 and reaches ±1 at |t| >= 0.5. For Width 320, a pane centred at 240 gives t =
            // 0.5 and the full spread; one centred at 200 gives t = 0.25 and none.
            float t = (middle - half) / half;
            return Mathf.Sign(t) * Mathf.Clamp01((Mathf.Abs(t) - 0.25f) / 0.25f);
        }
        // X1 and Y1 are inclusive, so +1 gives the true middle. For pane 0..319 that is 160.
        return new Vector2(spread.x * Weight((pane.X0 + pane.X1 + 1) / 2f, Width / 2f),
                           spread.y * Weight((pane.Y0 + pane.Y1 + 1) / 2f, Height / 2f));
    }

    /// <summary>Page terms -> canvas pixels.</summary>
    public Vector2 PageToScreen(Vector2 page)
    {
        float scale = canvas.scaleFactor;
        Vector2 center = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f;
        return new Vector2((page.x - Width / 2f) * scale + center.x,
                           (Height / 2f - page.y) * pixelHeight * scale + center.y);
    }

    /// <summary>How many canvas pixels wide a screen pixel is.</summary>
    public float Scale => canvas == null ? 1f : canvas.scaleFactor;

    /// <summary>Create a width x height page on a canvas fitted to the
    /// screen at a 4:3 aspect.</summary>
    public static HudPage Create(string name, int width, int height, int sortingOrder)
    {
        GameObject root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        root.layer = UiLayer;

        HudPage display = root.AddComponent<HudPage>();
        display.Width = width;
        display.Height = height;
        // Page rows are stretched so the page fills a 4:3 area. For a 320x200 page: 320 * 3 / 4 /
        // 200 = 1.2, so each page row is 1.2 canvas rows tall.
        display.pixelHeight = width * 3f / 4f / height;

        display.canvas = root.GetComponent<Canvas>();
        display.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        display.canvas.sortingOrder = sortingOrder;
        // Each vertex carries uv1 (page position and type), uv2 (shape) and uv3 (clip). A canvas
        // passes those channels to the shader only when they are enabled here.
        display.canvas.additionalShaderChannels |=
            AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2 |
            AdditionalCanvasShaderChannels.TexCoord3;

        display.scaler = root.GetComponent<CanvasScaler>();
        display.scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // With Expand matching, the canvas is at least width x width*3/4 in both directions. Any
        // extra on a wider or taller screen lies beyond the page edges and becomes the spread.
        display.scaler.referenceResolution = new Vector2(width, width * 3f / 4f);
        display.scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

        GameObject pageObject = new GameObject("Page", typeof(RectTransform));
        pageObject.layer = UiLayer;
        pageObject.transform.SetParent(root.transform, false);
        display.page = (RectTransform)pageObject.transform;
        display.page.anchorMin = display.page.anchorMax = new Vector2(0.5f, 0.5f);
        display.page.pivot = new Vector2(0.5f, 0.5f);
        display.page.sizeDelta = new Vector2(width, height);
        display.page.localScale = new Vector3(1f, display.pixelHeight, 1f);
        display.CreateAtlas();

        return display;
    }

    void CreateAtlas()
    {
        atlas = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false) { name = "HUD atlas" };
        atlas.filterMode = FilterMode.Bilinear;
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlasPixels = new Color32[AtlasSize * AtlasSize];
        ClearAtlas();
    }

    ///<summary>Forget every rasterized shape and glyph -- the atlas is full or
    ///the palette changed; they are rebuilt when next asked for.</summary>
    void ClearAtlas()
    {
        Array.Clear(atlasPixels, 0, atlasPixels.Length);
        shapeRects.Clear();
        glyphRects.Clear();
        shelfX = shelfY = shelfHeight = 0;
        atlasDirty = true;
        atlasPalette = HudArt.PaletteVersion;
    }

    AtlasRect Allocate(int width, int height)
    {
        // Each image takes its size plus a one-texel gutter on every side. Bilinear filtering and
        // the uv margin in Art then read only transparent gutter texels, never a neighbour.
        if (shelfX + width + 2 > AtlasSize)
        {
            shelfY += shelfHeight;
            shelfX = shelfHeight = 0;
        }
        // A Width of -1 marks "does not fit". An image wider than AtlasSize - 2 never fits, even
        // in an empty atlas.
        if (shelfY + height + 2 > AtlasSize || width + 2 > AtlasSize)
            return new AtlasRect { Width = -1 };
        AtlasRect rect = new AtlasRect { X = shelfX + 1, Y = shelfY + 1, Width = width, Height = height };
        shelfX += width + 2;
        shelfHeight = Math.Max(shelfHeight, height + 2);
        return rect;
    }

    // Page rows run top-down; uv v runs bottom-up, so rows are written flipped.
    void Blit(AtlasRect rect, VfxImage image, Func<int, int> color)
    {
        Color32[] palette = HudArt.Palette;
        for (int row = 0; row < image.Height; row++)
        {
            // Image row 0 lands on the highest atlas row of the rect. For example, with Height 10
            // it is written at rect.Y + 9.
            int destination = (rect.Y + image.Height - 1 - row) * AtlasSize + rect.X;
            for (int column = 0; column < image.Width; column++)
            {
                int index = color(image.Pixels[row * image.Width + column]);
                // A negative index becomes fully transparent. Other indices are masked to their
                // low byte before the palette lookup.
                atlasPixels[destination + column] = index < 0 ? default : palette[index & 0xFF];
            }
        }
        atlasDirty = true;
    }

    /// <summary>Clear the canvas for a new generation.</summary>
    public void Begin()
    {
        // A palette change invalidates every baked colour, so the whole atlas is rebuilt lazily.
        if (atlasPalette != HudArt.PaletteVersion) ClearAtlas();
        Vector2 size = ((RectTransform)canvas.transform).rect.size;   // pixels, in page terms
        size.y /= pixelHeight;
        // Horizontal spread counts canvas width only up to 4/3 of the page. For Width 320 the cap
        // is about 426.7, so at most about 53.3 page pixels per side; a wider screen adds no
        // further spread. Vertical spread has no cap.
        spread = new Vector2(Mathf.Max(0f, (Mathf.Min(size.x, Width * 4f / 3f) - Width) / 2f),
                             Mathf.Max(0f, (size.y - Height) / 2f));
        // Batch objects are kept and reused; only their contents and the live count are reset.
        for (int i = 0; i < batchCount; i++) batches[i].Clear();
        batchCount = 0;
        current = null;
        glitchElements.Clear();
        glitchElementIndex.Clear();
        glitchShapeCounts.Clear();
        glitchElement = -1;
        // The display is captured once per generation, so every Place call compares panes against
        // the same bounds.
        if (Glitching) glitchDisplay = Display;
    }

    public void End()
    {
        // The CPU copy is uploaded at most once per frame, however many images were baked.
        if (atlasDirty)
        {
            atlas.SetPixels32(atlasPixels);
            atlas.Apply(false, false);
            atlasDirty = false;
        }

        // Glitching needs both materials. Without them, the page falls back to showing the plain
        // batches.
        bool glitching = Glitching && GlitchMaterial != null && Material != null;
        for (int i = 0; i < batches.Count; i++)
        {
            HudBatch batch = batches[i];
            // Batches past batchCount, and all batches while glitching, are deactivated but kept
            // for later frames.
            bool used = i < batchCount && !glitching;
            if (batch.gameObject.activeSelf != used) batch.gameObject.SetActive(used);
            if (used) batch.SetVerticesDirty();
        }

        if (glitching) DrawGlitch();
        if (glitchLayer != null && glitchLayer.gameObject.activeSelf != glitching)
            glitchLayer.gameObject.SetActive(glitching);
    }

    void DrawGlitch()
    {
        int screenWidth = UnityEngine.Screen.width;
        int screenHeight = UnityEngine.Screen.height;
        Matrix4x4 toScreen = page.localToWorldMatrix;

        int atlasX = 0, atlasY = 0, shelfHeight = 0, atlasUsedHeight = 0;
        foreach (HudGlitchLayer.Element element in glitchElements)
        {
            element.Packed = false;
            if (element.Empty) continue;

            Vector2 a = toScreen.MultiplyPoint3x4(element.Min);
            Vector2 b = toScreen.MultiplyPoint3x4(element.Max);
            // The box is clamped to the screen and then grown by the slot border, so x and y can
            // go as low as -2.
            int x = Mathf.Max(Mathf.FloorToInt(Mathf.Min(a.x, b.x)), 0) - GlitchSlotBorder;
            int y = Mathf.Max(Mathf.FloorToInt(Mathf.Min(a.y, b.y)), 0) - GlitchSlotBorder;
            int mx = Mathf.Min(Mathf.CeilToInt(Mathf.Max(a.x, b.x)), screenWidth) + GlitchSlotBorder;
            int my = Mathf.Min(Mathf.CeilToInt(Mathf.Max(a.y, b.y)), screenHeight) + GlitchSlotBorder;
            // A box left with no area after clamping gets no slot.
            if (mx <= x || my <= y) continue;     // off-screen geometry: nothing to shift

            int width = Mathf.Min(mx - x, screenWidth);
            int height = my - y;
            // Slots are packed on shelves as wide as the screen; a slot that would overrun starts
            // a new shelf.
            if (atlasX + width > screenWidth)
            {
                atlasY += shelfHeight;
                atlasX = shelfHeight = 0;
            }
            // Elements beyond the maximum height stay unpacked; the stats count them as skipped.
            if (atlasY + height > GlitchAtlasMaxHeight) continue;   // full: not drawn this frame

            element.Screen = new RectInt(x, y, width, height);
            element.Slot = new RectInt(atlasX, atlasY, width, height);
            element.Packed = true;
            atlasX += width;
            shelfHeight = Mathf.Max(shelfHeight, height);
            atlasUsedHeight = Mathf.Max(atlasUsedHeight, atlasY + height);
        }

        int packed = 0, empty = 0;
        foreach (HudGlitchLayer.Element element in glitchElements)
            if (element.Packed) packed++; else if (element.Empty) empty++;
        // The used height is rounded up to a multiple of 256, between 256 and 8192. For example,
        // 300 used rows give 512.
        int atlasHeight = Mathf.Min(GlitchAtlasMaxHeight, Mathf.Max(256, (atlasUsedHeight + 255) / 256 * 256));
        GlitchStats = $"{glitchElements.Count} elements: {packed} packed, {empty} empty, " +
                      $"{glitchElements.Count - packed - empty} skipped; atlas {screenWidth}x{atlasHeight} " +
                      $"({atlasUsedHeight} rows used)";

        // The render texture is reallocated only when the screen width changes or it is too short;
        // a taller one is kept.
        if (glitchAtlas == null || glitchAtlas.width != screenWidth || glitchAtlas.height < atlasHeight)
        {
            if (glitchAtlas != null) glitchAtlas.Release();
            glitchAtlas = new RenderTexture(screenWidth, atlasHeight, 0, RenderTextureFormat.ARGB32,
                                            RenderTextureReadWrite.Default) { name = "HUD glitch" };
        }

        if (glitchLayer == null)
        {
            GameObject layerObject = new GameObject("Glitch", typeof(RectTransform), typeof(CanvasRenderer));
            layerObject.layer = UiLayer;
            // As a child of the page, the layer shares the page's row stretch, just as the batches
            // do.
            layerObject.transform.SetParent(page, false);
            RectTransform rt = (RectTransform)layerObject.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            glitchLayer = layerObject.AddComponent<HudGlitchLayer>();
            glitchLayer.raycastTarget = false;
            glitchLayer.material = GlitchMaterial;
            glitchCommands = new CommandBuffer { name = "HUD glitch" };
            glitchProperties = new MaterialPropertyBlock();
        }

        // The glitch layer replaces the batched drawing: it draws last, on
        // top, from the render texture each element is rendered into.
        glitchLayer.transform.SetAsLastSibling();
        glitchLayer.Source = glitchAtlas;
        // The inverse matrix maps screen-space slot positions back into page-local coordinates for
        // the layer's mesh.
        glitchLayer.Show(glitchElements, toScreen.inverse, glitchAtlas.width, glitchAtlas.height);

        glitchCommands.Clear();
        glitchCommands.SetRenderTarget(glitchAtlas);
        glitchCommands.ClearRenderTarget(false, true, Color.clear);
        // An identity view with a pixel-sized orthographic projection makes one screen pixel one
        // render-texture texel.
        glitchCommands.SetViewProjectionMatrices(
            Matrix4x4.identity,
            GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0f, glitchAtlas.width, 0f, glitchAtlas.height, -1f, 1f), false));
        foreach (HudGlitchLayer.Element element in glitchElements)
        {
            if (!element.Packed) continue;
            // This moves each element from its screen position into its slot. For example,
            // Screen.x 100 and Slot.x 0 shift it by -100.
            Matrix4x4 placement = Matrix4x4.Translate(
                new Vector3(element.Slot.x - element.Screen.x, element.Slot.y - element.Screen.y, 0f)) * toScreen;
            for (int i = 0; i < element.PieceCount; i++)
            {
                HudGlitchLayer.Piece piece = element.Pieces[i];
                glitchVertices.Clear();
                glitchVertices.AddUIVertexStream(piece.Vertices, piece.Indices);
                glitchVertices.FillMesh(piece.Mesh);
                glitchProperties.SetTexture(MainTexId, piece.Texture);
                // Pieces are drawn with the HUD vector material, so they look as they would in the
                // batches; the glitch material applies only when the layer shows them.
                glitchCommands.DrawMesh(piece.Mesh, placement, Material, 0, 0, glitchProperties);
            }
        }
        Graphics.ExecuteCommandBuffer(glitchCommands);
    }

    HudBatch Use(Texture texture)
    {
        // Only the current batch is extended. Returning to a texture used earlier opens a new
        // batch, so later primitives stay on top.
        if (current != null && current.Source == texture) return current;
        if (batchCount == batches.Count)
        {
            GameObject batchObject = new GameObject("Batch " + batchCount, typeof(RectTransform), typeof(CanvasRenderer));
            batchObject.layer = UiLayer;
            batchObject.transform.SetParent(page, false);
            RectTransform rt = (RectTransform)batchObject.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            HudBatch b = batchObject.AddComponent<HudBatch>();
            b.raycastTarget = false;
            b.material = Material;
            batches.Add(b);
        }
        current = batches[batchCount++];
        // Batches are placed in the order they are used, so sibling order is
        // draw order.
        if (current.Source != texture)
        {
            current.Source = texture;
            current.SetMaterialDirty();
        }
        // Reused batch objects are moved into position, because sibling order is draw order.
        current.transform.SetSiblingIndex(batchCount - 1);
        return current;
    }

    // ---- primitives ----

    /// <summary>One screen pixel in page terms, by which quads grow so the shader's edge has room.</summary>
    float Margin => 1f / Mathf.Max(Scale, 0.01f);

    /// <summary>Pane clip edges in page terms: x0, y0 and the exclusive x1, y1.</summary>
    static Vector4 Edges(Pane pane) => new Vector4(pane.X0, pane.Y0, pane.X1 + 1, pane.Y1 + 1);

    void Emit(Texture texture, Vector4 clip, Color32 color, int type, Vector4 shape,
              Vector2 a, Vector2 b, Vector2 c, Vector2 d,
              Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
    {
        // An empty clip, or a box wholly outside it, contributes nothing.
        if (clip.z <= clip.x || clip.w <= clip.y) return;
        if (Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)) >= clip.z ||
            Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)) <= clip.x ||
            Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)) >= clip.w ||
            Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)) <= clip.y)
            return;

        HudBatch batch = Use(texture);
        int vertex = batch.Vertices.Count;
        Vertex(batch, a, uvA, color, type, shape, clip);
        Vertex(batch, b, uvB, color, type, shape, clip);
        Vertex(batch, c, uvC, color, type, shape, clip);
        Vertex(batch, d, uvD, color, type, shape, clip);
        int firstIndex = batch.Indices.Count;
        // The quad is split into triangles a-b-c and a-c-d, so points must run around the quad in
        // order.
        batch.Indices.Add(vertex); batch.Indices.Add(vertex + 1); batch.Indices.Add(vertex + 2);
        batch.Indices.Add(vertex); batch.Indices.Add(vertex + 2); batch.Indices.Add(vertex + 3);
        Record(batch, vertex, firstIndex);
    }

    void Vertex(HudBatch batch, Vector2 page, Vector2 uv, Color32 color, int type, Vector4 shape, Vector4 clip)
    {
        batch.Vertices.Add(new UIVertex
        {
            // Local units are page pixels: the parent's localScale.y supplies
            // the whole stretch, so one mesh survives a resize.  Origin
            // centre: x right, y up off the page centre, offset by this
            // pane's share of the spread.
            position = new Vector3(page.x + shift.x - Width / 2f, Height / 2f - page.y - shift.y, 0f),
            color = color,
            uv0 = new Vector4(uv.x, uv.y, 0f, 0f),
            uv1 = new Vector4(page.x, page.y, type, 0f),
            uv2 = shape,
            uv3 = clip
        });
    }

    void Box(Texture texture, Vector4 clip, Color32 color, int type, Vector4 shape,
             float x0, float y0, float x1, float y1,
             float u0 = 0f, float v0 = 0f, float u1 = 0f, float v1 = 0f)
    {
        Emit(texture, clip, color, type, shape,
             new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1),
             new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1));
    }

    void Art(Pane clip, float x, float y, AtlasRect rect)
    {
        // Quad up to one page pixel beyond the image so the shader's edge
        // has room on both sides; uv runs bottom-up in the atlas.
        float margin = Mathf.Min(Margin, 1f);
        float u0 = (rect.X - margin) / AtlasSize;
        float u1 = (rect.X + rect.Width + margin) / AtlasSize;
        float v1 = (rect.Y + rect.Height + margin) / AtlasSize;
        float v0 = (rect.Y - margin) / AtlasSize;
        // v1 goes with the top edge y0 and v0 with y1, because atlas v runs bottom-up.
        Box(atlas, Edges(clip), new Color32(255, 255, 255, 255), ArtType, Vector4.zero,
            x - margin, y - margin, x + rect.Width + margin, y + rect.Height + margin, u0, v1, u1, v0);
    }

    /// <summary>A filled rectangle, [x0,x1) by [y0,y1) in page terms, in
    /// palette index color.</summary>
    void Rect(Pane clip, float x0, float y0, float x1, float y1, int color)
    {
        // The rectangle is intersected with the pane and used as its own clip, so the margin-grown
        // quad cannot spill past either one. An inverted or disjoint result is dropped by Emit.
        Vector4 edge = new Vector4(Mathf.Max(x0, clip.X0), Mathf.Max(y0, clip.Y0),
                                   Mathf.Min(x1, clip.X1 + 1), Mathf.Min(y1, clip.Y1 + 1));
        float margin = Margin;
        Box(atlas, edge, HudArt.Palette[color & 0xFF], FillType, Vector4.zero,
            edge.x - margin, edge.y - margin, edge.z + margin, edge.w + margin);
    }

    void Segment(Pane clip, float x0, float y0, float x1, float y1, int color)
    {
        // A quad around the centre line; the shader draws the segment
        // given by its end points within it.
        Vector2 a = new Vector2(x0, y0);
        Vector2 b = new Vector2(x1, y1);
        Vector2 along = b - a;
        float length = along.magnitude;
        // A zero-length segment falls back to a horizontal direction, so it still gets a quad and
        // draws as a dot.
        Vector2 direction = length > 0.0001f ? along / length : Vector2.right;
        // The half-width of 0.5 covers a one-pixel line, and the margin gives the shader's edge
        // room. The quad is extended along the line by the same amount so the ends fit.
        float half = 0.5f + Margin;
        Vector2 extend = direction * half;
        Vector2 across = new Vector2(-direction.y, direction.x) * half;
        Emit(atlas, Edges(clip), HudArt.Palette[color & 0xFF], LineType,
             new Vector4(x0, y0, x1, y1),
             a - extend - across, b + extend - across, b + extend + across, a - extend + across,
             Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
    }

    // ---- ICockpitSurface ----

    /// <summary>Shape frame `frame` at the pane's corner +x, +y plus the
    /// frame's own offset; a remap6 >= 0 paints index-6 pixels that index
    /// instead.</summary>
    public void Shape(Pane pane, HudArt.Shape shape, int frame, int x, int y, int remap6 = -1)
    {
        // Place runs before any early return, so the shift and glitch element always belong to
        // this call's pane.
        Place(pane, shape != null ? shape.Id : -1);
        if (shape == null) return;
        HudArt.Frame f = shape.Get(frame);
        if (f == null || f.Image.Width <= 0 || f.Image.Height <= 0) return;

        // Each remap is baked separately, so the same frame with different remap6 values uses
        // separate atlas rects.
        var key = (shape.Id, frame, remap6);
        if (!shapeRects.TryGetValue(key, out AtlasRect rect))
        {
            rect = Allocate(f.Image.Width, f.Image.Height);
            // When the atlas is full it is cleared and the allocation tried once more. If it still
            // fails, the image is larger than the atlas and is not drawn.
            if (rect.Width < 0) { ClearAtlas(); rect = Allocate(f.Image.Width, f.Image.Height); }
            if (rect.Width < 0) return;
            Blit(rect, f.Image, remap6 < 0 ? (Func<int, int>)(c => c) : c => c == 6 ? remap6 : c);
            shapeRects[key] = rect;
        }
        Art(pane, pane.X0 + x + f.Left, pane.Y0 + y + f.Top, rect);
    }

    /// <summary>A 1 px wide line between the centres of two pixels of the
    /// pane.</summary>
    public void Line(Pane pane, int x0, int y0, int x1, int y1, int color)
    {
        Place(pane, -1);
        // Adding 0.5 moves each end to the pixel centre.
        Segment(pane, pane.X0 + x0 + 0.5f, pane.Y0 + y0 + 0.5f, pane.X0 + x1 + 0.5f, pane.Y0 + y1 + 0.5f, color);
    }

    public void Line(Pane pane, Vector2 from, Vector2 to, int color)
    {
        Place(pane, -1);
        Segment(pane, from.x, from.y, to.x, to.y, color);
    }

    /// <summary>A filled polygon in page terms, drawn as a triangle fan.</summary>
    public void Polygon(Pane pane, Vector2[] points, int count, int color)
    {
        Place(pane, -1);
        // Fewer than three points enclose no area.
        if (count < 3) return;
        Vector4 clip = Edges(pane);
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            minX = Mathf.Min(minX, points[i].x); maxX = Mathf.Max(maxX, points[i].x);
            minY = Mathf.Min(minY, points[i].y); maxY = Mathf.Max(maxY, points[i].y);
        }
        if (maxX <= clip.x || minX >= clip.z || maxY <= clip.y || minY >= clip.w) return;

        HudBatch batch = Use(atlas);
        int vertex = batch.Vertices.Count;
        Color32 palette = HudArt.Palette[color & 0xFF];
        for (int i = 0; i < count; i++)
            Vertex(batch, points[i], Vector2.zero, palette, FillType, Vector4.zero, clip);
        int firstIndex = batch.Indices.Count;
        // The fan from the first point gives count - 2 triangles. It covers the polygon exactly
        // when every point is visible from the first, as in a convex polygon.
        for (int i = 1; i < count - 1; i++)
        {
            batch.Indices.Add(vertex);
            batch.Indices.Add(vertex + i);
            batch.Indices.Add(vertex + i + 1);
        }
        Record(batch, vertex, firstIndex);
    }

    /// <summary>Fill the whole pane with a solid color.</summary>
    public void Wipe(Pane pane, int color)
    {
        Place(pane, -1);
        Rect(pane, pane.X0, pane.Y0, pane.X1 + 1, pane.Y1 + 1, color);
    }

    /// <summary>Outline ellipse centred at the pane's x, y with the given
    /// radii.</summary>
    public void Ellipse(Pane pane, int x, int y, int width, int height, int color)
    {
        Place(pane, -1);
        float cx = pane.X0 + x + 0.5f, cy = pane.Y0 + y + 0.5f;
        float margin = 0.5f + Margin;
        Box(atlas, Edges(pane), HudArt.Palette[color & 0xFF], EllipseType,
            new Vector4(cx, cy, width, height),
            cx - width - margin, cy - height - margin, cx + width + margin, cy + height + margin);
    }

    /// <summary>Filled ellipse centred at the pane's x, y with the given
    /// radii.</summary>
    public void FillEllipse(Pane pane, int x, int y, int width, int height, Color32 color)
    {
        Place(pane, -1);
        float cx = pane.X0 + x + 0.5f, cy = pane.Y0 + y + 0.5f;
        float margin = Margin;
        Box(atlas, Edges(pane), color, FilledEllipseType,
            new Vector4(cx, cy, width, height),
            cx - width - margin, cy - height - margin, cx + width + margin, cy + height + margin);
    }

    /// <summary>One character at the pane's corner +x, +y, its palette
    /// indices remapped through colors; returns its advance.</summary>
    public int Character(Pane pane, int x, int y, VfxFont font, char c, int[] colors)
    {
        Place(pane, -1);
        if (font == null) return 0;
        int advance = font.CharacterWidth(c);
        // A zero or negative advance draws nothing and is passed back unchanged.
        if (advance <= 0) return advance;

        // The cache key uses only the character's low byte and colors[14]. Calls that differ
        // elsewhere in colors reuse whichever pixels were baked first.
        var key = (font, c & 0xFF, colors[14]);
        if (!glyphRects.TryGetValue(key, out AtlasRect rect))
        {
            VfxImage glyph = new VfxImage(advance, font.Height, -1);
            byte[] remap = new byte[256];
            // colors needs at least 256 entries, and each is truncated to a byte.
            for (int i = 0; i < 256; i++) remap[i] = (byte)colors[i];
            font.Draw(glyph, 0, 0, c, remap);
            rect = Allocate(advance, font.Height);
            if (rect.Width < 0) { ClearAtlas(); rect = Allocate(advance, font.Height); }
            if (rect.Width < 0) return advance;
            Blit(rect, glyph, index => index);
            glyphRects[key] = rect;
        }
        Art(pane, pane.X0 + x, pane.Y0 + y, rect);
        return advance;
    }

    /// <summary>A string at the pane's corner +x, +y, each character drawn
    /// with the same color remap; an empty string draws a single NUL.</summary>
    public void String(Pane pane, int x, int y, VfxFont font, string text, int[] colors)
    {
        if (font == null) return;
        int i = 0;
        // The loop body runs at least once, so an empty string still draws '\0' and advances x.
        do
        {
            char c = i < text.Length ? text[i] : '\0';
            x += Character(pane, x, y, font, c, colors);
            i++;
        } while (i < text.Length);
    }

    /// <summary>A texture filling the pane, flipped vertically.</summary>
    public void Texture(Pane pane, Texture texture)
    {
        Place(pane, -1);
        if (texture == null) return;
        // v is 1 at the top edge y0 and 0 at y1, which flips the texture.
        Box(texture, Edges(pane), new Color32(255, 255, 255, 255), ViewType, Vector4.zero,
            pane.X0, pane.Y0, pane.X1 + 1, pane.Y1 + 1, 0f, 1f, 1f, 0f);
    }

    void OnDestroy()
    {
        if (atlas != null) Destroy(atlas);
        if (glitchAtlas != null) glitchAtlas.Release();
        foreach (HudGlitchLayer.Element element in glitchElementPool) element.Release();
        glitchCommands?.Release();
        glitchVertices.Dispose();
    }

    void Place(Pane pane, int shape = -1)
    {
        shift = SpreadOf(pane);
        // This reset keeps Record from attaching geometry to the previous call's element when this
        // call gets none.
        glitchElement = -1;
        if (!Glitching) return;

        int key;
        string label;
        // A nonzero group overrides both the per-shape and the per-pane keys.
        if (GlitchGroup != 0)
        {
            key = HudGlitchLayer.GroupKey(GlitchGroup);
            label = "group " + GlitchGroup;
        }
        else if (shape >= 0 && pane.X0 == glitchDisplay.X0 && pane.Y0 == glitchDisplay.Y0 &&
                 pane.X1 == glitchDisplay.X1 && pane.Y1 == glitchDisplay.Y1)
        {
            // Shapes drawn over the whole display get an element per shape
            // and occurrence, so each glitches apart from the rest.
            glitchShapeCounts.TryGetValue(shape, out int index);
            glitchShapeCounts[shape] = index + 1;
            // The leading 1 or 2 keeps shape keys and pane keys in separate hash families.
            key = HashCode.Combine(1, shape, index);
            label = $"shape {shape:x} #{index}";
        }
        else
        {
            key = HashCode.Combine(2, pane.X0, pane.Y0, pane.X1, pane.Y1);
            label = "pane " + pane.ToString();
        }

        if (!glitchElementIndex.TryGetValue(key, out glitchElement))
        {
            glitchElement = glitchElements.Count;
            glitchElementIndex[key] = glitchElement;
            // Elements are pooled by position and reset on reuse, so one element object can serve
            // different keys in different frames.
            if (glitchElementPool.Count <= glitchElement) glitchElementPool.Add(new HudGlitchLayer.Element());
            HudGlitchLayer.Element element = glitchElementPool[glitchElement];
            element.Reset(key, label);
            glitchElements.Add(element);
        }
    }

    void Record(HudBatch batch, int firstVertex, int firstIndex)
    {
        if (glitchElement < 0) return;
        // Only index ranges into the batch's lists are passed along, and they stay valid until the
        // next Begin clears the batches.
        glitchElements[glitchElement].Add(batch.mainTexture, batch.Vertices, firstVertex, batch.Indices, firstIndex);
    }
}
