/*
 * Buffer of integer hashes for connected sections, kept outside the chunk.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [InternalBufferCapacity(0)]
    public struct NodeSectionConnectionDataElement : IBufferElementData
    {
        public int ConnectedHash;
    }
}
