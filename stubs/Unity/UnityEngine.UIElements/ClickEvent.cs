// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }
}
