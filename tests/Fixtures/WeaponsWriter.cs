namespace Tests.Fixtures
{
    /// <summary>
    /// A mech's loadout as MechConfig.Parse reads a MEK: the header (tons, speed, jump jets, heat sinks, weapon and
    /// ammunition counts), eight 40-byte locations (front, rear and internal armour, twelve critical slots, the slot
    /// count and flags), the weapons (slot id = type * 100 + number, hardpoint), the ammunition bins (bin id, the
    /// slot id of the weapon it feeds), and the name.
    /// </summary>
    public static class WeaponsWriter
    {
        /// <summary>A weapon: its type, the hardpoint it fires from (a POFO slot), the location whose critical slots hold
        /// it, and its tons of ammunition.</summary>
        public sealed record Weapon(int Type, int Hardpoint = 1, int Location = 4, int AmmoTons = 0);

        /// <summary>A 75-ton, 57 kph MEK carrying <paramref name="p_weapons"/>; every location has <paramref name="p_armor"/>
        /// front armour, a third of it behind and <paramref name="p_internal"/> internal structure, and as many critical
        /// slots as it holds items.</summary>
        public static byte[] Mek(int p_armor, int p_internal, params Weapon[] p_weapons)
        {
            var slots = new List<int>[8];
            for (int l = 0; l < 8; l++) slots[l] = new List<int>();
            var weapons = new List<(int id, int flags)>();
            var ammo = new List<(int ammo, int weapon)>();
            foreach (Weapon w in p_weapons)
            {
                int id = w.Type * 100 + 1 + weapons.Count(x => x.id / 100 == w.Type);
                weapons.Add((id, w.Hardpoint));
                slots[w.Location].Add(id);
                for (int t = 0; t < w.AmmoTons; t++)
                {
                    int bin = 10000 + w.Type * 100 + 1 + ammo.Count(a => a.weapon / 100 == w.Type);
                    ammo.Add((bin, id));
                    slots[w.Location].Add(bin);
                }
            }

            var locations = Enumerable.Range(0, 8).Select(l => (p_armor, p_armor / 3, p_internal, slots[l].ToArray(), 0)).ToArray();
            return GameData.Mek(new[] { 75, 57, 0, 10 }, locations, weapons.ToArray(), ammo.ToArray(), "Test loadout", 0, 0, 0, 0, 0);
        }
    }
}
