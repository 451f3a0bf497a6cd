/*
 * Exposes one simulated object's bands through IBandSource. Visibility follows the object's Shown
 * flag, and the matrix is recomputed on each read as the object's world matrix times the fixed
 * relative matrix, so the bands move with the object.
 */
using System.Collections.Generic;
using UnityEngine;

/** Contributes a simulated object's world-space bands to the in-game band pass */
public sealed class ObjectBands : IBandSource
{
    private readonly SimShapeObject obj;
    private readonly Matrix4x4 relative;
    private readonly IReadOnlyList<Band> bands;
    private readonly int effectType;

    public ObjectBands(SimShapeObject p_obj, Matrix4x4 p_relative, IReadOnlyList<Band> p_bands, Material p_template, MWImporter.PrjFile p_prj, bool p_weapon = false, int p_effectType = -1, bool p_unlit = false)
    {
        obj = p_obj;
        Prj = p_prj;
        Unlit = p_unlit;
        effectType = p_effectType;
        Weapon = p_weapon;
        relative = p_relative;
        bands = p_bands;
        Template = p_template;
    }

    public bool Visible => obj.Shown;
    public Matrix4x4 Matrix => obj.WorldMatrix * relative;
    public IReadOnlyList<Band> Bands => bands;
    public Material Template { get; }
    /// <summary>
    /// Without an effect type (default -1), the boost stays 1.
    /// </summary>
    public float Boost => effectType >= 0 ? EffectHdr.BoostFor(effectType) : 1;
    public bool Unlit { get; }
    public MWImporter.PrjFile Prj { get; }
    public bool Weapon { get; }
}
