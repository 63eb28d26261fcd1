/*
 * Builds a spatial lookup of area triggers each frame and reports pedestrians that stand inside
 * one. OnUpdate clears the persistent multi-hash map, grows it to fit the trigger count, and fills
 * it in parallel with FillHashMapJob, which keys each trigger by its flattened position cell.
 * CalcTriggerDistanceJob then runs after the fill and scans the nine cells around each consumer
 * entity. It pushes at most one event per entity into the AreaTriggerPlaybackSystem singleton
 * queue.
 */
using System.Runtime.CompilerServices;
using Rentanix.DotsCity.Core;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(LateSimulationGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct AreaTriggerSystem : ISystem, ISystemStartStop
    {
        /// <summary>
        /// Keys are cell indices from HashMapHelper and each value is one trigger. The map is
        /// allocated once and cleared, not reallocated, every update.
        /// </summary>
        private NativeParallelMultiHashMap<int, TriggerComponent> triggerHashMap;

        private EntityQuery triggerQuery;
        private EntityQuery pedestrianQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            triggerQuery = SystemAPI.QueryBuilder().WithAll<TriggerComponent>().Build();
            pedestrianQuery = SystemAPI.QueryBuilder().WithAll<DestinationComponent>().Build();
            var configQuery = SystemAPI.QueryBuilder().WithAll<TriggerConfigReference>().Build();

            // Without at least one trigger entity and the config singleton, OnUpdate does not run.
            state.RequireForUpdate(triggerQuery);
            state.RequireForUpdate(configQuery);
        }

        public void OnDestroy(ref SystemState state)
        {
            Dispose();
        }

        public void OnStartRunning(ref SystemState state)
        {
            // The config singleton may sit on a system entity, which is why IncludeSystems is set.
            var query = SystemAPI.QueryBuilder().WithAll<TriggerConfigReference>().WithOptions(EntityQueryOptions.IncludeSystems).Build();

            var singleton = query.GetSingleton<TriggerConfigReference>();

            // OnStartRunning can fire again after a stop, so an existing map is kept instead of
            // leaking a second allocation.
            if (!triggerHashMap.IsCreated)
            {
                triggerHashMap = new NativeParallelMultiHashMap<int, TriggerComponent>(singleton.Config.Value.TriggerHashMapCapacity, Allocator.Persistent);
            }
        }

        public void OnStopRunning(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Clear removes the entries but keeps the allocated capacity.
            triggerHashMap.Clear();

            // Each trigger adds exactly one entry in FillHashMapJob.
            int triggerCount = triggerQuery.CalculateEntityCount();

            // A ParallelWriter does not resize on Add, so capacity must cover every entry before
            // FillHashMapJob runs. Capacity grows here but never shrinks.
            if (triggerHashMap.Capacity < triggerCount)
            {
                triggerHashMap.Capacity = triggerCount;
            }

            // With no triggers the map is left empty and no jobs are scheduled.
            if (triggerCount == 0)
                return;

            var configQuery = SystemAPI.QueryBuilder().WithAll<TriggerConfigReference>().WithOptions(EntityQueryOptions.IncludeSystems).Build();
            var triggerConfigReference = configQuery.GetSingleton<TriggerConfigReference>();

            var fillHashMapJob = new FillHashMapJob
            {
                HashMapParallel = triggerHashMap.AsParallelWriter(),
                TriggerConfigReference = triggerConfigReference
            };

            var fillHashMapJobHandle = fillHashMapJob.ScheduleParallel(state.Dependency);

            var playbackQuery = SystemAPI.QueryBuilder().WithAll<AreaTriggerPlaybackSystem.Singleton>().WithOptions(EntityQueryOptions.IncludeSystems).Build();

            var calcTriggerDistanceJob = new CalcTriggerDistanceJob
            {
                EventQueue = playbackQuery.GetSingleton<AreaTriggerPlaybackSystem.Singleton>().EventQueue.AsParallelWriter(),
                TriggerHashMap = triggerHashMap,
                TriggerConfigReference = triggerConfigReference,
            };

            // The distance job waits on the fill handle so it reads a complete map. Storing its
            // handle in state.Dependency makes later systems wait for both jobs.
            state.Dependency = calcTriggerDistanceJob.ScheduleParallel(fillHashMapJobHandle);
        }

        private void Dispose()
        {
            if (triggerHashMap.IsCreated)
            {
                triggerHashMap.Dispose();
            }
        }

        [BurstCompile]
        [WithNone(typeof(HasImpactTriggerTag))]
        [WithAll(typeof(TriggerConsumerTag))]
        public partial struct CalcTriggerDistanceJob : IJobEntity
        {
            [NativeDisableContainerSafetyRestriction]
            public NativeQueue<AreaTriggerPlaybackSystem.AreaTriggerInfo>.ParallelWriter EventQueue;

            [ReadOnly]
            public NativeParallelMultiHashMap<int, TriggerComponent> TriggerHashMap;

            [ReadOnly]
            public TriggerConfigReference TriggerConfigReference;

            /// <summary>
            /// Runs only for entities tagged TriggerConsumerTag that lack HasImpactTriggerTag.
            /// </summary>
            private void Execute(Entity entity, in LocalToWorld worldTransform)
            {
                // Uses the same flattened position and cell size as FillHashMapJob, so these keys
                // match the ones the triggers were stored under.
                var rangeKeys = HashMapHelper.GetHashMapPosition9Cells(worldTransform.Position.Flat(), TriggerConfigReference.Config.Value.TriggerHashMapCellSize);
                bool eventSet = false;

                for (int j = 0; j < rangeKeys.Length; j++)
                {
                    int key = rangeKeys[j];

                    if (TriggerHashMap.TryGetFirstValue(key, out var pedestrianTriggerComponent, out var nativeParallelMultiHashMapIterator))
                    {
                        do
                        {
                            // Distances are compared squared. With TriggerDistanceSQ 25 a
                            // pedestrian 4 units away fires, while one exactly 5 units away does
                            // not, because the test is strict. The height difference still counts
                            // here, even though cell lookup ignored it.
                            if (math.distancesq(worldTransform.Position, pedestrianTriggerComponent.Position) < pedestrianTriggerComponent.TriggerDistanceSQ)
                            {
                                var eventData = new AreaTriggerPlaybackSystem.AreaTriggerInfo(entity, pedestrianTriggerComponent.Position, pedestrianTriggerComponent.TriggerAreaType);
                                EventQueue.Enqueue(eventData);
                                eventSet = true;
                                // Leaves the inner loop on the first match; the eventSet check
                                // below then leaves the cell loop. Only the first matching trigger
                                // in cell order is reported.
                                break;
                            }
                        }
                        while (TriggerHashMap.TryGetNextValue(out pedestrianTriggerComponent, ref nativeParallelMultiHashMapIterator));
                    }

                    if (eventSet)
                        break;
                }

                // The key array is allocated per call, so it is released for every entity.
                rangeKeys.Dispose();
            }
        }

        [BurstCompile]
        public partial struct FillHashMapJob : IJobEntity
        {
            [NativeDisableContainerSafetyRestriction]
            public NativeParallelMultiHashMap<int, TriggerComponent>.ParallelWriter HashMapParallel;

            [ReadOnly]
            public TriggerConfigReference TriggerConfigReference;

            private void Execute(in TriggerComponent pedestrianTriggerComponent)
            {
                int hashMapKey = HashMapHelper.GetHashMapPosition(pedestrianTriggerComponent.Position.Flat(), TriggerConfigReference.Config.Value.TriggerHashMapCellSize);
                // Each trigger adds exactly one entry, which the capacity check in OnUpdate relies
                // on.
                HashMapParallel.Add(hashMapKey, pedestrianTriggerComponent);
            }
        }
    }
}
