// Stand-in for Adrenak.UniMic, written from the game's calls (MekNetVoice): Mic.AvailableDevices and Mic.Device.
// As UniMic does, a device records through UnityEngine.Microphone (the Player's is the WAV file MW2RT_MIC names) into
// a looping clip, and a hidden object reads what the clip gained each frame and hands it on a frame of the asked
// length at a time, scaled by VolumeMultiplier.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Adrenak.UniMic
{
    public static class Mic
    {
        private static readonly List<Device> s_Devices = new List<Device>();

        /// <summary>The Microphone's devices, each kept as one Device.</summary>
        public static List<Device> AvailableDevices
        {
            get
            {
                s_Devices.RemoveAll(d => Array.IndexOf(Microphone.devices, d.Name) < 0);
                foreach (string name in Microphone.devices)
                    if (!s_Devices.Exists(d => d.Name == name)) s_Devices.Add(new Device(name));
                return s_Devices;
            }
        }

        public class Device
        {
            private AudioClip m_Clip;
            private int m_Read;
            private readonly List<float> m_Pending = new List<float>();
            private int m_FrameSamples;

            internal Device(string name) { Name = name; }

            public string Name { get; }
            public int SamplingFrequency { get; private set; } = 48000;
            public int ChannelCount { get; private set; } = 1;
            public bool IsRecording { get; private set; }
            public float VolumeMultiplier { get; set; } = 1f;

            /// <summary>Raised per frame recorded: frequency, channel count, samples.</summary>
            public event Action<int, int, float[]> OnFrameCollected;

            public void StartRecording(int frameDurationMS = 20)
            {
                m_Clip = Microphone.Start(Name, true, 1, SamplingFrequency);
                if (m_Clip == null) throw new InvalidOperationException("Microphone " + Name + " did not start");
                m_Read = 0;
                m_Pending.Clear();
                m_FrameSamples = SamplingFrequency * frameDurationMS / 1000 * ChannelCount;
                IsRecording = true;
                Collector.Ensure();
            }

            public void StopRecording()
            {
                if (IsRecording) Microphone.End(Name);
                IsRecording = false;
                m_Clip = null;
            }

            /// <summary>What the clip gained since the last read, in whole frames.</summary>
            internal void Collect()
            {
                if (!IsRecording) return;
                int position = Microphone.GetPosition(Name);
                int fresh = (position - m_Read + m_Clip.samples) % m_Clip.samples;
                if (fresh > 0)
                {
                    var samples = new float[fresh * ChannelCount];
                    m_Clip.GetData(samples, m_Read);
                    foreach (float sample in samples) m_Pending.Add(sample * VolumeMultiplier);
                    m_Read = position;
                }
                while (m_Pending.Count >= m_FrameSamples)
                {
                    float[] frame = m_Pending.GetRange(0, m_FrameSamples).ToArray();
                    m_Pending.RemoveRange(0, m_FrameSamples);
                    OnFrameCollected?.Invoke(SamplingFrequency, ChannelCount, frame);
                }
            }
        }

        /// <summary>Reads the recording devices every frame, in every scene.</summary>
        private sealed class Collector : MonoBehaviour
        {
            private static Collector s_Instance;

            internal static void Ensure()
            {
                if (s_Instance != null) return;
                var holder = new GameObject("UniMic.Mic") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(holder);
                s_Instance = holder.AddComponent<Collector>();
            }

            private void Update()
            {
                foreach (Device device in s_Devices) device.Collect();
            }
        }
    }
}
