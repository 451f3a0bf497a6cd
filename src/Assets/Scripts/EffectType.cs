/// <summary>
/// The effect types of Effects' tables, by index. Their names name the effect assets (FxLights, EffectHdr).
/// The classic table holds the first 32; the Titanium, Ghost Bear's Legacy and Mercenaries tables all 36.
/// </summary>
public enum EffectType
{
    None = -1,
    LaserHitBlue = 0,
    LaserHitGreen = 1,
    LaserHitRed = 2,
    MissileHit = 3,
    StreakHit = 4,
    BulletHit = 5,
    PpcHit = 6,
    AmmoExplosion = 7,
    BulletHitMech = 8,
    GroundHit = 9,
    Burning = 10,
    Debris = 11,
    MissileHitGround = 12,
    MechExplosion = 13,
    LaserHitBlueCockpit = 14,
    LaserHitGreenCockpit = 15,
    LaserHitRedCockpit = 16,
    MissileHitCockpit = 17,
    BulletHitCockpit = 18,
    MissileHitThing = 19,
    StreakHitThing = 20,
    PpcHitGround = 21,
    Nuke = 22,
    CannonFlash = 23,
    GunFlash = 24,
    MissileLaunch = 25,
    PpcFlash = 26,
    GaussFlash = 27,
    FlamerFlash = 28,
    Launch29 = 29,
    Launch30 = 30,
    Launch31 = 31,
    PpcFlashLarge = 32,
    GaussFlashLarge = 33,
    Blast = 34,
    ArtilleryBlast = 35
}
