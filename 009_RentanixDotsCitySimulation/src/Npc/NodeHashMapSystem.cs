/*
 * Builds a one-time spatial hash of node entities and answers nearest-node queries against it. The
 * first OnUpdate runs once any NodeSettingsComponent entity exists. It sizes a multi-hash map to
 * the node count and attaches the map to the system's own entity as Singleton. It then fills the
 * map synchronously with HashMapJob, keyed by grid cell, and disables itself. Static
 * GetClosestNode lazily copies Singleton from the default world, searches the nine cells around a
 * point and can fall back to scanning every node. OnDestroy disposes the map and clears the cached
 * state.
 */
using Rentanix.Extensions;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Npc
{
    [UpdateInGroup(typeof(HashMapGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct NodeHashMapSystem : ISystem
    {
        /// <summary>
        /// The job and the lookup must both use this value, or lookup keys will not match stored
        /// keys.
        /// </summary>
        public const float CellSize = 20f;

        private EntityQuery query;
        private NativeParallelMultiHashMap<int, NodeEntityComponent> hashMap;

        /// <summary>
        /// Copy of the system's Singleton component; the map handle inside it points at the same
        /// native storage as the system's map.
        /// </summary>
        private static Singleton singleton;

        public static bool Initialized { get; private set; }

        public static void Register()
        {
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<NodeHashMapSystem, HashMapGroup>();
        }

        /// <summary>
        /// Can only succeed after OnUpdate has added Singleton to the system entity; calling it
        /// earlier asks for a component that is not there yet.
        /// </summary>
        public static Entity GetClosestNode(float3 position, out float3 nodePos, bool iterateAllOnFail = true)
        {
            if (!Initialized)
            {
                Initialized = true;

                // The system handle identifies the entity that OnUpdate attached Singleton to.
                var unmanagedSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem(typeof(NodeHashMapSystem));
                singleton = World.DefaultGameObjectInjectionWorld.EntityManager.GetComponentData<Singleton>(unmanagedSystem);
                Initialized = true;
            }

            return singleton.GetClosestNode(position, out nodePos, iterateAllOnFail);
        }

        void ISystem.OnCreate(ref SystemState state)
        {
            query = SystemAPI.QueryBuilder().WithAll<NodeSettingsComponent>().Build();
            // Holds back OnUpdate until at least one node entity exists.
            state.RequireForUpdate(query);
        }

        void ISystem.OnDestroy(ref SystemState state)
        {
            // If OnUpdate never ran, the field is still a default map, so this guard skips
            // disposal.
            if (hashMap.IsCreated)
            {
                hashMap.Dispose();
            }

            // Clearing the flag makes the next lookup fetch Singleton again instead of using the
            // disposed map.
            Initialized = false;
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            // Each node adds exactly one entry, so the node count is the needed capacity.
            hashMap = new NativeParallelMultiHashMap<int, NodeEntityComponent>(query.CalculateEntityCount(), Allocator.Persistent);

            var entityMapSingleton = state.EntityManager;

            // Attaching the map to the system entity is how static callers reach it without a
            // system reference.
            entityMapSingleton.AddComponentData(state.SystemHandle, new Singleton
            {
                NpcMultiHashMap = hashMap
            });

            var hashMapJob = new HashMapJob
            {
                HashMap = hashMap,
                CellSize = CellSize,
            };

            // Run executes on the main thread, so the map is complete before the system disables
            // itself.
            hashMapJob.Run();

            // The map is built once; nodes created or moved later are not reflected.
            state.Enabled = false;
        }

        public struct Singleton : IComponentData
        {
            public NativeParallelMultiHashMap<int, NodeEntityComponent> NpcMultiHashMap;

            public Entity GetClosestNode(float3 position, out float3 nodeNos, bool iterateAllOnFail = true)
            {
                // Squared distances keep the same ordering without a square root; for example, a
                // node at (3,0,4) from the origin gives 25.
                var closestDistance = float.MaxValue;
                var closestEntity = Entity.Null;
                nodeNos = default;

                // Uses the same position flattening and CellSize as HashMapJob, so the keys line
                // up with the stored ones.
                var hashMapPositions = HashMapHelper.GetHashMapPosition9Cells(position.Flat(), CellSize);

                for (int i = 0; i < hashMapPositions.Length; i++)
                {
                    if (NpcMultiHashMap.TryGetFirstValue(hashMapPositions[i], out var nodeEntityComponent, out var iterator))
                    {
                        do
                        {
                            var distance = math.distancesq(nodeEntityComponent.Position, position);

                            // Strict comparison keeps the first node found when distances tie.
                            if (distance < closestDistance)
                            {
                                closestDistance = distance;
                                closestEntity = nodeEntityComponent.Entity;
                                nodeNos = nodeEntityComponent.Position;
                            }
                        }
                        while (NpcMultiHashMap.TryGetNextValue(out nodeEntityComponent, ref iterator));
                    }
                }

                hashMapPositions.Dispose();

                // The full scan runs only when none of the nine cells held a node. If the map is
                // empty, the method returns Entity.Null and nodeNos stays default.
                if (closestEntity == Entity.Null && iterateAllOnFail)
                {
                    closestDistance = float.MaxValue;

                    foreach (var keyValue in NpcMultiHashMap)
                    {
                        var distance = math.distancesq(keyValue.Value.Position, position);

                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closestEntity = keyValue.Value.Entity;
                            nodeNos = keyValue.Value.Position;
                        }
                    }
                }

                return closestEntity;
            }
        }

        [WithAll(typeof(NodeSettingsComponent))]
        [BurstCompile]
        public partial struct HashMapJob : IJobEntity
        {
            /// <summary>
            /// The job is only executed through Run, one entity at a time, so the map receives no
            /// concurrent writes.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            public NativeParallelMultiHashMap<int, NodeEntityComponent> HashMap;
            [ReadOnly] public float CellSize;

            void Execute(Entity entity, in LocalTransform transform)
            {
                int hashMapPosition = HashMapHelper.GetHashMapPosition(transform.Position.Flat(), CellSize);

                NodeEntityComponent nodeEntityComponent = new NodeEntityComponent
                {
                    Entity = entity,
                    Position = transform.Position,
                };

                HashMap.Add(hashMapPosition, nodeEntityComponent);
            }
        }

        /// <summary>
        /// Stores the node's position as of build time, so lookups never read transforms.
        /// </summary>
        public struct NodeEntityComponent
        {
            public Entity Entity;
            public float3 Position;
        }
    }
}
