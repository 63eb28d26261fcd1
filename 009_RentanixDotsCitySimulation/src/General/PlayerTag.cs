using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.General
{
    /// <summary>
    /// Data-free marker; queries test only whether an entity has it.
    /// </summary>
    public struct PlayerTag : IComponentData { }
}
