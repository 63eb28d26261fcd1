// Stand-in for UnityEngine.ResourceManagement.AsyncOperations (Addressables package): just what this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // A load whose result is ready at once but reported as done on the next frame's update, as the resource
    // manager does; WaitForCompletion finishes it now.
    public struct AsyncOperationHandle<TObject>
    {
        private static readonly List<Operation> pending = new List<Operation>();
        private readonly Operation op;

        static AsyncOperationHandle()
        {
            PlayerLoopHost.AfterUpdate += () =>
            {
                foreach (var o in pending.ToArray())
                    o.Complete();
            };
        }

        internal AsyncOperationHandle(TObject result)
        {
            op = new Operation { result = result };
            pending.Add(op);
        }

        /// <summary>
        /// The result is set when the handle is made, so it can be read before the load is reported
        /// done; the package gives the result only once the operation has completed.
        /// </summary>
        public TObject Result => op.result;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                op.completed.Add(value);
                if (op.done && !pending.Contains(op))
                    pending.Add(op);
            }
            remove => op.completed.Remove(value);
        }

        public TObject WaitForCompletion()
        {
            op.Complete();
            return op.result;
        }

        private sealed class Operation
        {
            internal readonly List<Action<AsyncOperationHandle<TObject>>> completed = new List<Action<AsyncOperationHandle<TObject>>>();
            internal TObject result;
            internal bool done;

            internal void Complete()
            {
                done = true;
                pending.Remove(this);
                var callbacks = completed.ToArray();
                completed.Clear();
                foreach (var callback in callbacks)
                    callback(new AsyncOperationHandle<TObject>(this));
            }
        }

        private AsyncOperationHandle(Operation op)
        {
            this.op = op;
        }
    }
}
