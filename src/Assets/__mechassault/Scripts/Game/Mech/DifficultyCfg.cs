/*
 * Plain difficulty settings: several boolean toggles and one integer enemy skill level.
 */
using UnityEngine;

public sealed class DifficultyCfg
{
  public bool UnlimitedAmmo;
  public bool Invulnerable;
  public bool SplashDamage;
  public bool CollisionDamage;
  public bool HeatTracking;
  public int EnemySkill;
  public bool Radar;
}
