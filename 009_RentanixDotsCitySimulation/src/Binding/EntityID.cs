using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Binding
{
    /// <summary>
    /// The ID a GameObject-made entity is bound under in the EntityBindingService.
    /// </summary>
    public struct EntityID : IComponentData
    {
        public int Value;
    }
}
