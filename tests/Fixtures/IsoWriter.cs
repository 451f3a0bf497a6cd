using System.Text;

namespace Tests.Fixtures
{
    /// <summary>Writes an ISO 9660 image as DiscImage reads it: 2048-byte sectors, the primary volume
    /// descriptor at sector 16 with the root's record at 156, directories of records, files as extents.
    /// Paths use '/'; a path ending in '/' is an empty directory.</summary>
    public static class IsoWriter
    {
        private const int Sector = 2048;

        private sealed class Node
        {
            public string Name;
            public byte[] Data;
            public readonly SortedDictionary<string, Node> Children = new(StringComparer.Ordinal);
            public int At, Length;
        }

        public static void Write(string path, IDictionary<string, byte[]> files)
        {
            var root = new Node();
            foreach (var (name, data) in files)
            {
                Node dir = root;
                string[] parts = name.Split('/');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Length == 0) break;
                    bool file = i == parts.Length - 1;
                    if (!dir.Children.TryGetValue(parts[i], out Node next))
                        dir.Children[parts[i]] = next = new Node { Name = parts[i], Data = file ? data : null };
                    dir = next;
                }
            }

            int sector = 18;
            Place(root, ref sector);
            var image = new byte[sector * Sector];
            image[16 * Sector] = 1;
            Encoding.ASCII.GetBytes("CD001").CopyTo(image, 16 * Sector + 1);
            Record(image, 16 * Sector + 156, root, "\0");
            image[17 * Sector] = 255;
            Encoding.ASCII.GetBytes("CD001").CopyTo(image, 17 * Sector + 1);
            Fill(image, root);
            File.WriteAllBytes(path, image);
        }

        private static void Place(Node node, ref int sector)
        {
            node.At = sector;
            if (node.Data != null)
            {
                node.Length = node.Data.Length;
                sector += Math.Max(1, (node.Length + Sector - 1) / Sector);
                return;
            }
            node.Length = Sector;
            sector++;
            foreach (Node child in node.Children.Values) Place(child, ref sector);
        }

        private static void Fill(byte[] image, Node node)
        {
            if (node.Data != null)
            {
                node.Data.CopyTo(image, node.At * Sector);
                return;
            }
            int at = node.At * Sector;
            at += Record(image, at, node, "\0");
            at += Record(image, at, node, "\u0001");
            foreach (Node child in node.Children.Values)
            {
                at += Record(image, at, child, child.Data != null ? child.Name + ";1" : child.Name);
                Fill(image, child);
            }
        }

        private static int Record(byte[] image, int at, Node node, string name)
        {
            int length = 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);
            image[at] = (byte)length;
            BitConverter.GetBytes(node.At).CopyTo(image, at + 2);
            BitConverter.GetBytes(node.Length).CopyTo(image, at + 10);
            image[at + 25] = (byte)(node.Data == null ? 2 : 0);
            image[at + 32] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(image, at + 33);
            return length;
        }
    }
}
