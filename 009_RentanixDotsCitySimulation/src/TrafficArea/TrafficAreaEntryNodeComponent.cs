using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// The car that last reached this area lane node.
    /// </summary>
    public struct TrafficAreaEntryNodeComponent : IComponentData
    {
        public Entity TrafficEntity;
    }
}
