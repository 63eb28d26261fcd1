// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public struct Length
    {
        public Length(float value)
        {
            this.value = value;
        }

        public float value { get; set; }
    }
}
