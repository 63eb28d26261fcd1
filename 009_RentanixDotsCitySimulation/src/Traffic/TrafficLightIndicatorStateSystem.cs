/*
 * Derives the light flags of each traffic vehicle every frame: blinker side, reverse, brake and
 * engine on. The system builds a TrafficTag query only to gate its update, then schedules a Burst
 * parallel entity job that reads the target direction, throttle input, speed and two tags through
 * lookups. The job writes each field of VehicleLightComponent only when the new value differs from
 * the stored one.
 */
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    [BurstCompile]
    public partial struct TrafficLightIndicatorStateSystem : ISystem
    {
        private EntityQuery vehicleQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            vehicleQuery = SystemAPI.QueryBuilder().WithAll<TrafficTag>().Build();
            // OnUpdate is skipped while no entity has TrafficTag, so no job is scheduled when
            // there are no traffic vehicles.
            state.RequireForUpdate(vehicleQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new BlinkerStateJob()
            {
                CarEngineStartedTagLookup = SystemAPI.GetComponentLookup<CarEngineStartedTag>(true),
                TrafficChangingLaneEventLookup = SystemAPI.GetComponentLookup<TrafficChangingLaneEventTag>(true)
            };

            // Both lookups are read-only, which lets the job run in parallel across chunks,
            // chained after the system's existing dependency.
            state.Dependency = job.ScheduleParallel(state.Dependency);
        }

        [WithAll(typeof(TrafficTag))]
        [BurstCompile]
        private partial struct BlinkerStateJob : IJobEntity
        {
            [ReadOnly] public ComponentLookup<CarEngineStartedTag> CarEngineStartedTagLookup;
            [ReadOnly] public ComponentLookup<TrafficChangingLaneEventTag> TrafficChangingLaneEventLookup;

            void Execute(Entity entity, ref VehicleLightComponent vehicleLightComponent, in TrafficTargetDirectionComponent targetDirectionComponent,
                in VehicleInputReader vehicleInputReader, in SpeedComponent speedComponent)
            {
                var blinkerState = BlinkerState.None;

                // The lane-change tag counts only when the entity has it and it is enabled, so a
                // disabled tag leaves the vehicle on the plain direction rule.
                var isChangingLane = TrafficChangingLaneEventLookup.HasComponent(entity) && TrafficChangingLaneEventLookup.IsComponentEnabled(entity);

                if (!isChangingLane)
                {
                    // Outside a lane change, Direction 0 keeps the blinker at None; -1 gives Left
                    // and any other value gives Right.
                    if (targetDirectionComponent.Direction != 0)
                    {
                        blinkerState = (targetDirectionComponent.Direction == -1)
                           ? BlinkerState.Left
                           : BlinkerState.Right;
                    }
                }
                else
                {
                    // While changing lane, any direction other than -1, including 0, yields Right.
                    blinkerState = (targetDirectionComponent.Direction == -1)
                           ? BlinkerState.Left
                           : BlinkerState.Right;
                }

                if (vehicleLightComponent.BlinkerState != blinkerState)
                {
                    vehicleLightComponent.BlinkerState = blinkerState;
                }

                // Example: speed -2 with throttle -1 gives reverse; speed 0 with throttle 0 gives
                // brake; speed -2 with throttle 0.5 gives neither.
                var reverse = (speedComponent.Value < 0 && vehicleInputReader.Throttle < 0);
                var brake = !reverse && (speedComponent.Value >= 0 && vehicleInputReader.Throttle <= 0);
                // Engine state rests on the tag's presence alone, with no enabled check.
                var engineOn = CarEngineStartedTagLookup.HasComponent(entity);

                if (vehicleLightComponent.Reverse != reverse)
                {
                    vehicleLightComponent.Reverse = reverse;
                }

                if (vehicleLightComponent.EngineOn != engineOn)
                {
                    vehicleLightComponent.EngineOn = engineOn;
                }

                if (vehicleLightComponent.Braking != brake)
                {
                    vehicleLightComponent.Braking = brake;
                }
            }
        }
    }
}
