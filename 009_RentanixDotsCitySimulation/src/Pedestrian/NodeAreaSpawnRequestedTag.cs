using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled while a spawn area waits to spawn its pedestrians.
    /// </summary>
    public struct NodeAreaSpawnRequestedTag : IComponentData, IEnableableComponent
    {
    }
}
