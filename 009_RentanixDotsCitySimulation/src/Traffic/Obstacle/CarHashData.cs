using Rentanix.DotsCity.Core;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    /// <summary>
    /// A car as the obstacle system hashes it by its path: its place, heading and speed, how far it
    /// is from its path end, its bounds with its front and back points, and the obstacle it had the
    /// frame before.
    /// </summary>
    public struct CarHashData
    {
        public Entity Entity;
        public int PathIndex;
        public float3 Position;
        public float3 Forward;
        public float Speed;
        public float DistanceToEnd;
        public Entity ObstacleEntity;
        public BoundsComponent Bounds;
        public float3 ForwardPoint;
        public float3 BackwardPoint;
    }
}
