using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// Where the prop stood and faced when baked.
    /// </summary>
    public struct PropsComponent : IComponentData
    {
        public float3 InitialPosition;
        public float3 InitialForward;
    }
}
