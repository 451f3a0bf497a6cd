using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// The mission packs (MISSIONS\*.MWM): each a file count, a directory of one 13-byte, zero-padded
/// 8.3 name, a 32-bit offset and a 32-bit length per file, then the files. Names are read
/// upper-cased. <see cref="Read"/> and <see cref="Names"/> search the running installation's packs
/// in name order.
/// </summary>
public static class MwmArchive
{
	const int NameSize = 13;

	/// <summary>Every file name in the running installation's packs, each once.</summary>
	public static List<string> Names
	{
		get
		{
			var names = new List<string>();
			foreach (string pack in Packs())
			{
				foreach (string name in ReadPack(pack, n => !names.Contains(n)).Keys)
				{
					names.Add(name);
				}
			}
			return names;
		}
	}

	/// <summary>A file of the running installation's packs, the first pack that has it winning; null when none has.</summary>
	public static byte[] Read(string p_name)
	{
		string wanted = p_name.ToUpperInvariant();
		foreach (string pack in Packs())
		{
			byte[] data;
			if (ReadPack(pack, n => n == wanted).TryGetValue(wanted, out data))
			{
				return data;
			}
		}
		return null;
	}

	/// <summary>The files of one pack whose upper-cased names <paramref name="p_filter"/> takes.</summary>
	public static Dictionary<string, byte[]> ReadPack(string p_path, Func<string, bool> p_filter)
	{
		var files = new Dictionary<string, byte[]>();
		using (var reader = new BinaryReader(GameFs.OpenRead(p_path)))
		{
			int count = reader.ReadInt32();
			var wanted = new List<(string name, int offset, int length)>();
			for (int i = 0; i < count; i++)
			{
				byte[] raw = reader.ReadBytes(NameSize);
				int end = Array.IndexOf(raw, (byte)0);
				string name = Encoding.ASCII.GetString(raw, 0, end < 0 ? raw.Length : end).ToUpperInvariant();
				int offset = reader.ReadInt32();
				int length = reader.ReadInt32();
				if (p_filter(name))
				{
					wanted.Add((name, offset, length));
				}
			}
			foreach (var file in wanted)
			{
				reader.BaseStream.Seek(file.offset, SeekOrigin.Begin);
				files[file.name] = reader.ReadBytes(file.length);
			}
		}
		return files;
	}

	static string[] Packs()
	{
		string missions = GameFiles.Locate("MISSIONS");
		if (!GameFs.DirectoryExists(missions))
		{
			return new string[0];
		}
		string[] packs = GameFs.GetFiles(missions, "*.MWM");
		Array.Sort(packs, StringComparer.OrdinalIgnoreCase);
		return packs;
	}
}
