using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// A lane node where cars queue for the area.
    /// </summary>
    public struct TrafficAreaQueueNodeElement : IBufferElementData
    {
        public Entity NodeEntity;
    }
}
