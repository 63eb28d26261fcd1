/*
 * Every second or so of accumulated frame time, pushes the positions of non-user-spawned traffic
 * vehicles to TrafficPositionQueryManager and copies them into each vehicle's VehicleSpatialData,
 * adding that component where missing. The manager's zone watchers then read those components, and
 * pending enter callbacks are flushed later on the main thread.
 */
using DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.System
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public partial struct VehicleZoneSystem : ISystem
    {
        /// <summary>
        /// Seconds since the last refresh. It is reset to zero rather than reduced, so overshoot is
        /// dropped: 1.03 s accumulated restarts the count at 0.
        /// </summary>
        float elapsed;

        const float UpdateInterval = 1f;

        public void OnCreate(ref SystemState state)
        {
            // The system does not update until an entity with TrafficTag exists.
            state.RequireForUpdate<TrafficTag>();
        }

        public void OnUpdate(ref SystemState state)
        {
            var deltaTime = state.WorldUnmanaged.Time.DeltaTime;

            elapsed += deltaTime;

            if (elapsed < UpdateInterval)
            {
                return;
            }

            TrafficPositionQueryManager.instance.Clear();

            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            // The component is added through the command buffer because structural changes can't
            // happen during query iteration. These entities stay out of the second loop until
            // playback.
            foreach (var (_, localTransform, entity) in SystemAPI.Query<RefRO<TrafficTag>, RefRO<LocalTransform>>().WithEntityAccess().WithNone<UserSpawnedVehicleTag>().WithNone<VehicleSpatialData>())
            {
                var position = localTransform.ValueRO.Position;
                TrafficPositionQueryManager.instance.UpdateEntity(entity, position);
                ecb.AddComponent(entity, new VehicleSpatialData { Position = position });
            }

            foreach (var (_, localTransform, spatialData, entity) in SystemAPI.Query<RefRO<TrafficTag>, RefRO<LocalTransform>, RefRW<VehicleSpatialData>>().WithEntityAccess().WithNone<UserSpawnedVehicleTag>())
            {
                var position = localTransform.ValueRO.Position;
                TrafficPositionQueryManager.instance.UpdateEntity(entity, position);
                spatialData.ValueRW.Position = position;
            }

            // Playback comes before the lookup below, so zone watchers see the newly added
            // components.
            ecb.Playback(state.EntityManager);
            ecb.Dispose();

            elapsed = 0;

            var spatialDataLookup = state.GetComponentLookup<VehicleSpatialData>(isReadOnly: true);

            TrafficPositionQueryManager.instance.UpdateZoneWatchers(spatialDataLookup);

            // Without a dispatcher instance, the callback flush is skipped for this refresh.
            if (UnityMainThreadDispatcher.Instance() != null)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    TrafficPositionQueryManager.instance?.FlushPendingEnterCallbacks();
                });
            }
        }
    }
}
