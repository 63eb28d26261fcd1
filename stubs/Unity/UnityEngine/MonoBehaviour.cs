// Stand-in for UnityEngine.MonoBehaviour (Unity engine): just what this project calls.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool live;
        internal bool started;
        private Messages _messages;

        internal Messages messages => _messages ??= Messages.For(GetType());

        internal override Object Clone()
        {
            var copy = (MonoBehaviour)base.Clone();
            copy.awoken = copy.live = copy.started = false;
            return copy;
        }

        // Awake once the object is active in the hierarchy, then OnEnable when the behaviour is enabled.
        internal void Activate()
        {
            if (destroyed || !_gameObject.activeInHierarchy)
            {
                return;
            }

            if (!awoken)
            {
                awoken = true;
                PlayerLoopHost.AddBehaviour(this);
                messages.Send(this, Message.Awake);
            }

            if (enabled && !live && !destroyed && _gameObject.activeInHierarchy)
            {
                live = true;
                messages.Send(this, Message.OnEnable);
            }
        }

        internal void Disable()
        {
            if (live)
            {
                live = false;
                messages.Send(this, Message.OnDisable);
            }
        }

        // The object left the active hierarchy: OnDisable, and its coroutines end, as Unity.
        internal void Deactivate()
        {
            Disable();
            StopAllCoroutines();
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }

            Deactivate();
            if (awoken)
            {
                messages.Send(this, Message.OnDestroy);
            }

            PlayerLoopHost.RemoveBehaviour(this);
            base.DestroyNow();
        }

        // The first step runs at once; StartCoroutine on an inactive object fails, as Unity.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }

            var coroutine = new Coroutine(this, routine);
            PlayerLoopHost.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var coroutine in PlayerLoopHost.coroutines.ToArray())
            {
                if (coroutine.owner == this)
                {
                    coroutine.Stop();
                }
            }
        }
    }
}
