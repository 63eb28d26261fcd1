/*
 * Turns a TrafficSettings asset's TrafficSettingsConfig into blob assets during baking. The plain
 * values go into a TrafficSettingsConfigBlob, and a separate BlobBuilder puts the steering power
 * curve into a second blob that the first one points to. Both blobs are persistent, and the
 * temporary builders are disposed when the method returns.
 */
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public static class TrafficSettingsAuthoring
    {
        public static TrafficSettingsConfigBlobReference CreateConfigStatic(IBaker baker, TrafficSettings settings)
        {
            var source = settings.TrafficSettingsConfig;
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var config = ref builder.ConstructRoot<TrafficSettingsConfigBlob>();
            config.BrakingRate = source.BrakingRate;
            // Inspector speed is in km/h and the blob keeps m/s, so the default 60 becomes about
            // 16.67.
            config.MaxCarSpeed = source.MaxCarSpeed / 3.6f;
            config.Acceleration = source.Acceleration;
            config.BrakePower = source.BrakePower;
            config.UseSteeringDamping = source.UseSteeringDamping;
            config.LimitSteeringPower = source.LimitSteeringPower;

            using var curveBuilder = new BlobBuilder(Allocator.Temp);
            ref var curve = ref curveBuilder.ConstructRoot<TrafficSteeringPowerCurve>();
            var values = curveBuilder.Allocate(ref curve.Values, source.SteeringPowerCurve.Length);

            for (int i = 0; i < values.Length; i++)
            {
                values[i] = source.SteeringPowerCurve[i];
            }

            // This is set from the converted value, so the curve's top speed is in m/s as well.
            curve.MaxSpeed = config.MaxCarSpeed;
            config.SteeringPowerCurve = curveBuilder.CreateBlobAssetReference<TrafficSteeringPowerCurve>(Allocator.Persistent);
            return new TrafficSettingsConfigBlobReference { Reference = builder.CreateBlobAssetReference<TrafficSettingsConfigBlob>(Allocator.Persistent) };
        }
    }
}
