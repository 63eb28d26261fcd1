using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// What a car driving to a custom point takes when the point does not say: speed limit (m/s),
    /// achieve distance, time limit (s), and the lower speed limit near a point off to its side.
    /// </summary>
    public struct TrafficCustomDestinationConfig
    {
        public float DefaultSpeedLimit;
        public float DefaultAchieveDistance;
        public float DefaultDuration;
        public bool CheckSidePoint;
        public float SidePointDistance;
        public float SidePointSpeedLimit;
    }

    public struct TrafficCustomDestinationConfigReference : IComponentData
    {
        public BlobAssetReference<TrafficCustomDestinationConfig> Config;
    }
}
