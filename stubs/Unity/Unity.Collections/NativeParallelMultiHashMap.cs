// Stand-in for Unity.Collections (Unity engine): just what this project calls.
// Keeps every value of a key; iteration returns the most recently added value first, as Unity's does.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Values sit in managed per-key lists and the allocator is ignored; Capacity is only a
    /// recorded number, so no storage is reserved and adds are never limited by it.
    /// </summary>
    public struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable where TKey : struct where TValue : struct
    {
        internal sealed class Store
        {
            public readonly Dictionary<TKey, List<TValue>> Map = new Dictionary<TKey, List<TValue>>();
            public int Count;
            public int Capacity;

            public void Add(TKey key, TValue item)
            {
                if (!Map.TryGetValue(key, out var list))
                {
                    Map.Add(key, list = new List<TValue>());
                }
                list.Add(item);
                Count++;
            }
        }

        private Store store;

        public NativeParallelMultiHashMap(int capacity, Allocator allocator)
        {
            store = new Store { Capacity = capacity };
        }

        public bool IsCreated => store != null;

        public bool IsEmpty => store.Count == 0;

        public int Capacity
        {
            get => Math.Max(store.Capacity, store.Count);
            set => store.Capacity = Math.Max(value, store.Count);
        }

        public void Add(TKey key, TValue item) => store.Add(key, item);

        public void Remove(TKey key, TValue value)
        {
            if (store.Map.TryGetValue(key, out var list))
            {
                store.Count -= list.RemoveAll(v => EqualityComparer<TValue>.Default.Equals(v, value));
            }
        }

        // Removes the entry the iterator stands on; iteration may go on with TryGetNextValue.
        public void Remove(NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (store.Map.TryGetValue(it.key, out var list) && it.index >= 0 && it.index < list.Count)
            {
                list.RemoveAt(it.index);
                store.Count--;
            }
        }

        public int CountValuesForKey(TKey key) => store.Map.TryGetValue(key, out var list) ? list.Count : 0;

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it = new NativeParallelMultiHashMapIterator<TKey> { key = key, index = int.MaxValue };
            return TryGetNextValue(out item, ref it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (store.Map.TryGetValue(it.key, out var list))
            {
                it.index = Math.Min(it.index, list.Count) - 1;
                if (it.index >= 0)
                {
                    item = list[it.index];
                    return true;
                }
            }
            it.index = -1;
            item = default;
            return false;
        }

        public void Clear()
        {
            store.Map.Clear();
            store.Count = 0;
        }

        /// <summary>
        /// Drops only this copy's store reference; other copies and parallel writers keep using the
        /// store, where Unity's safety checks would make them throw.
        /// </summary>
        public void Dispose()
        {
            if (store == null)
            {
                throw new ObjectDisposedException("The NativeParallelMultiHashMap is already disposed or was not allocated.");
            }
            store = null;
        }

        public IEnumerator<KVPair<TKey, TValue>> GetEnumerator()
        {
            foreach (var pair in store.Map)
            {
                for (int i = pair.Value.Count - 1; i >= 0; i--)
                {
                    yield return new KVPair<TKey, TValue> { key = pair.Key, value = pair.Value[i] };
                }
            }
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter { store = store };

        public struct ParallelWriter
        {
            internal Store store;

            public void Add(TKey key, TValue item)
            {
                lock (store)
                {
                    store.Add(key, item);
                }
            }
        }
    }

    public struct NativeParallelMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey key;
        internal int index;
    }
}
