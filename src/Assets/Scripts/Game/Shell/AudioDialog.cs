/*
 * Builds and runs the audio dialog on ShellDialog. Open restores the saved configuration and lays
 * out five rows, each with a label, a value readout and < and > buttons, plus the wavefront check
 * box. It then passes three callbacks, for setup, for button presses and for closing. The < and >
 * buttons route through Change, which steps the edited setting, starts the matching preview on
 * AudioPreview and redraws the row through Show. Each dialog creates its own AudioPreview and
 * closes it on OK and again when the dialog ends, and the preview's own guard makes the second
 * close do nothing; a nonzero end result restores the saved configuration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The in-game audio dialog: speaker setup, the four volume controls with
// preview audio, and the sound wavefront toggle. OK saves the settings and
// applies them, Cancel restores the saved values.
public static class AudioDialog
{
    private const int IdOk = 1;
    private const int IdCancel = 2;
    private const int IdWavefront = 400;

    private const int ValueBase = 100;     // 100..104: row value readouts
    private const int PrevBase = 200;      // 200..204: "<" buttons
    private const int NextBase = 300;      // 300..304: ">" buttons

    private const int Speakers = 0, Redbook = 1, Midi = 2, Effects = 3, Cockpit = 4;

    private static readonly string[] RowLabels =
    {
        "Speaker setup", "Redbook music", "MIDI music", "Sound effects", "Cockpit sounds"
    };

    private const int RowCount = 5;
    /// <summary>
    /// Volume grid: each &lt; or &gt; press moves a volume by 2 percent and snaps it onto the grid.
    /// </summary>
    private const float Step = 0.02f;

    public static void Open()
    {
        AudioConfig.Restore();
        AudioConfig.Settings edit = AudioConfig.Live;
        List<AudioSpeakerMode> modes = AudioConfig.AvailableModes();
        // Replaces the stored speaker mode with what AudioConfig.Wanted returns for these
        // settings, before anything is shown.
        edit.speakerMode = (int)AudioConfig.Wanted(edit);
        AudioPreview preview = AudioPreview.Create();

        ShellDialog.Template template = new ShellDialog.Template
        {
            caption = "AUDIO", x = 103f, y = 60f, width = 220f, height = 126f
        };
        for (int i = 0; i < RowCount; i++)
        {
            // Rows sit 15 units apart starting at y = 8, so row 4 is at 68 and the check box at 83
            // clears it; labels and readouts are lowered 2 units to line up with the 12-high
            // buttons.
            float y = 8 + i * 15;
            template
                .Text(-1, RowLabels[i], 10f, y + 2f, 76f, 10f)
                .Text(ValueBase + i, "", 90f, y + 2f, 78f, 10f)
                .Button(PrevBase + i, "<", 172f, y, 16f, 12f)
                .Button(NextBase + i, ">", 192f, y, 16f, 12f);
        }
        template.Check(IdWavefront, "Sound &wavefront", 10f, 83f, 160f, 12f)
            .Tip("If enabled, simulates the speed of sound for all world sounds.")
            .Button(IdOk, "OK", 52f, 106f, 50f, 14f, true)
            .Button(IdCancel, "&Cancel", 118f, 106f, 50f, 14f);

        // Read once when the dialog opens; the setup callback shows this value, and only OK writes
        // the box back.
        bool wavefront = SoundSettings.SpeedOfSoundDelay;
        ShellDialog.Open(template,
            d =>
            {
                for (int i = 0; i < RowCount; i++)
                {
                    Show(d, edit, i);
                }
                d.SetChecked(IdWavefront, wavefront);
            },
            (d, id) =>
            {
                // OK closes the preview before saving, which stops preview playback; End(0) then
                // makes the close callback skip the restore.
                if (id == IdOk)
                {
                    preview.Close();
                    AudioConfig.Save();
                    SoundSettings.SpeedOfSoundDelay = d.IsChecked(IdWavefront);
                    d.End(0);
                }
                else if (id == IdCancel)
                {
                    // End(1) sends the close callback into AudioConfig.Restore, which drops the
                    // edits.
                    d.End(1);
                }
                else if (id >= PrevBase && id < PrevBase + RowCount)
                {
                    Change(d, edit, modes, preview, id - PrevBase, -1);
                }
                else if (id >= NextBase && id < NextBase + RowCount)
                {
                    Change(d, edit, modes, preview, id - NextBase, 1);
                }
                return true;
            },
            result =>
            {
                // Any nonzero result, such as Cancel's 1, restores the saved values. Close runs
                // for every result and does nothing if OK already closed the preview.
                if (result != 0)
                {
                    AudioConfig.Restore();
                }
                preview.Close();
            });
    }

    private static float StepVolume(float value, int step)
    {
        // Converts to grid steps, adds the step, rounds and converts back, clamped to 0..1. With
        // 0.5 and +1 this gives 25 + 1 = 26 steps, which is 0.52. With 1.0 and +1 it gives 1.02,
        // clamped to 1. An off-grid 0.515 with -1 gives about 24.75, which rounds to 25, giving
        // 0.5.
        return Mathf.Clamp01(Mathf.Round(value / Step + step) * Step);
    }

    private static void Change(ShellDialog dialog, AudioConfig.Settings edit,
        List<AudioSpeakerMode> modes, AudioPreview preview, int row, int step)
    {
        switch (row)
        {
            case Speakers:
            {
                // Cycles over the modes in the list, wrapping at both ends. With three modes,
                // index 0 and step -1 gives (0 - 1 + 3) % 3 = 2; adding Count keeps the left
                // operand from going negative. A mode that is not in the list gives -1 and jumps
                // to the last mode, whichever button was pressed.
                int index = modes.IndexOf((AudioSpeakerMode)edit.speakerMode);
                index = (index < 0 ? modes.Count - 1 : index + step + modes.Count) % modes.Count;
                edit.speakerMode = (int)modes[index];
                break;
            }
            case Redbook:
                edit.redbook = StepVolume(edit.redbook, step);
                preview.Redbook();
                break;
            case Midi:
                edit.midi = StepVolume(edit.midi, step);
                preview.Midi();
                break;
            case Effects:
                edit.effects = StepVolume(edit.effects, step);
                preview.Effect();
                break;
            case Cockpit:
                edit.cockpit = StepVolume(edit.cockpit, step);
                preview.Cockpit();
                break;
        }
        // Only the readout of the changed row is redrawn.
        Show(dialog, edit, row);
    }

    private static void Show(ShellDialog dialog, AudioConfig.Settings edit, int row)
    {
        // Row 0 shows the mode name; rows 1..4 each pick their own volume field and show it as a
        // percentage.
        string text = row == Speakers
            ? AudioConfig.Name((AudioSpeakerMode)edit.speakerMode)
            : Percent(row == Redbook ? edit.redbook : row == Midi ? edit.midi
                : row == Effects ? edit.effects : edit.cockpit);
        dialog.SetText(ValueBase + row, text);
    }

    private static string Percent(float volume)
    {
        // Rounds rather than truncates, so 0.52 becomes 52% and 0.526 becomes 53%.
        return Mathf.RoundToInt(volume * 100f) + "%";
    }

    // The sound preview: redbook loops a random track, MIDI plays a random
    // background sequence at the current volume, the other rows fire a random
    // world sound or cockpit line. It lives on its own object.
    protected internal sealed class AudioPreview : MonoBehaviour
    {
        /// <summary>
        /// Sound ids that Cockpit draws from together with MissionSpeech.CockpitLines.
        /// </summary>
        private static readonly int[] CockpitSounds =
            { 205, 206, 207, 210, 220, 246, 254 };

        /// <summary>
        /// Names that Effect resolves through SoundIds.OfName after picking one at random.
        /// </summary>
        private static readonly string[] WorldSounds =
        {
            "MECEXPBG", "MECEXPX2", "MECEXPX4", "MECPPCXX", "MECMLASR",
            "MECSLASR", "MECBLASR", "MECPLASR", "MECGAUNR", "MECMISNR",
            "MECMGUN1", "MECACAN1"
        };

        private AudioSource redbook;
        private AudioSource effect;
        private CockpitBus.Voice cockpit;
        private IShellSong song;
        /// <summary>
        /// True from the moment a redbook load starts until StopSong, even before the clip arrives;
        /// the load callback checks it to drop clips that arrive after a switch.
        /// </summary>
        private bool songIsRedbook;
        /// <summary>
        /// Set by Close, so late loads are discarded and a second Close does nothing.
        /// </summary>
        private bool closed;

        public static AudioPreview Create()
        {
            // Opens the game archive on first use if it is not open yet, before any clip is
            // fetched.
            if (MWImporter.MWArchive.Instance.Prj == null)
            {
                MWImporter.MWArchive.Instance.Open(GameFiles.Prj);
            }
            GameObject go = new GameObject("Audio preview");
            // The preview object survives scene loads; only Close destroys it.
            DontDestroyOnLoad(go);
            AudioPreview preview = go.AddComponent<AudioPreview>();
            // Two 2D sources on one object: a looping one for redbook tracks and a second one for
            // single effects.
            preview.redbook = Flat(go);
            preview.redbook.loop = true;
            preview.effect = Flat(go);
            return preview;
        }

        private static AudioSource Flat(GameObject go)
        {
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f; // UI sounds, not world sounds
            return source;
        }

        private void Update()
        {
            // Follows the sliders while playing.
            redbook.volume = SoundConfig.MusicScale;
            effect.volume = SoundConfig.EffectsScale;
            if (cockpit != null)
            {
                cockpit.Volume = SoundConfig.VoiceScale;
            }
        }

        // A random redbook track, quietly ignored when there are no tracks
        // to pick from.
        public void Redbook()
        {
            // Pressing redbook again while a track is loaded keeps that track playing instead of
            // picking a new one.
            if (songIsRedbook && redbook.clip != null)
            {
                return;
            }
            StopSong();
            List<string> tracks = new List<string>();
            // Tries track numbers 1 to 99; ValueBase, 100, serves as the upper bound.
            for (int track = 1; track < ValueBase; track++)
            {
                string name = RedbookAudio.Track(track);
                if (name != null)
                {
                    tracks.Add(name);
                }
            }
            if (tracks.Count == 0)
            {
                return;
            }
            songIsRedbook = true;
            // Background music is held before the load starts, and StopSong releases the hold.
            ShellMain.Instance?.HoldBackgroundMusic(true);
            StartCoroutine(RedbookAudio.LoadClip(
                tracks[UnityEngine.Random.Range(0, tracks.Count)], clip =>
                {
                    // A failed load leaves songIsRedbook set but no clip, so the next press tries
                    // again.
                    if (clip == null)
                    {
                        return;
                    }
                    if (closed || !songIsRedbook)
                    {
                        // The dialog was closed, or another preview started, while the clip was
                        // loading, so the clip is freed instead of played.
                        Destroy(clip);
                        return;
                    }
                    redbook.clip = clip;
                    redbook.Play();
                }));
        }

        // A random background sequence, or the current volume applied to the
        // running one.
        public void Midi()
        {
            // A sequence is started only when none is running; later presses only reapply the
            // current volume to it.
            if (song == null)
            {
                StopSong();
                ShellMain shell = ShellMain.Instance;
                List<int> items = ShellMain.SongItems();
                // StopSong has already released the background music hold, so returning here
                // leaves the hold released.
                if (shell == null || items.Count == 0)
                {
                    return;
                }
                shell.HoldBackgroundMusic(true);
                song = shell.CreateSong(items[UnityEngine.Random.Range(0, items.Count)]);
                song?.Start();
            }
            if (song is ShellMidiSequence midi)
            {
                midi.ApplyCurrentVolume();
            }
        }

        // A random world sound.
        public void Effect()
        {
            // Effect and Cockpit both stop any music preview first.
            StopSong();
            Play(effect, SoundIds.OfName(WorldSounds[UnityEngine.Random.Range(
                0, WorldSounds.Length)]));
        }

        // A random cockpit sound or briefing line, through the cockpit bus.
        public void Cockpit()
        {
            StopSong();
            // One draw covers both lists: with the seven fixed sounds, index 7 picks
            // CockpitLines[0] and index 8 picks CockpitLines[1].
            int pool = CockpitSounds.Length + MissionSpeech.CockpitLines.Length;
            int index = UnityEngine.Random.Range(0, pool);
            int id = index < CockpitSounds.Length ? CockpitSounds[index]
                : MissionSpeech.CockpitLines[index - CockpitSounds.Length];
            // The previous voice is stopped so that lines don't overlap.
            cockpit?.Stop();
            cockpit = CockpitBus.Play(EffectSound.Clip(SoundIds.Of(id)),
                SoundConfig.VoiceScale, 0f, false);
        }

        private static void Play(AudioSource source, int id)
        {
            AudioClip clip = EffectSound.Clip(id);
            // If no clip is found, the source keeps playing whatever it had.
            if (clip == null)
            {
                return;
            }
            source.Stop();
            source.clip = clip;
            source.Play();
        }

        private void StopSong()
        {
            // Clips from RedbookAudio.LoadClip are destroyed here once playback stops, just as the
            // load callback destroys clips that arrive late.
            if (songIsRedbook)
            {
                songIsRedbook = false;
                redbook.Stop();
                if (redbook.clip != null)
                {
                    Destroy(redbook.clip);
                    redbook.clip = null;
                }
            }
            song?.Dispose();
            song = null;
            // Runs on every StopSong, whether or not a hold was taken.
            ShellMain.Instance?.HoldBackgroundMusic(false);
        }

        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            StopSong();
            cockpit?.Stop();
            // Destroying the object also removes both AudioSources and stops any redbook load
            // coroutine running on this component.
            Destroy(gameObject);
        }
    }
}
