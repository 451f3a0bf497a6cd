// Stand-in for Unity.Mathematics, written from the game's calls: float2/3/4, quaternion, float4x4, int2/3 and the
// math functions over them, with the implicit conversions to and from UnityEngine's vectors that the game relies on
// (LocalTransform's Position and Rotation are read and written as Vector3 and Quaternion). Real arithmetic.
using System;

#pragma warning disable CS8981 // quaternion and math are Unity's own lower-case names

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = y = v; }
        public static readonly float2 zero;

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator *(float a, float2 b) => b * a;
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);

        public static implicit operator float2(float v) => new float2(v);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public bool Equals(float2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is float2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public float3(float2 xy, float z) { x = xy.x; y = xy.y; this.z = z; }
        public static readonly float3 zero;

        public float2 xy => new float2(x, y);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    [Serializable]
    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float4(float v) { x = y = z = w = v; }
        public static readonly float4 zero;

        public float3 xyz => new float3(x, y, z);

        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float a, float4 b) => b * a;
        public static float4 operator /(float4 a, float b) => new float4(a.x / b, a.y / b, a.z / b, a.w / b);

        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);

        public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public static readonly int2 zero;

        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);
        public static int2 operator *(int2 a, int b) => new int2(a.x * b, a.y * b);

        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }

    [Serializable]
    public struct int3 : IEquatable<int3>
    {
        public int x, y, z;
        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly int3 zero;

        public static int3 operator +(int3 a, int3 b) => new int3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static int3 operator -(int3 a, int3 b) => new int3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static int3 operator *(int3 a, int b) => new int3(a.x * b, a.y * b, a.z * b);

        public bool Equals(int3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is int3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }

    /// <summary>A unit quaternion kept as a float4 (x, y, z, w), as Unity.Mathematics keeps it.</summary>
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = MathF.Sin(angle * 0.5f), c = MathF.Cos(angle * 0.5f);
            return new quaternion(new float4(axis * s, c));
        }

        /// <summary>Rotation about Y, then X, then Z (Unity's order for Euler angles), in radians.</summary>
        public static quaternion EulerZXY(float3 xyz)
        {
            float sx = MathF.Sin(xyz.x * 0.5f), cx = MathF.Cos(xyz.x * 0.5f);
            float sy = MathF.Sin(xyz.y * 0.5f), cy = MathF.Cos(xyz.y * 0.5f);
            float sz = MathF.Sin(xyz.z * 0.5f), cz = MathF.Cos(xyz.z * 0.5f);
            return new quaternion(
                sx * cy * cz + cx * sy * sz,
                cx * sy * cz - sx * cy * sz,
                cx * cy * sz - sx * sy * cz,
                cx * cy * cz + sx * sy * sz);
        }

        public static quaternion Euler(float3 xyz) => EulerZXY(xyz);

        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public bool Equals(quaternion o) => value.Equals(o.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }

    /// <summary>A 4x4 matrix kept as four columns, as Unity.Mathematics keeps it.</summary>
    [Serializable]
    public struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0, c1, c2, c3;
        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public static readonly float4x4 identity = new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));
        public static readonly float4x4 zero;

        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float3x3 r = new float3x3(rotation);
            return new float4x4(new float4(r.c0 * scale.x, 0f), new float4(r.c1 * scale.y, 0f), new float4(r.c2 * scale.z, 0f), new float4(translation, 1f));
        }

        public static implicit operator float4x4(UnityEngine.Matrix4x4 m) =>
            new float4x4(m.GetColumn(0), m.GetColumn(1), m.GetColumn(2), m.GetColumn(3));
        public static implicit operator UnityEngine.Matrix4x4(float4x4 m) => new UnityEngine.Matrix4x4(m.c0, m.c1, m.c2, m.c3);

        public bool Equals(float4x4 o) => c0.Equals(o.c0) && c1.Equals(o.c1) && c2.Equals(o.c2) && c3.Equals(o.c3);
        public override bool Equals(object o) => o is float4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
    }

    /// <summary>The rotation part of a quaternion, as three columns (used to build float4x4.TRS).</summary>
    [Serializable]
    public struct float3x3
    {
        public float3 c0, c1, c2;
        public float3x3(float3 c0, float3 c1, float3 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public float3x3(quaternion q)
        {
            float x = q.value.x, y = q.value.y, z = q.value.z, w = q.value.w;
            c0 = new float3(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
            c1 = new float3(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
            c2 = new float3(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
        }
    }

    public static class math
    {
        public const float PI = 3.14159265358979323846f;
        public const float EPSILON = 1.1920929e-7f;

        public static float2 float2(float x, float y) => new float2(x, y);
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float4 float4(float x, float y, float z, float w) => new float4(x, y, z, w);
        public static int2 int2(int x, int y) => new int2(x, y);
        public static int3 int3(int x, int y, int z) => new int3(x, y, z);
        public static quaternion quaternion(float x, float y, float z, float w) => new quaternion(x, y, z, w);

        public static float abs(float x) => MathF.Abs(x);
        public static int abs(int x) => Math.Abs(x);
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static int min(int a, int b) => Math.Min(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float3 lerp(float3 a, float3 b, float t) => a + t * (b - a);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float floor(float x) => MathF.Floor(x);
        public static float radians(float x) => x * (PI / 180f);
        public static float degrees(float x) => x * (180f / PI);

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float length(float2 v) => sqrt(dot(v, v));
        public static float length(float3 v) => sqrt(dot(v, v));
        public static float lengthsq(float3 v) => dot(v, v);
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float2 normalize(float2 v) => v / length(v);
        public static float3 normalize(float3 v) => v / length(v);
        public static float3 normalizesafe(float3 v, float3 defaultValue = default)
        {
            float len = dot(v, v);
            return len > 1e-35f ? v / sqrt(len) : defaultValue;
        }

        public static quaternion normalize(quaternion q) => new quaternion(q.value / sqrt(dot(q.value, q.value)));
        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static float3 mul(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }

        public static float3 rotate(quaternion q, float3 v) => mul(q, v);
        public static quaternion inverse(quaternion q)
        {
            float4 v = q.value;
            return new quaternion(new float4(-v.x, -v.y, -v.z, v.w) / dot(v, v));
        }

        public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;
        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));
        public static float3 transform(float4x4 m, float3 p) => mul(m, new float4(p, 1f)).xyz;
    }
}
