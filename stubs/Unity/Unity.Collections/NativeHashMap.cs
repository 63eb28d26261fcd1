// Stand-in for Unity.Collections (Unity engine): just what this project calls.
// Copies of the struct share one managed dictionary, as Unity's copies share native storage.
using System;

namespace Unity.Collections
{
    public struct NativeHashMap<TKey, TValue> : IDisposable where TKey : struct
    {
        private HashMapStore<TKey, TValue> store;

        public NativeHashMap(int initialCapacity, Allocator allocator)
        {
            store = new HashMapStore<TKey, TValue>(initialCapacity);
        }

        public bool IsCreated => store != null;

        public TValue this[TKey key]
        {
            get => store.Get(key);
            set => store[key] = value;
        }

        public void Add(TKey key, TValue item) => store.AddUnique(key, item);

        public bool TryGetValue(TKey key, out TValue item) => store.TryGetValue(key, out item);

        public bool ContainsKey(TKey key) => store.ContainsKey(key);

        public void Clear() => store.Clear();

        public void Dispose()
        {
            if (store == null)
            {
                throw new ObjectDisposedException("The NativeHashMap is already disposed or was not allocated.");
            }
            store = null;
        }
    }
}
