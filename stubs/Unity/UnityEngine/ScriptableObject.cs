// Stand-in for UnityEngine.ScriptableObject (Unity engine): just what this project calls.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.Created();
            return instance;
        }

        internal void Created()
        {
            var messages = Messages.For(GetType());
            messages.Send(this, Message.Awake);
            messages.Send(this, Message.OnEnable);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }

            var messages = Messages.For(GetType());
            messages.Send(this, Message.OnDisable);
            messages.Send(this, Message.OnDestroy);
            MarkDestroyed();
        }
    }
}
