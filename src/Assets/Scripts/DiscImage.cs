using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

// A CD image of the game's disc: its ISO 9660 file system, and its red-book audio tracks.
//
// An .iso holds the data track alone, in 2048-byte sectors. A .cue sheet names the raw image(s)
// beside it, 2352-byte sectors, and where each track starts: the data track is read through its
// sectors' 2048 user bytes, an AUDIO track is 44.1 kHz 16-bit stereo PCM.
//
// The directory tree is read once, when the image is opened; each read opens the file anew, so
// reads may come from several threads.
public sealed class DiscImage {
	// The file names an image may have; each is 4 characters long (GameFs.Split relies on it).
	public static readonly string[] Extensions = { ".iso", ".cue" };

	const int SectorData = 2048;
	const int RawSector = 2352;
	const int VolumeDescriptor = 16;

	public static bool IsImageFile(string path) {
		foreach (var extension in Extensions)
			if (path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	// A file or directory of the image. Names are as the disc writes them, less the ";1" version.
	public sealed class Entry {
		public string name;
		public bool directory;
		public long size;
		public List<Entry> children;
		internal long sector;
	}

	// An audio track: where its samples lie in which file.
	public sealed class Track {
		public int number;
		internal string file;
		internal long start;
		internal long length;
	}

	public string ImagePath { get; private set; }

	string dataFile;     // the file holding the data track
	long dataStart;      // its first sector's offset in that file
	int sectorSize;
	int sectorOffset;    // where a sector's 2048 user bytes begin
	Entry root;
	readonly Dictionary<int, Track> audio = new Dictionary<int, Track>();

	public static DiscImage Open(string path) {
		var image = new DiscImage { ImagePath = path };
		if (path.EndsWith(".cue", StringComparison.OrdinalIgnoreCase)) image.ReadCue(path);
		else {
			image.dataFile = path;
			image.sectorSize = SectorData;
		}
		image.root = image.ReadRoot();
		return image;
	}

	// FILE "name" BINARY, TRACK nn MODE1/2352|MODE2/2352|AUDIO, INDEX 01 mm:ss:ff (75 frames a second).
	void ReadCue(string path) {
		string file = null;
		Track track = null;
		string mode = null;
		var tracks = new List<(Track track, string mode)>();
		foreach (var raw in File.ReadAllLines(path)) {
			var line = raw.Trim();
			var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length < 2) continue;
			switch (words[0].ToUpperInvariant()) {
			case "FILE":
				int open = line.IndexOf('"'), close = line.LastIndexOf('"');
				string name = close > open ? line.Substring(open + 1, close - open - 1) : words[1];
				file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), name);
				break;
			case "TRACK":
				track = new Track { number = int.Parse(words[1], CultureInfo.InvariantCulture), file = file };
				mode = words.Length > 2 ? words[2].ToUpperInvariant() : "";
				tracks.Add((track, mode));
				break;
			case "INDEX":
				if (track == null || words.Length < 3 || words[1] != "01") break;
				var msf = words[2].Split(':');
				track.start = ((long.Parse(msf[0], CultureInfo.InvariantCulture) * 60 + long.Parse(msf[1], CultureInfo.InvariantCulture)) * 75
					+ long.Parse(msf[2], CultureInfo.InvariantCulture)) * RawSector;
				break;
			}
		}
		for (int i = 0; i < tracks.Count; i++) {
			var (t, kind) = tracks[i];
			bool nextInFile = i + 1 < tracks.Count && tracks[i + 1].track.file == t.file;
			t.length = (nextInFile ? tracks[i + 1].track.start : new FileInfo(t.file).Length) - t.start;
			if (kind == "AUDIO") audio[t.number] = t;
			else if (dataFile == null) {
				dataFile = t.file;
				dataStart = t.start;
				sectorSize = RawSector;
				sectorOffset = kind.StartsWith("MODE2") ? 24 : 16;
			}
		}
		if (dataFile == null) throw new InvalidDataException(path + " has no data track");
	}

	// `bytes` user bytes, from `sector` on.
	byte[] ReadSectors(long sector, long bytes) {
		var data = new byte[bytes];
		using (var stream = new FileStream(dataFile, FileMode.Open, FileAccess.Read, FileShare.Read)) {
			for (long done = 0; done < bytes; sector++) {
				stream.Position = dataStart + sector * sectorSize + sectorOffset;
				int chunk = (int)Math.Min(SectorData, bytes - done);
				if (stream.Read(data, (int)done, chunk) < chunk)
					throw new EndOfStreamException(ImagePath + ": sector " + sector + " is past the image's end");
				done += chunk;
			}
		}
		return data;
	}

	// The primary volume descriptor ("CD001", type 1) holds the root's directory record at 156.
	Entry ReadRoot() {
		var descriptor = ReadSectors(VolumeDescriptor, SectorData);
		if (descriptor[0] != 1 || Encoding.ASCII.GetString(descriptor, 1, 5) != "CD001")
			throw new InvalidDataException(ImagePath + " has no ISO 9660 volume");
		var top = Record(descriptor, 156);
		ReadDirectory(top, 0);
		return top;
	}

	// A directory record: its length at 0, extent at 2, data length at 10, flags at 25 (2 = a
	// directory), the name's length at 32 and the name at 33.
	static Entry Record(byte[] data, int at) {
		string name = Encoding.ASCII.GetString(data, at + 33, data[at + 32]);
		int version = name.IndexOf(';');
		if (version >= 0) name = name.Substring(0, version);
		return new Entry {
			name = name.TrimEnd('.'),
			sector = BitConverter.ToUInt32(data, at + 2),
			size = BitConverter.ToUInt32(data, at + 10),
			directory = (data[at + 25] & 2) != 0,
		};
	}

	// A directory's records; a record never crosses a sector, whose rest is zero-filled.
	void ReadDirectory(Entry directory, int depth) {
		directory.children = new List<Entry>();
		var data = ReadSectors(directory.sector, directory.size);
		for (int at = 0; at < data.Length;) {
			int length = data[at];
			if (length == 0) {
				at = (at / SectorData + 1) * SectorData;
				continue;
			}
			// Names 0 and 1 are the directory itself and its parent.
			if (data[at + 32] != 1 || data[at + 33] > 1) {
				var entry = Record(data, at);
				if (entry.directory && depth < 32) ReadDirectory(entry, depth + 1);
				directory.children.Add(entry);
			}
			at += length;
		}
	}

	// The entry at a '\\'-separated path, matched ignoring case; "" is the root. Null when absent.
	public Entry Find(string inner) {
		var entry = root;
		foreach (var part in inner.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)) {
			if (!entry.directory) return null;
			entry = entry.children.Find(child => string.Equals(child.name, part, StringComparison.OrdinalIgnoreCase));
			if (entry == null) return null;
		}
		return entry;
	}

	public Stream OpenRead(Entry entry) {
		return new MemoryStream(ReadSectors(entry.sector, entry.size), false);
	}

	// Audio track `number` of the disc, or null.
	public Track AudioTrack(int number) {
		return audio.TryGetValue(number, out var track) ? track : null;
	}

	// A track's samples as a clip: 44.1 kHz stereo, from 16-bit little-endian PCM.
	public static AudioClip AudioClip(Track track, string name) {
		var pcm = new byte[track.length / 4 * 4];
		using (var stream = new FileStream(track.file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
			stream.Position = track.start;
			int read = 0;
			while (read < pcm.Length) {
				int got = stream.Read(pcm, read, pcm.Length - read);
				if (got <= 0) break;
				read += got;
			}
		}
		var samples = new float[pcm.Length / 2];
		for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
		var clip = UnityEngine.AudioClip.Create(name, Math.Max(1, samples.Length / 2), 2, 44100, false);
		clip.SetData(samples, 0);
		return clip;
	}
}
