using Unity.Entities;

namespace Rentanix.DotsCity.NavMesh
{
    /// <summary>
    /// The prefab of the entity that carries a NavMesh obstacle along with its vehicle.
    /// </summary>
    public struct NavMeshObstaclePrefabTag : IComponentData
    {
    }
}
