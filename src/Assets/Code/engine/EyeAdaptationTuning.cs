using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The eye adaptation of the graphics options: a global <see cref="Volume"/> of its own whose
/// automatic exposure overrides the graphics volume's fixed one while its object is active.
/// <para>One object for the whole run; <see cref="Create"/> makes it on first use and hands it
/// back after.</para>
/// </summary>
public static class EyeAdaptationTuning
{
    /// <summary>Over the graphics volume, under the map cameras' own.</summary>
    private const float Priority = 1001f;

    /// <summary>The exposure a moment brighter than the meter, as the eye settles.</summary>
    private const float Compensation = 0.5f;

    private static GameObject tuning;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        tuning = null;
    }

    /// <summary>The eye-adaptation volume's object, made on the first call.</summary>
    public static GameObject Create()
    {
        if (tuning != null)
        {
            return tuning;
        }

        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "Eye adaptation";
        Exposure exposure = profile.Add<Exposure>(false);
        exposure.mode.Override(ExposureMode.Automatic);
        exposure.compensation.Override(Compensation);

        tuning = new GameObject("Eye adaptation volume");
        Object.DontDestroyOnLoad(tuning);
        Volume volume = tuning.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.priority = Priority;
        volume.sharedProfile = profile;
        return tuning;
    }
}
