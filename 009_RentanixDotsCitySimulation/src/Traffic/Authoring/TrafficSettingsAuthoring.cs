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
            config.MaxCarSpeed = source.MaxCarSpeed / 3.6f;
            config.Acceleration = source.Acceleration;
            config.BrakePower = source.BrakePower;
            return new TrafficSettingsConfigBlobReference { Reference = builder.CreateBlobAssetReference<TrafficSettingsConfigBlob>(Allocator.Persistent) };
        }
    }
}
