/*
 * Points at the general traffic settings blob; TrafficSpawnerSystem reads AvoidanceSupport from
 * it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficGeneralSettingsReference : IComponentData
    {
        public BlobAssetReference<TrafficGeneralSettingsData> Config;
    }
}
