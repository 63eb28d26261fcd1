using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// A lane node of a traffic area: its role and the area.
    /// </summary>
    public struct TrafficAreaNode : IComponentData
    {
        public TrafficAreaNodeType TrafficAreaNodeType;
        public Entity AreaEntity;
    }
}
