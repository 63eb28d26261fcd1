// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    // The element itself and all below it, depth first, that are a T with the name and class asked for.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly string name;
        private readonly string className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        public List<T> ToList() => new List<T>(Matches(root));

        internal T First()
        {
            foreach (var e in Matches(root))
                return e;
            return null;
        }

        private IEnumerable<T> Matches(VisualElement e)
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
                yield return t;
            foreach (var child in e.hierarchyChildren.ToArray())
                foreach (var m in Matches(child))
                    yield return m;
        }
    }
}
