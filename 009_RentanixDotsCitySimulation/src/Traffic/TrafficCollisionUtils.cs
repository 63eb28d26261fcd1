/*
 * Puts a traffic entity into the Collided idle state through a command buffer and records the
 * collision time, but only when the idle-state helper reports success.
 */
using System.Runtime.CompilerServices;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public static class TrafficCollisionUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AddCollisionState(ref EntityCommandBuffer commandBuffer, Entity entity, ref CarCollisionComponent carCollisionComponent, ref TrafficStateComponent trafficStateComponent, float elapsedTime)
        {
            // CollisionTime is written only when AddIdleState returns true, so a false result
            // leaves the previous timestamp on the component unchanged.
            if (commandBuffer.AddIdleState<TrafficCollidedTag>(entity, ref trafficStateComponent, TrafficIdleState.Collided))
            {
                carCollisionComponent.CollisionTime = elapsedTime;
            }
        }
    }
}
