using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    /// <summary>
    /// Vehicles by the global path they drive on; the Singleton sits on the system entity. Its
    /// update (hashing the vehicles and finding their obstacles) belongs to the traffic simulation.
    /// </summary>
    [DisableAutoCreation]
    public partial struct TrafficObstacleSystem : ISystem
    {
        public struct Singleton : IComponentData
        {
            public NativeParallelMultiHashMap<int, CarHashData> CarHashMap;
        }

        public struct CarHashData
        {
            public Entity Entity;
        }
    }
}
