// Stand-in for UnityEngine.Coroutine (Unity engine): the stand-in's coroutine scheduler state.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            FixedUpdate,
            EndOfFrame,
            Operation,
            Child
        }

        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private readonly List<Coroutine> _waiters = new List<Coroutine>();
        private int _frame;
        private double _until;
        private AsyncOperation _operation;
        internal Wait wait;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        // Yields from the update pass: null, WaitForSeconds, AsyncOperation, and custom instructions (nested enumerators).
        internal bool ReadyAfterUpdate => Time.frameCount > _frame && wait switch
        {
            Wait.NextFrame => true,
            Wait.Seconds => Time.timeAsDouble >= _until,
            Wait.Operation => _operation.isDone,
            _ => false
        };

        // Runs until the next yield; a nested enumerator starts at once, and resumes its parent in the same step when it ends.
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }

                if (done)
                {
                    return;
                }

                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0)
                    {
                        Finish();
                        return;
                    }

                    continue;
                }

                _frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case Coroutine child when !child.done:
                        wait = Wait.Child;
                        child._waiters.Add(this);
                        return;
                    case Coroutine:
                        continue;
                    case WaitForSeconds seconds:
                        wait = Wait.Seconds;
                        _until = Time.timeAsDouble + seconds.seconds;
                        return;
                    case WaitForFixedUpdate:
                        wait = Wait.FixedUpdate;
                        return;
                    case WaitForEndOfFrame:
                        wait = Wait.EndOfFrame;
                        return;
                    case AsyncOperation operation:
                        wait = Wait.Operation;
                        _operation = operation;
                        return;
                    default:
                        wait = Wait.NextFrame;
                        return;
                }
            }
        }

        private void Finish()
        {
            Stop();
            foreach (var waiter in _waiters)
            {
                waiter.Step();
            }
        }

        internal void Stop()
        {
            done = true;
            PlayerLoopHost.coroutines.Remove(this);
        }
    }
}
