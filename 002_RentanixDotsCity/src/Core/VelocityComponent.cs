using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// The linear velocity a body gets back when its physics return from culling.
    /// </summary>
    public struct VelocityComponent : IComponentData
    {
        public float3 Value;
    }
}
