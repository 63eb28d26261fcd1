/*
 * Copies the rotation speed and the sampled rotation-speed curve from the traffic settings into a
 * persistent blob, with the samples in a blob array. The caller attaches the returned reference.
 */
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public static class TrafficRotationCurveAuthoring
    {
        public static RotationCurveReference CreateConfigStatic(IBaker baker, TrafficSettings settings)
        {
            var source = settings.TrafficSettingsConfig;
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var curve = ref builder.ConstructRoot<CurveData>();
            curve.RotationSpeed = source.RotationSpeed;
            // The blob array gets the source's length; an empty source gives an empty array, and
            // the loop below does not run.
            var values = builder.Allocate(ref curve.Values, source.RotationSpeedCurve.Length);

            for (int i = 0; i < values.Length; i++)
            {
                values[i] = source.RotationSpeedCurve[i];
            }

            return new RotationCurveReference { Curve = builder.CreateBlobAssetReference<CurveData>(Allocator.Persistent) };
        }
    }
}
