using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks a pedestrian moved to and from its seat by the bench movement.
    /// </summary>
    public struct BenchCustomMovementTag : IComponentData
    {
    }
}
