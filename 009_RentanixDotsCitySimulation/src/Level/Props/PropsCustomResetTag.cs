using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// On a prop reset by its own system; enabled when it is to be reset.
    /// </summary>
    public struct PropsCustomResetTag : IComponentData, IEnableableComponent
    {
    }
}
