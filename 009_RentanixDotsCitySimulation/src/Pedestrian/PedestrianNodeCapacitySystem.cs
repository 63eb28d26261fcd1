/*
 * Turns each spawn-capacity node's count of nearby NPCs into remaining spawn capacity, and enables
 * or disables the node's settings component to match. The system reads the NPC hash map singleton
 * and schedules one parallel job over tagged nodes. That job depends on both this system's handle
 * and the hash map system's handle, so the map is fully written before it is read.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(HashMapGroup))]
    [UpdateAfter(typeof(NpcHashMapSystem))]
    [BurstCompile]
    public partial struct PedestrianNodeCapacitySystem : ISystem
    {
        /// <summary>
        /// Squared distance, so NPCs closer than 2 units to the node count as occupying it.
        /// </summary>
        private const int CloseDistanceSq = 4;

        private SystemHandle npcHashMapSystem;
        private EntityQuery updateQuery;

        public void OnCreate(ref SystemState state)
        {
            npcHashMapSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<NpcHashMapSystem>();
            updateQuery = SystemAPI.QueryBuilder().WithAll<SpawnCapacityTag>().Build();

            state.RequireForUpdate<NpcHashMapSystem.Singleton>();
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            ref var npcSystemState = ref state.WorldUnmanaged.ResolveSystemStateRef(npcHashMapSystem);

            var npcHashMapSnapshots = SystemAPI.GetSingleton<NpcHashMapSystem.Singleton>();

            // Combining with the hash map system's dependency keeps the map's writing job finished
            // before this job reads it.
            state.Dependency = new SpawnCapacityJob()
            {
                NpcHashMapSingleton = npcHashMapSnapshots,
            }.ScheduleParallel(JobHandle.CombineDependencies(state.Dependency, npcSystemState.Dependency));
        }

        [WithAll(typeof(SpawnCapacityTag))]
        [WithPresent(typeof(NodeSettingsComponent))]
        [BurstCompile]
        public partial struct SpawnCapacityJob : IJobEntity
        {
            [ReadOnly] public NpcHashMapSystem.Singleton NpcHashMapSingleton;

            private void Execute
            (
                EnabledRefRW<NodeSettingsComponent> nodeSettingsComponentRW,
                ref NodeCapacityComponent nodeCapacityComponent,
                in LocalTransform transform
            )
            {
                var pos = transform.Position;

                // Collects the nine cell keys around the node; the temp list is disposed after the
                // loop.
                var keys = HashMapHelper.GetHashMapPosition9Cells(pos, NpcHashMapSystem.CellSize, 10f, Allocator.Temp);

                int totalCount = 0;

                for (int i = 0; i < keys.Length; i++)
                {
                    if (NpcHashMapSingleton.NpcMultiHashMap.TryGetFirstValue(keys[i], out var npcGridEntity, out var iterator))
                    {
                        do
                        {
                            // Positions are compared after Flat(), so the check is against the
                            // 2-unit radius from CloseDistanceSq.
                            if (math.distancesq(npcGridEntity.Position.Flat(), pos.Flat()) < CloseDistanceSq)
                            {
                                totalCount++;
                            }
                        }
                        while (NpcHashMapSingleton.NpcMultiHashMap.TryGetNextValue(out npcGridEntity, ref iterator));
                    }
                }

                keys.Dispose();

                // With MaxAvailableCount 3, five nearby NPCs give -2, clamped to 0, and one nearby
                // NPC gives 2.
                nodeCapacityComponent.CurrentCount = math.clamp(nodeCapacityComponent.MaxAvailableCount - totalCount, 0, nodeCapacityComponent.MaxAvailableCount);

                // A count equal to the maximum disables the node, the same as one above it.
                var currentEnableState = nodeCapacityComponent.MaxAvailableCount > totalCount;

                // The enabled bit is written only when it differs from the computed state.
                if (nodeSettingsComponentRW.ValueRW != currentEnableState)
                    nodeSettingsComponentRW.ValueRW = currentEnableState;
            }
        }
    }
}
