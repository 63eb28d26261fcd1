/*
 * Buffer of connected node entities, each with a SumWeight value. With a capacity of 0, elements
 * are stored outside the chunk.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [InternalBufferCapacity(0)]
    public struct NodeConnectionDataElement : IBufferElementData
    {
        public Entity ConnectedEntity;
        public float SumWeight;
    }
}
