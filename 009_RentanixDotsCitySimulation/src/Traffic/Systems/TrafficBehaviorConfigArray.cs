using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Systems
{
    /// <summary>
    /// The driver profiles; a profile is picked by its Weight out of SumWeight. CustomBehavior is
    /// set while the container uses random behaviour and has profiles.
    /// </summary>
    public struct TrafficBehaviorConfigArray
    {
        public BlobArray<TrafficBehaviorConfig> Data;
        public bool CustomBehavior;
        public float SumWeight;
    }
}
