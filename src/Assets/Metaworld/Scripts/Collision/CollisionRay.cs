/// <summary>
/// A fixed-point ray or segment whose direction and length are built on demand.
/// </summary>
public struct CollisionRay
{
    /// <summary>
    /// None: direction and length not built; Fixed: built by BuildFixed; Float: built by
    /// BuildFloat.
    /// </summary>
    public const int None= 0;
    public const int Fixed = 1;
    public const int Float = 2;

    public long X0;
    public long Y0;
    public long Z0;

    public long X1;
    public long Y1;
    public long Z1;

    /// <summary>
    /// Always end minus start; every setter keeps it in step with X1..Z1.
    /// </summary>
    public long Dx;
    public long Dy;
    public long Dz;

    /// <summary>
    /// Unit direction in 16.16, valid only while State is not None.
    /// </summary>
    public long DirX;
    public long DirY;
    public long DirZ;

    public long Length;
    public int State;

    public FixVec Start => new FixVec(X0, Y0, Z0);
    public FixVec End => new FixVec(X1, Y1, Z1);
    public FixVec Direction => new FixVec(DirX, DirY, DirZ);

    /// <summary>
    /// Leaves State at None; direction and length are built on first need.
    /// </summary>
    public static CollisionRay FromSegment(FixVec p_start, FixVec p_end)
    {
        var result = new CollisionRay
        {
            X0 = p_start.X, Y0 = p_start.Y, Z0 = p_start.Z,
            X1 = p_end.X, Y1 = p_end.Y, Z1 = p_end.Z,
            Dx = p_end.X - p_start.X,
            Dy = p_end.Y - p_start.Y,
            Dz = p_end.Z - p_start.Z,
            State = None
        };
        return result;
    }

    /// <summary>
    /// Treats p_direction as unit: length 2.0 (131072) with X 1.0 (65536) gives Dx 131072, and the
    /// end follows from the delta.
    /// </summary>
    public static CollisionRay FromDirection(FixVec p_start, FixVec p_direction, long p_length)
    {
        var result = new CollisionRay
        {
            X0 = p_start.X, Y0 = p_start.Y, Z0 = p_start.Z,
            DirX = p_direction.X, DirY = p_direction.Y, DirZ = p_direction.Z,
            Dx = Fixed16.Mul(p_length, p_direction.X),
            Dy = Fixed16.Mul(p_length, p_direction.Y),
            Dz = Fixed16.Mul(p_length, p_direction.Z),
            Length = p_length,
            State = Fixed,
        };
        result.X1 = result.Dx + result.X0;
        result.Y1 = result.Dy + result.Y0;
        result.Z1 = result.Dz + result.Z0;
        return result;
    }

    /// <summary>The ray's length; a segment builds its direction first.</summary>
    public long GetLength()
    {
        if (this.State == None) BuildFixed();
        return this.Length;
    }

    public void BuildFixed()
    {
        if (this.State != None) return;

        this.Length = global::Fixed.ApproxLength(this.Dx, this.Dy, this.Dz);
        // A zero-length segment stays None, so BuildFixed runs again on every later call and
        // SetLength does nothing.
        if (this.Length > 0)
        {
            this.DirX = Fixed16.Div(this.Dx, this.Length);
            this.DirY = Fixed16.Div(this.Dy, this.Length);
            this.DirZ = Fixed16.Div(this.Dz, this.Length);
            this.State = Fixed;
        }
    }

    public void BuildFloat()
    {
        if (this.State == Float) return;

        long x = this.X1 - this.X0;
        long y = this.Y1 - this.Y0;
        long z = this.Z1 - this.Z0;
        long length = global::Fixed.Length16(x, y, z);

        // At zero length the old direction is kept, yet State still becomes Float.
        if (length > 0)
        {
            this.DirX = Fixed16.Div(x, length);
            this.DirY = Fixed16.Div(y, length);
            this.DirZ = Fixed16.Div(z, length);
        }
        this.Length = length;
        this.State = Float;
    }

    public void SetLength(long p_length)
    {
        if (this.State == None) BuildFixed();
        // A zero-length segment can't be lengthened, having no direction.
        if (this.State == None) return;

        // The end is rebuilt from direction and the delta from the new end, so both agree after
        // rounding.
        this.X1 = Fixed16.Mul(this.DirX, p_length) + this.X0;
        this.Y1 = Fixed16.Mul(this.DirY, p_length) + this.Y0;
        this.Z1 = Fixed16.Mul(this.DirZ, p_length) + this.Z0;
        this.Dx = this.X1 - this.X0;
        this.Dy = this.Y1 - this.Y0;
        this.Dz = this.Z1 - this.Z0;
        this.Length = p_length;
    }

    public void SetEnd(long p_x1, long p_y1, long p_z1)
    {
        this.X1 = p_x1;
        this.Y1 = p_y1;
        this.Z1 = p_z1;
        this.Dx = p_x1 - this.X0;
        this.Dy = p_y1 - this.Y0;
        this.Dz = p_z1 - this.Z0;
        // The previous state decides how direction and length are rebuilt for the new end; a None
        // ray has them zeroed.
        int state = this.State;
        this.State = None;

        switch (state)
        {
            case Fixed:  BuildFixed(); break;
            case Float: BuildFloat(); break;
            default:
                this.DirX = this.DirY = this.DirZ = this.Length = 0;
                break;
        }
    }

    /// <summary>Shortens the ray so that it ends at height p_y; a horizontal ray is left as it is.</summary>
    public void ClipToGround(long p_y)
    {
        if (this.Dy == 0) return;
        // New length = (p_y - Y0) * length / Dy: with Y0 10, Dy -20, length 20 and p_y 0 it gives
        // 10, half the ray.
        SetLength(Fixed16.Div(Fixed16.Mul(p_y - this.Y0, GetLength()), this.Dy));
    }

    /// <summary>The parameter interval over which origin plus t times delta lies within
    /// [p_min, p_max]. Returns true when the ray runs parallel to the slab outside it.</summary>
    public static bool ClipSlab(long p_origin, long p_delta, long p_min, long p_max, out long p_tMin, out long p_tMax)
    {
        // Parallel and inside the slab gives very wide bounds; parallel and outside reports a
        // miss.
        if (p_delta == 0)
        {
            if (p_origin < p_min || p_origin > p_max)
            {
                p_tMin = p_tMax = 0;
                return true;
            }
            p_tMin = -2305843009213693951;
            p_tMax = 2305843009213693951;
        }
        else
        {
            // Origin 0, delta 2.0, slab 1 to 3 gives t from 0.5 to 1.5.
            p_tMin = Fixed16.Div(p_min - p_origin, p_delta);
            p_tMax = Fixed16.Div(p_max - p_origin, p_delta);
        }

        // A negative delta yields the bounds reversed, so they are swapped.
        if (p_tMax < p_tMin)
        {
            (p_tMin, p_tMax) = (p_tMax, p_tMin);
        }
        return false;
    }
}

/// <summary>
/// Shorthands for the 16.16 fixed-point multiply and divide.
/// </summary>
internal static class Fixed16
{
    public static long Mul(long p_a, long p_b) => Fixed.Mul16L(p_a, p_b);
    public static long Div(long p_a, long p_b) => Fixed.Div16L(p_a, p_b);
}
