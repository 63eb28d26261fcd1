/*
 * Rebuilds a multi-map from cell hash to car snapshot every frame. OnCreate allocates the map and
 * publishes it in Singleton on the system entity. OnUpdate clears and refills it, and OnDestroy
 * frees it. The Singleton copy shares the map's native storage, so readers see whatever the last
 * update wrote.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Hashes the living cars by the ground cell they stand in (HashMapHelper, 10 m cells) each
    /// frame, for the pedestrians that look for cars around them; the Singleton sits on the
    /// system entity.
    /// </summary>
    [UpdateInGroup(typeof(HashMapGroup))]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct CarHashMapSystem : ISystem
    {
        public const float CellSize = 10f;

        public struct Singleton : IComponentData
        {
            public NativeParallelMultiHashMap<int, CarHashEntityComponent> CarHashMap;
        }

        private NativeParallelMultiHashMap<int, CarHashEntityComponent> carHashMap;

        public void OnCreate(ref SystemState state)
        {
            // 256 is only the starting capacity; single-threaded Add grows the map as more cars
            // arrive.
            carHashMap = new NativeParallelMultiHashMap<int, CarHashEntityComponent>(256, Allocator.Persistent);
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { CarHashMap = carHashMap });
        }

        public void OnDestroy(ref SystemState state)
        {
            carHashMap.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            carHashMap.Clear();

            // WithDisabled needs PooledEventTag present and switched off. A car without that
            // component is never hashed, and a pooled car with the tag on is skipped as well.
            foreach (var (transform, bounds, speed, entity) in SystemAPI.Query<RefRO<LocalTransform>, RefRO<BoundsComponent>, RefRO<SpeedComponent>>().WithAll<TrafficTag, AliveTag>().WithDisabled<PooledEventTag>().WithEntityAccess())
            {
                // Velocity is the forward direction scaled by the scalar speed. For example, a car
                // facing +z at speed 5 stores (0, 0, 5).
                carHashMap.Add(HashMapHelper.GetHashMapPosition(transform.ValueRO.Position, CellSize), new CarHashEntityComponent
                {
                    Entity = entity,
                    Position = transform.ValueRO.Position,
                    Rotation = transform.ValueRO.Rotation,
                    BoundsSize = bounds.ValueRO.Size,
                    BoundsExtents = bounds.ValueRO.Extents,
                    Velocity = transform.ValueRO.Forward() * speed.ValueRO.Value,
                });
            }
        }
    }
}
