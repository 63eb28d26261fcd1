using Rentanix.Gameplay.Road;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The traffic group of the car: it may take only paths of its group.
    /// </summary>
    public struct TrafficTypeComponent : IComponentData
    {
        public TrafficGroupType TrafficGroup;
    }
}
