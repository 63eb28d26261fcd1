// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public interface IStyle
    {
        StyleLength maxHeight { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleRotate rotate { get; set; }
    }
}
