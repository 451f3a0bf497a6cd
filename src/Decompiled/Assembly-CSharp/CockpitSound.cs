/// The cockpit's own sounds: flat, through the cockpit bus. Pans run from 0
/// (left) to 127 (right), 64 the centre.
public static class CockpitSound
{
    /// Plays sound `p_sound` at `p_volume` percent of `p_scale`, through a
    /// paused game too: the settings menus' test sounds play while the sim is
    /// paused. Every voice of the bus is mixed, so the priority cuts none.
    public static void PlaySample(int p_sound, int p_volume, float p_scale, int p_pan, int p_priority)
    {
        CockpitBus.Play(EffectSound.Clip(p_sound), p_volume / 100f * p_scale, (p_pan - 64) / 64f, false);
    }
}
