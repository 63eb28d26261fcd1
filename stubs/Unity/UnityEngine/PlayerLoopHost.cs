// Stand-in for the Unity player loop (stand-in only): runs frames in Unity's order for the Player and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoopHost
    {
        internal static readonly Dictionary<int, Object> objects = new Dictionary<int, Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        // Awoken behaviours, by [DefaultExecutionOrder] and then by creation.
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        /// <summary>
        /// Behaviours that share an execution order always run here in creation order. Unity does
        /// not guarantee any order among them.
        /// </summary>
        private static readonly Comparer<MonoBehaviour> s_order = Comparer<MonoBehaviour>.Create((a, b) =>
            a.messages.order != b.messages.order ? a.messages.order.CompareTo(b.messages.order) : a.id.CompareTo(b.id));

        public static event Action Initialization;
        public static event Action AfterUpdate;
        public static event Action AfterLateUpdate;

        internal static void AddBehaviour(MonoBehaviour behaviour)
        {
            int index = s_behaviours.BinarySearch(behaviour, s_order);
            s_behaviours.Insert(index < 0 ? ~index : index, behaviour);
        }

        internal static void RemoveBehaviour(MonoBehaviour behaviour) => s_behaviours.Remove(behaviour);

        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTimeAsDouble += deltaTime;
            float scaled = Math.Min(deltaTime * Time.timeScale, Time.maximumDeltaTime);
            Time.deltaTime = scaled;
            Time.timeAsDouble += scaled;
            Time.frameCount++;
            UnitySynchronizationContext.InstallOnThisThread();

            Initialization?.Invoke();
            RunStarts();

            float fixedDelta = Time.fixedDeltaTime;
            while (fixedDelta > 0f && Time.fixedTimeAsDouble + fixedDelta <= Time.timeAsDouble + 1e-6)
            {
                Time.fixedTimeAsDouble += fixedDelta;
                Time.inFixedTimeStep = true;
                Time.deltaTime = fixedDelta;
                RunStarts();
                Send(Message.FixedUpdate);
                Physics.Simulate(fixedDelta);
                Resume(c => c.wait == Coroutine.Wait.FixedUpdate);
                Time.inFixedTimeStep = false;
                Time.deltaTime = scaled;
            }

            RunStarts();
            Send(Message.Update);
            UnitySynchronizationContext.ExecuteTasks();
            Resume(c => c.ReadyAfterUpdate);
            AfterUpdate?.Invoke();
            RunStarts();
            Send(Message.LateUpdate);
            AfterLateUpdate?.Invoke();
            Resume(c => c.wait == Coroutine.Wait.EndOfFrame);

            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var obj in batch)
                {
                    obj.DestroyNow();
                }
            }
        }

        // Start runs once, before the first FixedUpdate, Update or LateUpdate of an enabled behaviour: after
        // Initialization, and again before each fixed round, Update and LateUpdate for behaviours created since.
        // Behaviours created inside Start get theirs in the same pass.
        private static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var behaviour in s_behaviours.ToArray())
                {
                    if (!behaviour.started && !behaviour.destroyed && behaviour.isActiveAndEnabled)
                    {
                        any = true;
                        behaviour.started = true;
                        behaviour.messages.Send(behaviour, Message.Start);
                    }
                }
            }
        }

        private static void Send(Message message)
        {
            foreach (var behaviour in s_behaviours.ToArray())
            {
                if (behaviour.started && !behaviour.destroyed && behaviour.isActiveAndEnabled && behaviour.messages.Has(message))
                {
                    behaviour.messages.Send(behaviour, message);
                }
            }
        }

        private static void Resume(Predicate<Coroutine> ready)
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                if (!coroutine.done && ready(coroutine))
                {
                    coroutine.Step();
                }
            }
        }

        /// <summary>The host's start: calls the [RuntimeInitializeOnLoadMethod] methods, a load type at a time in Unity's order.</summary>
        public static void RunLoadMethods()
        {
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == "UnityEngine"))
                .SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(method => (method, attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(entry => entry.attribute != null)
                .ToList();

            foreach (var loadType in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
            {
                foreach (var entry in methods.Where(entry => entry.attribute.loadType == loadType))
                {
                    entry.method.Invoke(null, null);
                }
            }
        }

        public static void Reset()
        {
            foreach (var obj in new List<Object>(objects.Values))
            {
                if (obj is GameObject go && go.transform.parent == null || obj is ScriptableObject)
                {
                    obj.DestroyNow();
                }
            }

            foreach (var obj in new List<Object>(objects.Values))
            {
                obj.MarkDestroyed();
            }

            foreach (var coroutine in coroutines.ToArray())
            {
                coroutine.Stop();
            }

            s_behaviours.Clear();
            pendingDestroy.Clear();
            Time.Reset();

            if (System.Threading.SynchronizationContext.Current is UnitySynchronizationContext)
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            }
        }
    }
}
