using Rentanix.DotsCity.Core;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// How the traffic car prefabs become simulation cars (baked in the sub-scene or converted at
    /// run time), and whether cars avoid each other.
    /// </summary>
    public struct TrafficGeneralSettingsData
    {
        public EntityBakingType EntityBakingType;
        public bool AvoidanceSupport;
    }
}
