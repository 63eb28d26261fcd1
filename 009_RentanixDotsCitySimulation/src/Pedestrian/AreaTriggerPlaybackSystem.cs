/*
 * Producers put AreaTriggerInfo on the queue held in the Singleton on this system's entity, and
 * each update drains it. Expired impacts are removed first. Then every dequeued event adds
 * HasImpactTriggerTag and ImpactTriggerData with an end time, plus ProcessScaryRunningTag for fear
 * points. All changes go through the begin-simulation command buffer, so they take effect when
 * that buffer plays back, not during this update.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Tells the pedestrians that entered a trigger area so: each gets the impact of the area's trigger type for its
    /// configured duration (a fear point also marks where to run from), and can be triggered again once it is over.
    /// </summary>
    [UpdateInGroup(typeof(LateSimulationGroup))]
    [UpdateAfter(typeof(AreaTriggerSystem))]
    [DisableAutoCreation]
    public partial struct AreaTriggerPlaybackSystem : ISystem
    {
        public struct AreaTriggerInfo
        {
            public Entity Entity;
            public float3 TriggerPosition;
            public TriggerAreaType TriggerAreaType;

            public AreaTriggerInfo(Entity entity, float3 triggerPosition, TriggerAreaType triggerAreaType)
            {
                Entity = entity;
                TriggerPosition = triggerPosition;
                TriggerAreaType = triggerAreaType;
            }
        }

        public struct Singleton : IComponentData
        {
            public NativeQueue<AreaTriggerInfo> EventQueue;
        }

        public void OnCreate(ref SystemState state)
        {
            // The queue lives only in the Singleton. It is read back from there each update, and
            // in OnDestroy, where it is disposed.
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton { EventQueue = new NativeQueue<AreaTriggerInfo>(Allocator.Persistent) });
            state.RequireForUpdate<TriggerConfigReference>();
        }

        public void OnDestroy(ref SystemState state)
        {
            state.EntityManager.GetComponentData<Singleton>(state.SystemHandle).EventQueue.Dispose();
        }

        public void OnUpdate(ref SystemState state)
        {
            var commandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            // Elapsed world time, as a float, serves as the clock both for start times and for the
            // expiry test.
            var timestamp = (float)SystemAPI.Time.ElapsedTime;
            var eventQueue = state.EntityManager.GetComponentData<Singleton>(state.SystemHandle).EventQueue;
            ref var triggerDataConfigs = ref SystemAPI.GetSingleton<TriggerConfigReference>().Config.Value.TriggerDataConfigs;

            foreach (var (impact, entity) in SystemAPI.Query<RefRO<ImpactTriggerData>>().WithAll<HasImpactTriggerTag>().WithEntityAccess())
            {
                // An impact ends once the clock reaches EndTime. For example, an impact started at
                // 10 with duration 3 is removed at the first update with time 13 or later.
                if (impact.ValueRO.EndTime <= timestamp)
                {
                    commandBuffer.RemoveComponent<HasImpactTriggerTag>(entity);
                    commandBuffer.RemoveComponent<ImpactTriggerData>(entity);
                }
            }

            while (eventQueue.Count > 0)
            {
                var info = eventQueue.Dequeue();
                var type = (int)info.TriggerAreaType;
                // A trigger type past the end of the config array gets duration 0. EndTime then
                // equals now, and the impact is removed at the next update.
                var duration = type < triggerDataConfigs.Length ? triggerDataConfigs[type].ImpactTriggerDuration : 0;

                commandBuffer.AddComponent<HasImpactTriggerTag>(info.Entity);
                // Removals were recorded before these adds. So an entity whose old impact expired
                // this update and that is triggered again keeps the new impact after playback.
                commandBuffer.AddComponent(info.Entity, new ImpactTriggerData { Duration = duration, EndTime = timestamp + duration });

                if (info.TriggerAreaType == TriggerAreaType.FearPointTrigger)
                {
                    commandBuffer.AddComponent(info.Entity, new ProcessScaryRunningTag { TriggerPosition = info.TriggerPosition });
                }
            }
        }
    }
}
