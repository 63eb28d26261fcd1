using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Components
{
    /// <summary>
    /// An entity whose hybrid GameObject moves with it, as the cars of a train with their locomotive's.
    /// </summary>
    public struct HybridLinkedEntityTag : IComponentData
    {
    }
}
