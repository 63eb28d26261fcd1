// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        private VisualElement root;

        // Nothing is drawn, so the document's panel is made when its root is first asked for.
        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new VisualElement { isRootVisualContainer = true };
                    new Panel(root);
                }
                return root;
            }
        }
    }
}
