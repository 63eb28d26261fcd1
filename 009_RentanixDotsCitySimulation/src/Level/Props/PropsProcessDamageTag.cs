using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// Enabled on a prop that has just been damaged, until its damage is handled.
    /// </summary>
    public struct PropsProcessDamageTag : IComponentData, IEnableableComponent
    {
    }
}
