// Stand-in for the Smacker video library, written from the game's calls (LoopingMovie, ShellVideo): SmackerFile.Open reads
// the real SMK header (signature, size, frame count, frame rate, flags); SmackerPlayer steps through the frames in
// time and draws them through the palette into a texture of the movie's size. The frame data is not decoded, so
// every frame is blank (palette entry 0).
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Smacker
{
    public sealed class SmackerFile
    {
        /// <summary>The header's size: signature, five fields, seven audio sizes, five table sizes, seven audio rates, a spare.</summary>
        public const int HeaderSize = 104;

        private const uint FlagYInterlaced = 2;
        private const uint FlagYDoubled = 4;

        private SmackerFile() { }

        public string Signature { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int FrameCount { get; private set; }
        public uint Flags { get; private set; }

        /// <summary>The length of one frame in seconds: the header's rate is milliseconds when positive, tens of
        /// microseconds when negative, and 0 means 10 frames a second.</summary>
        public double FrameDuration { get; private set; }

        /// <summary>The height shown: interlaced and doubled movies are drawn at twice their stored height.</summary>
        public int DisplayHeight => (Flags & (FlagYInterlaced | FlagYDoubled)) != 0 ? Height * 2 : Height;

        public static SmackerFile Open(byte[] data)
        {
            if (data == null || data.Length < HeaderSize)
                throw new InvalidDataException("Not a Smacker file: shorter than its header.");
            string signature = Encoding.ASCII.GetString(data, 0, 4);
            if (signature != "SMK2" && signature != "SMK4")
                throw new InvalidDataException("Not a Smacker file: signature '" + signature + "'.");
            var file = new SmackerFile
            {
                Signature = signature,
                Width = (int)BitConverter.ToUInt32(data, 4),
                Height = (int)BitConverter.ToUInt32(data, 8),
                FrameCount = (int)BitConverter.ToUInt32(data, 12),
                Flags = BitConverter.ToUInt32(data, 20),
            };
            int rate = BitConverter.ToInt32(data, 16);
            file.FrameDuration = rate > 0 ? rate / 1000.0 : rate < 0 ? -rate / 100000.0 : 0.1;
            if (file.Width <= 0 || file.Height <= 0 || file.FrameCount <= 0)
                throw new InvalidDataException($"Bad Smacker header: {file.Width}x{file.Height}, {file.FrameCount} frames.");
            return file;
        }
    }

    public sealed class SmackerPlayer : IDisposable
    {
        private readonly bool m_Loop;
        private readonly bool m_UseFilePalette;
        private readonly byte[] m_Frame;
        private readonly Color32[] m_Pixels;
        private double m_Time;

        public SmackerPlayer(SmackerFile file, bool loop, bool useFilePalette, string name)
        {
            File = file;
            Name = name;
            m_Loop = loop;
            m_UseFilePalette = useFilePalette;
            m_Frame = new byte[file.Width * file.DisplayHeight];
            m_Pixels = new Color32[m_Frame.Length];
            Texture = new Texture2D(file.Width, file.DisplayHeight, TextureFormat.RGBA32, false) { name = name };
        }

        public SmackerFile File { get; }
        public string Name { get; }
        public Texture2D Texture { get; private set; }

        /// <summary>The colours the frame's indices are drawn with (the file's own when the player was made to use them).</summary>
        public Color32[] Palette { get; set; }

        public int Frame { get; private set; }
        public bool Finished { get; private set; }

        /// <summary>Advances by the time passed, a frame per frame duration; a looping movie starts over after its last.</summary>
        public void Tick(float deltaTime)
        {
            if (Finished || Texture == null) return;
            m_Time += deltaTime;
            int frame = Frame;
            while (m_Time >= File.FrameDuration && !Finished)
            {
                m_Time -= File.FrameDuration;
                if (frame + 1 < File.FrameCount) frame++;
                else if (m_Loop) frame = 0;
                else Finished = true;
            }
            if (frame != Frame)
            {
                Frame = frame;
                Redraw();
            }
        }

        /// <summary>Goes to a frame (clamped to the movie's) and draws it; a movie that had run out plays on from there.</summary>
        public void Seek(int frame)
        {
            Frame = Math.Max(0, Math.Min(frame, File.FrameCount - 1));
            Finished = false;
            m_Time = 0;
            Redraw();
        }

        /// <summary>Draws the current frame through the palette into the texture, bottom row first as textures are.</summary>
        public void Redraw()
        {
            if (Texture == null) return;
            Color32[] palette = m_UseFilePalette ? null : Palette;
            int width = File.Width, height = File.DisplayHeight;
            for (int y = 0; y < height; y++)
            {
                int src = y * width, dst = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int index = m_Frame[src + x];
                    m_Pixels[dst + x] = palette != null && index < palette.Length ? palette[index] : new Color32(0, 0, 0, 255);
                }
            }
            Texture.SetPixels32(m_Pixels);
            Texture.Apply();
        }

        public void Dispose()
        {
            if (Texture != null) UnityEngine.Object.Destroy(Texture);
            Texture = null;
        }
    }
}
