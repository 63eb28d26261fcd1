// Stand-in for Unity.Collections (Unity engine): shared storage of the hash map stand-ins.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Entries are kept in a managed Dictionary, whereas Unity's unsafe hash maps keep theirs in
    /// native memory.
    /// </summary>
    internal sealed class HashMapStore<TKey, TValue> : Dictionary<TKey, TValue> where TKey : struct
    {
        public HashMapStore(int capacity) : base(Math.Max(capacity, 0))
        {
        }

        public TValue Get(TKey key)
        {
            if (!TryGetValue(key, out var value))
            {
                throw new ArgumentException($"Key: {key} is not present.");
            }
            return value;
        }

        public void AddUnique(TKey key, TValue value)
        {
            if (!TryAdd(key, value))
            {
                throw new ArgumentException($"An item with the same key has already been added: {key}");
            }
        }

        public IEnumerator<KVPair<TKey, TValue>> Pairs()
        {
            foreach (var pair in this)
            {
                yield return new KVPair<TKey, TValue> { key = pair.Key, value = pair.Value };
            }
        }
    }
}
