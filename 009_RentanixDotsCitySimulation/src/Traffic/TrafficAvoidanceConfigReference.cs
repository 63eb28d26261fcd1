using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Whether two cars that block each other are resolved, and how near its back-off point a car
    /// must come.
    /// </summary>
    public struct TrafficAvoidanceConfig
    {
        public bool ResolveCyclicObstacle;
        public float CustomAchieveDistance;
    }

    public struct TrafficAvoidanceConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficAvoidanceConfig> Config;
    }
}
