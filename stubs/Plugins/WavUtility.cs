// Stand-in for the WavUtility community script, written from the game's calls (MWSFLFile): ToAudioClip reads a
// RIFF/WAVE file of 8- or 16-bit PCM into an AudioClip. Real: it walks the file's chunks.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class WavUtility
{
    public static AudioClip ToAudioClip(byte[] fileBytes, int offset = 0, string name = "wav")
    {
        if (fileBytes == null || fileBytes.Length < offset + 12 || Tag(fileBytes, offset) != "RIFF" || Tag(fileBytes, offset + 8) != "WAVE")
            throw new InvalidDataException(name + " is not a RIFF/WAVE file.");

        int channels = 0, sampleRate = 0, bits = 0, dataStart = -1, dataSize = 0;
        int pos = offset + 12;
        while (pos + 8 <= fileBytes.Length)
        {
            string id = Tag(fileBytes, pos);
            int size = (int)Math.Min(BitConverter.ToUInt32(fileBytes, pos + 4), (uint)(fileBytes.Length - pos - 8));
            int body = pos + 8;
            if (id == "fmt " && size >= 16)
            {
                int format = BitConverter.ToUInt16(fileBytes, body);
                if (format != 1) throw new NotSupportedException($"{name}: WAV format {format} is not PCM.");
                channels = BitConverter.ToUInt16(fileBytes, body + 2);
                sampleRate = BitConverter.ToInt32(fileBytes, body + 4);
                bits = BitConverter.ToUInt16(fileBytes, body + 14);
            }
            else if (id == "data")
            {
                dataStart = body;
                dataSize = size;
                if (channels > 0) break;
            }
            pos = body + size + (size & 1);
        }

        if (channels <= 0 || sampleRate <= 0) throw new InvalidDataException(name + " has no fmt chunk.");
        if (dataStart < 0) throw new InvalidDataException(name + " has no data chunk.");

        float[] samples;
        if (bits == 8)
        {
            samples = new float[dataSize];
            for (int i = 0; i < samples.Length; i++) samples[i] = (fileBytes[dataStart + i] - 128) / 128f;
        }
        else if (bits == 16)
        {
            samples = new float[dataSize / 2];
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(fileBytes, dataStart + i * 2) / 32768f;
        }
        else
        {
            throw new NotSupportedException($"{name}: {bits}-bit WAV is not supported.");
        }

        AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private static string Tag(byte[] bytes, int at) => Encoding.ASCII.GetString(bytes, at, 4);
}
