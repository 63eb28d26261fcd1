using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled for one frame on a pedestrian that has just spawned, when the general settings invoke spawn events.
    /// </summary>
    public struct SpawnEventTag : IComponentData, IEnableableComponent
    {
    }
}
