/*
 * Copies the common part of the traffic settings into a persistent blob and returns its reference.
 * It adds no entity or component itself, so the caller attaches the result.
 */
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public static class TrafficCommonSettingsAuthoring
    {
        public static TrafficCommonSettingsConfigBlobReference CreateConfigStatic(IBaker baker, TrafficSettings settings)
        {
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var config = ref builder.ConstructRoot<TrafficCommonSettingsConfigBlob>();
            // Dividing by 3.6 converts km/h to m/s: a lane speed of 36 km/h is stored as 10 m/s.
            config.DefaultLaneSpeed = settings.TrafficSettingsConfig.DefaultLaneSpeed / 3.6f;
            config.EntityType = settings.TrafficSettingsConfig.EntityType;
            config.DetectObstacleMode = settings.TrafficSettingsConfig.DetectObstacleMode;
            return new TrafficCommonSettingsConfigBlobReference { Reference = builder.CreateBlobAssetReference<TrafficCommonSettingsConfigBlob>(Allocator.Persistent) };
        }
    }
}
