// Stand-in for Unity.Collections, written from the game's calls: NativeArray<T> with its Allocator (SimRandom's
// tables; Texture2D.GetPixelData hands one out over the texture's own pixels). Real: a NativeArray is a view of one
// managed array that every copy of the struct shares, as copies of a NativeArray share their memory in Unity.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        private T[] m_Buffer;
        private Allocator m_Allocator;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Buffer = new T[length];
            m_Allocator = allocator;
        }

        /// <summary>A view over memory that belongs to something else (a texture's pixels): writes go there, and it is
        /// not to be disposed, as with Unity's arrays over engine memory.</summary>
        internal NativeArray(T[] existing)
        {
            m_Buffer = existing;
            m_Allocator = Allocator.None;
        }

        public bool IsCreated => m_Buffer != null;
        public int Length => m_Buffer.Length;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        private T[] Buffer => m_Buffer ?? throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");

        public void Dispose()
        {
            if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray is already disposed.");
            if (m_Allocator == Allocator.None) throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            m_Buffer = null;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Buffer).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer);
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => m_Buffer == null ? 0 : m_Buffer.GetHashCode();
    }
}
