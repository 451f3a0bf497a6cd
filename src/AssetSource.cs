using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using MWImporter;
using MWImporter.BWD;

/// <summary>
/// Where one loaded game installation's files come from.
///
/// Local stands for the installation MW2RT is running and reads what it has always read.
/// A source built by FromInstall works out of another installation's Data folder: its own
/// archive, its own loose files and, failing those, the mission packs in its MISSIONS
/// folder. A source built by FromImage serves only the files it was handed, through
/// ReadFile. Switching the world between sources is UseMap().
/// </summary>
public sealed class AssetSource
{
	readonly bool local;
	readonly MWArchive archive;
	readonly GameEdition edition;
	readonly MechWarriorGame game;
	readonly Dictionary<string, byte[]> files;

	public SceneLoad Textures;
	public Color[] Palette;
	public BWDPalg PaletteGroup;

	/// <summary>The folder the content came from; empty for a Local source and for one built from an image.</summary>
	public string Folder { get; }

	/// <summary>The archive this source reads; Local is whatever the running installation has open.</summary>
	public MWArchive Archive => local ? MWArchive.Instance : archive;

	/// <summary>The archive's open .prj.</summary>
	public PrjFile Prj => Archive.Prj;

	/// <summary>The installation's version; the running game's own for Local.</summary>
	public GameEdition Edition => local ? GameFiles.Edition : edition;

	/// <summary>The game; the running one for Local.</summary>
	public MechWarriorGame Game => local ? MechWarriorGames.Current : game;

	/// <summary>The archive's content version.</summary>
	public MWArchive.ArchiveVersion Version => Archive.Version;

	/// <summary>The installation MW2RT is running, read at every call.</summary>
	public bool IsLocal => local;

	AssetSource()
	{
		local = true;
	}

	AssetSource(MWArchive p_archive, GameEdition p_edition, MechWarriorGame p_game, string p_folder, Dictionary<string, byte[]> p_files)
	{
		archive = p_archive;
		edition = p_edition;
		game = p_game;
		Folder = p_folder;
		files = p_files;
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics()
	{
		lock (s_lock)
		{
			s_byPrj.Clear();
		}
		Map = null;
		s_local.Textures = null;
		s_local.Palette = null;
		s_local.PaletteGroup = null;
	}

	// ============================================================================
	// REGISTRY.
	// ----------------------------------------------------------------------------
	// Keyed by the .prj a source opened, so a table lookup can find the source that
	// belongs to it. Registering a source drops every earlier one except the mounted
	// map's.
	// ============================================================================

	static readonly object s_lock = new object();
	static readonly AssetSource s_local = new AssetSource();
	static readonly Dictionary<PrjFile, AssetSource> s_byPrj = new Dictionary<PrjFile, AssetSource>();

	public static AssetSource Local => s_local;

	/// <summary>A catalogued map's files while it is mounted; null while Local is in charge.</summary>
	public static AssetSource Map { get; private set; }

	/// <summary>The source the world loads from.</summary>
	public static AssetSource World => Map ?? s_local;

	/// <summary>True while a catalogued map's files are what the world loads from.</summary>
	public static bool Split => Map != null;

	/// <summary>The source behind a .prj; Local for any that isn't registered.</summary>
	public static AssetSource Of(PrjFile p_prj)
	{
		if (p_prj == null)
		{
			return s_local;
		}
		lock (s_lock)
		{
			AssetSource source;
			return s_byPrj.TryGetValue(p_prj, out source) ? source : s_local;
		}
	}

	/// <summary>
	/// Make a map the world's source (null or Local for the running installation) and drop
	/// the textures and palettes either source still held.
	/// </summary>
	public static void UseMap(AssetSource p_map)
	{
		Map = p_map != null && !p_map.local ? p_map : null;
		s_local.Textures = null;
		s_local.Palette = null;
		s_local.PaletteGroup = null;
		if (Map != null)
		{
			Map.Textures = null;
			Map.Palette = null;
			Map.PaletteGroup = null;
		}
	}

	/// <summary>
	/// Open an install's own archive. Null when the folder holds no MW2.PRJ.
	/// </summary>
	public static AssetSource FromInstall(MechWarriorGame p_game, GameEdition p_edition, string p_folder)
	{
		return FromInstall(p_game, p_edition, p_folder, GameFiles.LocateIn(p_folder, p_edition, "MW2.PRJ"));
	}

	/// <summary>
	/// As above, for an install whose prj is already known. Null when there is no prj or
	/// it cannot be opened.
	/// </summary>
	public static AssetSource FromInstall(MechWarriorGame p_game, GameEdition p_edition, string p_folder, string p_prjPath)
	{
		string path = p_prjPath;
		if (path == null)
		{
			return null;
		}
		PrjFile prj;
		try
		{
			prj = PrjFile.Open(path);
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is MWArchiveLoadException)
		{
			Debug.LogWarning("AssetSource: " + path + ": " + e.Message);
			return null;
		}
		var source = new AssetSource(new MWArchive(), p_edition, p_game, p_folder, null);
		Register(prj, source);
		source.archive.Open(prj, null, null);
		return source;
	}

	/// <summary>
	/// Build a source from a .prj image and the files already read; its archive reads
	/// them through ReadFile.
	/// </summary>
	public static AssetSource FromImage(byte[] p_image, string p_name, MechWarriorGame p_game, GameEdition p_edition, MWArchive.ArchiveVersion p_version, Dictionary<int, int> p_tables, Dictionary<string, byte[]> p_files)
	{
		PrjFile prj = PrjFile.Open(p_image, p_name);
		prj.SetTableMap(p_tables);
		var copy = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, byte[]> entry in p_files)
		{
			copy[entry.Key] = entry.Value;
		}
		var source = new AssetSource(new MWArchive(), p_edition, p_game, null, copy);
		Register(prj, source);
		source.archive.Open(prj, p_version, source.ReadFile);
		return source;
	}

	static void Register(PrjFile p_prj, AssetSource p_source)
	{
		lock (s_lock)
		{
			var stale = new List<PrjFile>();
			foreach (KeyValuePair<PrjFile, AssetSource> entry in s_byPrj)
			{
				if (entry.Value != Map)
				{
					stale.Add(entry.Key);
				}
			}
			foreach (PrjFile prj in stale)
			{
				s_byPrj.Remove(prj);
			}
			s_byPrj[p_prj] = p_source;
		}
	}

	/// <summary>
	/// A file's bytes, or null when this source has no such file: from the files handed
	/// over, the installation's loose files or, failing those, its mission packs.
	/// </summary>
	public byte[] ReadFile(string p_name)
	{
		if (string.IsNullOrEmpty(p_name))
		{
			return null;
		}
		if (files != null)
		{
			byte[] data;
			return files.TryGetValue(p_name, out data) ? data : null;
		}
		try
		{
			if (local)
			{
				string located = GameFiles.Locate(p_name);
				return !string.IsNullOrEmpty(located) && GameFs.FileExists(located) ? GameFs.ReadAllBytes(located) : MwmArchive.Read(p_name);
			}
			string path = GameFiles.LocateIn(Folder, edition, p_name);
			if (path != null && GameFs.FileExists(path))
			{
				return GameFs.ReadAllBytes(path);
			}
			return ReadMissionPack(p_name);
		}
		catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
		{
			Debug.LogWarning("AssetSource: " + p_name + ": " + e.Message);
			return null;
		}
	}

	/// <summary>A text file's lines, or null when there is no such file.</summary>
	public string[] ReadLines(string p_name)
	{
		byte[] data = ReadFile(p_name);
		if (data == null)
		{
			return null;
		}
		return Encoding.ASCII.GetString(data).Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
	}

	byte[] ReadMissionPack(string p_name)
	{
		string missions = GameFiles.LocateIn(Folder, edition, "MISSIONS");
		if (missions == null)
		{
			return null;
		}
		string[] packs = GameFs.GetFiles(missions, "*.MWM");
		Array.Sort(packs, StringComparer.OrdinalIgnoreCase);
		string wanted = p_name.ToUpperInvariant();
		foreach (string pack in packs)
		{
			byte[] data;
			if (MwmArchive.ReadPack(pack, n => n == wanted).TryGetValue(wanted, out data))
			{
				return data;
			}
		}
		return null;
	}
}

/// <summary>
/// Marks a mounted map's GameObjects with the source their files came from, so lookups
/// can be made per node. Nothing is marked unless sources are split at all.
/// </summary>
public sealed class AssetScope : MonoBehaviour
{
	public AssetSource Source;

	public static AssetSource For(Transform p_node)
	{
		var scope = p_node != null ? p_node.GetComponentInParent<AssetScope>(true) : null;
		if (scope != null && scope.Source != null)
		{
			return scope.Source;
		}
		return AssetSource.World;
	}

	public static void Mark(GameObject p_node, AssetSource p_source)
	{
		if (!AssetSource.Split || p_node == null || p_source == null || p_source == AssetSource.World)
		{
			return;
		}
		var scope = p_node.GetComponent<AssetScope>();
		if (scope == null) scope = p_node.AddComponent<AssetScope>();
		scope.Source = p_source;
	}
}
