/*
 * Each update rebuilds a multi-hash map from next global path index to the entities heading there,
 * and publishes it through a Singleton component on this system's own entity. The map is allocated
 * once when the system first starts running, sized from the pedestrian spawn settings, and
 * disposed when the system is destroyed. Filling runs in a parallel job chained onto the system
 * dependency.
 */
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(HashMapGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct TrafficNextPathHashMapSystem : ISystem, ISystemStartStop
    {
        /// <summary>
        /// Holds the system's map handle, so other systems read each rebuilt map through it.
        /// </summary>
        public struct Singleton : IComponentData
        {
            public NativeParallelMultiHashMap<int, HashEntity> HashMap;
            public bool IsCreated => HashMap.IsCreated;
            public bool IsEmpty => HashMap.IsEmpty;
        }

        public struct HashEntity
        {
            public Entity Entity;
        }

        private NativeParallelMultiHashMap<int, HashEntity> hashMap;
        private EntityQuery updateQuery;
        private EntityQuery entityQuery;

        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAll<PedestrianSpawnSettingsReference>().Build();
            entityQuery = SystemAPI.QueryBuilder().WithAll<TrafficDestinationComponent>().Build();

            // Only the spawn settings gate updates; the destination query is counted each frame
            // but does not block them.
            state.RequireForUpdate(updateQuery);
        }

        public void OnDestroy(ref SystemState state)
        {
            if (hashMap.IsCreated)
            {
                hashMap.Dispose();
            }
        }

        public void OnStartRunning(ref SystemState state)
        {
            if (!hashMap.IsCreated)
            {
                var spawnSettingsReference = SystemAPI.GetSingleton<PedestrianSpawnSettingsReference>();
                var spawnSettings = spawnSettingsReference.Config.Value;
                // Capacity is 100 plus twice the minimum pedestrian count, so a minimum of 50
                // gives 200. The IsCreated guard keeps a restart from allocating a second map.
                hashMap = new NativeParallelMultiHashMap<int, HashEntity>(100 + spawnSettings.MinPedestrianCount * 2, Allocator.Persistent);

                var entityManager = state.EntityManager;

                entityManager.AddComponentData(state.SystemHandle, new Singleton
                {
                    HashMap = hashMap
                });
            }
        }

        public void OnStopRunning(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Drops last frame's entries before the refill.
            hashMap.Clear();

            int count = entityQuery.CalculateEntityCount();

            // Grows to twice the entity count so one entry per entity fits, e.g. 300 entities
            // against capacity 200 sets 600.
            if (hashMap.Capacity < count)
            {
                hashMap.Capacity = count * 2;
            }

            var job = new FillHashMapJob
            {
                HashMapParallel = hashMap.AsParallelWriter()
            };

            state.Dependency = job.ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        public partial struct FillHashMapJob : IJobEntity
        {
            [NativeDisableContainerSafetyRestriction]
            public NativeParallelMultiHashMap<int, HashEntity>.ParallelWriter HashMapParallel;

            private void Execute(Entity entity, in TrafficDestinationComponent destinationComponent)
            {
                var data= new HashEntity
                {
                    Entity = entity,
                };

                // An index of -1 means no next path, so that entity is left out of the map.
                if (destinationComponent.NextGlobalPathIndex != -1)
                {
                    HashMapParallel.Add(destinationComponent.NextGlobalPathIndex, data);
                }
            }
        }
    }
}
