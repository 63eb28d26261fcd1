/*
 * Locks or unlocks traffic areas based on how many cars wait in their entry queue, and pushes that
 * state onto the area's entry nodes. Each area with its lock-state tag enabled is checked once.
 * The check compares the queue length with the area's maximum. Only when the result differs from
 * the stored Locked flag are the entry nodes' spawn flags and capacity rewritten. The tag is then
 * disabled, so the area waits until something re-enables it.
 */
using Rentanix.DotsCity.Simulation.Road;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Internal;
using Unity.Jobs;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    [BurstCompile]
    [UpdateInGroup(typeof(TrafficAreaSimulationGroup))]
    public partial struct TrafficAreaLockSystem : ISystem
    {
        /// <summary>
        /// Matches entities with the lock-state tag and gates whether the system runs at all.
        /// </summary>
        private EntityQuery updateQuery;

        [BurstCompile]
        [WithAll(typeof(TrafficAreaUpdateLockStateTag))]
        partial struct LockJob : IJobEntity
        {
            public ComponentLookup<TrafficNodeSettingsComponent> NodeSettingsLookup;
            public ComponentLookup<TrafficNodeCapacityComponent> NodeCapacityLookup;

            void Execute(
                Entity entity,
                ref DynamicBuffer<TrafficAreaEnterCarQueueElement> enterQueue,
                ref DynamicBuffer<TrafficAreaEnterNodeElement> enterNodes,
                ref TrafficAreaComponent trafficAreaComponent,
                EnabledRefRW<TrafficAreaUpdateLockStateTag> trafficAreaUpdateLockStateTagRW)
            {
                // With MaxEntryQueueCount 3, a queue of 3 or more locks the area. With a maximum
                // of 0, the area is always locked, even with an empty queue.
                bool locked = enterQueue.Length >= trafficAreaComponent.MaxEntryQueueCount;

                // Node components are written only on a transition, so repeated checks in the same
                // state touch no nodes.
                if (trafficAreaComponent.Locked != locked)
                {
                    if (locked)
                    {
                        for (int i = 0; i < enterNodes.Length; i++)
                        {
                            var node = enterNodes[i].NodeEntity;

                            // Disable spawn for TargetNodes
                            var settings = NodeSettingsLookup[node];
                            settings.IsAvailableForSpawn = false;
                            settings.IsAvailableForSpawnTarget = false;
                            NodeSettingsLookup[node] = settings;
                            // Zero capacity stops entry nodes accepting cars while the area is
                            // locked.
                            var capacity = NodeCapacityLookup[node];
                            capacity.Capacity = 0;
                            NodeCapacityLookup[node] = capacity;
                        }

                        trafficAreaComponent.Locked = true;
                    }
                    else
                    {
                        for (int i = 0; i < enterNodes.Length; i++)
                        {
                            var node = enterNodes[i].NodeEntity;

                            var settings = NodeSettingsLookup[node];
                            settings.IsAvailableForSpawn = true;
                            settings.IsAvailableForSpawnTarget = true;
                            NodeSettingsLookup[node] = settings;
                            var capacity = NodeCapacityLookup[node];
                            // Unlocking writes capacity back to -1.
                            capacity.Capacity = -1;
                            NodeCapacityLookup[node] = capacity;
                        }

                        trafficAreaComponent.Locked = false;
                    }
                }

                // Runs in every case, so a checked area is skipped until its tag is enabled again.
                trafficAreaUpdateLockStateTagRW.ValueRW = false;
            }
        }

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<TrafficAreaUpdateLockStateTag>()
                .Build();

            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Run executes the job synchronously on the main thread with writable lookups for the
            // node components.
            new LockJob()
            {
                NodeSettingsLookup = SystemAPI.GetComponentLookup<TrafficNodeSettingsComponent>(),
                NodeCapacityLookup = SystemAPI.GetComponentLookup<TrafficNodeCapacityComponent>()
            }.Run();
        }
    }
}
