using System.IO;

namespace MWImporter
{
    /// <summary>
    /// A file of the archive, as MWArchive hands it to its decoder: its name, and its bytes.
    /// A decoder overrides Load and reads on from the stream, which base.Load leaves at the
    /// resource's start.
    /// </summary>
    public abstract class MWFileBase
    {
        /// <summary>The whole resource, as stored.</summary>
        public byte[] Data { get; protected set; }

        /// <summary>The file name without its extension ("TBR00STD").</summary>
        public string Name { get; private set; }

        /// <summary>The file name as the archive records it ("TBR00STD.MEK").</summary>
        public string FullName { get; private set; }

        /// <summary>The extension, without its dot ("MEK"); empty when there is none.</summary>
        public string Extension { get; private set; }

        public virtual void Load(BinaryReader br)
        {
            long start = br.BaseStream.Position;
            LoadFileMetaData(br);
            br.BaseStream.Seek(start, SeekOrigin.Begin);
        }

        /// <summary>Reads the resource's bytes into Data, from the stream's position to its end.</summary>
        protected void LoadFileMetaData(BinaryReader br)
        {
            Data = br.ReadBytes((int)(br.BaseStream.Length - br.BaseStream.Position));
        }

        internal void SetName(string p_fullName)
        {
            FullName = p_fullName;
            int dot = p_fullName.LastIndexOf('.');
            Name = dot < 0 ? p_fullName : p_fullName.Substring(0, dot);
            Extension = dot < 0 ? string.Empty : p_fullName.Substring(dot + 1);
        }
    }
}
