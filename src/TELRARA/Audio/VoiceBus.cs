/// The players' radio voices, mixed into the cockpit bus's output. The
/// talkers that feed it are the network voice's (MekNetVoice).
public static class VoiceBus
{
    /// Adds the talkers' voices into `data`: interleaved frames of `channels`
    /// channels at `rate` Hz. With no talkers there is nothing to add.
    public static void Mix(float[] data, int channels, int rate)
    {
    }
}
