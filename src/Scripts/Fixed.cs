/*
 * Provides Q16.16 fixed-point arithmetic, with angles held as Q16 degrees, and helpers that scale
 * panes from the 320x200 canvas or from Q16 fractions onto the page or onto a frame. Sin and Cos
 * interpolate in a sine table that BuildSine fills once when the type initialises. Atan2 runs a
 * CORDIC-style loop over the arctangent step table, and both Heading and Asin go through it.
 * Rotation turns three such angles into a Unity quaternion using Sin and Cos. The 64-bit variants
 * and Sqrt support the vector length helpers.
 */
using UnityEngine;

public static class Fixed
{
    /// <summary>
    /// One is 1.0 in Q16.16 (65536), and every angle below is degrees times One, so Deg180 is
    /// 11796480.
    /// </summary>
    public const int One = 1 << 16;
    public const int Half = One >> 1;
    public const int Deg180 = One * 180;
    public const int Deg360 = Deg180 + Deg180;

    /// <summary>
    /// Entries per full turn. BuildSine hard-codes the quarter (1024) and the half (2048) of this
    /// value, so those numbers must change with it.
    /// </summary>
    const int TableSteps = 4096;
    const long PiQ30 = 3373259426L; // Math.PI, rounded down to Q30

    // Screen-space mapping between the 320x200 interface canvas and the
    // page.
    public static int ScreenWidthMinus1 = HudArt.PageWidth - 1;
    public static int ScreenHeightMinus1 = HudArt.PageHeight - 1;

    /// <summary>
    /// Each coordinate becomes a Q16 fraction of the 0..319 or 0..199 range and is then scaled by
    /// the page size minus one. Canvas 0 maps to 0 and 319 maps exactly to ScreenWidthMinus1.
    /// </summary>
    public static Pane LowResToScreen(Pane p_rect)
    {
        return new Pane(
            Mul16(ScreenWidthMinus1, Div16(p_rect.X0, 319)),
            Mul16(ScreenHeightMinus1, Div16(p_rect.Y0, 199)),
            Mul16(ScreenWidthMinus1, Div16(p_rect.X1, 319)),
            Mul16(ScreenHeightMinus1, Div16(p_rect.Y1, 199)));
    }

    public static (int, int) LowResPointToScreen(int p_x, int p_y)
    {
        return (Mul16(ScreenWidthMinus1, Div16(p_x, 319)), Mul16(ScreenHeightMinus1, Div16(p_y, 199)));
    }

    /// <summary>
    /// Pane coordinates here are Q16 fractions: 0 maps to the first pixel and One to the last.
    /// </summary>
    public static Pane FractionToScreen(Pane p_rect)
    {
        return new Pane(
            Mul16(ScreenWidthMinus1, p_rect.X0),
            Mul16(ScreenHeightMinus1, p_rect.Y0),
            Mul16(ScreenWidthMinus1, p_rect.X1),
            Mul16(ScreenHeightMinus1, p_rect.Y1));
    }

    /// <summary>
    /// Scales Q16 fractions by the frame's size and offsets them by its origin. Half in a frame
    /// running from 100 to 300 gives Mul16(32768, 200) + 100 = 200.
    /// </summary>
    public static Pane FractionToFrame(Pane p_frame, Pane p_rect)
    {
        int w = p_frame.X1 - p_frame.X0;
        int h = p_frame.Y1 - p_frame.Y0;
        return new Pane(
            Mul16(p_rect.X0, w) + p_frame.X0,
            Mul16(p_rect.Y0, h) + p_frame.Y0,
            Mul16(p_rect.X1, w) + p_frame.X0,
            Mul16(p_rect.Y1, h) + p_frame.Y0);
    }

    /// <summary>
    /// Unlike FractionToFrame, this adds no frame origin, so the point is relative to the frame's
    /// top-left corner.
    /// </summary>
    public static (int, int) PointToFrame(Pane p_frame, int p_x, int p_y)
    {
        return (Mul16(p_frame.X1 - p_frame.X0, p_x), Mul16(p_frame.Y1 - p_frame.Y0, p_y));
    }

    /// <summary>
    /// The product is formed in 64 bits before the shift, so only the final value has to fit an
    /// int. The arithmetic shift rounds toward negative infinity.
    /// </summary>
    public static int Mul16(long p_a, long p_b)
    {
        return (int)((p_a * p_b) >> 16);
    }

    /// <summary>
    /// A zero divisor yields 0 instead of throwing, and the division truncates toward zero.
    /// </summary>
    public static int Div16(long p_a, long p_b)
    {
        return p_b != 0L ? (int)((p_a << 16) / p_b) : 0;
    }

    public static int MulDiv64(long p_a, long p_b, long p_c)
    {
        return p_c != 0L ? (int)((p_a * p_b) / p_c) : 0;
    }

    /// <summary>
    /// Since p_a = ah * 65536 + al with al in 0..65535, multiplying the two parts by p_b separately
    /// avoids overflowing p_a * p_b for large Q16 values.
    /// </summary>
    public static long Mul16L(long p_a, long p_b)
    {
        long ah = p_a >> 16;
        long al = p_a & 0xFFFFL;
        return ah * p_b + ((al * p_b) >> 16);
    }

    public static long Div16L(long p_a, long p_b)
    {
        if (p_b == 0L)
        {
            return 0L;
        }

        // Scaling the numerator first would overflow 64 bits; divide the
        // integer part through instead then.
        if (p_a > ((1L << 46) - 1L) || p_a < -(1L << 46))
        {
            // The 2^46 bound keeps p_a << 16 within 2^62. Past it the quotient keeps only its
            // integer part, and its fractional bits are zero.
            return (p_a / p_b) << 16;
        }

        return (p_a << 16) / p_b;
    }

    public static long FromInt(long p_value)
    {
        return p_value << 16;
    }

    /// <summary>
    /// Rounds toward negative infinity, so -1.5 (-98304) gives -2.
    /// </summary>
    public static long Floor(long p_value)
    {
        return p_value >> 16;
    }

    public static int FromFloat(float p_value)
    {
        // Math.Round defaults to banker's rounding, so exact halfway cases go to the even Q16
        // step.
        return (int)System.Math.Round(p_value * (double)One);
    }

    public static long FromFloatL(double p_value)
    {
        return (long)System.Math.Round(p_value * One);
    }

    public static float ToFloat(long p_value)
    {
        return p_value / (float)One;
    }

    /// <summary>
    /// Integer square root. The double estimate can be off for large values, so the two loops
    /// adjust r until r*r &lt;= p_value &lt; (r+1)^2.
    /// </summary>
    public static long Sqrt(long p_value)
    {
        if (p_value <= 0L)
        {
            return 0L;
        }

        long r = (long)System.Math.Sqrt(p_value);

        while (r * r > p_value)
        {
            r--;
        }

        while ((r + 1L) * (r + 1L) <= p_value)
        {
            r++;
        }

        return r;
    }

    /// <summary>
    /// A Q16 input is A * 65536, and its integer root is sqrt(A) * 256; shifting by 8 gives sqrt(A)
    /// in Q16, with the low 8 bits always zero.
    /// </summary>
    public static long Sqrt16(long p_value)
    {
        return Sqrt(p_value) << 8;
    }

    /// <summary>
    /// After the swaps x holds the largest magnitude, and the result is about x + (y + z) / 4. For
    /// (3, 4, 0) that gives (16 + 3) / 4 = 4, where the true length is 5.
    /// </summary>
    public static long ApproxLength(long p_x, long p_y, long p_z)
    {
        long x = System.Math.Abs(p_x);
        long y = System.Math.Abs(p_y);
        long z = System.Math.Abs(p_z);

        if (x < y)
        {
            (x, y) = (y, x);
        }

        if (x < z)
        {
            (x, z) = (z, x);
        }

        return (x * 4 + y + z) / 4;
    }

    public static long Length16(long p_x, long p_y, long p_z)
    {
        // Mul16L squares each component in Q16 so that large components don't overflow before the
        // sum.
        return Sqrt16(Mul16L(p_x, p_x) + Mul16L(p_y, p_y) + Mul16L(p_z, p_z));
    }

    // Sine table in Q30 over a full turn, and arctangent steps in
    // degrees << 24.
    static readonly int[] s_sin = BuildSine();

    static readonly int[] s_atan = new int[]
    {
        754974720, 445687602, 235489088, 119537938, 60000934, 30029717, 15018523, 7509720,
        3754917, 1877466, 938734, 469367, 234684, 117342, 58671, 29335,
        14668, 7334, 3667, 1833, 917, 458, 229, 115,
        57, 29,
    };

    static int[] BuildSine()
    {
        // The extra last entry repeats entry 0, so Sin can read index t + 1 at the final step.
        int[] res = new int[TableSteps + 1];

        // First quarter by Taylor series, then mirrored.
        for (int i = 0; i <= 1024; i++)
        {
            // x runs from 0 to pi/2 in Q30 over 1024 steps. Each term is the previous one times
            // -x^2 / ((2j)(2j+1)), which carries the series up to x^23.
            long x = PiQ30 / 2 * i / 1024;
            long x2 = (x * x) >> 30;
            long t = x;
            long v = x;

            for (int j = 1; j < 12; j++)
            {
                t = -(t * x2 >> 30) / ((2 * j) * ((2 * j) + 1));
                v += t;
            }

            if (v > 1L << 30)
            {
                v = 1 << 30;
            }

            res[i] = (int)v;
        }

        // The second quarter mirrors the first about entry 1024, and the second half is the first
        // half negated.
        for (int i = 1; i < 1024; i++)
        {
            res[1024 + i] = res[1024 - i];
        }

        for (int i = 0; i < 2048; i++)
        {
            res[2048 + i] = -res[i];
        }

        res[TableSteps] = res[0];
        return res;
    }

    public static int Sin(long p_angle)
    {
        // C# % keeps the dividend's sign, so a negative remainder is shifted into [0, Deg360).
        long n = p_angle % Deg360;

        if (n < 0L)
        {
            n += Deg360;
        }

        // Linear interpolation between neighbouring table entries.
        long t = (n << 12) / Deg360;
        // t is the table index n * 4096 / Deg360, and rem / Deg360 is the fraction of the way to
        // the next entry.
        long rem = (n << 12) - t * Deg360;
        long a = s_sin[t];
        long b = s_sin[t + 1];

        // Adding 2^13 before the shift by 14 rounds Q30 to Q16. At 90 degrees t = 1024 and rem =
        // 0, which gives One.
        return (int)((a + (((b - a) * rem) / Deg360) + (1 << 13)) >> 14);
    }

    public static int Cos(long p_angle)
    {
        // cos(a) = sin(a + 90 degrees).
        return Sin(p_angle + (Deg360 >> 2));
    }

    public static int Atan2(long p_y, long p_x)
    {
        if (p_x == 0L && p_y == 0L)
        {
            return 0;
        }

        // Working angles use the step table's units of degrees << 24.
        const long halfTurn = (long)Deg180 << 8; // 180 degrees in table units
        long offset = 0L;

        // Left half-plane: negate both and add half a turn.
        if (p_x < 0L)
        {
            p_x = -p_x;
            p_y = -p_y;
            offset = halfTurn;
        }

        // Scaling both coordinates by one power of two keeps the angle but puts the larger
        // magnitude in [2^29, 2^30). This leaves headroom for the growth from rotation and enough
        // bits for shifts of up to 25.
        while (System.Math.Abs(p_x) >= 1L << 30 || System.Math.Abs(p_y) >= 1L << 30)
        {
            p_x >>= 1;
            p_y >>= 1;
        }

        while (System.Math.Abs(p_x) < 1L << 29 && System.Math.Abs(p_y) < 1L << 29)
        {
            p_x <<= 1;
            p_y <<= 1;
        }

        long c = 0L;

        // Each step rotates the vector by that step's angle in whichever direction shrinks y and
        // adds the angle to c. At the end, c approximates atan(y/x) within (-90, 90) degrees.
        for (int i = 0; i < s_atan.Length; i++)
        {
            long x = p_x;
            long step = s_atan[i];

            if (p_y > 0L)
            {
                p_x = p_x + (p_y >> i);
                p_y = p_y - (x >> i);
                c += step;
            }
            else
            {
                p_x = p_x - (p_y >> i);
                p_y = p_y + (x >> i);
                c -= step;
            }
        }

        long result = offset + c;

        // Left-half-plane sums can exceed 180 degrees, and subtracting a full turn brings them
        // into (-180, 180].
        if (result > halfTurn)
        {
            result -= halfTurn << 1;
        }

        // Table units (degrees << 24) to Q16 degrees, rounded.
        return (int)((result + 128L) >> 8);
    }

    /// <summary>
    /// The angle is measured from +z toward +x: +z gives 0, +x gives 90 and -x gives -90 degrees.
    /// Axis-aligned inputs return exact values without entering Atan2.
    /// </summary>
    public static int Heading(long p_x, long p_z)
    {
        if (p_x == 0L)
        {
            if (p_z == 0L)
            {
                return Deg180 >> 2;
            }

            return p_z >= 0L ? 0 : Deg180;
        }

        if (p_z == 0L)
        {
            return p_x >= 0L ? Deg180 >> 1 : -(Deg180 >> 1);
        }

        return Atan2(p_x, p_z);
    }

    /// <summary>
    /// Takes a Q16 ratio and returns Q16 degrees, clamped to plus or minus 90 for ratios at or
    /// beyond plus or minus One.
    /// </summary>
    public static int Asin(long p_ratio)
    {
        if (p_ratio >= Fixed.One)
        {
            return Deg180 >> 1;
        }

        if (p_ratio <= -Fixed.One)
        {
            return -(Deg180 >> 1);
        }

        // asin(r) = atan2(r, sqrt(1 - r*r)).
        long x = Sqrt(0x10000L * 0x10000L - p_ratio * p_ratio);
        // 0x10000 squared is 1.0 in Q32, so x is the cosine in Q16. For a ratio of Half, x = 56755
        // (about 0.866) and the result is 30 degrees.
        return Atan2(p_ratio, x);
    }

    // Euler angles in Unity's order: Z, then X, then Y.
    public static Quaternion Rotation(long p_x, long p_y, long p_z)
    {
        // Quaternion components use the sine and cosine of half the angle, so each angle is halved
        // before lookup and the Q16 result is divided into a float.
        Quaternion x = new Quaternion(Sin(p_x / 2) / (float)One, 0f, 0f, Cos(p_x / 2) / (float)One);
        Quaternion y = new Quaternion(0f, Sin(p_y / 2) / (float)One, 0f, Cos(p_y / 2) / (float)One);
        Quaternion z = new Quaternion(0f, 0f, Sin(p_z / 2) / (float)One, Cos(p_z / 2) / (float)One);
        // With this product order, z applies first, then x, then y.
        return (y * x * z).normalized;
    }

    // Wrap an angle into [-180, 180].
    public static int Wrap180(long p_angle)
    {
        // % leaves n in (-360, 360) with the input's sign, and one fold brings it into range: 270
        // becomes -90 and -270 becomes 90.
        long n = p_angle % Deg360;

        if (n > Deg180)
        {
            n -= Deg360;
        }
        else if (n < -Deg180)
        {
            n += Deg360;
        }

        return (int)n;
    }
}
