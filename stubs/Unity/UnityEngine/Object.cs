// Stand-in for UnityEngine.Object (Unity engine): just what this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal int id;
        internal bool destroyed;
        internal bool destroyPending;
        internal string _name = "";

        public Object()
        {
            Register();
        }

        internal virtual void Register()
        {
            id = ++s_nextId;
            PlayerLoopHost.objects.Add(id, this);
        }

        public string name
        {
            get => this is Component c && c._gameObject != null ? c._gameObject._name : _name;
            set
            {
                if (this is Component c && c._gameObject != null)
                {
                    c._gameObject._name = value;
                }
                else
                {
                    _name = value;
                }
            }
        }

        public int GetInstanceID() => id;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Destroy waits for the end of the frame, as Unity; until then the object still compares non-null.
        public static void Destroy(Object obj)
        {
            if (!obj || obj.destroyPending)
            {
                return;
            }

            if (obj is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead.");
                return;
            }

            obj.destroyPending = true;
            PlayerLoopHost.pendingDestroy.Add(obj);
        }

        // A member-wise copy with its own identity; engine types copy the state they must not share.
        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.destroyPending = false;
            return copy;
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            PlayerLoopHost.objects.Remove(id);
        }

        // The first match on an active object (or on any object with includeInactive), as Unity.
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (var obj in PlayerLoopHost.objects.Values)
            {
                GameObject go = obj as GameObject ?? (obj as Component)?._gameObject;
                if (obj is T match && !obj.destroyed && (go == null || includeInactive || go.activeInHierarchy))
                {
                    found.Add(match);
                }
            }

            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject source = original as GameObject ?? (original as Component)?._gameObject;
            if (source == null)
            {
                var copy = (T)original.Clone();
                copy._name = original._name + "(Clone)";
                (copy as ScriptableObject)?.Created();
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneHierarchy(source, map);
            root._name = source._name + "(Clone)";
            foreach (var clone in map.Values)
            {
                if (clone is Component component && component is not Transform)
                {
                    RemapFields(component, map);
                }
            }

            // The clone keeps the original's world pose, or its local pose under the new parent.
            if (parent == null || instantiateInWorldSpace)
            {
                root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }

            if (parent != null)
            {
                root.transform.SetParent(parent, instantiateInWorldSpace);
            }

            if (root.activeInHierarchy)
            {
                root.Activate();
            }

            return (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source._name, source);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetLocal(source.transform.localPosition, source.transform.localRotation, source.transform.localScale);
            foreach (var component in source.components)
            {
                if (component is Transform || component.destroyed)
                {
                    continue;
                }

                // MemberwiseClone copies every field of the component, including private fields
                // that are not serialized, and any nested plain class instance stays shared with
                // the original. Unity's Instantiate copies only serialized fields and copies
                // [Serializable] classes by value, so the clone gets its own instances there.
                var copy = (Component)component.Clone();
                copy._gameObject = go;
                go.components.Add(copy);
                map[component] = copy;
            }

            foreach (Transform child in source.transform)
            {
                CloneHierarchy(child.gameObject, map).transform.SetParentRaw(go.transform);
            }

            return go;
        }

        // References to objects inside the cloned hierarchy are redirected to their clones; arrays and
        // lists are copied, as Unity's serialisation would.
        private static void RemapFields(object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                // Private and non-serialized fields of user classes are redirected here too. A
                // reference held inside a nested plain object is not redirected, so it still
                // points into the original hierarchy. Unity redirects serialized references,
                // including those inside nested [Serializable] classes.
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    object remapped = Remap(value, map);
                    if (!ReferenceEquals(value, remapped))
                    {
                        field.SetValue(target, remapped);
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out var clone) ? clone : obj;
                case Array array when array.Rank == 1:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                    }

                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        listCopy.Add(Remap(item, map));
                    }

                    return listCopy;
                default:
                    return value;
            }
        }
    }
}
