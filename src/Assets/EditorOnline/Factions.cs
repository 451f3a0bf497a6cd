/// <summary>The factions a player can stand for online, each with the name shown and the emblem it is
/// drawn with (null: none): the game's own, as the Mercenaries' contracts list them with their logos. An
/// emblem is the PNG of that name in NetFactions' cache.</summary>
public static class Factions
{
  public sealed class Faction
  {
    public string Name;
    public string Emblem;
  }

  public static readonly Faction[] All =
  {
    new Faction { Name = "Federated Commonwealth", Emblem = "fedcom" },
    new Faction { Name = "Draconis Combine", Emblem = "draconis" },
    new Faction { Name = "Free Rasalhague Republic", Emblem = "rasalhague" },
    new Faction { Name = "Clan Wolf", Emblem = "wolf" },
    new Faction { Name = "Clan Smoke Jaguar", Emblem = "smokejaguar" },
    new Faction { Name = "Clan Ghost Bear", Emblem = "ghostbear" },
    new Faction { Name = "Clan Jade Falcon", Emblem = "jadefalcon" },
  };
}
