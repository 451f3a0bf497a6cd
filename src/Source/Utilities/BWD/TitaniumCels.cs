using MWImporter;

/// <summary>
/// The Titanium editions number their CELs apart from the DOS archives whose ids the BWD records
/// carry, so a record's CEL is found there by the name stored beside its id.
/// </summary>
public static class TitaniumCels
{
    /// <summary>The CEL a record names in <paramref name="p_prj"/>: on a Titanium edition the one
    /// its name binds in the CEL table, when there is one; <paramref name="p_id"/> otherwise.</summary>
    public static int Prefer(PrjFile p_prj, int p_id, string p_name)
    {
        if (!GameEditions.IsTitanium(AssetSource.Of(p_prj).Edition) || string.IsNullOrEmpty(p_name))
            return p_id;
        int named = PrjCache.FindResourceIdByName(p_prj, PrjTable.Cel, p_name);
        return named > 0 ? named : p_id;
    }
}
