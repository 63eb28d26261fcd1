using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks a pedestrian shown by a hybrid skin GameObject whose Animator plays its animations.
    /// </summary>
    public struct HybridLegacySkinTag : IComponentData, IEnableableComponent
    {
    }
}
