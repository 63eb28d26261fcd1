/*
 * Builds a multi-map from cell hash to pedestrian snapshot every frame, for readers that take it
 * from the Singleton on the system entity. The map is created on the first update that has hashing
 * enabled, sized from the config capacity. Every update clears it and refills it with a job run on
 * the main thread. It is freed on destroy only if it was ever created.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// Every frame, the living pedestrians by their flat position in 10 m cells, when the NPC common config enables the hash map.
    /// A pedestrian crossing the road is an obstacle for cars.
    /// </summary>
    [UpdateInGroup(typeof(HashMapGroup))]
    [DisableAutoCreation]
    public partial struct NpcHashMapSystem : ISystem
    {
        public const float CellSize = 10f;

        private EntityQuery npcQuery;
        private NativeParallelMultiHashMap<int, NpcHashEntityComponent> hashMap;

        public void OnCreate(ref SystemState state)
        {
            npcQuery = SystemAPI.QueryBuilder().WithAll<AliveTag, PedestrianMovementSettings, StateComponent, LocalToWorld>().Build();
            state.RequireForUpdate<NpcCommonConfigReference>();
        }

        public void OnDestroy(ref SystemState state)
        {
            if (hashMap.IsCreated)
            {
                hashMap.Dispose();
            }
        }

        public void OnUpdate(ref SystemState state)
        {
            ref var config = ref SystemAPI.GetSingleton<NpcCommonConfigReference>().Config.Value;

            // Disabling is final: the system stops updating, so a config switched on later is not
            // picked up and the Singleton is never added.
            if (!config.HashEnabled)
            {
                state.Enabled = false;
                return;
            }

            if (!hashMap.IsCreated)
            {
                // Creation waits until here because the starting capacity comes from the config
                // blob, which is only guaranteed to exist once RequireForUpdate lets the update
                // run.
                hashMap = new NativeParallelMultiHashMap<int, NpcHashEntityComponent>(config.NpcHashMapCapacity, Allocator.Persistent);
                state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { NpcMultiHashMap = hashMap });
            }

            hashMap.Clear();
            var count = npcQuery.CalculateEntityCount();

            // Capacity only grows, up to the count of matching pedestrians, so the adds need no
            // resizing. For example, capacity 500 with 620 pedestrians becomes 620 and stays
            // there.
            if (hashMap.Capacity < count)
            {
                hashMap.Capacity = count;
            }

            // Run executes the job right away on the main thread, so the map is full when OnUpdate
            // returns.
            new HashJob { HashMap = hashMap }.Run();
        }

        public struct Singleton : IComponentData
        {
            public NativeParallelMultiHashMap<int, NpcHashEntityComponent> NpcMultiHashMap;
        }

        public struct NpcHashEntityComponent
        {
            public Entity Entity;
            public float3 Position;
            public bool IsObstacle;
        }

        [WithAll(typeof(AliveTag), typeof(PedestrianMovementSettings))]
        private partial struct HashJob : IJobEntity
        {
            public NativeParallelMultiHashMap<int, NpcHashEntityComponent> HashMap;

            private void Execute(Entity entity, in LocalToWorld worldTransform, in StateComponent stateComponent)
            {
                // The cell comes from Flat() of the position, while the full position is stored.
                // Only pedestrians whose state has the CrossingTheRoad flag get IsObstacle set.
                HashMap.Add(HashMapHelper.GetHashMapPosition(worldTransform.Position.Flat(), CellSize), new NpcHashEntityComponent
                {
                    Entity = entity,
                    Position = worldTransform.Position,
                    IsObstacle = stateComponent.HasActionStateFlag(ActionState.CrossingTheRoad),
                });
            }
        }
    }
}
