using System.Collections.Generic;
using UnityEngine;

// Written by the Mech Viewer's santa hat panel (Save table). Don't edit by hand.
public static class SantaHatTable
{
    /// <summary>
    /// Keyed by the panel's bwd name. Save rewrites this whole file.
    /// </summary>
    public static readonly Dictionary<string, SantaHat.Placement> Placements = new Dictionary<string, SantaHat.Placement>
    {
    };
}
