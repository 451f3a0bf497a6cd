/// <summary>
/// StarMech is one mech entry: a chassis index, a variant and a pilot. CustomStar groups three of
/// them with formation, selection, size, count and tonnage, and each class has a Copy that builds
/// an independent duplicate.
/// </summary>
public sealed class StarMech
{
    public int Chassis;
    public string Variant = "";
    public string Pilot = "";

    public StarMech(int chassis, string variant, string pilot)
    {
        Chassis = chassis;
        Variant = variant;
        Pilot = pilot;
    }
    public StarMech Copy()
    {
        return new StarMech(Chassis, Variant, Pilot);
    }
}

public sealed class CustomStar
{
    public int Formation;
    public int Selected;
    public int Size;
    public int Count;
    public int Tonnage;
    public StarMech[] Mechs;

    public CustomStar Copy()
    {
        CustomStar copy = new CustomStar();
        copy.Formation = Formation;
        copy.Selected = Selected;
        copy.Size = Size;
        copy.Count = Count;
        copy.Tonnage = Tonnage;
        // Copies exactly the first three entries one by one, so Mechs must hold at least three
        // non-null items, and the copy shares no StarMech with the source.
        copy.Mechs = new[]
        {
            Mechs[0].Copy(),
            Mechs[1].Copy(),
            Mechs[2].Copy()
        };
        return copy;
    }
}
