using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// One node of a fixed route: the lane node a path of the route starts from (PathKey, its
    /// global path index; -1 for the closing point), its position and rotation, and whether the car changes
    /// from this lane to the next, parallel one.
    /// </summary>
    public struct FixedRouteNodeElement : IBufferElementData
    {
        public Entity TrafficNodeEntity;
        public int PathKey;
        public float3 Position;
        public quaternion Rotation;
        public bool IsChangeLaneNode;
    }
}
