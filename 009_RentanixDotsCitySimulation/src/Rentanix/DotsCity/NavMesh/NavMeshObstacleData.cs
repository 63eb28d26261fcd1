using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.NavMesh
{
    /// <summary>
    /// The NavMesh obstacle a vehicle carries: its shape and carving settings, when it was last
    /// loaded and the obstacle entity following the vehicle.
    /// </summary>
    public struct NavMeshObstacleData : IComponentData
    {
        public float3 Center;
        public float3 Size;
        public bool Carve;
        public float MoveThreshold;
        public float TimeToStationary;
        public bool CarveOnlyStationary;
        public float LoadTime;
        public Entity ObstacleEntity;
    }
}
