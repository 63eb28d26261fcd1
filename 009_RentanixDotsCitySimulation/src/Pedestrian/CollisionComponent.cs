/*
 * ECS component that stores a pedestrian's collision data. A zero Position means no collision is
 * recorded.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct CollisionComponent : IComponentData
    {
        public float3 CollidablePosition;
        public float3 Position;
        public float3 Force;
        public float LastCollisionTimestamp;
        public float FirstCollisionTime;
        public int LastDamageDealerID;

        /// <summary>
        /// Elapsed collision time, for example first at 2.0 and last at 3.5 gives 1.5.
        /// </summary>
        public float CollideTime => LastCollisionTimestamp-FirstCollisionTime;

        public bool HasCollision()
        {
            // A collision exactly at the world origin also reads as no collision.
            return Position.x != 0 || Position.y != 0 || Position.z != 0;
        }
    }
}
