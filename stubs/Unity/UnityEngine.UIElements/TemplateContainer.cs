// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    // The root of one instance of a UXML file.
    public class TemplateContainer : VisualElement
    {
    }
}
