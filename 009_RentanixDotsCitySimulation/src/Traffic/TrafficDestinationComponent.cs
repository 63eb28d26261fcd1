using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The lane node and path a vehicle takes next; -1 when it has no next path.
    /// </summary>
    public struct TrafficDestinationComponent : IComponentData
    {
        public Entity NextDestinationNode;
        public int NextGlobalPathIndex;
    }
}
