// Stand-in for Adrenak.UniMic, written from the game's calls (MekNetVoice): Mic.AvailableDevices and Mic.Device.
// This machine has no microphone, so the device list is empty; a device that records yields no frames.
using System;
using System.Collections.Generic;

namespace Adrenak.UniMic
{
    public static class Mic
    {
        private static readonly List<Device> s_Devices = new List<Device>();

        public static List<Device> AvailableDevices => s_Devices;

        public class Device
        {
            internal Device(string name) { Name = name; }

            public string Name { get; }
            public int SamplingFrequency { get; private set; } = 16000;
            public int ChannelCount { get; private set; } = 1;
            public bool IsRecording { get; private set; }
            public float VolumeMultiplier { get; set; } = 1f;

            /// <summary>Raised per frame recorded: frequency, channel count, samples.</summary>
            public event Action<int, int, float[]> OnFrameCollected;

            public void StartRecording(int frameDurationMS = 20) => IsRecording = true;
            public void StopRecording() => IsRecording = false;
        }
    }
}
