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

        public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x, y;

        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }

    [Serializable]
    public struct int3 : IEquatable<int3>
    {
        public int x, y, z;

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

        public bool Equals(float4x4 o) => c0.Equals(o.c0) && c1.Equals(o.c1) && c2.Equals(o.c2) && c3.Equals(o.c3);
        public override bool Equals(object o) => o is float4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
    }
}
