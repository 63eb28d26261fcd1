// Stand-in for Unity.Collections.LowLevel.Unsafe (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace Unity.Collections.LowLevel.Unsafe
{
    public struct UnsafeQueue<T> : IDisposable where T : struct
    {
        private Queue<T> queue;

        /// <summary>
        /// The allocator is ignored, and the items live in a managed Queue instead of native
        /// memory.
        /// </summary>
        public UnsafeQueue(Allocator allocator)
        {
            queue = new Queue<T>();
        }

        public bool TryDequeue(out T item) => queue.TryDequeue(out item);

        public void Dispose()
        {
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
