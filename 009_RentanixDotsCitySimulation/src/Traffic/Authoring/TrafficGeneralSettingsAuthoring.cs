/*
 * Copies the baking type and the avoidance flag from the traffic settings into a persistent blob
 * and returns its reference. The caller attaches it, since this method adds nothing to any entity.
 */
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public static class TrafficGeneralSettingsAuthoring
    {
        public static TrafficGeneralSettingsReference CreateConfigStatic(IBaker baker, TrafficSettings settings)
        {
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var config = ref builder.ConstructRoot<TrafficGeneralSettingsData>();
            config.EntityBakingType = settings.TrafficSettingsConfig.EntityBakingType;
            config.AvoidanceSupport = settings.TrafficSettingsConfig.AvoidanceSupport;
            return new TrafficGeneralSettingsReference { Config = builder.CreateBlobAssetReference<TrafficGeneralSettingsData>(Allocator.Persistent) };
        }
    }
}
