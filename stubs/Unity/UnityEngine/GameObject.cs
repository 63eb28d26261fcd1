// Stand-in for UnityEngine.GameObject (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            _name = name;
            transform = new Transform { _gameObject = this };
            components.Add(transform);
        }

        // A bare copy of another object's state, for Instantiate.
        internal GameObject(string name, GameObject source) : this(name)
        {
            _activeSelf = source._activeSelf;
            tag = source.tag;
            layer = source.layer;
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public GameObject gameObject => this;

        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// This stub does not check DisallowMultipleComponent, so a second copy is added; Unity
        /// refuses to add it and gives null.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component._gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.Activate();
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var component in components)
            {
                if (component is T match)
                {
                    list.Add(match);
                }
            }

            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            foreach (var component in components)
            {
                if (component is T match)
                {
                    list.Add(match);
                }
            }

            foreach (Transform child in transform)
            {
                child.gameObject.Collect(list, includeInactive);
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy)
            {
                if (value)
                {
                    Activate();
                }
                else
                {
                    Deactivate();
                }
            }
        }

        // Awake (once) and OnEnable for every behaviour now active in this hierarchy, parents first.
        internal void Activate()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (var component in components.ToArray())
            {
                (component as MonoBehaviour)?.Activate();
            }

            foreach (Transform child in transform)
            {
                child.gameObject.Activate();
            }
        }

        internal void Deactivate()
        {
            foreach (var component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviour.Deactivate();
                }
            }

            foreach (Transform child in transform)
            {
                child.gameObject.Deactivate();
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }

            foreach (Transform child in transform)
            {
                child.gameObject.DestroyNow();
            }

            foreach (var component in components.ToArray())
            {
                component.DestroyNow();
            }

            transform.SetParentRaw(null);
            MarkDestroyed();
        }

        // A path with '/' is looked up from a root object, as Unity.
        public static GameObject Find(string name)
        {
            string[] path = name.TrimStart('/').Split('/');
            foreach (var obj in PlayerLoopHost.objects.Values)
            {
                if (obj is GameObject go && go.activeInHierarchy && go._name == path[0] && (path.Length == 1 || go.transform.parent == null))
                {
                    Transform found = path.Length == 1 ? go.transform : go.transform.Find(string.Join("/", path, 1, path.Length - 1));
                    if (found != null && found.gameObject.activeInHierarchy)
                    {
                        return found.gameObject;
                    }
                }
            }

            return null;
        }
    }
}
