/*
 * Both classes decide which material ids draw as transparent faces and give such a face an RGBA
 * copy of its texture, with colour bled into the clear texels. Each copy is cached per source
 * texture, so repeated frames that share a texture share one copy. The software rules build alpha
 * from the raw index bytes. The card rules take the alpha already in transparentTexture.
 */
using MWImporter.BWD;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Alpha is reconstructed from one fixed colour key: texels whose raw index is 255 go clear,
/// every other index stays opaque. A replaced texture keeps its own alpha.</summary>
public sealed class SoftwareTransparentFaceRules : TransparentFaceRules
{
    private const byte Clear = 0xFF;
    public override bool IsTransparent(int p_materialId)
    {
        // Both bits of the 0x70 mask must be set: 0x7A & 0x70 = 0x70 is transparent, while 0x5A &
        // 0x70 = 0x50 is not.
        return (p_materialId & 0x70) == 0x70;
    }
    public override Texture2D Texture(BWDBmpj p_frame)
    {
        bool replaced = p_frame.TextureReference.replaced;
        var original = replaced ? p_frame.TextureReference.transparentTexture : p_frame.TextureReference.texture;
        var raw = p_frame.TextureReference.xelPixels;
        // The source comes back unchanged when there is no texture, or when an unreplaced texture
        // has no raw indices to key from. A replaced one needs no indices.
        if (original == null || (raw == null && !replaced))
        {
            return original;
        }
        // A cached copy that Unity has destroyed compares equal to null, so it is rebuilt rather
        // than returned.
        if (this.keyed.TryGetValue(original, out var made) && made != null)
        {
            return made;
        }
        var pixels = original.GetPixels32();
        // The !replaced test skips keying for replaced textures. Stopping at the shorter array
        // leaves texels past the end of raw opaque.
        for (int i = 0; !replaced && i < pixels.Length && i < raw.Length; i++)
        {
            if (raw[i] == Clear)
            {
                pixels[i].a = 0;
            }
        }
        // Bleeding runs after the alpha pass so it sees the texels that were just cleared.
        TransparentFaceRules.BleedIntoClear(pixels, original.width, original.height);
        // The copy gets mipmaps only when the source has more than one level.
        made = new Texture2D(original.width, original.height,
            TextureFormat.RGBA32, original.mipmapCount > 1)
        {
            name = original.name + " clear"
        };
        made.filterMode = original.filterMode;
        made.wrapMode = original.wrapMode;
        made.anisoLevel = original.anisoLevel;
        made.SetPixels32(pixels);
        made.Apply();
        TextureMods.CopyLogicalSize(original, made);
        this.keyed[original] = made;
        return made;
    }
    private readonly Dictionary<Texture2D, Texture2D> keyed = new();
}

/// <summary>Cards: the texture's own alpha channel is the whole truth, so the face renders from
/// transparentTexture, with colour bled into its clear texels.</summary>
public sealed class CardTransparentFaceRules : TransparentFaceRules
{
    public override bool IsTransparent(int p_materialId)
    {
        // 0x80-0xBF
        return p_materialId >= 0x80 && p_materialId < 0xC0;
    }
    public override Texture2D Texture(BWDBmpj p_frame)
    {
        var original = p_frame.TextureReference.transparentTexture;
        // Unlike the software rules, there is no fallback to the plain texture, so a frame without
        // transparentTexture yields null.
        if (original == null)
        {
            return null;
        }
        if (this.bled.TryGetValue(original, out var made) && made != null)
        {
            return made;
        }
        var pixels = original.GetPixels32();
        TransparentFaceRules.BleedIntoClear(pixels, original.width, original.height);
        made = new Texture2D(original.width, original.height,
            TextureFormat.RGBA32, original.mipmapCount > 1) { name = original.name + " bled" };
        made.filterMode = original.filterMode;
        made.wrapMode = original.wrapMode;
        made.anisoLevel = original.anisoLevel;
        made.SetPixels32(pixels);
        made.Apply();
        TextureMods.CopyLogicalSize(original, made);
        this.bled[original] = made;
        return made;
    }
    private readonly Dictionary<Texture2D, Texture2D> bled = new();
}
