// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.UIElements
{
    // One run of an action, on the first scheduler tick after its delay while its element is in a panel.
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private static readonly List<ScheduledItem> items = new List<ScheduledItem>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly VisualElement element;
        private readonly Action action;
        private long dueMs;

        static ScheduledItem()
        {
            PlayerLoopHost.AfterUpdate += Tick;
        }

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
            ExecuteLater(0);
        }

        public void ExecuteLater(long delayMs)
        {
            dueMs = clock.ElapsedMilliseconds + delayMs;
            if (!items.Contains(this))
                items.Add(this);
        }

        private static void Tick()
        {
            var now = clock.ElapsedMilliseconds;
            foreach (var item in items.ToArray())
            {
                if (item.element.panel == null || now < item.dueMs)
                    continue;
                items.Remove(item);
                try
                {
                    item.action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
