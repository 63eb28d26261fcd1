using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled when the pedestrian's movement state has changed, so its animator plays the new one.
    /// </summary>
    public struct MovementStateChangedEventTag : IComponentData, IEnableableComponent
    {
    }
}
