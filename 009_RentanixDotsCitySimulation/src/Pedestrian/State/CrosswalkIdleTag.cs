using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Enabled while the pedestrian waits at a crosswalk without lights for the cars to pass.
    /// </summary>
    public struct CrosswalkIdleTag : IComponentData, IEnableableComponent
    {
    }
}
