/// <summary>
/// The equipment the Mercenaries mech lab lists under its equipment tab, by the id the unit's
/// equipment items carry (MercsItem.Id of kind 2): its name and the critical id it goes into a
/// mech as (-1 for what is no critical of its own), as MercsCustomize adds them.
/// </summary>
public static class MercsEquipment
{
	public static readonly (string Name, int Critical)[] Kinds =
	{
		("Engine", 7850),
		("Heat Sink", 8000),
		("Double Heat Sink", 8000),
		("Upgrade Heat Sinks", -1),
		("Downgrade Heat Sinks", -1),
		("CASE", 9550),
		("Jump Jet", 8500),
		("Ferro-Fibrous", 9500),
		("Endo Steel", 9000),
		("Armor", -1),
		("MASC", 7000),
		// The twelfth takes no critical and the lab adds none of it; the code names it nowhere.
		("Empty", -1),
	};
}
