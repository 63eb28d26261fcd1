using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Binding
{
    /// <summary>
    /// Enabled until EntityBindingSystem has bound the entity under its ID.
    /// </summary>
    public struct EntityIDInitTag : IComponentData, IEnableableComponent { }
}
