/// <summary>A weapon's tag as a MEK entry carries it; NONE marks an empty entry.</summary>
public enum TagNum
{
    NONE = 0,
}
