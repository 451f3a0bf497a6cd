using System;
using System.IO;
using System.Linq;
using MWImporter;
using UnityEngine;

/// <summary>
/// Command-line texture dump, enabled with <c>-dumptextures</c>: the first time <see cref="RunOnce" />
/// is called it writes every CEL in the archive out as PNGs to <c>MW2.PRJ/CEL/</c> under the dump
/// folder. This is a developer aid for checking what the importer reads - without the argument on
/// the command line it simply does nothing.
/// <br />
/// A paletted CEL is written as its greyscale art; any other as two PNGs, the opaque image and the
/// transparent one, each cut to the CEL's logical size.
/// </summary>
public static class TextureDump
{
    /// <summary>The command-line argument that triggers a dump.</summary>
    public const string Argument = "-dumptextures";

    // Static constructors don't run between play-mode entries, and "done" mustn't stick around.
    private static bool done;

    /// <summary>
    /// With domain reload off, statics persist between play-mode entries. Without this reset a
    /// second session would never dump.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => done = false;

    /// <summary>Whether this is a texture dumping run.</summary>
    public static bool Requested => Array.Exists(Environment.GetCommandLineArgs(), a => string.Equals(a, Argument, StringComparison.OrdinalIgnoreCase));

    /// <summary>Dumps once when requested. Safe to call every frame.</summary>
    public static void RunOnce()
    {
        // A flag rather than once-per-scene: the dump catches exceptions but can still fail
        // leaving the game functional, and "done" only beats "retry next frame" then.
        if (done || !Requested)
        {
            return;
        }

        // The flag is set before Run, so a dump that throws isn't attempted again every frame.
        done = true;
        try
        {
            Run();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"TextureDump: {e}");
        }
    }

    private static void Run()
    {
        // The dump may run before anything else has opened the archive.
        if (MWArchive.Instance.Prj == null)
        {
            MWArchive.Instance.Open(GameFiles.Prj);
        }

        string folder = Path.Combine(GameFiles.TextureDumpFolder, "MW2.PRJ", "CEL");
        Directory.CreateDirectory(folder);
        // A missing directory is treated as empty, and the run logs zero PNGs.
        string[] names = MWArchive.Instance.ListDirectory("CEL") ?? Array.Empty<string>();
        int written = 0;
        int failed = 0;
        foreach (string name in names)
        {
            try
            {
                var info = TextureHelper.GetTexture("CEL/" + name, flip: false);
                if (info.xelPixels != null)
                {
                    // Paletted CELs: their greyscale art.
                    written += Write(folder, name + ".png", Greyscale(info));
                    continue;
                }

                // The CEL itself is loaded only for its art size, used to crop both images.
                var cel = MWArchive.Instance.Load<MW555File>("CEL/" + name);

                // The opaque image a real material would receive.
                written += Write(folder, name + ".png", info.texture, cel);

                // The transparent image.
                written += Write(folder, name + ".alpha.png", info.transparentTexture, cel);
            }
            catch (Exception e)
            {
                // One bad CEL is counted and logged, and the remaining ones are still written.
                failed++;
                UnityEngine.Debug.LogWarning($"TextureDump: {name}: {e.Message}");
            }
        }

        UnityEngine.Debug.Log($"TextureDump: {written} PNGs from {names.Length} CELs to {folder}{(failed > 0 ? $", {failed} failed" : "")}");
    }

    /// <summary>A paletted CEL as its greyscale art - what it is, since it has no colour.</summary>
    private static UnityEngine.Color32[] Greyscale(TextureHelper.TextureInfo info, out int width, out int height)
    {
        width = info.height;
        height = info.width;
        var pixels = new UnityEngine.Color32[width * height];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                byte c = info.xelPixels[row * width + column];
                // Index 255 is written fully transparent and every other index opaque. Rows are
                // reversed because Texture2D's first row is its bottom one.
                pixels[(height - 1 - row) * width + column] = new UnityEngine.Color32(c, c, c, c == 255 ? (byte)0 : (byte)255);
            }
        }
        return pixels;
    }

    private static (UnityEngine.Color32[] pixels, int width, int height) Greyscale(TextureHelper.TextureInfo info) =>
        (Greyscale(info, out int width, out int height), width, height);

    /// <summary>
    /// Writes <paramref name="texture" /> as a PNG - only the part that fits the CEL's logical size
    /// at its top-left when that is smaller than the texture. Returns the number of files written.
    /// </summary>
    internal static int Write(string folder, string file, UnityEngine.Texture2D texture, MW555File cel)
    {
        if (texture == null)
        {
            return 0;
        }

        // The image is cropped only when the art size is known and smaller than the texture in
        // some direction.
        bool logical = cel.artWidth > 0 && cel.artHeight > 0 &&
                       (cel.artWidth < texture.width || cel.artHeight < texture.height);
        if (!logical)
        {
            // Already the size it's shown at - save the whole texture.
            File.WriteAllBytes(Path.Combine(folder, file), texture.EncodeToPNG());
            return 1;
        }

        // Texture2D's origin is bottom-left, so the part at the logical size is its top rows,
        // copied row by row since it has no simple rectangular copy.
        var pixels = texture.GetPixels32();
        int width = cel.artWidth;
        int height = cel.artHeight;
        var visible = new UnityEngine.Color32[width * height];
        for (int row = 0; row < height; row++)
        {
            // For a 64x64 texture with 40x30 art, this copies source rows 34 to 63, taking the
            // first 40 texels of each.
            Array.Copy(pixels, (texture.height - height + row) * texture.width, visible, row * width, width);
        }

        return Write(folder, file, (visible, width, height));
    }

    /// <summary>Writes the pixels as a PNG. Returns the number of files written.</summary>
    internal static int Write(string folder, string file, (UnityEngine.Color32[] pixels, int width, int height) image)
    {
        // No pixels or a zero size writes nothing and counts as zero files.
        if (image.pixels == null || image.width <= 0 || image.height <= 0)
        {
            return 0;
        }

        // A throwaway texture, destroyed once encoded.
        var texture = new UnityEngine.Texture2D(image.width, image.height, UnityEngine.TextureFormat.RGBA32, mipChain: false);
        try
        {
            texture.SetPixels32(image.pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            File.WriteAllBytes(Path.Combine(folder, file), texture.EncodeToPNG());
            return 1;
        }
        finally
        {
            UnityEngine.Object.Destroy(texture);
        }
    }
}
