// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    [Flags]
    public enum PseudoStates
    {
        Checked = 8
    }

    public class VisualElement : IVisualElementScheduler
    {
        private readonly HashSet<string> classList = new HashSet<string>();
        private readonly List<Registration> callbacks = new List<Registration>();
        private readonly InlineStyle inlineStyle = new InlineStyle();
        private bool enabledSelf = true;
        internal readonly List<VisualElement> hierarchyChildren = new List<VisualElement>();
        internal VisualElement hierarchyParent;
        internal Panel ownPanel;
        internal bool isRootVisualContainer;

        public string name { get; set; }
        // The object that bindings of this element and its children read, unless a child has its own.
        public object dataSource { get; set; }
        /// <summary>
        /// Here visible is a stored flag of its own; in the engine it is backed by
        /// style.visibility.
        /// </summary>
        public bool visible { get; set; } = true;
        // Internal in the engine; the menu marks its checked items with it.
        public PseudoStates pseudoStates { get; set; }
        public IStyle style => inlineStyle;
        public IVisualElementScheduler schedule => this;
        // Nothing is laid out, so every element's box is empty.
        public Rect worldBound => default;
        public virtual VisualElement contentContainer => this;
        internal Panel panel => hierarchyParent != null ? hierarchyParent.panel : ownPanel;
        internal bool enabledInHierarchy => enabledSelf && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);

        public void Add(VisualElement child) => contentContainer.HierarchyAdd(child);

        public void Clear()
        {
            var content = contentContainer;
            foreach (var child in content.hierarchyChildren)
                child.hierarchyParent = null;
            content.hierarchyChildren.Clear();
        }

        public IEnumerable<VisualElement> Children() => contentContainer.hierarchyChildren;

        internal void HierarchyAdd(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.hierarchyParent = this;
            hierarchyChildren.Add(child);
        }

        internal void RemoveFromHierarchy()
        {
            hierarchyParent?.hierarchyChildren.Remove(this);
            hierarchyParent = null;
        }

        // Internal in the engine: the topmost root visual container above (or at) this element.
        public VisualElement GetRootVisualContainer()
        {
            VisualElement root = null;
            for (var e = this; e != null; e = e.hierarchyParent)
                if (e.isRootVisualContainer)
                    root = e;
            return root;
        }

        public void AddToClassList(string className) => classList.Add(className);

        public void RemoveFromClassList(string className) => classList.Remove(className);

        public void ToggleInClassList(string className)
        {
            if (!classList.Remove(className))
                classList.Add(className);
        }

        public bool ClassListContains(string cls) => classList.Contains(cls);

        public void SetEnabled(bool value) => enabledSelf = value;

        /// <summary>
        /// Any enabled element in a panel takes focus here; in the engine only a focusable element
        /// can, and a plain VisualElement is not focusable by default.
        /// </summary>
        public void Focus()
        {
            var p = panel;
            if (p != null && enabledInHierarchy)
                p.focused = this;
        }

        // Nothing is drawn.
        public void MarkDirtyRepaint()
        {
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (FindCallback(typeof(TEventType), callback, useTrickleDown) < 0)
                callbacks.Add(new Registration(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e)));
        }

        // As in the engine, an element outside a panel sends nothing. With no picking, an event without a
        // target goes to the element it is sent to.
        public void SendEvent(EventBase e)
        {
            if (panel == null)
                return;
            e.target ??= this;
            Panel.Dispatch(e);
        }

        internal void HandleEvent(EventBase e, TrickleDown phase)
        {
            if (e.skipDisabled && !enabledInHierarchy)
                return;
            foreach (var r in callbacks.ToArray())
                if (r.Type == e.GetType() && r.Phase == phase)
                    r.Invoke(e);
        }

        private int FindCallback(Type type, Delegate callback, TrickleDown phase) =>
            callbacks.FindIndex(r => r.Type == type && r.Callback.Equals(callback) && r.Phase == phase);

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);

        private readonly record struct Registration(Type Type, Delegate Callback, TrickleDown Phase, Action<EventBase> Invoke);

        private sealed class InlineStyle : IStyle
        {
            public StyleLength maxHeight { get; set; } = new StyleLength(default, StyleKeyword.Null);
            public StyleBackground backgroundImage { get; set; } = new StyleBackground(default, StyleKeyword.Null);
            public StyleEnum<DisplayStyle> display { get; set; } = new StyleEnum<DisplayStyle>(default, StyleKeyword.Null);
            public StyleRotate rotate { get; set; } = new StyleRotate(default, StyleKeyword.Null);
        }

        public class UxmlFactory : UxmlFactory<VisualElement, UxmlTraits>
        {
        }

        public class UxmlTraits
        {
            public virtual void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                // Only the name attribute is read here; the engine's traits also read attributes
                // such as tooltip, picking-mode and focusable.
                if (bag.TryGetAttributeValue("name", out var value))
                    ve.name = value;
            }
        }
    }
}
