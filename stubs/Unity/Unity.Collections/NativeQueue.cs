// Stand-in for Unity.Collections (Unity engine): just what this project calls.
// Copies of the struct share one managed queue, as Unity's copies share native storage.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Wraps a managed Queue; the allocator is ignored, and the parallel writer locks that queue
    /// for each add.
    /// </summary>
    public struct NativeQueue<T> : IDisposable where T : struct
    {
        private Queue<T> queue;

        public NativeQueue(Allocator allocator)
        {
            queue = new Queue<T>();
        }

        public int Count => queue.Count;

        public void Enqueue(T value) => queue.Enqueue(value);

        public T Dequeue()
        {
            if (!queue.TryDequeue(out var item))
            {
                throw new InvalidOperationException("Trying to dequeue from an empty queue");
            }
            return item;
        }

        public void Dispose()
        {
            if (queue == null)
            {
                throw new ObjectDisposedException("The NativeQueue is already disposed or was not allocated.");
            }
            queue = null;
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter { queue = queue };

        public struct ParallelWriter
        {
            internal Queue<T> queue;

            public void Enqueue(T value)
            {
                lock (queue)
                {
                    queue.Enqueue(value);
                }
            }
        }
    }
}
