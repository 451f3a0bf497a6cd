/*
 * Stores a 3D vector as three 64-bit fixed-point values in which 65536 stands for one unit, so
 * sums and differences are exact integer operations. Whole-unit conversions shift by 16 bits,
 * float conversions scale by 65536, and scaling, dot product, length and normalization go through
 * the Fixed helpers.
 */
using UnityEngine;

/// <summary>
/// Fixed point 3D vector (16-bit fraction).
/// </summary>
public struct FixVec : System.IEquatable<FixVec>
{
    /// <summary>
    /// Raw fixed-point components: X = 98304 means 1.5 units.
    /// </summary>
    public long X;
    public long Y;
    public long Z;

    public static readonly FixVec Zero = new FixVec(0, 0, 0);

    public FixVec(long p_x, long p_y, long p_z)
    {
        X = p_x;
        Y = p_y;
        Z = p_z;
    }

    public static FixVec FromUnits(long p_x, long p_y, long p_z)
    {
        // Shifting left by 16 multiplies by 65536, so FromUnits(3, 0, 0) gives X = 196608.
        return new FixVec(p_x << 16, p_y << 16, p_z << 16);
    }

    public static FixVec FromUnits(Vector3Int p_v)
    {
        return FromUnits(p_v.x, p_v.y, p_v.z);
    }

    public Vector3Int ToUnits()
    {
        // Arithmetic right shift rounds toward negative infinity, so X = -98304 (-1.5) becomes -2,
        // not -1.
        return new Vector3Int((int)(X >> 16), (int)(Y >> 16), (int)(Z >> 16));
    }

    public static FixVec FromFloat(Vector3 p_v)
    {
        return new FixVec(Fixed.FromFloatL(p_v.x), Fixed.FromFloatL(p_v.y), Fixed.FromFloatL(p_v.z));
    }

    public Vector3 ToFloat()
    {
        return new Vector3(X / 65536f, Y / 65536f, Z / 65536f);
    }

    public long UnitX
    {
        // Same floor rounding as ToUnits, but the result stays a long.
        get { return X >> 16; }
    }

    public long UnitY
    {
        get { return Y >> 16; }
    }

    public long UnitZ
    {
        get { return Z >> 16; }
    }

    public static FixVec operator +(FixVec p_a, FixVec p_b)
    {
        return new FixVec(p_a.X + p_b.X, p_a.Y + p_b.Y, p_a.Z + p_b.Z);
    }

    public static FixVec operator -(FixVec p_a, FixVec p_b)
    {
        return new FixVec(p_a.X - p_b.X, p_a.Y - p_b.Y, p_a.Z - p_b.Z);
    }

    public static FixVec operator -(FixVec p_a)
    {
        return new FixVec(-p_a.X, -p_a.Y, -p_a.Z);
    }

    public FixVec Mul(long p_scale)
    {
        return new FixVec(Fixed.Mul16L(X, p_scale), Fixed.Mul16L(Y, p_scale), Fixed.Mul16L(Z, p_scale));
    }

    public FixVec Div(long p_scale)
    {
        return new FixVec(Fixed.Div16L(X, p_scale), Fixed.Div16L(Y, p_scale), Fixed.Div16L(Z, p_scale));
    }

    public static long Dot(FixVec p_a, FixVec p_b)
    {
        // Each product goes through Mul16L before summing, so the result is a single fixed-point
        // scalar like the components.
        return Fixed.Mul16L(p_a.X, p_b.X) + Fixed.Mul16L(p_a.Y, p_b.Y) + Fixed.Mul16L(p_a.Z, p_b.Z);
    }

    public long ApproxLength
    {
        get { return Fixed.ApproxLength(X, Y, Z); }
    }

    public long Length
    {
        get { return Fixed.Length16(X, Y, Z); }
    }

    public FixVec NormalizeGuarded()
    {
        // The approximate length is used here, not Length, so the result is only as close to unit
        // length as ApproxLength is to the true length.
        long len = ApproxLength;
        // A zero-length vector is returned unchanged, which keeps Div from dividing by zero.
        if (len <= 0L)
        {
            return this;
        }

        return Div(len);
    }

    public long this[int p_axis]
    {
        get
        {
            switch (p_axis)
            {
                case 0: return X;
                case 1: return Y;
                // Any axis other than 0 or 1, including negative values, reads Z.
                default: return Z;
            }
        }
    }

    public bool Equals(FixVec p_other)
    {
        return X == p_other.X && Y == p_other.Y && Z == p_other.Z;
    }

    public override bool Equals(object p_obj)
    {
        return p_obj is FixVec && Equals((FixVec)p_obj);
    }

    public override int GetHashCode()
    {
        // Hashes the same three fields that Equals compares, so equal vectors always produce equal
        // hashes.
        return System.HashCode.Combine(X, Y, Z);
    }

    public static bool operator ==(FixVec p_a, FixVec p_b)
    {
        return p_a.Equals(p_b);
    }

    public static bool operator !=(FixVec p_a, FixVec p_b)
    {
        return !p_a.Equals(p_b);
    }
}
