using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks an entity that reacts to area triggers.
    /// </summary>
    public struct TriggerConsumerTag : IComponentData
    {
    }
}
