using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Systems
{
    /// <summary>
    /// What a prop's baker hands to the props baking system.
    /// </summary>
    [TemporaryBakingType]
    public struct PropsBakingData : IComponentData
    {
        public float3 InitialPosition;
        public float3 InitialForward;
        public bool HasCustomPropReset;
    }
}
