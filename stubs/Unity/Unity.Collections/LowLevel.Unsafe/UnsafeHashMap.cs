// Stand-in for Unity.Collections.LowLevel.Unsafe (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace Unity.Collections.LowLevel.Unsafe
{
    public struct UnsafeHashMap<TKey, TValue> : IDisposable where TKey : struct
    {
        private HashMapStore<TKey, TValue> store;

        public UnsafeHashMap(int initialCapacity, Allocator allocator)
        {
            store = new HashMapStore<TKey, TValue>(initialCapacity);
        }

        public bool IsCreated => store != null;

        public TValue this[TKey key] => store.Get(key);

        public void Add(TKey key, TValue item) => store.AddUnique(key, item);

        public bool TryGetValue(TKey key, out TValue item) => store.TryGetValue(key, out item);

        public bool ContainsKey(TKey key) => store.TryGetValue(key, out _);

        public bool Remove(TKey key) => store.Remove(key);

        /// <summary>
        /// Only this copy forgets the store, so other copies still reach the entries, while Unity's
        /// Dispose frees memory shared by all copies.
        /// </summary>
        public void Dispose()
        {
            store = null;
        }

        public IEnumerator<KVPair<TKey, TValue>> GetEnumerator() => store.Pairs();
    }
}
