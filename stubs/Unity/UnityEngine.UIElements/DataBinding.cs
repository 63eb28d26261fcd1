// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    // A binding from UXML: once a frame, as the panel's binding update, a bound element in a panel gets the
    // value at its path in the nearest data source up its hierarchy.
    internal sealed class DataBinding
    {
        private static readonly List<DataBinding> bindings = new List<DataBinding>();
        private readonly WeakReference<VisualElement> target;
        private readonly string property;
        private readonly string path;

        static DataBinding()
        {
            PlayerLoopHost.AfterUpdate += Update;
        }

        private DataBinding(VisualElement target, string property, string path)
        {
            this.target = new WeakReference<VisualElement>(target);
            this.property = property;
            this.path = path;
        }

        internal static void Bind(VisualElement e, string property, string path) => bindings.Add(new DataBinding(e, property, path));

        private static void Update()
        {
            bindings.RemoveAll(b => !b.target.TryGetTarget(out _));
            foreach (var b in bindings.ToArray())
            {
                if (!b.target.TryGetTarget(out var e) || e.panel == null)
                    continue;
                object source = null;
                for (var p = e; p != null && source == null; p = p.hierarchyParent)
                    source = p.dataSource;
                var member = source?.GetType().GetProperty(b.path);
                var setter = e.GetType().GetProperty(b.property);
                if (member == null || setter == null)
                    continue;
                var value = member.GetValue(source);
                setter.SetValue(e, setter.PropertyType == typeof(string) ? value?.ToString() : value);
            }
        }
    }
}
