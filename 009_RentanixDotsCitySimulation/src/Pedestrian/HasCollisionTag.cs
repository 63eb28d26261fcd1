using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled while the pedestrian touches a car.
    /// </summary>
    public struct HasCollisionTag : IComponentData, IEnableableComponent
    {
    }
}
