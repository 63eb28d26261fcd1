/*
 * An unmanaged ECS system that queues pedestrian spawn requests and carries them out in a later
 * update. OnCreate allocates a persistent NativeQueue and stores it in a Singleton component on
 * the system's own entity. Callers enqueue events through that component. OnUpdate drains the
 * whole queue, choosing a prefab for each event and handing the spawn data and a command buffer to
 * ParkingSpawnHelper.Spawn. The Singleton and the system hold copies of one NativeQueue struct, so
 * both use the same native storage. OnDestroy disposes that storage.
 */
using Rentanix.DotsCity.Core;
using Rentanix.Extensions;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    [DisableAutoCreation, DisableAutoTypeRegistration, BurstCompile]
    public partial struct PedestrianSpawnQueueSystem : ISystem
    {
        public struct EventData
        {
            public Entity NodeEntity;
            public int SkinIndex;
        }

        public struct Singleton : IComponentData, IQueryTypeParameter, IEnableableComponent
        {
            internal NativeQueue<EventData> eventQueue;

            /// <summary>
            /// A skinIndex of -1 asks OnUpdate to pick a random prefab and skin.
            /// </summary>
            public void AddSpawnEvent(Entity nodeEntity, int skinIndex = -1)
            {
                eventQueue.Enqueue(new EventData { NodeEntity = nodeEntity, SkinIndex = skinIndex });
            }
        }

        private NativeQueue<EventData> eventQueue;

        public void OnCreate(ref SystemState state)
        {
            eventQueue = new NativeQueue<EventData>(Allocator.Persistent);

            var entityManager = state.EntityManager;

            Singleton singleton = new Singleton()
            {
                eventQueue = eventQueue,
            };

            entityManager.AddComponentData(state.SystemHandle, singleton);
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            eventQueue.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Returning early on an empty queue skips creating a command buffer and looking up
            // singletons.
            if (eventQueue.Count == 0)
                return;

            // Spawns are recorded into a command buffer and deferred, so they take effect when
            // BeginSimulationEntityCommandBufferSystem plays it back, not inside this loop.
            var entityCommandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>()
                 .CreateCommandBuffer(state.WorldUnmanaged);

            float time = (float)state.WorldUnmanaged.Time.ElapsedTime;

            BufferLookup<NodeConnectionDataElement> connectionLookup = SystemAPI.GetBufferLookup<NodeConnectionDataElement>(true);
            ComponentLookup<LocalToWorld> localToWorldLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true);

            var pedestrianConfig = SystemAPI.GetSingleton<PedestrianSettingsReference>();
            var pedestrianPrefabs = SystemAPI.GetSingletonBuffer<PedestrianEntityPrefabContainer>();

            // Every queued event is consumed in this one update, including those that end up
            // skipped.
            while (eventQueue.Count > 0)
            {
                var eventData = eventQueue.Dequeue();

                var nodeEntity = eventData.NodeEntity;
                var skinIndex = eventData.SkinIndex;

                // The generator's inputs are the elapsed time and the node entity.
                var rng = UnityMathematicsExtension.GetRandomGen(time, nodeEntity, 0);

                Entity prefabVehicleEntity = default;

                if (skinIndex == -1)
                {
                    // The random choice also reports the chosen skin through skinIndex, which is
                    // then passed on in the spawn data.
                    prefabVehicleEntity = pedestrianPrefabs.GetRandomPrefab(rng, out skinIndex);
                }
                else
                {
                    // An explicit skin index selects a buffer entry only when variants exist.
                    // Otherwise entry 0 is used whatever index was requested.
                    if (pedestrianPrefabs.HasPrefabVariants())
                    {
                        prefabVehicleEntity = pedestrianPrefabs[skinIndex].PrefabEntity;
                    }
                    else
                    {
                        prefabVehicleEntity = pedestrianPrefabs[0].PrefabEntity;
                    }
                }

                // Events whose chosen prefab is null are dropped without spawning.
                if (prefabVehicleEntity == Entity.Null)
                    continue;

                BlobAssetReference<PedestrianSettings> vehicleSettings = pedestrianConfig.Config;

                uint seed = UnityMathematicsExtension.GetSeed(time, nodeEntity.Index, 0);

                // The indexer expects the node entity to carry a NodeConnectionDataElement buffer.
                // Both lookups were requested read-only.
                DynamicBuffer<NodeConnectionDataElement> nodeConnectionData = connectionLookup[nodeEntity];

                ParkingSpawnHelper.ParkingSpawnData spawnData = new ParkingSpawnHelper.ParkingSpawnData
                {
                    Seed = seed,
                    PedestrianEntityPrefab = prefabVehicleEntity,
                    SpawnPointEntity = nodeEntity,
                    NodeConnectionData = nodeConnectionData,
                    WorldTransformLookup = localToWorldLookup,
                    SkinIndex = skinIndex,
                };

                ParkingSpawnHelper.Spawn(ref entityCommandBuffer, spawnData, vehicleSettings);
            }
        }
    }
}
