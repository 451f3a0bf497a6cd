/*
 * Plays one looping music track for the mission on a lazily created AudioSource. Reset destroys
 * the instance and records the mission's music resource id. Start reads that "MUS" resource once,
 * takes its first token as a track number and, when bit value 8 of SimFlags is set, loads the
 * track through RedbookAudio in a coroutine and plays it. Pause and HoldForMenu are independent
 * stops: pausing keeps the position inside the source, while a menu hold stops the source and
 * saves timeSamples to restore later. The static flags outlive the instance, so a clip that
 * arrives later still honours them.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Audio;


public sealed class MissionMusic : MonoBehaviour
{
    private AudioSource source;

    private static MissionMusic s_instance;
    /// <summary>
    /// Ensures the resource is parsed only once per Reset.
    /// </summary>
    private static bool s_started;
    private static bool s_paused;
    private static bool s_menuHeld;

    /// <summary>
    /// Instance-level record that playback was stopped for a menu, and the sample offset to resume
    /// from.
    /// </summary>
    private bool held;
    private int heldAt;
    /// <summary>
    /// File most recently requested; LoadAndPlay compares against it to discard stale loads.
    /// </summary>
    private string playing;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Reset(-1);
    }

    /// <summary>
    /// Destroy is deferred, but s_instance is cleared at once; OnDestroy later unsubscribes Replay.
    /// </summary>
    public static void Reset(int p_musicResource)
    {
        if (s_instance != null)
        {
            Destroy(s_instance.gameObject);
        }
        s_instance = null;
        s_started = false;
        s_cdTrack = -1;
        s_paused = false;
        s_menuHeld = false;
        s_musicResource = p_musicResource;
    }

    public static void Start()
    {
        if (!s_started)
        {
            s_started = true;
            // Example: bytes "12 \r\n" give tokens ["12"] and track 12; a non-numeric first token
            // gives -1.
            byte[] music = s_musicResource > 0 && AssetSource.World.Prj != null ? PrjCache.Resource(AssetSource.World.Prj, "MUS", s_musicResource) : null;
            if (music == null)
            {
                return;
            }

            string[] tokens = Encoding.ASCII.GetString(music).Trim('\0', ' ', '\r', '\n').
                Split(new char[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0 || !int.TryParse(tokens[0], out s_cdTrack))
            {
                s_cdTrack = -1;
            }
        }

        // On later calls the parsed track is reused. A track below 1 sets -1, which makes Pause,
        // Resume and Stop skip the source.
        string track = TrackFile(s_cdTrack);
        if (track == null)
        {
            s_cdTrack = -1;
            return;
        }

        // Instance is created only here, so with the flag off no music object exists.
        if ((SoundConfig.Live.SimFlags & 8) != 0)
        {
            Instance.Play(track);
        }
    }

    public static void Pause()
    {
        if (s_paused)
        {
            return;
        }
        // s_paused is recorded even without a source, so Begin pauses a clip that arrives later.
        if (s_cdTrack != -1 && (SoundConfig.Live.SimFlags & 8) != 0 && s_instance != null)
        {
            s_instance.source.Pause();
        }
        s_paused = true;
    }

    public static void Resume()
    {
        if (!s_paused)
        {
            return;
        }
        if (s_cdTrack != -1 && (SoundConfig.Live.SimFlags & 8) != 0 && s_instance != null)
        {
            s_instance.source.UnPause();
        }
        s_paused = false;
    }

    // Stop, remember the position, and resume from it when the menu lets go.
    public static void HoldForMenu(bool p_held)
    {
        // Holding is skipped when there is no clip, or when the source is stopped but not paused.
        // Releasing restarts the source, restores the sample position and re-pauses if needed; a
        // hold at sample 441000 resumes there.
        if (s_menuHeld == p_held)
        {
            return;
        }
        s_menuHeld = p_held;

        if (s_instance == null)
        {
            return;
        }

        AudioSource source = s_instance.source;
        if (p_held)
        {
            if (source.clip == null || (!source.isPlaying && !s_paused))
            {
                return;
            }
            s_instance.heldAt = source.timeSamples;
            s_instance.held = true;
            source.Stop();
            return;
        }

        if (s_instance.held)
        {
            s_instance.held = false;
            source.Play();
            source.timeSamples = s_instance.heldAt;
            if (s_paused)
            {
                source.Pause();
            }
        }
    }

    public static void Stop()
    {
        if (s_cdTrack != -1 && s_instance != null)
        {
            // Clearing held stops a later menu release from restarting the track.
            s_instance.source.Stop();
            s_instance.held = false;
        }
    }

    private static string TrackFile(int p_track)
    {
        return p_track >= 1 ? RedbookAudio.Track(p_track, AssetSource.World.Game) : null;
    }

    private static int s_cdTrack = -1;
    private static int s_musicResource = -1;

    private static MissionMusic Instance
    {
        get
        {
            if (s_instance != null)
                return s_instance;

            // ignoreListenerPause keeps music independent of AudioListener.pause, and spatialBlend
            // 0 makes it 2D. Replay is subscribed here and unsubscribed in OnDestroy.
            s_instance = new GameObject("MissionMusic").AddComponent<MissionMusic>();
            s_instance.source = s_instance.gameObject.AddComponent<AudioSource>();
            s_instance.source.playOnAwake = false;
            s_instance.source.loop = true;
            s_instance.source.spatialBlend = 0f;
            s_instance.source.ignoreListenerPause = true;
            AudioConfig.Restarted += s_instance.Replay;
            return s_instance;
        }
    }

    private void Play(string p_file)
    {
        // Requesting the current file restarts it only when it is stopped, not paused and not held
        // by a menu.
        if (playing == p_file)
        {
            if (!source.isPlaying && !s_paused && !held)
            {
                source.Play();
            }
            return;
        }

        playing = p_file;
        StartCoroutine(LoadAndPlay(p_file));
    }

    private System.Collections.IEnumerator LoadAndPlay(string p_file)
    {
        AudioClip clip = null;
        yield return RedbookAudio.LoadClip(p_file, loaded => clip = loaded);

        if (clip == null)
        {
            yield break;
        }
        // A clip whose file is no longer wanted is destroyed instead of played.
        if (playing != p_file)
        {
            Destroy(clip);
            yield break;
        }

        Begin(clip);
    }

    private void Begin(AudioClip p_clip)
    {
        // The previous clip is destroyed when it is replaced. If a menu is holding, the new clip
        // waits with position 0 and starts from the beginning when the menu lets go.
        if (source.clip != null && source.clip != p_clip)
        {
            Destroy(source.clip);
        }
        source.clip = p_clip;

        if (s_menuHeld)
        {
            heldAt = 0;
            held = true;
        }
        else
        {
            source.Play();
            if (s_paused)
            {
                source.Pause();
            }
        }
    }

    private void Update()
    {
        // Volume follows the settings every frame.
        source.volume = SoundConfig.MusicScale;
    }

    private void Replay()
    {
        // After the audio system restarts, the clip is played again unless it is paused or held.
        if (source.clip != null && !s_paused && !held)
        {
            source.Play();
        }
    }

    private void OnDestroy()
    {
        AudioConfig.Restarted -= Replay;
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}
