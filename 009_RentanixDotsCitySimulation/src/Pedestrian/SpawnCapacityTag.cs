using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// A spawn node that spawns only while fewer NPCs than its capacity stand on it.
    /// </summary>
    public struct SpawnCapacityTag : IComponentData
    {
    }
}
