/*
 * Turns off wheel processing for traffic vehicles that no longer carry AliveTag. OnCreate builds a
 * query of traffic entities whose wheels-enabled tag is still on and that own a VehicleWheel
 * buffer. OnUpdate schedules CullWheelJob over that query. The job switches the tag off, disables
 * WheelHandlingTag on every listed wheel entity, and disables VehicleOutput on the vehicle when it
 * has one. Because the system is not auto-created, it runs only if something adds it to the world.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Custom;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    [UpdateInGroup(typeof(SimulationGroup))]
    public partial struct TrafficDisableWheelSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                .WithAll<TrafficTag, TrafficWheelsEnabledTag, VehicleWheel>()
                .WithNone<AliveTag>()
                .Build();

            // The update is skipped entirely while no entity matches the query.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new CullWheelJob
            {
                commandBuffer = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                WheelHandlingLookup = SystemAPI.GetComponentLookup<WheelHandlingTag>(),
                VehicleOutputLookup = SystemAPI.GetComponentLookup<VehicleOutput>(),
            };

            state.Dependency = job.ScheduleByRef(updateGroup, state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(TrafficTag), typeof(TrafficWheelsEnabledTag))]
        [WithNone(typeof(AliveTag))]
        public partial struct CullWheelJob : IJobEntity
        {
            public EntityCommandBuffer commandBuffer;
            public ComponentLookup<WheelHandlingTag> WheelHandlingLookup;

            [NativeDisableContainerSafetyRestriction]
            public ComponentLookup<VehicleOutput> VehicleOutputLookup;

            private void Execute(in Entity entity, EnabledRefRW<TrafficWheelsEnabledTag> trafficWheelsEnabledTagRW, in DynamicBuffer<VehicleWheel> wheels)
            {
                // Clearing this enableable tag drops the vehicle from the query, so each vehicle
                // is handled once until the tag is enabled again.
                trafficWheelsEnabledTagRW.ValueRW = false;

                for (int j = 0; j < wheels.Length; j++)
                {
                    // Wheels are separate entities, so they are reached through the lookup by the
                    // entity stored in each buffer element rather than through the query.
                    WheelHandlingLookup.SetComponentEnabled(wheels[j].WheelEntity, false);
                }

                // Vehicles without a VehicleOutput component are left as they are; only its
                // enabled state is changed, never its data.
                if (VehicleOutputLookup.HasComponent(entity))
                {
                    VehicleOutputLookup.SetComponentEnabled(entity, false);
                }
            }
        }
    }
}
