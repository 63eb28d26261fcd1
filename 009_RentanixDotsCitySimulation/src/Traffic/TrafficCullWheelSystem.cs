/*
 * Disables wheel handling for traffic vehicles that are neither culled nor in camera view and
 * still have wheels enabled. OnUpdate runs a Burst job over the query built in OnCreate. For each
 * matching vehicle, the job clears the vehicle's wheels-enabled flag and turns off
 * WheelHandlingTag on every wheel entity in its buffer.
 */
using System.Runtime.CompilerServices;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct TrafficCullWheelSystem : ISystem
    {
        [BurstCompile]
        [WithAll(typeof(TrafficTag))]
        [WithNone(typeof(CulledEventTag), typeof(InViewOfCameraTag))]
        private partial struct CullWheelJob : IJobEntity
        {
            /// <summary>
            /// The wheel entities are separate from the vehicle entity being iterated, so their
            /// enabled bits are set through this lookup.
            /// </summary>
            public ComponentLookup<WheelHandlingTag> WheelHandlingLookup;

            private void Execute(EnabledRefRW<TrafficWheelsEnabledTag> trafficWheelsEnabledTagRW, in DynamicBuffer<VehicleWheel> wheels)
            {
                // Once this enableable tag is off, the vehicle no longer matches the query and is
                // not processed again until the tag is re-enabled.
                trafficWheelsEnabledTagRW.ValueRW = false;

                for (int i = 0; i < wheels.Length; i++)
                {
                    WheelHandlingLookup.SetComponentEnabled(wheels[i].WheelEntity, false);
                }
            }
        }

        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                .WithAll<CullWheelTag, TrafficTag, VehicleWheel>()
                .WithNone<CulledEventTag, InViewOfCameraTag>()
                .WithAllRW<TrafficWheelsEnabledTag>().Build();

            // While no vehicle matches, OnUpdate is skipped entirely.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var cullTrafficWheelsJob = new CullWheelJob()
            {
                WheelHandlingLookup = SystemAPI.GetComponentLookup<WheelHandlingTag>(),
            };

            // Single-threaded Schedule keeps the lookup writes to wheel entities from racing
            // across workers.
            state.Dependency = cullTrafficWheelsJob.Schedule(updateGroup, state.Dependency);
        }
    }
}
