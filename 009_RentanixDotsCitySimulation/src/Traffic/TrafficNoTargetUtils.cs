/*
 * Decides what happens to a traffic vehicle that has no destination, by queuing structural changes
 * on an entity command buffer rather than editing the entity directly. The reaction comes from the
 * shared destination config: the vehicle is put into the NoTarget idle state, returned to the
 * pool, or left untouched. The first overload is for single-threaded jobs and exempts user-spawned
 * vehicles. The second is for parallel jobs and takes a sort key in place of that exemption.
 */
using Rentanix.DotsCity.Core;
using System.Runtime.CompilerServices;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public static class TrafficNoTargetUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AddNoTarget(ref EntityCommandBuffer CommandBuffer, Entity entity, ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, in TrafficDestinationConfigReference TrafficTargetConfigReference, in ComponentLookup<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag> userTagLookup)
        {
            // Vehicles carrying the user-spawned tag always idle with NoTarget, whatever the
            // config says, so they are never destroyed here.
            if (userTagLookup.HasComponent(entity))
            {
                TrafficStateExtension.AddIdleState<TrafficNoTargetTag>(ref CommandBuffer, entity, ref trafficStateComponent, ref trafficIdleTagRW, TrafficIdleState.NoTarget);
                return;
            }

            var config = TrafficTargetConfigReference.Config;

            // Any reaction value other than Idle or DestroyVehicle reaches the default case, so
            // the vehicle is neither idled nor destroyed and stays in its current state.
            switch (config.Value.NoDestinationReact)
            {
                case NoDestinationReactType.Idle:
                    TrafficStateExtension.AddIdleState<TrafficNoTargetTag>(ref CommandBuffer, entity, ref trafficStateComponent, ref trafficIdleTagRW, TrafficIdleState.NoTarget);
                    break;
                case NoDestinationReactType.DestroyVehicle:
                    PoolEntityUtils.DestroyEntity(ref CommandBuffer, entity);
                    break;
                default:
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AddNoTarget(ref EntityCommandBuffer.ParallelWriter CommandBuffer, Entity entity, int entityInQueryIndex, ref TrafficStateComponent trafficStateComponent, ref EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, in TrafficDestinationConfigReference TrafficTargetConfigReference)
        {
            var config = TrafficTargetConfigReference.Config;

            switch (config.Value.NoDestinationReact)
            {
                case NoDestinationReactType.Idle:
                    TrafficStateExtension.AddIdleState<TrafficNoTargetTag>(ref CommandBuffer, entityInQueryIndex, entity, ref trafficStateComponent, ref trafficIdleTagRW, TrafficIdleState.NoTarget);
                    break;
                case NoDestinationReactType.DestroyVehicle:
                    PoolEntityUtils.DestroyEntity(ref CommandBuffer, entityInQueryIndex, entity);
                    break;
                default:
                    break;
            }
        }
    }
}
