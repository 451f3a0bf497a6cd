/*
 * WtbShape parses a WTBO model into its name, flags, vertices and faces. It has two possible
 * layouts, and the file has no field that says which one applies. Fits tries a layout by walking
 * the face records: every index count must be 1 to 7, every index must be below the vertex count,
 * and everything must stay inside the data. CardLayout uses these walks to choose. Read then
 * decodes the card layout itself or passes the compact one to Read8, which fills the same Vertex
 * and Face types without normals.
 */
using System;

/// <summary>A .wtb model: a 32-byte header with a 16-byte name block, then vertices and faces in one
/// of two layouts.</summary>
public sealed class WtbShape
{
    private const int Tag = 0x4F425457;         // "WTBO", read little-endian
    private const int HeaderSize = 32;          // tag, size, 16-byte name block, counts, flags, pad
    private const int VertexSize = 40;          // three ints, three doubles, two shorts
    private const int FaceSize = 40;            // up to four 16-bit indices
    /// <summary>
    /// A face with more than four indices takes 6 more bytes, room for three more. In the card
    /// layout, indices start at byte 32, so four end at 40 and seven end at 46.
    /// </summary>
    private const int LongFaceSize = FaceSize + 6;
    // Compact layout: int x/y/z and u,v shorts; faces hold id, count and indices at 16 bits.
    private const int VertexSize8 = 16;
    private const int FaceSize8 = 12;
    /// <summary>
    /// In the compact layout, indices start at byte 4, so four end at 12 and seven end at 18.
    /// </summary>
    private const int LongFaceSize8 = FaceSize8 + 6;

    public string Name;
    public short Flags;
    public Vertex[] Vertices;
    public Face[] Faces;

    /// <summary>Reads either layout: the card layout has 40-byte vertices carrying normals, the compact
    /// one 16-byte vertices without. Which one a file is comes from <see cref="CardLayout"/>, with
    /// p_cardLayout as the preference.</summary>
    public static WtbShape Read(byte[] p_data, bool p_cardLayout)
    {
        if (p_data == null || p_data.Length < HeaderSize ||
            BitConverter.ToInt32(p_data, 0) != Tag)
        {
            return null;
        }
        // The caller's layout is only a preference, replaced here by whichever layout actually
        // walks.
        p_cardLayout = CardLayout(p_data, p_cardLayout);
        var shape = new WtbShape();
        var nameBlock = new byte[16];
        Array.Copy(p_data, 8, nameBlock, 0, nameBlock.Length);
        // A first byte above 128 marks a negated name block.
        if (nameBlock[0] > 128)
        {
            for (int i = 0; i < nameBlock.Length; i++)
            {
                // Negation turns 0xBF (191) into 65. A zero byte becomes 256, which casts to 0, so
                // zero padding still ends the name.
                nameBlock[i] = (byte)(256 - nameBlock[i]);
            }
        }
        int nul = Array.IndexOf(nameBlock, (byte)0);
        shape.Name = System.Text.Encoding.ASCII.GetString(nameBlock, 0,
            nul < 0 ? nameBlock.Length : nul);
        // Both counts are read as signed 16-bit values. Fits treats a negative count as not
        // fitting.
        int vertexCount = BitConverter.ToInt16(p_data, 24);
        int faceCount = BitConverter.ToInt16(p_data, 26);
        shape.Flags = BitConverter.ToInt16(p_data, 28);
        shape.Vertices = new Vertex[vertexCount];
        int cursor = HeaderSize;
        if (!p_cardLayout)
        {
            return Read8(p_data, shape, vertexCount, faceCount);
        }

        for (int i = 0; i < vertexCount; i++)
        {
            shape.Vertices[i] = new Vertex
            {
                X = BitConverter.ToInt32(p_data, cursor),
                Y = BitConverter.ToInt32(p_data, cursor + 4),
                Z = BitConverter.ToInt32(p_data, cursor + 8),
                NormalX = BitConverter.ToDouble(p_data, cursor + 12),
                NormalY = BitConverter.ToDouble(p_data, cursor + 20),
                NormalZ = BitConverter.ToDouble(p_data, cursor + 28),
                U = BitConverter.ToInt16(p_data, cursor + 36),
                V = BitConverter.ToInt16(p_data, cursor + 38)
            };
            cursor += VertexSize;
        }
        shape.Faces = new Face[faceCount];
        for (int i = 0; i < faceCount; i++)
        {
            // The index count sits at byte 30 of a card face, just after the three normal doubles
            // at 6, 14 and 22.
            int indexCount = BitConverter.ToUInt16(p_data, cursor + 30);
            var indices = new ushort[indexCount];
            for (int j = 0; j < indexCount; j++)
            {
                // HeaderSize is used here as the 32-byte offset of the indices inside a face
                // record, the same offset Fits checks for this layout.
                indices[j] = BitConverter.ToUInt16(p_data, cursor + HeaderSize + j * 2);
            }
            shape.Faces[i] = new Face
            {
                Id = BitConverter.ToUInt16(p_data, cursor),
                Bytes = new[] { p_data[cursor + 3], p_data[cursor + 4], p_data[cursor + 5] },
                NormalX = BitConverter.ToDouble(p_data, cursor + 6),
                NormalY = BitConverter.ToDouble(p_data, cursor + 14),
                NormalZ = BitConverter.ToDouble(p_data, cursor + 22),
                Indices = indices
            };
            cursor += indexCount > 4 ? LongFaceSize : FaceSize;
        }
        return shape;
    }

    /// <summary>Preferred layout only when the walk lands cleanly on it; otherwise try the other, and
    /// when neither fits keep the preference.</summary>
    public static bool CardLayout(byte[] p_data, bool p_preferred)
    {
        // Suppose the preference is card. If the card walk fails and the compact walk succeeds,
        // the result is compact. If both fail, the result stays card.
        if (Fits(p_data, p_preferred))
        {
            return p_preferred;
        }
        if (Fits(p_data, !p_preferred))
        {
            return !p_preferred;
        }
        return p_preferred;
    }

    /// <summary>
    /// True when the data walks as either layout, without choosing one.
    /// </summary>
    public static bool FitsAny(byte[] p_data) => Fits(p_data, true) || Fits(p_data, false);

    private static bool Fits(byte[] p_data, bool p_cardLayout)
    {
        if (p_data == null || p_data.Length < HeaderSize ||
            BitConverter.ToInt32(p_data, 0) != Tag)
        {
            return false;
        }
        int vertexCount = BitConverter.ToInt16(p_data, 24);
        int faceCount = BitConverter.ToInt16(p_data, 26);
        if (vertexCount < 0 || faceCount < 0)
        {
            return false;
        }
        int idsAt = p_cardLayout ? 30 : 2;
        int indicesAt = p_cardLayout ? HeaderSize : 4;
        // Vertices are not read here; the walk jumps straight over them to the first face, using a
        // long cursor so a large count cannot overflow.
        long cursor = HeaderSize + (long)vertexCount * (p_cardLayout ? VertexSize : VertexSize8);
        for (int i = 0; i < faceCount; i++)
        {
            if (cursor + indicesAt > p_data.Length)
            {
                return false;
            }
            int count = BitConverter.ToUInt16(p_data, (int)cursor + idsAt);
            if (count < 1 || count > 7 || cursor + indicesAt + count * 2 > p_data.Length)
            {
                return false;
            }
            for (int j = 0; j < count; j++)
            {
                if (BitConverter.ToUInt16(p_data, (int)cursor + indicesAt + j * 2) >= vertexCount)
                {
                    return false;
                }
            }
            // The face stride is chosen the same way Read and Read8 step, so a layout that fits
            // here is read with the same offsets.
            cursor += p_cardLayout ? count > 4 ? LongFaceSize : FaceSize
                                   : count > 4 ? LongFaceSize8 : FaceSize8;
        }
        return true;
    }

    private static WtbShape Read8(byte[] p_data, WtbShape p_shape, int p_vertexCount, int p_faceCount)
    {
        int cursor = HeaderSize;
        for (int i = 0; i < p_vertexCount; i++)
        {
            p_shape.Vertices[i] = new Vertex
            {
                X = BitConverter.ToInt32(p_data, cursor),
                Y = BitConverter.ToInt32(p_data, cursor + 4),
                Z = BitConverter.ToInt32(p_data, cursor + 8),
                U = BitConverter.ToInt16(p_data, cursor + 12),
                V = BitConverter.ToInt16(p_data, cursor + 14)
            };
            cursor += VertexSize8;
        }
        p_shape.Faces = new Face[p_faceCount];
        for (int i = 0; i < p_faceCount; i++)
        {
            int count = BitConverter.ToUInt16(p_data, cursor + 2);
            var indices = new ushort[count];
            for (int j = 0; j < count; j++)
            {
                indices[j] = BitConverter.ToUInt16(p_data, cursor + 4 + j * 2);
            }
            // Compact faces carry no extra bytes or normals, so Bytes stays null and the normals
            // stay 0.
            p_shape.Faces[i] = new Face { Id = BitConverter.ToUInt16(p_data, cursor), Indices = indices };
            cursor += count > 4 ? LongFaceSize8 : FaceSize8;
        }
        return p_shape;
    }

    public struct Vertex
    {
        public int X, Y, Z;
        /// <summary>
        /// These stay 0 for vertices read from the compact layout.
        /// </summary>
        public double NormalX, NormalY, NormalZ;
        public short U, V;
    }
    public struct Face
    {
        public ushort Id;
        public byte[] Bytes;
        public double NormalX, NormalY, NormalZ;
        public ushort[] Indices;
    }
}
