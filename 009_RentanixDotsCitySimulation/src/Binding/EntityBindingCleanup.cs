using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Binding
{
    /// <summary>
    /// Asks EntityBindingCleanupSystem to unbind the ID in Value.
    /// </summary>
    public struct EntityBindingCleanup : IComponentData
    {
        public int Value;
    }
}
