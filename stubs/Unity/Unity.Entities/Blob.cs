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
        /// <summary>The blobs alive now, by their root, with the blocks each one owns.</summary>
        internal static readonly Dictionary<IntPtr, BlobMemory> Live = new Dictionary<IntPtr, BlobMemory>();

        public readonly List<IntPtr> Blocks = new List<IntPtr>();
        public byte* Root;
        public bool HandedOver;

        public byte* Allocate(int size)
        {
            var block = (byte*)NativeMemory.AllocZeroed((nuint)Math.Max(size, 1));
            Blocks.Add((IntPtr)block);
            return block;
        }

        public void Free()
        {
            lock (Live) Live.Remove((IntPtr)Root);
            foreach (var block in Blocks) NativeMemory.Free((void*)block);
            Blocks.Clear();
            Root = null;
        }
    }

    public unsafe struct BlobBuilder : IDisposable
    {
        private BlobMemory memory;

        /// <summary>
        /// Both arguments are ignored in this stub. Every later Allocate gets its own zeroed block
        /// instead of space packed into chunks of the given size.
        /// </summary>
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

        /// <summary>Hands the built memory over to the new reference, which frees it when disposed.</summary>
        public BlobAssetReference<T> CreateBlobAssetReference<T>(Allocator allocator) where T : struct
        {
            memory.HandedOver = true;
            return new BlobAssetReference<T>(memory);
        }

        public void Dispose()
        {
            if (memory != null && !memory.HandedOver) memory.Free();
        }
    }

    /// <summary>A blob's root pointer, unmanaged like Unity's, so components holding one stay unmanaged.</summary>
    public unsafe struct BlobAssetReference<T> : IEquatable<BlobAssetReference<T>> where T : struct
    {
        private byte* root;

        internal BlobAssetReference(BlobMemory memory)
        {
            root = memory.Root;
            lock (BlobMemory.Live) BlobMemory.Live[(IntPtr)root] = memory;
        }

        public static BlobAssetReference<T> Null => default;

        public bool IsCreated
        {
            get
            {
                lock (BlobMemory.Live) return root != null && BlobMemory.Live.ContainsKey((IntPtr)root);
            }
        }

        public ref T Value
        {
            get
            {
                if (!IsCreated) throw new InvalidOperationException("The BlobAssetReference is null.");
                return ref Unsafe.AsRef<T>(root);
            }
        }

        public void Dispose()
        {
            BlobMemory memory;
            lock (BlobMemory.Live) BlobMemory.Live.TryGetValue((IntPtr)root, out memory);
            memory?.Free();
        }

        public bool Equals(BlobAssetReference<T> other) => root == other.root;
        public override bool Equals(object obj) => obj is BlobAssetReference<T> other && Equals(other);
        public override int GetHashCode() => ((IntPtr)root).GetHashCode();
    }
}
