/// <summary>The factions a player can stand for online, each with the name shown and the emblem it is
/// drawn with (null: none). The list is the network lobby's: until it comes, there are none to choose.</summary>
public static class Factions
{
  public sealed class Faction
  {
    public string Name;
    public string Emblem;
  }

  public static readonly Faction[] All = new Faction[0];
}
