/*
 * Keeps a car's idle reasons as flag bits in TrafficStateComponent.TrafficIdleState and keeps
 * TrafficIdleTag enabled while any reason differs from Default. The overloads differ only in how
 * the tag and the reason's marker component T reach the car. A command buffer holds changes until
 * playback, an EnabledRefRW is written at once inside a job, and EntityManager applies changes
 * immediately. Every add variant except the EntityManager one goes through the private check at
 * the end.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Idle reasons of a car: adding one sets its bit, adds the tag T of the reason and enables
    /// TrafficIdleTag; each returns false when the car already had the reason.
    /// </summary>
    public static class TrafficStateExtension
    {
        /// <summary>
        /// The tag is enabled through the buffer, so it turns on only at playback, unlike the
        /// EnabledRefRW overloads below.
        /// </summary>
        public static bool AddIdleState<T>(this ref EntityCommandBuffer commandBuffer, Entity entity, ref TrafficStateComponent trafficStateComponent, TrafficIdleState idleState) where T : unmanaged, IComponentData
        {
            if (!AddIdleState(ref trafficStateComponent, idleState))
            {
                return false;
            }

            commandBuffer.AddComponent<T>(entity);
            commandBuffer.SetComponentEnabled<TrafficIdleTag>(entity, true);
            return true;
        }

        public static bool AddIdleState<T>(ref EntityCommandBuffer commandBuffer, Entity entity, ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, TrafficIdleState idleState) where T : unmanaged, IComponentData
        {
            if (!AddIdleState(ref trafficStateComponent, idleState))
            {
                return false;
            }

            commandBuffer.AddComponent<T>(entity);
            trafficIdleTagRW.ValueRW = true;
            return true;
        }

        /// <summary>
        /// Same as the previous overload but for parallel jobs; sortKey orders the recorded command
        /// against other threads' commands so playback is deterministic.
        /// </summary>
        public static bool AddIdleState<T>(ref EntityCommandBuffer.ParallelWriter commandBuffer, int sortKey, Entity entity, ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, TrafficIdleState idleState) where T : unmanaged, IComponentData
        {
            if (!AddIdleState(ref trafficStateComponent, idleState))
            {
                return false;
            }

            commandBuffer.AddComponent<T>(sortKey, entity);
            trafficIdleTagRW.ValueRW = true;
            return true;
        }

        /// <summary>
        /// Sets the bit and the tag without adding any marker component.
        /// </summary>
        public static bool AddIdleState(this ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, TrafficIdleState idleState)
        {
            if (!AddIdleState(ref trafficStateComponent, idleState))
            {
                return false;
            }

            trafficIdleTagRW.ValueRW = true;
            return true;
        }

        /// <summary>
        /// Removes the reasons; TrafficIdleTag goes off when none is left.
        /// </summary>
        public static void RemoveIdleState(this ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, TrafficIdleState idleState)
        {
            trafficStateComponent.TrafficIdleState &= ~idleState;
            trafficIdleTagRW.ValueRW = trafficStateComponent.TrafficIdleState != TrafficIdleState.Default;
        }

        /// <summary>
        /// Removes T whether or not the bit was set; the tag's new state is computed now but
        /// applied at playback.
        /// </summary>
        public static void RemoveIdleState<T>(ref EntityCommandBuffer commandBuffer, Entity entity, ref TrafficStateComponent trafficStateComponent, TrafficIdleState idleState) where T : unmanaged, IComponentData
        {
            trafficStateComponent.TrafficIdleState &= ~idleState;
            commandBuffer.RemoveComponent<T>(entity);
            commandBuffer.SetComponentEnabled<TrafficIdleTag>(entity, trafficStateComponent.TrafficIdleState != TrafficIdleState.Default);
        }

        /// <summary>
        /// Here the tag changes at once, while the component removal waits for playback.
        /// </summary>
        public static void RemoveIdleState<T>(ref EntityCommandBuffer commandBuffer, Entity entity, ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, TrafficIdleState idleState) where T : unmanaged, IComponentData
        {
            commandBuffer.RemoveComponent<T>(entity);
            trafficStateComponent.RemoveIdleState(ref trafficIdleTagRW, idleState);
        }

        /// <summary>
        /// No already-set check and no marker component: the bit is ORed in and the tag is enabled
        /// unconditionally, both immediately.
        /// </summary>
        public static void AddIdleState(this EntityManager entityManager, Entity entity, TrafficIdleState idleState)
        {
            var trafficState = entityManager.GetComponentData<TrafficStateComponent>(entity);
            trafficState.TrafficIdleState |= idleState;
            entityManager.SetComponentData(entity, trafficState);
            entityManager.SetComponentEnabled<TrafficIdleTag>(entity, true);
        }

        public static void RemoveIdleState(this EntityManager entityManager, Entity entity, TrafficIdleState idleState)
        {
            var trafficState = entityManager.GetComponentData<TrafficStateComponent>(entity);
            trafficState.TrafficIdleState &= ~idleState;
            entityManager.SetComponentData(entity, trafficState);
            entityManager.SetComponentEnabled<TrafficIdleTag>(entity, trafficState.TrafficIdleState != TrafficIdleState.Default);
        }

        /// <summary>
        /// Refuses only when every bit of idleState is already set. With IdleNode already set,
        /// adding IdleNode returns false and the callers add nothing. A combined value with one new
        /// bit returns true and adds T.
        /// </summary>
        private static bool AddIdleState(ref TrafficStateComponent trafficStateComponent, TrafficIdleState idleState)
        {
            if ((trafficStateComponent.TrafficIdleState & idleState) == idleState)
            {
                return false;
            }

            trafficStateComponent.TrafficIdleState |= idleState;
            return true;
        }
    }
}
