/*
 * Turns an AnimationCurve into a lookup table of evenly spaced samples over time 0 to 1 and reads
 * it back by nearest lower sample, for use in blob data.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Core
{
    public static class BlobCurveUtils
    {
        public static float Evaluate(ref BlobArray<float> values, float time)
        {
            // With 5 values and time 0.6, floor(4 × 0.6) = 2. A time outside 0 to 1 is clamped to
            // the first or last sample.
            int index = (int)math.floor((values.Length - 1) * time);
            index = math.clamp(index, 0, values.Length - 1);

            return values[index];
        }

        public static float[] GenerateCurveArray(UnityEngine.AnimationCurve animationCurve, int stepCount)
        {
            var spawnChanceStepSize = new float[stepCount];

            for (int i = 0; i < stepCount; i++)
            {
                // Samples cover 0 to 1, the range Evaluate maps onto the array.
                spawnChanceStepSize[i] = animationCurve.Evaluate((float)i / math.max(stepCount - 1, 1));
            }

            return spawnChanceStepSize;
        }
    }
}
