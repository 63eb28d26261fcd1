// Stand-in for Unity.Entities (Unity engine): blob assets, built and kept in unmanaged memory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>An array inside a blob, found by its offset from this field's own address.</summary>
    public unsafe struct BlobArray<T> where T : struct
    {
        internal long m_Offset;
        internal int m_Length;

        public int Length => m_Length;

        private byte* Data => (byte*)Unsafe.AsPointer(ref m_Offset) + m_Offset;

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                }

                return ref Unsafe.AsRef<T>(Data + (long)index * Unsafe.SizeOf<T>());
            }
        }

        public T[] ToArray()
        {
            var array = new T[m_Length];
            for (int i = 0; i < m_Length; i++) array[i] = this[i];
            return array;
        }
    }

    public readonly unsafe struct BlobBuilderArray<T> where T : struct
    {
        private readonly byte* data;

        internal BlobBuilderArray(byte* data, int length)
        {
            this.data = data;
            Length = length;
        }

        public int Length { get; }

        public ref T this[int index] => ref Unsafe.AsRef<T>(data + (long)index * Unsafe.SizeOf<T>());
    }

    internal sealed unsafe class BlobMemory
    {
        public readonly List<IntPtr> Blocks = new List<IntPtr>();
        public byte* Root;

        public byte* Allocate(int size)
        {
            var block = (byte*)NativeMemory.AllocZeroed((nuint)Math.Max(size, 1));
            Blocks.Add((IntPtr)block);
            return block;
        }

        public void Free()
        {
            foreach (var block in Blocks) NativeMemory.Free((void*)block);
            Blocks.Clear();
            Root = null;
        }
    }

    public unsafe struct BlobBuilder : IDisposable
    {
        private BlobMemory memory;

        public BlobBuilder(Allocator allocator, int chunkSize = 65536)
        {
            memory = new BlobMemory();
        }

        public ref T ConstructRoot<T>() where T : struct
        {
            memory.Root = memory.Allocate(Unsafe.SizeOf<T>());
            return ref Unsafe.AsRef<T>(memory.Root);
        }

        public BlobBuilderArray<T> Allocate<T>(ref BlobArray<T> array, int length) where T : struct
        {
            var data = memory.Allocate(Unsafe.SizeOf<T>() * length);
            array.m_Offset = data - (byte*)Unsafe.AsPointer(ref array.m_Offset);
            array.m_Length = length;
            return new BlobBuilderArray<T>(data, length);
        }

        /// <summary>Hands the built memory to the new reference; the builder starts empty again.</summary>
        public BlobAssetReference<T> CreateBlobAssetReference<T>(Allocator allocator) where T : struct
        {
            var reference = new BlobAssetReference<T>(memory);
            memory = new BlobMemory();
            return reference;
        }

        public void Dispose() => memory?.Free();
    }

    public unsafe struct BlobAssetReference<T> : IEquatable<BlobAssetReference<T>> where T : struct
    {
        private BlobMemory memory;

        internal BlobAssetReference(BlobMemory memory)
        {
            this.memory = memory;
        }

        public static BlobAssetReference<T> Null => default;

        public bool IsCreated => memory != null && memory.Root != null;

        public ref T Value
        {
            get
            {
                if (!IsCreated) throw new InvalidOperationException("The BlobAssetReference is null.");
                return ref Unsafe.AsRef<T>(memory.Root);
            }
        }

        public void Dispose() => memory?.Free();

        public bool Equals(BlobAssetReference<T> other) => memory == other.memory;
        public override bool Equals(object obj) => obj is BlobAssetReference<T> other && Equals(other);
        public override int GetHashCode() => memory?.GetHashCode() ?? 0;
    }
}
