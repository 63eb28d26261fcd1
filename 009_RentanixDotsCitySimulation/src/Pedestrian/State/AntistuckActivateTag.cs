using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled when the pedestrian is stuck and needs an escape target.
    /// </summary>
    public struct AntistuckActivateTag : IComponentData, IEnableableComponent
    {
    }
}
