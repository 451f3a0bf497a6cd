/// <summary>
/// The MechWarrior 2 games a session can play. MechWarrior2 (MW2) names the base game, 31st Century Combat:
/// its folders are kept under the bare edition key.
/// </summary>
public enum MechWarriorGame
{
    ThirtyFirstCentury,
    GhostBearsLegacy,
    Mercenaries,
    MechWarrior2 = ThirtyFirstCentury,
    MW2 = ThirtyFirstCentury,
}
