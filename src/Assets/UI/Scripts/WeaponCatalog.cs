/// <summary>The weapon types a 'mech build may carry, whichever game the build comes from:
/// the full table, Inner Sphere weapons too.</summary>
public static class WeaponCatalog
{
  /// <summary>A weapon type's definition; an empty one for a type the table does not hold.</summary>
  public static WeaponDef Def(int type)
  {
    return WeaponDef.At(WeaponDef.Catalog, type);
  }
}
