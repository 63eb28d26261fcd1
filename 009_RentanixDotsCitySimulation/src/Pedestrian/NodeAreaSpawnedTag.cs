using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled on a spawn area once its pedestrians have spawned; off again when the area is culled.
    /// </summary>
    public struct NodeAreaSpawnedTag : IComponentData, IEnableableComponent
    {
    }
}
