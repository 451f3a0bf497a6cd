using MWImporter;

/// <summary>The PRJ tables resources are looked up by name in.</summary>
public static class ResourceKind
{
    public const int Sound = PrjTable.Snds;
}
