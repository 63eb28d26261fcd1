// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal sealed class Panel
    {
        private static readonly Queue<EventBase> queue = new Queue<EventBase>();
        private static bool dispatching;
        private VisualElement pressed;
        internal VisualElement focused;

        internal Panel(VisualElement visualTree)
        {
            visualTree.ownPanel = this;
        }

        // An event sent while another is handled waits until that one is done, as in the engine.
        internal static void Dispatch(EventBase e)
        {
            e.Acquire();
            queue.Enqueue(e);
            if (dispatching)
                return;
            dispatching = true;
            try
            {
                while (queue.Count > 0)
                {
                    var next = queue.Dequeue();
                    try
                    {
                        Propagate(next);
                    }
                    finally
                    {
                        next.Dispose();
                    }
                }
            }
            finally
            {
                dispatching = false;
            }
        }

        // Trickle down from the root to the target's parent, the target, then bubble up to the root.
        private static void Propagate(EventBase e)
        {
            var target = e.target;
            var panel = target.panel;
            if (panel == null)
                return;
            var path = new List<VisualElement>();
            for (var p = target.hierarchyParent; p != null; p = p.hierarchyParent)
                path.Add(p);
            for (var i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                path[i].HandleEvent(e, TrickleDown.TrickleDown);
            if (!e.isPropagationStopped)
            {
                target.HandleEvent(e, TrickleDown.TrickleDown);
                target.HandleEvent(e, TrickleDown.NoTrickleDown);
            }
            for (var i = 0; i < path.Count && !e.isPropagationStopped; i++)
                path[i].HandleEvent(e, TrickleDown.NoTrickleDown);

            // A press and release on the same element make a click.
            if (e is PointerDownEvent)
                panel.pressed = target;
            else if (e is PointerUpEvent && panel.pressed == target)
            {
                panel.pressed = null;
                using var click = ClickEvent.GetPooled();
                target.SendEvent(click);
            }
        }
    }
}
