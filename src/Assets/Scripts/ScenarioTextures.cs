/*
 * Prepares a mission's texture set. A coroutine loads the palette group and the animation table on
 * a worker Task, works out which animated texture ids the map blocks use, and warms their pixels.
 * Then, on the main thread, it builds a single BWDTextureContainer, adding one slot per frame. The
 * worker fills palette, animations and slots, and the main-thread loop reads them.
 * LoadPaletteGroup registers the palette in MissionData unless the mission has its own
 * AssetSource, and MapAnimations limits the slots to ids named by the map's BMID records.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MWImporter;
using MWImporter.BWD;

public static class ScenarioTextures
{
    /// <summary>Loads the mission's palette and animated textures off the main thread, then builds the texture container one slot per frame.</summary>
    public static IEnumerator Load(MWImporter.PrjFile p_prj, System.Collections.Generic.List<int> p_tree, string p_prefix, SceneLoad p_textures, MWImporter.BWD.BWDPalg.PaletteID p_palette = MWImporter.BWD.BWDPalg.PaletteID.DAY_STANDARD, AssetSource p_own = null)
    {
        if (MissionData.blocks.Count == 0)
        {
            MissionData.blocks.Add(0, new BWDBlk());
        }

        p_textures.bwdFile = p_prefix;
        GameEdition edition = AssetSource.Of(p_prj).Edition;
        AnimatedTextures.Table animations = null;
        System.Collections.Generic.List<System.ValueTuple<int, int>> slots = new System.Collections.Generic.List<System.ValueTuple<int, int>>();

        UnityEngine.Color[] palette = null;
        yield return Task.Run(() =>
        {
            palette = LoadPaletteGroup(p_prj, p_tree, p_prefix, p_palette, p_own);
            WorldTextures.LoadAnimations(p_prj, p_tree);
            animations = AnimatedTextures.For(p_prj);
            if (p_own != null)
            {
                animations.Palette = palette;   // a mission with its own source uses its own palette
            }

            // The slots the map's own blocks use.
            var mapIds = MapAnimations(p_prj, p_tree);
            var taken = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < 512; i++)
            {
                // Visits ids 256..511 first, then 0..255: i = 0 gives 256, and i = 256 gives 0.
                int id = (i + 256) & 511;
                if (!mapIds.Contains(id))
                {
                    continue;
                }

                System.Collections.Generic.List<int> set = animations.SetFrames(id);
                // Ids with no frames are skipped, and so is any id whose record slot for this
                // edition is already taken. Given the order above, an id from 256 up wins a shared
                // slot.
                if (set.Count == 0 || !taken.Add(MWImporter.BWD.BWDTextureContainer.RecordSlot(id, edition)))
                {
                    continue;
                }

                // Warm the pixels off the main thread.
                slots.Add((MWImporter.BWD.BWDTextureContainer.RecordSlot(id, edition), id));
                bool animated = animations.Animates(id);
                foreach (int index in set)
                {
                    CelTextures.Pixels(p_prj, index, CelTextures.Kind.Table, palette);
                    if (animated)
                    {
                        CelTextures.Pixels(p_prj, index, CelTextures.Kind.Anim, palette);
                    }
                }
            }
        });

        // Build the container on the main thread, one slot per frame.
        MWImporter.BWD.BWDTextureContainer container = new MWImporter.BWD.BWDTextureContainer();
        // Each slot becomes one texture record whose frames are the id's frame set, in order.
        foreach ((int record, int id) in slots)
        {
            bool animated = animations.Animates(id);
            MWImporter.BWD.BWDTextureID texture = new MWImporter.BWD.BWDTextureID { TextureID = record, IsAnimated = animated, Frames = new System.Collections.Generic.List<MWImporter.BWD.BWDBmpj>() };
            foreach (int index in animations.SetFrames(id))
            {
                // The name comes from the CEL resource without its extension, or from the index
                // when the resource has no name.
                texture.Frames.Add(new MWImporter.BWD.BWDBmpj
                {
                    TextureId = (short)index,
                    TextureName = p_prj.GetResourceName("CEL", index) is string n ? System.IO.Path.GetFileNameWithoutExtension(n) : index.ToString(),
                    TextureReference = CelTextures.Table(p_prj, index, palette),
                });
                if (animated)
                {
                    // Animated ids also have their animation texture requested; the returned
                    // texture isn't kept here.
                    CelTextures.Get(p_prj, index, CelTextures.Kind.Anim, palette);
                }
            }
            container.AddTexture(record, texture);
            // Yields after each slot, spreading the build over several frames.
            yield return null;
        }

        // An empty container gives an empty list rather than a list holding an empty container.
        p_textures.textures = container.Textures.Count > 0 ? new System.Collections.Generic.List<MWImporter.BWD.BWDTextureContainer> { container } : new System.Collections.Generic.List<MWImporter.BWD.BWDTextureContainer>();

        if (container.Textures.Count > 0)
        {
            MechViewer.ApplyLooseBitmaps(p_prj, p_tree, container);
        }
    }

    /// <summary>The animated texture ids that the map files' BMID records name.</summary>
    private static System.Collections.Generic.HashSet<int> MapAnimations(MWImporter.PrjFile p_prj, System.Collections.Generic.List<int> p_tree)
    {
        var ids = new System.Collections.Generic.HashSet<int>();

        foreach (int index in p_tree)
        {
            string name = p_prj.GetResourceName("BWD", index);
            // Only names with MAP at characters 4 to 6, in any case, are read, so a name like
            // ABCDMAP1 passes; names shorter than 7 characters are skipped.
            if (name == null || name.Length < 7 || !string.Equals(name.Substring(4, 3), "MAP", System.StringComparison.OrdinalIgnoreCase))
            {
                continue; // only map block files
            }

            foreach (BwdRecord record in BwdStream.Read(p_prj, index))
            {
                if (record.Tag == "BMID")
                {
                    // The id is masked to 9 bits, 0..511, the same range Load scans.
                    ids.Add(record.Ref(8).Id & 0x1FF);
                }
            }
        }
        return ids;
    }

    private static UnityEngine.Color[] LoadPaletteGroup(MWImporter.PrjFile p_prj, System.Collections.Generic.List<int> p_tree, string p_prefix, MWImporter.BWD.BWDPalg.PaletteID p_palette, AssetSource p_own)
    {
        // Only the first file in the tree with a PALG record is used; returns null when none has
        // one.
        foreach (int index in p_tree)
        {
            if (!BwdStream.Read(p_prj, index).Exists(r => r.Tag == "PALG"))
            {
                continue; // no palette group in this file
            }

            var record = BwdStream.Read(p_prj, index).Find(r => r.Tag == "PALG");
            var archive = AssetSource.Of(p_prj).Archive;
            var group = new BWDPalg();
            for (int i = 0; i < 20; i++)
            {
                // Twenty 16-bit ids, starting at offset 8 and two bytes apart. Entry i fills
                // PaletteID i when its id is at least 1 and its PAL resource isn't empty.
                int id = record.S16(8 + i * 2);
                MWImporter.MWColFile col = id >= 1 && p_prj.GetPrjResourceSize("PAL", id) > 0 ? archive.Load<MWImporter.MWColFile>("PAL", id) : null;
                if (col != null)
                {
                    group.Set((MWImporter.BWD.BWDPalg.PaletteID)i, col);
                }
            }

            MWImporter.MWColFile pal;
            try
            {
                // Uses the requested palette, else DAY_STANDARD; a group lacking both throws.
                pal = group[p_palette];
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                pal = group[MWImporter.BWD.BWDPalg.PaletteID.DAY_STANDARD];
            }

            // A mission with its own source keeps the group and colors on that source and leaves
            // MissionData untouched.
            if (p_own != null)
            {
                p_own.PaletteGroup = group;
                p_own.Palette = pal.colors;
                return pal.colors;
            }

            // The group is stored under the file's upper-case name, reusing any container already
            // there. It is also stored under the prefix plus PAL1.BWD, and both keys share one
            // container.
            string key = p_prj.GetResourceName("BWD", index).ToUpper();
            if (!MissionData.bwdContainer.TryGetValue(key, out MissionData.BWDContainer container))
            {
                container = new MissionData.BWDContainer();
                MissionData.bwdContainer[key] = container;
            }
            container.palg = group;
            MissionData.bwdContainer[p_prefix.ToUpper() + "PAL1.BWD"] = container;
            MissionData.pal = pal.colors;
            return pal.colors;
        }
        return null;
    }
}
