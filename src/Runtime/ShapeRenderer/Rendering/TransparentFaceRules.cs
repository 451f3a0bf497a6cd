using System.Collections.Generic;
using MWImporter.BWD;
using UnityEngine;

/// <summary>
/// Which material words draw a face see-through, and the texture such a face is drawn with; the
/// rules differ by archive version (<see cref="SoftwareTransparentFaceRules"/>,
/// <see cref="CardTransparentFaceRules"/>).
/// </summary>
public abstract class TransparentFaceRules
{
    /// <summary>The rules of the software renderer.</summary>
    public static readonly TransparentFaceRules Software = new SoftwareTransparentFaceRules();

    /// <summary>The rules of the card renderer.</summary>
    public static readonly TransparentFaceRules Card = new CardTransparentFaceRules();

    /// <summary>The rules an archive was authored for.</summary>
    public static TransparentFaceRules For(MWImporter.MWArchive.ArchiveVersion p_version)
    {
        return p_version != default(MWImporter.MWArchive.ArchiveVersion) ? Card : Software;
    }

    /// <summary>Whether a face with this material word is drawn see-through.</summary>
    public abstract bool IsTransparent(int p_materialId);

    /// <summary>The texture a see-through face draws one frame with.</summary>
    public abstract Texture2D Texture(BWDBmpj p_frame);

    /// <summary>
    /// Gives every clear texel (alpha 0) the colour of the nearest opaque one, alpha untouched, so
    /// that filtering and mipmaps do not pull the clear texels' colour into the art's edges.
    /// </summary>
    public static void BleedIntoClear(Color32[] p_pixels, int p_width, int p_height)
    {
        bool[] filled = new bool[p_pixels.Length];
        Queue<int> front = new Queue<int>();
        for (int i = 0; i < p_pixels.Length; i++)
        {
            if (p_pixels[i].a != 0)
            {
                filled[i] = true;
                front.Enqueue(i);
            }
        }

        while (front.Count > 0)
        {
            int at = front.Dequeue();
            int x = at % p_width, y = at / p_width;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + (d == 0 ? 1 : d == 1 ? -1 : 0), ny = y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                if (nx < 0 || ny < 0 || nx >= p_width || ny >= p_height)
                {
                    continue;
                }

                int next = ny * p_width + nx;
                if (filled[next])
                {
                    continue;
                }

                filled[next] = true;
                p_pixels[next] = new Color32(p_pixels[at].r, p_pixels[at].g, p_pixels[at].b, 0);
                front.Enqueue(next);
            }
        }
    }
}
