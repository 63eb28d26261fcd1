/*
 * Buffer of avoidance path points. Up to two elements stay inside the chunk before the buffer
 * moves to heap storage.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [InternalBufferCapacity(2)]
    public struct PathPointAvoidanceElement : IBufferElementData
    {
        public float3 Point;
    }
}
