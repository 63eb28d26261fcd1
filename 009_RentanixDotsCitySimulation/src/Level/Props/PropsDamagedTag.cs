using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// Enabled on a damaged prop and on the light frames it carries, which then stay as they are.
    /// </summary>
    public struct PropsDamagedTag : IComponentData, IEnableableComponent
    {
    }
}
