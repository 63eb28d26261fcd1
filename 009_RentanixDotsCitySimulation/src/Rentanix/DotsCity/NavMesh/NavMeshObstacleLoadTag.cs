using Unity.Entities;

namespace Rentanix.DotsCity.NavMesh
{
    /// <summary>
    /// Enabled while the vehicle waits for its NavMesh obstacle.
    /// </summary>
    public struct NavMeshObstacleLoadTag : IComponentData, IEnableableComponent
    {
    }
}
