/*
 * Per-entity component holding a single float, CollisionTime.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct CarCollisionComponent : IComponentData
    {
        public float CollisionTime;
    }
}
