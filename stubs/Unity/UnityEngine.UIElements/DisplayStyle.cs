// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex,
        None
    }
}
