using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// Enabled on a damaged prop to be put back where it stood.
    /// </summary>
    public struct PropsResetTag : IComponentData, IEnableableComponent
    {
    }
}
