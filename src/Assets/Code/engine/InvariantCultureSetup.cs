using System.Globalization;
using System.Threading;
using UnityEngine;

/// <summary>
/// Pins the threads to the invariant culture before the scene loads, so every number parse and format is
/// '.'-decimal whatever the machine's regional settings.
/// </summary>
public static class InvariantCultureSetup
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Apply()
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        // The defaults cover threads started later, and the lines below set the thread already
        // running.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }
}
