using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled when the pedestrian's escape from being stuck ends.
    /// </summary>
    public struct AntistuckDeactivateTag : IComponentData, IEnableableComponent
    {
    }
}
