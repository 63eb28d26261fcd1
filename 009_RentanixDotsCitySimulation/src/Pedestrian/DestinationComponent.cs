using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The node a pedestrian walks to and the node it comes from.
    /// </summary>
    public struct DestinationComponent : IComponentData
    {
        public Entity DestinationNode;
        public Entity PreviuosDestinationNode;
    }
}
