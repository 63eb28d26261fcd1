using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: a Vector2 range edited as a slider between min and max.
    /// </summary>
    public class MinMaxSliderAttribute : PropertyAttribute
    {
        public float Min { get; }

        public float Max { get; }

        public MinMaxSliderAttribute(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }
}
