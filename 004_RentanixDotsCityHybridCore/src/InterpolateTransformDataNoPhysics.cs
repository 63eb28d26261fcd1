using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// The poses of the last two fixed steps, between which the GameObject is interpolated.
    /// </summary>
    public struct InterpolateTransformDataNoPhysics : IComponentData
    {
        public float3 PreviousPosition;
        public quaternion PreviousRotation;
        public float3 CurrentPosition;
        public quaternion CurrentRotation;
    }
}
