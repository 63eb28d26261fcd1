// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public struct Rotate
    {
        public Rotate(Angle angle)
        {
            this.angle = angle;
        }

        public Angle angle { get; }
    }
}
