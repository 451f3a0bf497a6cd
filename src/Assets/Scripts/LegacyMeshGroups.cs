/*
 * Gives every face of a shape a group index: faces with equal keys, built from the Id and, for
 * some Ids, the face's first three bytes, share a group. Groups are numbered in order of first
 * appearance, and p_count receives the number of groups.
 */
using System.Collections.Generic;

//! Assigns each face of a shape the index of its face group
public static class LegacyMeshGroups
{
    public static int[] FaceGroups(WtbShape p_shape, out int p_count)
    {
        List<long> keys = new List<long>();
        int[] groups = new int[p_shape.Faces.Length];
        for (int i = 0; i < p_shape.Faces.Length; ++i)
        {
            WtbShape.Face face = p_shape.Faces[i];
            // The two low bytes are swapped, so Id 0x0312 gives 0x1203.
            int swapped = (face.Id & 255) << 8 | face.Id >> 8;
            ulong key = (uint)swapped;
            if (face.Bytes != null && face.Id >> 12 == 4)
                key |= (ulong)(face.Bytes[0] | face.Bytes[1] << 8 | face.Bytes[2] << 16) << 16;
            int group = keys.IndexOf((long)key);
            if (group < 0)
            {
                group = keys.Count;
                keys.Add((long)key);
            }
            groups[i] = group;
        }
        p_count = keys.Count;
        return groups;
    }
}
