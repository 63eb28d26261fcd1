// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class EventBase : IDisposable
    {
        private int refCount;

        public VisualElement target { get; set; }
        internal bool isPropagationStopped { get; private set; }
        internal virtual bool skipDisabled => false;

        public void StopPropagation() => isPropagationStopped = true;

        internal void Acquire() => refCount++;

        // Back to the pool once the sender and the dispatcher are both done with it.
        public void Dispose()
        {
            if (refCount <= 0 || --refCount > 0)
                return;
            Init();
            ReleaseToPool();
        }

        protected virtual void Init()
        {
            target = null;
            isPropagationStopped = false;
        }

        internal abstract void ReleaseToPool();
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        private static readonly Stack<T> pool = new Stack<T>();

        public static T GetPooled()
        {
            var e = pool.Count > 0 ? pool.Pop() : new T();
            e.Acquire();
            return e;
        }

        internal override void ReleaseToPool() => pool.Push((T)this);
    }
}
