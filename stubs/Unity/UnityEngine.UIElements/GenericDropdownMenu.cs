// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class GenericDropdownMenu
    {
        private readonly VisualElement root = new VisualElement();
        private readonly ScrollView scrollView = new ScrollView();
        private readonly List<(VisualElement element, Action action)> items = new List<(VisualElement, Action)>();
        private int selected = -1;

        public event Action onOpen;
        public event Action onClose;

        public GenericDropdownMenu()
        {
            root.AddToClassList("unity-base-dropdown");
            var outer = new VisualElement();
            outer.AddToClassList("unity-base-dropdown__container-outer");
            root.Add(outer);
            scrollView.AddToClassList("unity-base-dropdown__container-inner");
            outer.Add(scrollView);
            root.RegisterCallback<PointerDownEvent>(OnPointerDown);
            // Only pointer presses and releases are handled; the engine's menu also responds to
            // keyboard navigation and closes on Escape, which this stub does not.
            root.RegisterCallback<PointerUpEvent>(OnPointerUp);
        }

        public void AddItem(string itemName, bool isChecked, Action action)
        {
            var element = new VisualElement();
            element.AddToClassList("unity-base-dropdown__item");
            if (isChecked)
                element.pseudoStates |= PseudoStates.Checked;
            var checkmark = new VisualElement();
            checkmark.AddToClassList("unity-base-dropdown__checkmark");
            element.Add(checkmark);
            var label = new Label { text = itemName };
            label.AddToClassList("unity-base-dropdown__label");
            element.Add(label);
            scrollView.Add(element);
            items.Add((element, action));
        }

        // The menu root covers the target's root visual container; nothing is drawn, so position is unused.
        public void DropDown(Rect position, VisualElement targetElement, bool anchored = false)
        {
            var container = targetElement?.GetRootVisualContainer();
            if (container == null)
            {
                Debug.LogError("Could not find rootVisualContainer for the dropdown menu.");
                return;
            }
            container.Add(root);
            onOpen?.Invoke();
        }

        // A press on an item selects it; a press outside the menu's box (on the root) closes the menu.
        private void OnPointerDown(PointerDownEvent evt)
        {
            selected = items.FindIndex(i => IsWithin(evt.target, i.element));
            if (evt.target == root)
                Hide();
            evt.StopPropagation();
        }

        // Releasing over the selected item runs its action and closes the menu.
        private void OnPointerUp(PointerUpEvent evt)
        {
            if (selected >= 0 && IsWithin(evt.target, items[selected].element))
            {
                var action = items[selected].action;
                action?.Invoke();
                Hide();
            }
            evt.StopPropagation();
        }

        private void Hide()
        {
            selected = -1;
            root.RemoveFromHierarchy();
            onClose?.Invoke();
        }

        private static bool IsWithin(VisualElement e, VisualElement ancestor)
        {
            for (; e != null; e = e.hierarchyParent)
                if (e == ancestor)
                    return true;
            return false;
        }
    }
}
