using UnityEngine;

/// <summary>
/// A rotation matrix, rows per axis. FixedMath quantisation: Q[i][j] = round(q[i][j] * 2^30).
/// </summary>
public static class SimRotation
{
    /// <summary>
    /// Fixed-point unit: a matrix element of 1.0 is stored as 2^30.
    /// </summary>
    private const long One = 1 << 30;

    public static long[] Identity => new[] { One, 0L, 0L, 0L, One, 0L, 0L, 0L, One };

    /// <summary>A sin/cos lookup (2^16 scale) in a 2^30 matrix element.</summary>
    private static long Q(long p_sin16) => p_sin16 << 14;

    /// <summary>
    /// Two elements of at most One multiply to at most 2^60, which fits in long; the shift restores
    /// 2^30 scale.
    /// </summary>
    private static long M(long a, long b) => (a * b) >> 30;

    /// <summary>Composes the three single-axis matrices in the order Y, X, Z.</summary>
    public static long[] Euler(long p_x, long p_y, long p_z)
    {
        long sx = Q(Fixed.Sin(p_x)), cx = Q(Fixed.Cos(p_x));
        long sy = Q(Fixed.Sin(p_y)), cy = Q(Fixed.Cos(p_y));
        long sz = Q(Fixed.Sin(p_z)), cz = Q(Fixed.Cos(p_z));

        // This array is built from the p_y angle, and the next one from p_x.
        long[] x =
        {
            cy, 0, sy,
            0, One, 0,
            -sy, 0, cy,
        };
        long[] y =
        {
            One, 0, 0,
            0, cx, -sx,
            0, sx, cx,
        };
        long[] z =
        {
            cz, -sz, 0,
            sz, cz, 0,
            0, 0, One,
        };

        // Matrix products do not commute, so this grouping fixes the composition order.
        return Multiply(Multiply(x, y), z);
    }

    /// <summary>Matrix product a(b), row-major 3x3 each.</summary>
    public static long[] Multiply(long[] a, long[] b)
    {
        var r = new long[9];
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                // Each term is shifted down on its own, so an element can carry up to three
                // truncations.
                r[row * 3 + column] =
                    M(a[row * 3], b[column])
                    + M(a[row * 3 + 1], b[3 + column])
                    + M(a[row * 3 + 2], b[6 + column]);
            }
        }

        return r;
    }

    /// <summary>The inverse of an orthonormal rotation.</summary>
    public static long[] Transpose(long[] a) =>
        new[] { a[0], a[3], a[6], a[1], a[4], a[7], a[2], a[5], a[8] };

    /// <summary>A unit quaternion becomes matrix rows at 2^30 scale.</summary>
    public static long[] FromQuaternion(Quaternion p_q)
    {
        double x = p_q.x, y = p_q.y, z = p_q.z, w = p_q.w;
        double length = x * x + y * y + z * z + w * w;
        // Dividing by the squared length normalises a non-unit quaternion. A zero quaternion gives
        // s = 0 and so the identity matrix.
        double s = length > 0 ? 2 / length : 0;
        double[] m =
        {
            1 - s * (y * y + z * z), s * (x * y - z * w), s * (x * z + y * w),
            s * (x * y + z * w), 1 - s * (x * x + z * z), s * (y * z - x * w),
            s * (x * z - y * w), s * (y * z + x * w), 1 - s * (x * x + y * y),
        };
        var r = new long[9];
        for (int i = 0; i < 9; i++)
        {
            // Rounded to nearest, so 0.5 becomes 536870912.
            r[i] = (long)System.Math.Round(m[i] * One);
        }

        return r;
    }

    /// <summary>Gameplay rows back to Unity's left-handed frame.</summary>
    public static Quaternion ToQuaternion(long[] p_r)
    {
        // Column 2 is read as forward and column 1 as up. An all-zero forward falls back to
        // identity, because LookRotation needs a non-zero direction.
        var forward = new Vector3(p_r[2], p_r[5], p_r[8]) / One;
        var up = new Vector3(p_r[1], p_r[4], p_r[7]) / One;
        return forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward, up);
    }
}
