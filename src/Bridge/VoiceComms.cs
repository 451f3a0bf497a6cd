using System.Collections.Generic;
using Adrenak.UniMic;

/// <summary>
/// The voice service as the settings see it: the microphones the chosen service can hear, and a line saying
/// where it stands. MekNet voice records through UniMic; the Vivox service is named by the settings but has no
/// client in this build, so it hears none.
/// </summary>
public static class VoiceComms
{
    /// <summary>The capture devices of the service voice.json chooses, by name.</summary>
    public static List<string> InputDevices()
    {
        List<string> names = new List<string>();
        if (VoiceConfig.UsesVivox(VoiceConfig.Live))
        {
            return names;
        }
        foreach (Mic.Device device in Mic.AvailableDevices)
        {
            names.Add(device.Name);
        }
        return names;
    }

    /// <summary>Off, the service without a client or a microphone, or ready.</summary>
    public static string Status
    {
        get
        {
            VoiceConfig.Settings settings = VoiceConfig.Live;
            if (!settings.enabled)
            {
                return "off";
            }
            if (VoiceConfig.UsesVivox(settings))
            {
                return "Vivox isn't available";
            }
            return Mic.AvailableDevices.Count == 0 ? "MekNet, no microphone" : "MekNet, ready";
        }
    }
}
