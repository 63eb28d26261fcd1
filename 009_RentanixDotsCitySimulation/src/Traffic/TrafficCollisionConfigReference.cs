using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The traffic's collision settings, which the car prefab conversion waits for. Their values
    /// come with the avoidance systems that read them.
    /// </summary>
    public struct TrafficCollisionConfig
    {
    }

    public struct TrafficCollisionConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficCollisionConfig> Config;
    }
}
