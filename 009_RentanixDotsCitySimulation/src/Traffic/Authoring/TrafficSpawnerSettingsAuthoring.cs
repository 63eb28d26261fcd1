using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public static class TrafficSpawnerSettingsAuthoring
    {
        public static TrafficSpawnerConfigBlobReference CreateConfigStatic(IBaker baker, TrafficSettings settings)
        {
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var config = ref builder.ConstructRoot<TrafficSpawnerConfigBlob>();
            config.MaxCarsCount = settings.TrafficSpawnerConfig.MaxCarsCount;
            config.MinSpawnCarDistance = settings.TrafficSpawnerConfig.MinSpawnCarDistance;
            return new TrafficSpawnerConfigBlobReference { Reference = builder.CreateBlobAssetReference<TrafficSpawnerConfigBlob>(Allocator.Persistent) };
        }
    }
}
