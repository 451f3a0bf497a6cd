using System;
using System.IO;
using System.Text;

/// <summary>
/// One item archive: an item count, a table of item offsets, then the items. Items are read
/// whole on access, either as stored or decompressed with a 4096-byte sliding-window
/// (LZSS-style) scheme.
/// </summary>
public sealed class MW2Database : IDisposable
{
    /// <summary>The size of the decompressor's sliding window.</summary>
    private const int LzWindowSize = 4096;

    private readonly Stream file;

    private readonly int[] offsets;
    /// <summary>Each item's byte length, from the offsets and the file's length.</summary>
    private readonly int[] sizes;

    /// <summary>
    /// Opens the archive at <paramref name="path"/> and reads its item count and offset table.
    /// </summary>
    public MW2Database(string path)
    {
        file = GameFs.OpenRead(path);
        // leaveOpen keeps the stream for GetItem. BinaryReader always reads little-endian.
        using (BinaryReader reader = new BinaryReader(file, Encoding.ASCII, leaveOpen: true))
        {
            int count = reader.ReadInt32();
            offsets = new int[count];
            sizes = new int[count];
            for (int index = 0; index < count; index++) offsets[index] = reader.ReadInt32();
        }

        for (int index = 0; index < offsets.Length; index++)
        {
            // The last item runs to the end of the file. Sizes are differences of neighbouring
            // offsets, so the offsets must ascend.
            int end = index + 1 < offsets.Length ? offsets[index + 1] : (int)file.Length;
            sizes[index] = end - offsets[index];
        }
    }

    /// <summary>The number of items in the archive.</summary>
    public int Count { get { return offsets.Length; } }

    /// <summary>Item <paramref name="id" />, 1-based; null when the id is out of range.</summary>
    public byte[] GetItem(int id)
    {
        // 1-based: id 1 is offsets[0].
        if (id < 1 || id > offsets.Length) return null;
        byte[] raw = new byte[sizes[id - 1]];
        // One stream is shared, so calls that overlap would move each other's position.
        file.Seek(offsets[id - 1], SeekOrigin.Begin);
        int read = 0;
        // Read may return fewer bytes than asked. If the file ends early, the rest of the buffer
        // stays zero.
        while (read < raw.Length)
        {
            int got = file.Read(raw, read, raw.Length - read);
            if (got <= 0) break;
            read += got;
        }
        return raw;
    }

    /// <summary>
    /// One item, decompressed: a four-byte little-endian output length, then groups of a flag
    /// byte and eight entries; a set flag bit is a literal byte, a clear one a two-byte match
    /// (12-bit window position, 4-bit length plus three). Null when the item is missing or
    /// shorter than four bytes.
    /// </summary>
    public byte[] GetItemLZ(int id)
    {
        byte[] raw = GetItem(id);
        if (raw == null || raw.Length < 4) return null;

        int length = BitConverter.ToInt32(raw, 0);
        byte[] output = new byte[length];
        byte[] window = new byte[LzWindowSize];
        int source = 4;
        int filled = 0;
        int outPos = 0;
        // Starting at 2, the first shift gives 1, which loads a flag byte. The 0x100 bit then
        // reaches 1 again after eight shifts, and that loads the next flag byte.
        uint flags = 2;
        while (length > 0 && source < raw.Length)
        {
            flags >>= 1;
            if (flags == 1)
            {
                flags = (uint)(raw[source++] | 0x100);
                // A flag byte that is the last byte of the item ends the output.
                if (source >= raw.Length) break;
            }

            if ((flags & 1) != 0)
            {
                length -= 1;
                window[filled] = raw[source++];
                if (outPos < output.Length) output[outPos++] = window[filled];
                // The window wraps at 4096; it starts zeroed, so a match into unwritten positions
                // yields zeros.
                filled = (filled + 1) & (LzWindowSize - 1);
                continue;
            }

            if (source + 1 >= raw.Length) break;
            // Little-endian: bytes 0x45, 0x23 make 0x2345, a match at window position 0x345 of 2 +
            // 3 = 5 bytes.
            int record = raw[source] | (raw[source + 1] << 8);
            source += 2;

            int match = record & 0xFFF;
            int count = ((record >> 12) & 0xF) + 3;
            // length can drop below zero; writes are capped at the output size, so any overshoot
            // is dropped.
            length -= count;
            while (count-- > 0)
            {
                // Copying one byte at a time lets a match read bytes it has just written, which
                // repeats short runs.
                window[filled] = window[match];
                if (outPos < output.Length) output[outPos++] = window[filled];
                filled = (filled + 1) & (LzWindowSize - 1);
                match = (match + 1) & (LzWindowSize - 1);
            }
        }
        return output;
    }

    /// <summary>
    /// A zero-padded <paramref name="count" />-byte read at <paramref name="offset" /> of one item,
    /// clamped to the item. Null for an absent item.
    /// </summary>
    public byte[] ReadItemData(int id, int offset, int count)
    {
        byte[] raw = GetItem(id);
        if (raw == null) return null;

        byte[] data = new byte[count];
        // An offset at or past the item's end leaves all zeros.
        if (offset < raw.Length) Array.Copy(raw, offset, data, 0, Math.Min(count, raw.Length - offset));

        return data;
    }

    /// <summary>One zero-terminated ASCII string, starting at <paramref name="offset" />
    /// (null only for an absent item).</summary>
    public string ReadItemString(int id, int offset)
    {
        byte[] raw = GetItem(id);
        if (raw == null) return null;

        int end = offset;
        while (end < raw.Length && raw[end] != 0) end++;

        return Encoding.ASCII.GetString(raw, offset, Math.Max(0, end - offset));
    }

    /// <summary>One line, ended by LF, NUL or the item's end; <paramref name="ended"/> is 0 when
    /// an LF ended it and 2 otherwise.</summary>
    public string ReadItemLine(int id, int offset, out int ended)
    {
        ended = 2;   // no line feed seen
        byte[] raw = GetItem(id);
        if (raw == null) return null;

        int end = offset;
        while (end < raw.Length && raw[end] != '\n' && raw[end] != 0) end++;
        // A '\r' before the '\n' stays in the returned text.
        ended = end < raw.Length && raw[end] == '\n' ? 0 : 2;
        return Encoding.ASCII.GetString(raw, offset, Math.Max(0, end - offset));
    }

    /// <summary>Dispose.</summary>
    public void Dispose()
    {
        file.Dispose();
    }
}
