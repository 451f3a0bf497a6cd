using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

// The game's disc file system, seen through one name space. A path below a disc image's own name reads
// that entry out of the image. Any other path resolves to the ordinary file.
//
// Only the game's reads go through here: asset bundles, text, and the sound archives.
//
// An image path may mix separators freely, since '/' and '\\' are read alike. The part after the image's
// name must begin at a separator boundary, so a directory whose name merely starts like the image's is
// not mistaken for it.
//
// Mounting and resolution are locked, so reads may come from several threads.
public static class GameFs {
	// One open image per file, mounted on first use and kept for the session.
	static readonly Dictionary<string, DiscImage> images =
		new Dictionary<string, DiscImage>(StringComparer.OrdinalIgnoreCase);

	// Files that failed to mount, remembered so a loader does not retry one every frame.
	static readonly HashSet<string> broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	// The file system's own listings, matched ignoring case as the image's entries are.
	static readonly EnumerationOptions IgnoreCase = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };

	// One game session is one set of images: forget every mount at the start of each play mode.
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	static void ResetStatics() {
		// Both sets are cleared under the lock Mount takes, so no mount interleaves with the
		// reset.
		lock (images) {
			images.Clear();
			broken.Clear();
		}
	}

	// On a case-sensitive file system, a path whose components differ only in case from existing ones
	// resolves to those existing entries.
	//
	// Maps each path to its resolution, so a path's directory listing is paid for once. The map is
	// cleared once it holds 4096 entries.
	static readonly Dictionary<string, string> resolved =
		new Dictionary<string, string>(StringComparer.Ordinal);

	public static string Resolve(string path) {
		// Where the separator is '\\' the path comes back unchanged, as this matching is only for
		// case-sensitive file systems. Null and empty paths pass through too.
		if (Path.DirectorySeparatorChar == '\\' || string.IsNullOrEmpty(path)) return path;
		// A file or directory that exists as it stands is its own resolution.
		if (File.Exists(path) || Directory.Exists(path)) return path;
		// The lock covers only the map, so scans run unlocked and two threads may both scan one
		// path; each stores the same answer.
		lock (resolved)
			if (resolved.TryGetValue(path, out var found)) return found;

		var resolution = ResolveParts(path);
		// A failed resolution is not remembered, so the path is scanned again on each call, and
		// the caller gets the path as given.
		if (resolution == null) return path;
		lock (resolved) {
			// Cleared wholesale to bound its size; the following lookups scan again.
			if (resolved.Count >= 4096) resolved.Clear();
			resolved[path] = resolution;
		}
		return resolution;
	}

	// The unmemoised scan. Each component the exact path does not name is matched ordinally, ignoring
	// case, against the entries of its directory.
	static string ResolveParts(string path) {
		try {
			var full = Path.GetFullPath(path);
			var root = Path.GetPathRoot(full);
			var current = root;
			// Only '/' splits, since this runs only where '\\' is not the separator.
			foreach (var part in full.Substring(root.Length)
				.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
				var exact = Path.Combine(current, part);
				// An exact match is taken before any case variant, so of two names differing only
				// in case, the one spelled as asked wins.
				if (File.Exists(exact) || Directory.Exists(exact)) {
					current = exact;
					continue;
				}
				string entry = null;
				// Among several case variants, the first in enumeration order is taken.
				foreach (var name in Directory.EnumerateFileSystemEntries(current))
					if (string.Equals(Path.GetFileName(name), part, StringComparison.OrdinalIgnoreCase)) {
						entry = name;
						break;
					}
				if (entry == null) return null;
				current = entry;
			}
			return current;
		} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
			|| e is ArgumentException || e is NotSupportedException) {
			// A bad path or an unreadable directory counts as unresolved.
			return null;
		}
	}

	// Splits a path into (image, inner): the disc image that holds it, and the path inside the image,
	// '\\'-separated. The inner path is "" when the path names the image itself. The result is false when
	// no image name ending at a separator, or at the path's end, names a mountable image. The leftmost
	// such image wins.
	public static bool Split(string path, out DiscImage r_image, out string r_inner) {
		r_image = null;
		r_inner = null;
		if (string.IsNullOrEmpty(path)) return false;

		var backslashed = path.Replace('/', '\\');
		int from = 0;
		while (true) {
			int name = -1;
			foreach (var candidate in DiscImage.Extensions) {
				var at = backslashed.IndexOf(candidate, from, StringComparison.OrdinalIgnoreCase);
				if (at >= 0 && (name < 0 || at < name)) name = at;
			}
			if (name < 0) return false;

			// Every entry of DiscImage.Extensions must be four characters long, since the image
			// name is taken to end four characters after the match. With ".img" among them,
			// "x/a.img/b/c" splits into "x/a.img" and "b\c", while "x/a.imgs/b" is passed over.
			int end = name + 4;
			if (end == backslashed.Length || backslashed[end] == '\\') {
				// Taken from the path as given; the replace kept every index, so end holds for
				// both strings.
				var file = path.Substring(0, end);
				r_image = Mount(file);
				if (r_image != null) {
					r_inner = end < backslashed.Length ? backslashed.Substring(end + 1) : string.Empty;
					return true;
				}
			}
			// A candidate that is not at a boundary, or does not mount, is skipped and the search
			// resumes after it, so a later image in the path can still match.
			from = end;
		}
	}

	// The disc image at `imagePath`, mounted on first use. The result is null when the image cannot be
	// read, which is logged once per image.
	public static DiscImage Mount(string imagePath) {
		string full;
		// The full path is the key, so different spellings of one image share a mount. A path that
		// cannot be made full mounts nothing.
		try { full = Path.GetFullPath(imagePath); }
		catch (Exception) { return null; }

		lock (images) {
			if (images.TryGetValue(full, out var open)) return open;
			// A missing file is not marked broken, so it mounts once it appears. A broken one
			// stays unreadable until ResetStatics.
			if (broken.Contains(full) || !File.Exists(full)) return null;
			try {
				// Opened under the lock, so each image is opened once and other mounts wait.
				// Exceptions of other kinds propagate, and the file is not marked broken.
				var image = DiscImage.Open(full);
				images[full] = image;
				return image;
			} catch (Exception e) when (e is IOException || e is InvalidDataException
				|| e is UnauthorizedAccessException || e is FormatException || e is OverflowException) {
				// Not an image this build reads; the path stays unreadable.
				Debug.LogWarning("GameFs: " + full + " is not a readable CD image: " + e.Message);
				broken.Add(full);
				return null;
			}
		}
	}

	// ---- the name space -------------------------------------------------------------------------------
	public static bool IsImage(string path) {
		// Trailing separators are trimmed, so a path ending in one still names the image file.
		return !string.IsNullOrEmpty(path) && DiscImage.IsImageFile(path.TrimEnd('\\', '/'))
			&& File.Exists(path.TrimEnd('\\', '/'));
	}

	// The mounted image a path names (whether or not the entry exists), or null.
	public static DiscImage ImageOf(string path) {
		return Split(path, out var image, out _) ? image : null;
	}

	public static bool FileExists(string path) {
		if (Split(path, out var image, out var inner)) {
			var entry = image.Find(inner);
			return entry != null && !entry.directory;
		}
		return File.Exists(Resolve(path));
	}
	public static bool DirectoryExists(string path) {
		if (Split(path, out var image, out var inner)) {
			var entry = image.Find(inner);
			return entry != null && entry.directory;
		}
		return Directory.Exists(Resolve(path));
	}
	public static bool Exists(string path) => FileExists(path) || DirectoryExists(path);

	// Length, or -1 when the path names no file.
	public static long Length(string path) {
		if (Split(path, out var image, out var inner)) {
			var entry = image.Find(inner);
			return entry == null || entry.directory ? -1 : entry.size;
		}
		try {
			var info = new FileInfo(Resolve(path));
			return info.Exists ? info.Length : -1;
		} catch (Exception) {
			return -1;
		}
	}

	public static Stream OpenRead(string path) {
		if (Split(path, out var image, out var inner)) {
			var entry = image.Find(inner);
			if (entry == null || entry.directory)
				throw new FileNotFoundException(path + " not found", path);
			return image.OpenRead(entry);
		}
		return new FileStream(Resolve(path), FileMode.Open, FileAccess.Read, FileShare.Read, 16384);
	}

	public static byte[] ReadAllBytes(string path) {
		if (!Split(path, out _, out _)) return File.ReadAllBytes(Resolve(path));
		using (var stream = OpenRead(path)) {
			// The stream's length sizes the buffer, so the stream must report its length and the
			// entry must fit in one array.
			var bytes = new byte[stream.Length];
			int filled = 0;
			while (filled < bytes.Length) {
				int read = stream.Read(bytes, filled, bytes.Length - filled);
				// A stream that ends short throws, instead of returning a buffer with a zeroed
				// tail.
				if (read <= 0) throw new EndOfStreamException(path + ": read past the image's end");
				filled += read;
			}
			return bytes;
		}
	}

	public static string ReadAllText(string path) {
		if (!Split(path, out _, out _)) return File.ReadAllText(Resolve(path));
		// UTF-8 unless a byte order mark names another encoding.
		using (var reader = new StreamReader(OpenRead(path), Encoding.UTF8, true))
			return reader.ReadToEnd();
	}

	// Lines are read as File.ReadAllLines reads them: '\n', "\r\n" or '\r' ends a line.
	public static string[] ReadAllLines(string path) {
		if (!Split(path, out _, out _)) return File.ReadAllLines(Resolve(path));

		var lines = new List<string>();
		using (var reader = new StreamReader(OpenRead(path), Encoding.UTF8, true)) {
			string line;
			while ((line = reader.ReadLine()) != null) lines.Add(line);
		}
		return lines.ToArray();
	}

	// File/directory names of a directory, across the file system and the image.
	public static string[] GetFiles(string folder, string pattern = "*") {
		return List(folder, pattern, directories: false);
	}
	public static string[] GetDirectories(string folder, string pattern = "*") {
		return List(folder, pattern, directories: true);
	}

	static string[] List(string folder, string pattern, bool directories) {
		if (!Split(folder, out var image, out var inner)) {
			// The file system's own scan, matched ignoring case, as the image's entries are.
			return directories ? Directory.GetDirectories(Resolve(folder), pattern, IgnoreCase)
				: Directory.GetFiles(Resolve(folder), pattern, IgnoreCase);
		}

		var entry = image.Find(inner);
		if (entry == null || !entry.directory)
			throw new DirectoryNotFoundException(folder + " not found");

		// '*' matches any run and '?' exactly one character, so "*.txt" becomes "^.*\.txt$".
		var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
			RegexOptions.IgnoreCase);
		var result = new List<string>();
		foreach (var child in entry.children) {
			if (child.directory != directories) continue;
			if (!regex.IsMatch(child.name)) continue;
			// Results stay under the folder as given, so Split maps them back into the same image.
			result.Add(Path.Combine(folder, child.name));
		}
		return result.ToArray();
	}

	// Every file and directory under `root`, breadth first, across the file system and the images.
	// `maxDepth` limits the walk (0 = the folder's own entries). Folders that cannot be read are skipped.
	// No further folder is read once `maxEntries` entries have been collected.
	public static List<(string path, bool directory, int depth)> Walk(string root,
			int maxDepth, int maxEntries = 20000) {
		var result = new List<(string, bool, int)>();
		var queue = new Queue<(string dir, int depth)>();
		queue.Enqueue((root, 0));
		// The cap is checked only between folders, so a folder is listed whole and the result may
		// exceed maxEntries.
		while (queue.Count > 0 && result.Count < maxEntries) {
			var (dir, depth) = queue.Dequeue();
			// A folder that is missing, or is not a directory in an image, throws an IOException
			// kind and is skipped like an unreadable one.
			try {
				foreach (var file in GetFiles(dir))
					result.Add((file, false, depth));
				foreach (var folder in GetDirectories(dir)) {
					result.Add((folder, true, depth));
					// Directories at maxDepth are listed but not entered.
					if (depth < maxDepth) queue.Enqueue((folder, depth + 1));
				}
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
					|| e is System.Security.SecurityException) {
				// unreadable folders are skipped
			}
		}
		return result;
	}
}
