// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;

namespace UnityEngine.UIElements
{
    public class ScrollView : VisualElement
    {
        private readonly VisualElement content = new VisualElement();

        public ScrollView()
        {
            HierarchyAdd(content);
        }

        public override VisualElement contentContainer => content;

        // Nothing is laid out, so there is no offset to move; the engine's check of the argument stays.
        public void ScrollTo(VisualElement child)
        {
            for (var e = child?.hierarchyParent; e != null; e = e.hierarchyParent)
                if (e == content)
                    return;
            throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
        }
    }
}
