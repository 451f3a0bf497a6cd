using System.IO;
using UnityEngine;

namespace MWImporter
{
    /// <summary>
    /// A WTB shape in the software renderer's compact layout (16-byte vertices, faces without
    /// normals or colours), read through WtbShape into one raw mesh and its Unity mesh objects.
    /// </summary>
    public class MWDOSMesh
    {
        public MWMeshFile.MWMesh[] RawMeshes { get; private set; }
        public MWMeshFile.MWMeshObject[] Meshes { get; private set; }

        /// <summary>The card layout: 40-byte vertices with normals, faces with their own colour.</summary>
        protected virtual bool CardLayout { get { return false; } }

        public void Load(BinaryReader br)
        {
            byte[] data = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));
            WtbShape shape = WtbShape.Read(data, CardLayout);
            if (shape == null)
                return;

            MWMeshFile.MWVertex[] vertices = new MWMeshFile.MWVertex[shape.Vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                WtbShape.Vertex v = shape.Vertices[i];
                vertices[i] = new MWMeshFile.MWVertex
                {
                    x = v.X, y = v.Y, z = v.Z, u = v.U, v = v.V,
                    normal = new Vector3((float)v.NormalX, (float)v.NormalY, (float)v.NormalZ),
                };
            }

            MWMeshFile.MWPolygon[] polygons = new MWMeshFile.MWPolygon[shape.Faces.Length];
            for (int i = 0; i < polygons.Length; i++)
            {
                WtbShape.Face face = shape.Faces[i];
                short[] indices = new short[face.Indices.Length];
                for (int j = 0; j < indices.Length; j++)
                    indices[j] = (short)face.Indices[j];
                polygons[i] = new MWMeshFile.MWPolygon
                {
                    // The face word's bytes swapped: MWMeshFile takes the texture from the high byte and the
                    // material from the low one, as LegacyMeshGroups keys a face.
                    textureID = (ushort)((face.Id & 255) << 8 | face.Id >> 8),
                    indices = indices,
                    hasColor = face.Bytes != null,
                    color = face.Bytes != null ? new Color32(face.Bytes[0], face.Bytes[1], face.Bytes[2], 255) : default(Color32),
                };
            }

            RawMeshes = new[] { new MWMeshFile.MWMesh(vertices, polygons) };
            Meshes = RawMeshes[0].Process();
        }
    }
}
