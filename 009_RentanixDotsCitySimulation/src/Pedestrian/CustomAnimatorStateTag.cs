using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks a pedestrian whose animator state is set by custom animations, not by its movement state.
    /// </summary>
    public struct CustomAnimatorStateTag : IComponentData
    {
    }
}
