// Stand-in for Unity.Collections (Unity engine): just what this project calls.
// Backed by managed memory; copies of the struct alias the same storage, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Allocator and options are ignored and memory always starts zeroed; Dispose clears only this
    /// copy, so other copies and aliases keep reading the old array, where Unity's safety checks
    /// would throw.
    /// </summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;
        internal int m_Offset;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            m_Array = new T[length];
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            Array.Copy(array, m_Array, array.Length);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator)
        {
            Array.Copy(array.m_Array, array.m_Offset, m_Array, 0, array.m_Length);
        }

        // Aliases existing storage (DynamicBuffer.AsNativeArray, chunk component arrays, NativeList.AsArray).
        internal NativeArray(T[] array, int offset, int length, Allocator allocator)
        {
            m_Array = array;
            m_Offset = offset;
            m_Length = length;
        }

        public bool IsCreated => m_Array != null;

        public int Length => m_Length;

        public T this[int index]
        {
            get => m_Array[Check(index)];
            set => m_Array[Check(index)] = value;
        }

        private int Check(int index)
        {
            if ((uint)index >= (uint)m_Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            }
            return m_Offset + index;
        }

        public void Dispose()
        {
            // An aliasing array made with Allocator.None is disposed like any other here, while
            // Unity refuses to dispose an array that has no real allocator.
            if (m_Array == null)
            {
                throw new ObjectDisposedException("The NativeArray is already disposed or was not allocated.");
            }
            m_Array = null;
            m_Length = 0;
        }

        public ReadOnly AsReadOnly() => new ReadOnly(this);

        public T[] ToArray()
        {
            var copy = new T[m_Length];
            for (int i = 0; i < m_Length; i++) copy[i] = this[i];
            return copy;
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct Enumerator : IEnumerator<T>
        {
            private readonly NativeArray<T> array;
            private int index;

            public Enumerator(NativeArray<T> array)
            {
                this.array = array;
                index = -1;
            }

            public T Current => array[index];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++index < array.m_Length;

            public void Reset() => index = -1;

            public void Dispose()
            {
            }
        }

        public struct ReadOnly
        {
            private readonly NativeArray<T> array;

            internal ReadOnly(NativeArray<T> array)
            {
                this.array = array;
            }

            public int Length => array.m_Length;

            public T this[int index] => array[index];

            public Enumerator GetEnumerator() => new Enumerator(array);
        }
    }
}
