// Stand-in for Unity.Collections (Unity engine): just what this project calls.
using System;

namespace Unity.Collections
{
    /// <summary>
    /// Entries go to a HashMapStore; the allocator is ignored, and Dispose drops only this copy's
    /// reference.
    /// </summary>
    public struct NativeParallelHashMap<TKey, TValue> : IDisposable where TKey : struct
    {
        private HashMapStore<TKey, TValue> store;

        public NativeParallelHashMap(int capacity, Allocator allocator)
        {
            store = new HashMapStore<TKey, TValue>(capacity);
        }

        public bool IsCreated => store != null;

        public TValue this[TKey key]
        {
            get => store.Get(key);
            set => store[key] = value;
        }

        public bool TryGetValue(TKey key, out TValue item) => store.TryGetValue(key, out item);

        public bool ContainsKey(TKey key) => store.ContainsKey(key);

        public void Clear() => store.Clear();

        public void Dispose()
        {
            if (store == null)
            {
                throw new ObjectDisposedException("The NativeParallelHashMap is already disposed or was not allocated.");
            }
            store = null;
        }
    }
}
