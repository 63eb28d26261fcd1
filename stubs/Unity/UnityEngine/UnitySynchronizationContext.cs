// Stand-in for UnityEngine.UnitySynchronizationContext (Unity engine): await continuations posted
// from the player thread run there, once per frame, as in Unity.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback callback, object state)> posted = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback callback, object state)
        {
            lock (posted)
            {
                posted.Enqueue((callback, state));
            }
        }

        public override void Send(SendOrPostCallback callback, object state) => callback(state);

        internal static void InstallOnThisThread()
        {
            if (!(Current is UnitySynchronizationContext))
            {
                SetSynchronizationContext(new UnitySynchronizationContext());
            }
        }

        /// <summary>Runs what was posted before this call; later posts wait for the next frame.</summary>
        internal static void ExecuteTasks()
        {
            if (!(Current is UnitySynchronizationContext context))
            {
                return;
            }

            int count;
            lock (context.posted)
            {
                count = context.posted.Count;
            }

            for (int i = 0; i < count; i++)
            {
                (SendOrPostCallback callback, object state) item;
                lock (context.posted)
                {
                    item = context.posted.Dequeue();
                }

                item.callback(item.state);
            }
        }
    }
}
