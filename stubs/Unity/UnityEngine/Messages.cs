// Stand-in helper for Unity's script messages (Unity engine): finds a script's lifecycle methods by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal enum Message
    {
        Awake,
        OnEnable,
        Start,
        FixedUpdate,
        Update,
        LateUpdate,
        OnDisable,
        OnDestroy
    }

    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
        private readonly MethodInfo[] _methods = new MethodInfo[Enum.GetValues(typeof(Message)).Length];

        public int order;

        public static Messages For(Type type)
        {
            if (!s_cache.TryGetValue(type, out var messages))
            {
                messages = new Messages();
                // Private methods count too, also those declared by a base class.
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (Message message in Enum.GetValues(typeof(Message)))
                    {
                        messages._methods[(int)message] ??= t.GetMethod(message.ToString(),
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                }

                messages.order = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
                s_cache[type] = messages;
            }

            return messages;
        }

        public bool Has(Message message) => _methods[(int)message] != null;

        // An exception is logged and the loop goes on, as Unity.
        public void Send(Object target, Message message)
        {
            var method = _methods[(int)message];
            if (method == null)
            {
                return;
            }

            try
            {
                if (method.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour behaviour)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
