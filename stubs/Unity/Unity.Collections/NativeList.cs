// Stand-in for Unity.Collections (Unity engine): just what this project calls.
// Backed by a managed buffer shared by every copy of the struct, as Unity's list is.
using System;
using Unity.Jobs;

namespace Unity.Collections
{
    /// <summary>
    /// The allocator is ignored; Dispose drops only this copy's reference, so other copies keep the
    /// data, where Unity's safety checks would make them throw.
    /// </summary>
    public struct NativeList<T> : IDisposable where T : struct
    {
        private sealed class Data
        {
            public T[] Items;
            public int Length;
        }

        private Data data;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            data = new Data { Items = new T[Math.Max(initialCapacity, 1)] };
        }

        // Takes the given items as the list's content (query results and the like).
        internal NativeList(T[] items, Allocator allocator)
        {
            data = new Data { Items = items, Length = items.Length };
        }

        public bool IsCreated => data != null;

        public int Length => data.Length;

        public T this[int index]
        {
            get => data.Items[Check(index)];
            set => data.Items[Check(index)] = value;
        }

        private int Check(int index)
        {
            if ((uint)index >= (uint)data.Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{data.Length}' Length.");
            }
            return index;
        }

        private void EnsureCapacity(int capacity)
        {
            if (capacity > data.Items.Length)
            {
                Array.Resize(ref data.Items, Math.Max(capacity, data.Items.Length * 2));
            }
        }

        public void Add(in T value)
        {
            EnsureCapacity(data.Length + 1);
            data.Items[data.Length++] = value;
        }

        public void AddRange(NativeArray<T> array)
        {
            EnsureCapacity(data.Length + array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                data.Items[data.Length++] = array[i];
            }
        }

        public void RemoveAt(int index)
        {
            Check(index);
            Array.Copy(data.Items, index + 1, data.Items, index, data.Length - index - 1);
            data.Items[--data.Length] = default;
        }

        public int IndexOf(T value) => Array.IndexOf(data.Items, value, 0, data.Length);

        public bool Contains(T value) => IndexOf(value) >= 0;

        public void Clear()
        {
            Array.Clear(data.Items, 0, data.Length);
            data.Length = 0;
        }

        // Aliases the list's current storage, so it becomes invalid if the list grows.
        public NativeArray<T> AsArray() => new NativeArray<T>(data.Items, 0, data.Length, Allocator.None);

        public NativeArray<T> ToArray(Allocator allocator) => new NativeArray<T>(AsArray(), allocator);

        public void Dispose()
        {
            if (data == null)
            {
                throw new ObjectDisposedException("The NativeList is already disposed or was not allocated.");
            }
            data = null;
        }

        /// <summary>
        /// Completes inputDeps at once, disposes now and returns a default handle, whereas Unity
        /// schedules the disposal as a job and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps)
        {
            inputDeps.Complete();
            Dispose();
            return default;
        }

        public NativeArray<T>.Enumerator GetEnumerator() => AsArray().GetEnumerator();
    }
}
