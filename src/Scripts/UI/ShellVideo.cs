using System;
using System.IO;
using Smacker;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The shell's movie slots: SMK/&lt;name&gt;.smk played at a shell pixel, drawn with the shell's palette. The flags
/// say how a slot plays: 1 holds it on its frame, 8 loops it (otherwise it stops on its last frame and no
/// longer counts as playing), 32 hides it, 0x1000 plays it alone over the whole panel with its own colours, and
/// 0x40000000 closes it. The other bits are kept as they are given.
/// </summary>
public static class ShellVideo
{
    public const int Paused = 1;
    public const int Loop = 8;
    public const int Hidden = 32;
    public const int FullScreen = 0x1000;
    public const int Closed = 0x40000000;

    private const int SlotCount = 32;

    private sealed class Slot
    {
        public SmackerPlayer Player;
        public RawImage Screen;
        public ShellView View;
        public int Flags;
        public float Speed;
    }

    private static readonly Slot[] slots = new Slot[SlotCount];

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Array.Clear(slots, 0, slots.Length);
    }

    /// <summary>The movie file: the current edition's, or another edition's install.</summary>
    private static string PathOf(string name, GameEdition? from)
    {
        return from == null ? GameFiles.Video(name) : GameFiles.LocateIn(from.Value, Path.Combine("SMK", name + ".smk"));
    }

    public static bool Exists(string name, GameEdition? from)
    {
        string path = PathOf(name, from);
        return path != null && GameFiles.Present(path);
    }

    /// <summary>Starts a movie in a slot, replacing what played there; fps 0 keeps the movie's own rate. The slot,
    /// or -1 when the movie can't be opened.</summary>
    public static int Play(int slot, string name, int left, int top, int flags, int fps = 0, GameEdition? from = null)
    {
        ShellView view = ShellView.Current;
        if (slot < 0 || slot >= SlotCount || view == null)
        {
            return -1;
        }
        Close(slot);
        string path = PathOf(name, from);
        SmackerPlayer player;
        try
        {
            player = new SmackerPlayer(SmackerFile.Open(GameFs.ReadAllBytes(path)), (flags & Loop) != 0, (flags & FullScreen) != 0, name);
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            Debug.LogWarning("ShellVideo: " + (path ?? name) + " could not be played: " + e.Message);
            return -1;
        }
        GameObject go = new GameObject("Movie " + slot + " (" + name + ")", typeof(RectTransform), typeof(RawImage));
        RectTransform rect = (RectTransform)go.transform;
        if ((flags & FullScreen) != 0)
        {
            rect.SetParent(view.Movie, false);
            ShellView.Place(rect, 0, 0, ShellView.Width, ShellView.Height);
        }
        else
        {
            rect.SetParent(view.Videos, false);
            ShellView.Place(rect, left, top, player.File.Width, player.Texture.height);
        }
        Slot playing = new Slot
        {
            Player = player,
            Screen = go.GetComponent<RawImage>(),
            View = view,
            Flags = flags,
            Speed = fps > 0 ? (float)(fps * player.File.FrameDuration) : 1f,
        };
        playing.Screen.raycastTarget = false;
        player.Palette = view.Palette;
        player.Redraw();
        playing.Screen.texture = player.Texture;
        view.PaletteChanged += player.Redraw;
        slots[slot] = playing;
        SetFlags(slot, 0, 0);
        return slot;
    }

    /// <summary>A movie in the first free slot.</summary>
    public static int PlayInFreeSlot(string name, int left, int top, int flags = 0, int fps = 0, GameEdition? from = null)
    {
        for (int slot = 0; slot < SlotCount; slot++)
        {
            if (slots[slot] == null)
            {
                return Play(slot, name, left, top, flags, fps, from);
            }
        }
        return -1;
    }

    /// <summary>Whether the slot has a movie that hasn't run out.</summary>
    public static bool IsPlaying(int slot)
    {
        return slot >= 0 && slot < SlotCount && slots[slot] != null && !slots[slot].Player.Finished;
    }

    /// <summary>Sets the flags under the mask to the value's; a slot flagged closed is closed.</summary>
    public static void SetFlags(int slot, int mask, int value)
    {
        if (slot < 0 || slot >= SlotCount || slots[slot] == null)
        {
            return;
        }
        Slot playing = slots[slot];
        playing.Flags = (playing.Flags & ~mask) | (value & mask);
        if ((playing.Flags & Closed) != 0)
        {
            Close(slot);
            return;
        }
        if (playing.Screen != null)
        {
            playing.Screen.enabled = (playing.Flags & Hidden) == 0;
        }
    }

    public static void Show(int slot)
    {
        SetFlags(slot, Hidden, 0);
    }

    /// <summary>Puts the movie on a frame; a held movie stays on it.</summary>
    public static void SetFrame(int slot, int frame)
    {
        if (slot >= 0 && slot < SlotCount && slots[slot] != null)
        {
            slots[slot].Player.Seek(frame);
        }
    }

    public static void Move(int slot, int left, int top)
    {
        if (slot >= 0 && slot < SlotCount && slots[slot] != null && slots[slot].Screen != null)
        {
            ShellView.Place((RectTransform)slots[slot].Screen.transform, left, top, slots[slot].Player.File.Width, slots[slot].Player.Texture.height);
        }
    }

    public static void Close(int slot)
    {
        if (slot < 0 || slot >= SlotCount || slots[slot] == null)
        {
            return;
        }
        Slot playing = slots[slot];
        slots[slot] = null;
        if (playing.View != null)
        {
            playing.View.PaletteChanged -= playing.Player.Redraw;
        }
        if (playing.Screen != null)
        {
            UnityEngine.Object.Destroy(playing.Screen.gameObject);
        }
        playing.Player.Dispose();
    }

    public static void CloseAll()
    {
        for (int slot = 0; slot < SlotCount; slot++)
        {
            Close(slot);
        }
    }

    /// <summary>Moves every movie that isn't held on by the time passed.</summary>
    public static void Tick(float deltaTime)
    {
        foreach (Slot playing in slots)
        {
            if (playing == null || (playing.Flags & Paused) != 0)
            {
                continue;
            }
            playing.Player.Tick(deltaTime * playing.Speed);
            if (playing.Screen != null)
            {
                playing.Screen.texture = playing.Player.Texture;
            }
        }
    }
}
