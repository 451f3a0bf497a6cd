using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Emulated red-book audio: the CD tracks are played from a folder of audio files, or, when the game
/// has no such folder, straight off the game's disc image. A track is addressed by its number on the
/// disc.
/// </summary>
public static class RedbookAudio
{
    public static readonly string[] Extensions =
    {
        ".flac", ".wav", ".ogg", ".mp3"
    };

    /// <summary>
    /// Separates a disc image path from a track number in a track string; LoadClip splits at the
    /// last one.
    /// </summary>
    private const char ImageTrackMark = '|';

    private static string cachedFolder;
    private static Dictionary<int, string> cachedTracks;

    /// <summary>
    /// Runs before each play session, so a cache kept from an earlier session does not linger when
    /// domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        cachedFolder = null;
        cachedTracks = null;
    }

    /// <summary>A file's track number: the first number in its name other than 2. A bare 2 is kept in
    /// reserve and used only when no other number appears. Returns -1 when there is none.</summary>
    public static int TrackNumber(string fileName)
    {
        // The extension is dropped first, so the 3 in ".mp3" is never read as a number.
        string name = Path.GetFileNameWithoutExtension(fileName);
        int note = -1;
        for (int at = 0; at < name.Length; at++)
        {
            if (!char.IsDigit(name[at]))
            {
                continue;
            }
            int number = 0;
            while (at < name.Length && char.IsDigit(name[at]))
            {
                // Digits past the fifth are read but not added, so the value stays below 100000:
                // 1234567 reads as 12345.
                if (number < 10000)
                {
                    number = number * 10 + (name[at] - '0');
                }
                at++;
            }
            // "Disc2_Track05" gives 5, while "Track02" gives 2 because no other number follows.
            if (number != 2)
            {
                return number;
            }
            if (note < 0)
            {
                note = number;
            }
        }
        return note;
    }

    /// <summary>Every playable file in the folder by its track number; the first file found for a
    /// number wins.</summary>
    public static Dictionary<int, string> Tracks(string folder)
    {
        var tracks = new Dictionary<int, string>();
        if (string.IsNullOrEmpty(folder))
        {
            return tracks;
        }
        try
        {
            if (!Directory.Exists(folder))
            {
                return tracks;
            }
            // Extensions are scanned in their listed order, so for one track number a FLAC file
            // wins over WAV, then OGG, then MP3.
            foreach (var extension in Extensions)
            {
                string[] files = Directory.GetFiles(folder, "*" + extension);
                foreach (string file in files)
                {
                    // A search pattern can also match longer extensions; keep only files that end in it.
                    if (!file.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    int track = TrackNumber(file);
                    // Names with no number, or the number 0, are left out.
                    if (track > 0 && !tracks.ContainsKey(track))
                    {
                        tracks[track] = file;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
        {
            // An unreadable folder has no tracks.
        }
        return tracks;
    }

    /// <summary>The file that plays a track, from the game's red-book folder; without such a folder,
    /// the current game's disc image track, written as the image path and track number. Null when no
    /// such track exists.</summary>
    public static string Track(int track) => Track(track, MechWarriorGames.Current);

    public static string Track(int track, MechWarriorGame p_game)
    {
        string folder = GameFiles.RedbookFolderOf(p_game);
        if (string.IsNullOrEmpty(folder))
        {
            // The disc image is only a fallback for the current game; other games without a folder
            // have no tracks.
            if (p_game != MechWarriorGames.Current)
            {
                return null;
            }
            var image = GameFiles.Root.Length > 0 ? GameFs.ImageOf(GameFiles.Root) : null;
            return image?.AudioTrack(track) == null
                ? null : image.ImagePath + ImageTrackMark + track;
        }
        // Tracks are scanned once per folder. Files added later to the same folder are not seen
        // until the folder changes or the statics are reset.
        if (folder != cachedFolder)
        {
            cachedFolder = folder;
            cachedTracks = Tracks(folder);
        }
        return cachedTracks.TryGetValue(track, out string file) ? file : null;
    }

    public static bool IsFlac(string file) =>
        file.EndsWith(".flac", StringComparison.OrdinalIgnoreCase);

    public static AudioType AudioType(string file)
    {
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".ogg": return UnityEngine.AudioType.OGGVORBIS;
            case ".mp3": return UnityEngine.AudioType.MPEG;
            // Everything other than .ogg and .mp3 is loaded as WAV; FLAC files never reach here.
            default: return UnityEngine.AudioType.WAV;
        }
    }

    /// <summary>Loads a track as a clip: a disc image track through the image, a FLAC file opened on a
    /// worker thread and decoded as the clip is read, anything else through UnityWebRequest. The clip,
    /// or null on failure, is handed to done.</summary>
    public static IEnumerator LoadClip(string file, Action<AudioClip> done)
    {
        int on = file.LastIndexOf(ImageTrackMark);
        // Only a mark after at least one character is treated as a disc image track.
        if (on > 0)
        {
            var image = GameFs.Mount(file.Substring(0, on));
            var track = int.TryParse(file.Substring(on + 1), out int number) ? image?.AudioTrack(number) : null;
            if (track == null)
            {
                Debug.LogWarning("RedbookAudio: " + file + ": no such audio track");
            }
            done(track == null ? null : DiscImage.AudioClip(track, "Track " + number));
        }
        else if (IsFlac(file))
        {
            // The file read and the FLAC header parse run off the main thread; the coroutine
            // checks once per frame.
            var open = Task.Run(() => FlacDecoder.Stream.Open(File.ReadAllBytes(file)));
            while (!open.IsCompleted)
            {
                yield return null;
            }
            var stream = open.IsFaulted ? null : open.Result;
            // The length must be known and fit in an int, because AudioClip.Create takes the
            // sample count as an int.
            if (stream == null || stream.TotalSamples <= 0 || stream.TotalSamples > int.MaxValue)
            {
                Debug.LogWarning("RedbookAudio: " + file + ": not a readable FLAC file (or no length in STREAMINFO) " + open.Exception?.GetBaseException().Message);
                done(null);
                yield break;
            }
            done(StreamedClip(Path.GetFileNameWithoutExtension(file), stream));
        }
        else
        {
            // The URI's AbsoluteUri turns a local path into an escaped file URI that
            // UnityWebRequest accepts.
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType(file)))
            {
                // streaming keeps the whole decompressed song out of memory
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("RedbookAudio: " + file + ": " + request.error);
                    done(null);
                    yield break;
                }
                done(DownloadHandlerAudioClip.GetContent(request));
            }
        }
    }

    /// <summary>A clip whose samples are decoded from the stream as Unity asks for them, looping back
    /// to the start at the end. The read and position callbacks share the decoder, hence the lock.</summary>
    private static AudioClip StreamedClip(string name, FlacDecoder.Stream stream)
    {
        var gate = new object();
        // The clip is streamed, so Unity pulls samples through the read callback instead of
        // holding the whole track.
        return AudioClip.Create(name, (int)stream.TotalSamples, stream.Channels, stream.SampleRate, true,
            data =>
                {
                    lock (gate)
                    {
                        int filled = stream.Read(data, 0, data.Length);
                        // Hitting the end in the middle of a buffer rewinds and keeps filling from
                        // the start, so the loop has no gap.
                        while (filled < data.Length)
                        {
                            stream.Rewind();
                            int more = stream.Read(data, filled, data.Length - filled);
                            if (more == 0)
                            {
                                // A track that decodes to nothing at all: fill the rest with silence.
                                Array.Clear(data, filled, data.Length - filled);
                                break;
                            }
                            filled += more;
                        }
                    }
                },
            position =>
                {
                    lock (gate)
                    {
                        if (position == 0)
                        {
                            stream.Rewind();
                        }
                        else
                        {
                            stream.Seek(position);
                        }
                    }
                });
    }
}
