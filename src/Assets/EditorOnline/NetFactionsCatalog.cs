/// <summary>NetFactions' part that takes the network catalog of a new session.</summary>
public static partial class NetFactions
{
  /// <summary>Forgets the emblems held in memory for a new session.</summary>
  public static void Use(NetCatalog catalog) { pictures.Clear(); }
}
