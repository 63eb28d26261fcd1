/*
 * For each entity that carries a fixed-route link and no PoolableTag, lowers the linked route's
 * CurrentVehicleCount by one and queues removal of the link. The decrement is written at once
 * through a component lookup, while the removal is deferred to the begin-simulation command
 * buffer. The system is never auto-created and must be added explicitly.
 */
using Rentanix.DotsCity.Core;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    [UpdateInGroup(typeof(CleanupGroup))]
    [BurstCompile]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial struct TrafficPublicRouteCleanerSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = state.GetEntityQuery(new EntityQueryBuilder(state.WorldUpdateAllocator)
                                    .WithAll<TrafficFixedRouteLinkComponent>()
                                    .WithNone<PoolableTag>());
            // OnUpdate is skipped when no entity matches.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var ecbSingleton = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            var capacityLookup = SystemAPI.GetComponentLookup<TrafficPublicRouteCapacityComponent>();

            var cleanRouteJob = new CleanRouteJob
            {
                CommandBuffer = ecbSingleton,
                TrafficPublicRouteCapacityLookup = capacityLookup
            };

            // Single-threaded Schedule keeps decrements from racing, since several vehicles can
            // share one route entity.
            state.Dependency = cleanRouteJob.Schedule(state.Dependency);
        }

        [BurstCompile]
        [WithNone(typeof(PoolableTag))]
        public partial struct CleanRouteJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;
            public ComponentLookup<TrafficPublicRouteCapacityComponent> TrafficPublicRouteCapacityLookup;

            private void Execute(Entity entity, ref TrafficFixedRouteLinkComponent trafficFixedRouteLinkComponent)
            {
                var routeEntity = trafficFixedRouteLinkComponent.RouteEntity;
                // The struct is read, changed and written back, so a count of 3 becomes 2.
                var capacity = TrafficPublicRouteCapacityLookup[routeEntity];
                capacity.CurrentVehicleCount--;
                TrafficPublicRouteCapacityLookup[routeEntity] = capacity;

                // Removal goes through the command buffer because a job cannot make structural
                // changes.
                CommandBuffer.RemoveComponent<TrafficFixedRouteLinkComponent>(entity);
            }
        }
    }
}
