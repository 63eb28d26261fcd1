/*
 * Stores items with float priorities in a NativeList laid out as an implicit binary heap, where no
 * parent has a greater priority than its children. Enqueue sifts the new last item up. Dequeue
 * moves the last item to the root and sifts it down. UpdateFScore finds an item by linear search
 * and sifts it again.
 */
using System;
using Unity.Collections;

namespace Rentanix.Extensions
{
    /// <summary>
    /// A min-priority queue (binary heap): Dequeue gives the item of the lowest priority. Copies share the same queue.
    /// </summary>
    public struct NativePriorityQueue<T> : IDisposable where T : unmanaged, IEquatable<T>
    {
        private struct Item
        {
            public T Value;
            public float Priority;
        }

        /// <summary>
        /// The queue owns this list. Dispose it once only, because copies of the struct refer to
        /// the same list.
        /// </summary>
        private NativeList<Item> heap;

        public NativePriorityQueue(int initialCapacity, Allocator allocator)
        {
            heap = new NativeList<Item>(initialCapacity, allocator);
        }

        public bool IsEmpty => heap.Length == 0;

        /// <summary>
        /// There is no duplicate check, so enqueueing an equal value twice stores two items.
        /// </summary>
        public void Enqueue(T value, float priority)
        {
            heap.Add(new Item { Value = value, Priority = priority });
            SiftUp(heap.Length - 1);
        }

        /// <summary>
        /// The queue must not be empty, so check IsEmpty first.
        /// </summary>
        public T Dequeue()
        {
            var first = heap[0].Value;
            var last = heap.Length - 1;
            heap[0] = heap[last];
            heap.RemoveAt(last);

            if (heap.Length > 0)
            {
                SiftDown(0);
            }

            return first;
        }

        public bool Contains(T value) => IndexOf(value) >= 0;

        /// <summary>
        /// Nothing happens if the value is absent, and with duplicates only the first one in heap
        /// order changes. Sifting both ways covers a raised or a lowered priority, and at most one
        /// of the two moves the item.
        /// </summary>
        public void UpdateFScore(T value, float priority)
        {
            var index = IndexOf(value);

            if (index < 0)
            {
                return;
            }

            heap[index] = new Item { Value = value, Priority = priority };
            SiftUp(index);
            SiftDown(index);
        }

        public void Clear() => heap.Clear();

        public void Dispose() => heap.Dispose();

        private int IndexOf(T value)
        {
            for (int i = 0; i < heap.Length; i++)
            {
                if (heap[i].Value.Equals(value))
                {
                    return i;
                }
            }

            return -1;
        }

        private void SiftUp(int index)
        {
            while (index > 0)
            {
                // The parent of index i is (i - 1) / 2, so 5 and 6 both give 2. Equal priorities
                // stop the climb.
                var parent = (index - 1) / 2;

                if (heap[parent].Priority <= heap[index].Priority)
                {
                    break;
                }

                Swap(index, parent);
                index = parent;
            }
        }

        private void SiftDown(int index)
        {
            while (true)
            {
                var smallest = index;
                // The children of i are 2i + 1 and 2i + 2, so 1 gives 3 and 4. The smaller child
                // is swapped up until no child is smaller.
                var left = index * 2 + 1;
                var right = left + 1;

                if (left < heap.Length && heap[left].Priority < heap[smallest].Priority)
                {
                    smallest = left;
                }

                if (right < heap.Length && heap[right].Priority < heap[smallest].Priority)
                {
                    smallest = right;
                }

                if (smallest == index)
                {
                    return;
                }

                Swap(index, smallest);
                index = smallest;
            }
        }

        private void Swap(int a, int b)
        {
            var item = heap[a];
            heap[a] = heap[b];
            heap[b] = item;
        }
    }
}
