using Unity.Entities;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// A GameObject whose own physics keeps its height.
    /// </summary>
    public struct HybridPhysicsObjectTag : IComponentData { }
}
