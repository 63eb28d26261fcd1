// Stand-in for Unity.Collections (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Wraps a managed HashSet; the allocator argument is ignored.
    /// </summary>
    public struct NativeHashSet<T> : IDisposable where T : struct
    {
        private HashSet<T> set;

        public NativeHashSet(int initialCapacity, Allocator allocator)
        {
            set = new HashSet<T>(Math.Max(initialCapacity, 0));
        }

        public bool IsCreated => set != null;

        public bool Add(T item) => set.Add(item);

        public bool Contains(T item) => set.Contains(item);

        public void Clear() => set.Clear();

        public void Dispose()
        {
            if (set == null)
            {
                throw new ObjectDisposedException("The NativeHashSet is already disposed or was not allocated.");
            }
            set = null;
        }
    }
}
