using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Something that hands its bands to the <see cref="BandRenderer"/>: the bands in its own space,
/// the matrix that places them, and the key of the batch they are drawn in.
/// </summary>
public interface IBandSource
{
    bool Visible { get; }
    Matrix4x4 Matrix { get; }
    IReadOnlyList<Band> Bands { get; }
    Material Template { get; }
    float Boost { get; }
    bool Unlit { get; }
    MWImporter.PrjFile Prj { get; }
}
