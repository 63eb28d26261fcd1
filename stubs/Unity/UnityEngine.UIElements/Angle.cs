// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public struct Angle
    {
        public Angle(float value)
        {
            this.value = value;
        }

        // In degrees.
        public float value { get; }
    }
}
