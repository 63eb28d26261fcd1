/*
 * Sets throttle and handbrake for each driven traffic car with a started engine that is neither
 * idle nor initializing, based on obstacle flags, path direction and speed limit. OnCreate builds
 * the entity query and requires the traffic settings singleton. OnUpdate schedules InputJob in
 * parallel over that query, after the work already in state.Dependency. The job reads the optional
 * obstacle components through read-only lookups, then writes VehicleInputReader and the enabled
 * state of TrafficBackwardMovementTag.
 */
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficInputGroup), OrderLast = true)]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficInputSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate; it gates the update and is also the set of entities the job runs
        /// over.
        /// </summary>
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithDisabled<TrafficIdleTag, TrafficInitTag>()
                .WithAllRW<VehicleInputReader>()
                .WithPresentRW<TrafficBackwardMovementTag>()
                .WithAll<HasDriverTag, CarEngineStartedTag, TrafficTag, TrafficObstacleComponent, TrafficPathComponent, SpeedComponent, TrafficMovementComponent>()
                .Build();

            // The system skips its update while no entity matches or the settings singleton is
            // absent, so GetSingleton in OnUpdate can rely on it.
            state.RequireForUpdate(updateQuery);
            state.RequireForUpdate<TrafficSettingsConfigBlobReference>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var trafficInputSchedule = new InputJob
            {
                TrafficNpcObstacleLookup = SystemAPI.GetComponentLookup<TrafficNpcObstacleComponent>(true),
                TrafficRaycastObstacleLookup = SystemAPI.GetComponentLookup<TrafficRaycastObstacleComponent>(true),
                TrafficSettingsConfigBlobReference = SystemAPI.GetSingleton<TrafficSettingsConfigBlobReference>(),
            }
            .ScheduleParallel(updateQuery, state.Dependency);

            // Storing the handle lets later systems that touch the same components wait for this
            // job.
            state.Dependency = trafficInputSchedule;
        }

        [WithAll(typeof(HasDriverTag), typeof(CarEngineStartedTag), typeof(TrafficTag))]
        [WithDisabled(typeof(TrafficIdleTag), typeof(TrafficInitTag))]
        [BurstCompile]
        private partial struct InputJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<TrafficNpcObstacleComponent> TrafficNpcObstacleLookup;

            [ReadOnly]
            public ComponentLookup<TrafficRaycastObstacleComponent> TrafficRaycastObstacleLookup;

            [ReadOnly]
            public TrafficSettingsConfigBlobReference TrafficSettingsConfigBlobReference;

            private void Execute(
                Entity entity,
                ref VehicleInputReader trafficInputComponent,
                EnabledRefRW<TrafficBackwardMovementTag> trafficBackwardMovementTagRW,
                in TrafficObstacleComponent carObstacleComponent,
                in TrafficPathComponent trafficPathComponent,
                in TrafficMovementComponent trafficMovementComponent,
                in SpeedComponent speedComponent)
            {
                var hasNpcObstacle = false;
                var hasRaycastObstacle = false;
                var hasExternalForce = false;

                // These components are read through lookups because an entity may lack them; a
                // missing one counts as no obstacle.
                if (TrafficNpcObstacleLookup.HasComponent(entity))
                {
                    hasNpcObstacle = TrafficNpcObstacleLookup[entity].HasObstacle;
                }

                if (TrafficRaycastObstacleLookup.HasComponent(entity))
                {
                    // A raycast hit counts only when IgnoreTarget is false.
                    hasRaycastObstacle = TrafficRaycastObstacleLookup[entity].HasObstacle && !TrafficRaycastObstacleLookup[entity].IgnoreTarget;
                }

                hasExternalForce = carObstacleComponent.HasObstacle;

                var hasObstacle = hasNpcObstacle || hasRaycastObstacle || hasExternalForce;

                // 0 means stop and 1 means full throttle in the current path direction.
                float targetDirection = hasObstacle ? 0 : 1;

                bool isMoveBackward = trafficPathComponent.PathDirection == Rentanix.Gameplay.Road.PathForwardType.Backward;
                float currentDirectionMovement = 1;

                // On a backward path the sign flips, so a clear road gives -1 and an obstacle
                // still gives 0.
                if (isMoveBackward)
                {
                    currentDirectionMovement = -1;
                    targetDirection *= currentDirectionMovement;
                }

                // This overrides the obstacle result when the car is over a positive limit and
                // already moving in its path direction. With BrakingRate 0.5 on a forward path,
                // speed 12 and limit 10 give throttle -0.5; on a backward path they give +0.5. A
                // limit of 0 disables this check.
                if (speedComponent.Value > speedComponent.CurrentLimit && speedComponent.CurrentLimit > 0 && trafficMovementComponent.CurrentMovementDirection == currentDirectionMovement)
                {
                    targetDirection = currentDirectionMovement * -TrafficSettingsConfigBlobReference.Reference.Value.BrakingRate;
                }

                // The backward tag is only touched when the throttle value actually changes.
                if (trafficInputComponent.Throttle != targetDirection)
                {
                    trafficInputComponent.Throttle = targetDirection;

                    if (isMoveBackward)
                    {
                        if (!trafficBackwardMovementTagRW.ValueRW)
                        {
                            trafficBackwardMovementTagRW.ValueRW = true;
                        }
                    }
                    else
                    {
                        // On a forward path, a negative braking throttle leaves the tag set; it
                        // clears only once throttle is 0 or above.
                        if (trafficBackwardMovementTagRW.ValueRW && trafficInputComponent.Throttle >= 0)
                        {
                            trafficBackwardMovementTagRW.ValueRW = false;
                        }
                    }
                }

                // The handbrake is written every frame, whether or not the throttle changed.
                var handBrakeTarget = (hasObstacle) ? 1 : 0;

                trafficInputComponent.HandbrakeInput = handBrakeTarget;
            }
        }
    }
}
