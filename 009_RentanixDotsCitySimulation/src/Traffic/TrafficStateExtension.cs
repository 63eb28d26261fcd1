using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Idle reasons of a car: adding one sets its bit, adds the tag T of the reason and enables
    /// TrafficIdleTag; each returns false when the car already had the reason.
    /// </summary>
    public static class TrafficStateExtension
    {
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

        public static bool AddIdleState(this ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, TrafficIdleState idleState)
        {
            if (!AddIdleState(ref trafficStateComponent, idleState))
            {
                return false;
            }

            trafficIdleTagRW.ValueRW = true;
            return true;
        }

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
