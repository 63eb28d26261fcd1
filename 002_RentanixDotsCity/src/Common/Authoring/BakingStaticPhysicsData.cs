using Unity.Entities;

namespace Rentanix.DotsCity.Common.Authoring
{
    /// <summary>
    /// Baking-time data of a static physics body that takes part in culling.
    /// </summary>
    [TemporaryBakingType]
    public struct BakingStaticPhysicsData : IComponentData
    {
        public bool PreinitEnabling;
    }
}
