/*
 * Enables wheel handling on traffic vehicles that are alive, in camera view and marked with
 * CullWheelTag, and whose wheels-enabled flag and culled event are both disabled. OnCreate builds
 * the matching query and OnUpdate schedules a job over the same filter, so each vehicle is handled
 * once per flag reset.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(LateSimulationGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficEnableWheelSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder().
                WithDisabled<CulledEventTag, TrafficWheelsEnabledTag>().
                WithAll<CullWheelTag>().
                WithAll<TrafficTag>().
                WithAll<InViewOfCameraTag, Rentanix.DotsCity.Core.AliveTag>().
                Build();

            // Without matching entities the system skips OnUpdate and schedules no job.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            new EnableWheelJob()
            {
                // false requests write access, which SetComponentEnabled on the wheel entities
                // needs.
                WheelHandlingLookup = SystemAPI.GetComponentLookup<WheelHandlingTag>(false)
            }.ScheduleByRef();
        }

        [BurstCompile]
        [WithAll(typeof(InViewOfCameraTag), typeof(TrafficTag), typeof(CullWheelTag), typeof(Rentanix.DotsCity.Core.AliveTag))]
        [WithDisabled(typeof(CulledEventTag), typeof(TrafficWheelsEnabledTag))]
        partial struct EnableWheelJob : IJobEntity
        {
            public ComponentLookup<WheelHandlingTag> WheelHandlingLookup;

            private void Execute(EnabledRefRW<TrafficWheelsEnabledTag> trafficWheelsEnabledTagRW, in DynamicBuffer<VehicleWheel> wheels)
            {
                // Enabling the flag drops this vehicle out of the job's disabled filter on later
                // updates.
                trafficWheelsEnabledTagRW.ValueRW = true;

                for (int i = 0; i < wheels.Length; i++)
                {
                    // Each wheel is a separate entity, so it is reached through the lookup rather
                    // than the job's own components.
                    WheelHandlingLookup.SetComponentEnabled(wheels[i].WheelEntity, true);
                }
            }
        }
    }
}
