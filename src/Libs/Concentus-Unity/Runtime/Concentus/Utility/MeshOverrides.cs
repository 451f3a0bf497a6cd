using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>A handler to override meshes on a game file level.</summary>
public static class MeshOverrides
{
	/// <summary>The folder where the overrides are located.</summary>
	public const string Folder = "MeshOverrides";

	private static string loadedKey;
	private static readonly List<(Regex pattern, Entry entry)> sections = new();

	/// <summary>
	/// Clears the cache on subsystem registration, so entering play mode without a domain reload
	/// still rereads the ini file.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics()
	{
		sections.Clear();
		loadedKey = null;
	}

	/// <summary>The ini file overriding meshes for the given game and game edition.</summary>
	public static string FilePath(MechWarriorGame p_game, GameEdition p_edition)
	{
		return Path.Combine(GameFiles.AppFolder, Folder, p_game.ToString(), p_edition + ".ini");
	}

	/// <summary>The override for the given shape, file name or stem (the matching one for that
	/// gamedata game and edition), or null if there is none.</summary>
	public static Entry For(string p_shape)
	{
		return For(p_shape, MechWarriorGames.Current, GameFiles.Edition);
	}

	/// <summary>The override for the given shape, file name or stem, or null if there is none.</summary>
	public static Entry For(string p_shape, MechWarriorGame p_game, GameEdition p_edition)
	{
		if (string.IsNullOrEmpty(p_shape))
		{
			return null;
		}

		Load(p_game, p_edition);
		string stem = Stem(p_shape);

		// Scans from the last section, so a later section in the file wins over an earlier one
		// that matches the same stem.
		for (int i = sections.Count - 1; i >= 0; --i)
		{
			if (sections[i].pattern.IsMatch(stem))
			{
				return sections[i].entry;
			}
		}

		return null;
	}

	/// <summary>Whether the mesh under the given shape, file name or stem (for that gamedata game
	/// and edition) is to be dropped.</summary>
	public static bool Drop(string p_shape)
	{
		return For(p_shape)?.Drop ?? false;
	}

	/// <summary>Whether the mesh under the given shape, file name or stem is to be dropped.</summary>
	public static bool Drop(string p_shape, MechWarriorGame p_game, GameEdition p_edition)
	{
		return For(p_shape, p_game, p_edition)?.Drop ?? false;
	}

	// Anything containing '*' or '?' is a wildcard, otherwise a single file name.
	private static bool IsWildcard(string p_name)
	{
		return p_name.IndexOfAny(new char[] { '*', '?' }) >= 0;
	}

	private static Regex Pattern(string p_name)
	{
		// Escape turns '*' and '?' into "\*" and "\?", so these replacements only touch the
		// wildcards. For example "gun??" becomes ^gun..$.
		string single = Regex.Escape(p_name).Replace(@"\*", ".*").Replace(@"\?", ".");
		return new Regex("^" + single + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}

	// The name without path and extension.
	private static string Stem(string p_name)
	{
		// Splits on both separators whatever the platform, so "a\b\c.msh" gives "c" even where
		// '\\' is no path separator.
		int slash = p_name.LastIndexOfAny(new char[] { '/', '\\' });
		return Path.GetFileNameWithoutExtension(p_name.Substring(slash + 1));
	}

	/// <summary>Read the overrides for the given game and edition, unless they are already loaded.</summary>
	private static void Load(MechWarriorGame game, GameEdition edition)
	{
		string key = game.ToString() + "/" + edition;

		if (loadedKey == key)
		{
			return;
		}

		// Set before reading, so a missing or unreadable file is not retried on every lookup, only
		// after the game or edition changes.
		loadedKey = key;
		sections.Clear();

		string file = FilePath(game, edition);

		if (File.Exists(file))
		{
			try
			{
				Parse(File.ReadAllLines(file));
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				Debug.LogWarning("MeshOverrides: " + file + ": " + e.Message);
			}
		}
	}

	private static void Parse(string[] p_lines)
	{
		Entry entry = null;

		for (int i = 0; i < p_lines.Length; ++i)
		{
			string line = p_lines[i].Trim();

			if (line.Length == 0 || line[0] == ';' || line[0] == '#')
			{
				continue;
			}

			if (line[0] == '[')
			{
				// A wildcard on the name, otherwise just the file name.
				int end = line.IndexOf(']');
				// A header without ']' takes the rest of the line as the name.
				string name = (end < 0 ? line.Substring(1) : line.Substring(1, end - 1)).Trim();
				entry = new Entry { Name = name };
				// Plain names are cut to their stem, so "[dir/part.3ds]" matches a lookup of
				// "part" or "other/part.msh". Matching ignores case.
				sections.Add((Pattern(IsWildcard(name) ? name : Stem(name)), entry));
				continue;
			}

			int equal = line.IndexOf('=');

			// Settings before the first section and lines without '=' are skipped without a
			// warning.
			if (entry == null || equal < 0)
			{
				continue;
			}

			string key = line.Substring(0, equal).Trim();
			string value = line.Substring(equal + 1).Trim();

			if (!Set(entry, key, value))
			{
				Debug.LogWarning(string.Format(
					"MeshOverrides: [{0}] {1}={2} not understood (line {3})", entry.Name, key, value, i + 1));
			}
		}
	}

	/// <summary>Store one entry, or return false if the setting is not understood.</summary>
	private static bool Set(Entry p_entry, string p_key, string p_value)
	{
		// Keys ignore case. bool.TryParse takes "true" or "false" in any case, but not 1 or 0.
		switch (p_key.ToLowerInvariant())
		{
			case "drop":
				if (!bool.TryParse(p_value, out bool drop))
				{
					return false;
				}
				p_entry.Drop = drop;
				return true;

			default: return false;
		}
	}

	/// <summary>The overrides defined for one file.</summary>
	public sealed class Entry
	{
		/// <summary>The name as written in the file, as a file name or a wildcard.</summary>
		public string Name;

		/// <summary>Whether the mesh is not to be added to the scene in any of its places.</summary>
		public bool Drop;
	}
}
