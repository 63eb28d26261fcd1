/*
 * Rebuilds a multi-map every frame from each DestinationComponent's node pair to the entities
 * holding it. Other systems reach the map through the Singleton on this system's entity. The map
 * is allocated once in OnCreate, cleared and refilled in OnUpdate, and disposed in OnDestroy.
 */
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Each frame, maps every walkway link (node left, node aimed at) to the pedestrians on it.
    /// The Singleton sits on the system entity.
    /// </summary>
    [UpdateInGroup(typeof(HashMapGroup))]
    public partial struct PedestrianPathHashMapSystem : ISystem
    {
        /// <summary>
        /// Holds a copy of the container handle, so readers share the system's map rather than a
        /// copy of its entries.
        /// </summary>
        public struct Singleton : IComponentData
        {
            public NativeParallelMultiHashMap<EntityPair, HashEntity> HashMap;
        }

        public struct HashEntity
        {
            public Entity Entity;
        }

        private NativeParallelMultiHashMap<EntityPair, HashEntity> hashMap;

        public void OnCreate(ref SystemState state)
        {
            // 256 is only a starting capacity; the single-threaded Add grows the map when there
            // are more pedestrians.
            hashMap = new NativeParallelMultiHashMap<EntityPair, HashEntity>(256, Allocator.Persistent);
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { HashMap = hashMap });
        }

        public void OnDestroy(ref SystemState state)
        {
            hashMap.Dispose();
        }

        public void OnUpdate(ref SystemState state)
        {
            // Clear drops last frame's entries but keeps the allocation.
            hashMap.Clear();

            foreach (var (destination, entity) in SystemAPI.Query<RefRO<DestinationComponent>>().WithEntityAccess())
            {
                var link = new EntityPair(destination.ValueRO.PreviuosDestinationNode, destination.ValueRO.DestinationNode);
                // Several pedestrians on the same link all stay under one key.
                hashMap.Add(link, new HashEntity { Entity = entity });
            }
        }
    }
}
