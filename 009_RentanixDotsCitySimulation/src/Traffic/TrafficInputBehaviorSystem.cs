/*
 * Computes throttle and handbrake input each frame for traffic cars that have a driver and a
 * started engine and are neither idle nor initializing. Obstacle flags from up to three sources
 * are merged: any obstacle cuts throttle to zero and applies the handbrake. The target throttle is
 * then negated on backward paths, replaced by braking when over the speed limit, and held back by
 * an idle delay before pulling away. It is eased toward with the car's acceleration rate. OnCreate
 * builds the query and update requirements, and OnUpdate fills the job with read-only lookups, the
 * settings singleton and world time, then schedules it in parallel.
 */
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficInputGroup), OrderLast = true)]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficInputBehaviorSystem : ISystem
    {
        /// <summary>
        /// Repeats the job's attribute filters and Execute parameters, so the job can be scheduled
        /// over it, and also gates the system's updates.
        /// </summary>
        private EntityQuery updateQuery;

        [WithDisabled(typeof(TrafficIdleTag), typeof(TrafficInitTag))]
        [WithAll(typeof(HasDriverTag), typeof(CarEngineStartedTag), typeof(TrafficTag))]
        [BurstCompile]
        partial struct InputJob : IJobEntity
        {
            /// <summary>
            /// Not every car carries these components; a missing one counts as no obstacle.
            /// </summary>
            [ReadOnly] public ComponentLookup<TrafficNpcObstacleComponent> TrafficNpcObstacleLookup;
            [ReadOnly] public ComponentLookup<TrafficRaycastObstacleComponent> TrafficRaycastObstacleLookup;
            [ReadOnly] public TrafficSettingsConfigBlobReference TrafficSettingsConfigBlobReference;

            /// <summary>
            /// Elapsed world time cast to float, compared against the stored InputTime deadline.
            /// </summary>
            [ReadOnly] public float Timestamp;
            [ReadOnly] public float DeltaTime;

            void Execute(Entity entity,
                         ref VehicleInputReader trafficInputComponent,
                         ref TrafficBehaviorComponent trafficBehaviorComponent,
                         EnabledRefRW<TrafficBackwardMovementTag> trafficBackwardMovementTagRW,
                         in TrafficObstacleComponent carObstacleComponent,
                         in TrafficPathComponent trafficPathComponent,
                         in SpeedComponent speedComponent)
            {
                bool trafficNpcObstacle = false;
                bool raycastObstacle = false;
                bool localObstacle = false;

                if (TrafficNpcObstacleLookup.HasComponent(entity))
                {
                    trafficNpcObstacle = TrafficNpcObstacleLookup[entity].HasObstacle;
                }

                if (TrafficRaycastObstacleLookup.HasComponent(entity))
                {
                    raycastObstacle = TrafficRaycastObstacleLookup[entity].HasObstacle;
                }

                localObstacle = carObstacleComponent.HasObstacle;

                var hasObstacle = trafficNpcObstacle || raycastObstacle || localObstacle;

                float desiredThrottle = hasObstacle ? 0 : 1;

                var pathDirection = trafficPathComponent.PathDirection;

                var backwardMovement = pathDirection == Rentanix.Gameplay.Road.PathForwardType.Backward;

                float directionModifier = 1f;

                if (backwardMovement)
                {
                    directionModifier = -1f;
                    // On a backward path a clear road gives -1 and a blocked one stays 0.
                    desiredThrottle *= directionModifier;
                }

                // A limit of zero or below skips this check. With BrakingRate 0.5 the target
                // becomes -0.5 forward or +0.5 backward, which also clears InputTime below.
                if (speedComponent.Value > speedComponent.CurrentLimit && speedComponent.CurrentLimit > 0)
                {
                    desiredThrottle = directionModifier * -TrafficSettingsConfigBlobReference.Reference.Value.BrakingRate;
                }

                if (desiredThrottle == 1)
                {
                    // Example: a car at speed 0.05 with IdleInputDuration 2 at Timestamp 10 gets
                    // InputTime 12. It returns early, and so does every frame until Timestamp
                    // reaches 12. These early returns leave throttle, the backward tag and the
                    // handbrake unchanged. InputTime then stays non-zero until the target drops
                    // below 1.
                    if (trafficBehaviorComponent.InputTime == 0 && trafficBehaviorComponent.IdleInputDuration > 0)
                    {
                        if (speedComponent.Value < 0.1f)
                        {
                            trafficBehaviorComponent.InputTime = Timestamp + trafficBehaviorComponent.IdleInputDuration;
                            return;
                        }
                    }
                    else
                    {
                        if (trafficBehaviorComponent.InputTime > Timestamp)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    trafficBehaviorComponent.InputTime = 0;
                }

                // Stopping, braking and reverse targets are applied at once, without easing.
                if (trafficBehaviorComponent.AccelerationRate == 0 || desiredThrottle <= 0)
                {
                    trafficInputComponent.Throttle = desiredThrottle;
                }
                else
                {
                    // Coming out of a negative throttle, the value is set to the target so the
                    // lerp below yields it directly instead of climbing up from below zero.
                    if (trafficInputComponent.Throttle < 0 && desiredThrottle > 0)
                    {
                        trafficInputComponent.Throttle = desiredThrottle;
                    }

                    // Example: throttle 0.2, rate 2, DeltaTime 0.1 gives 0.2 + 0.2 × 0.8 = 0.36.
                    trafficInputComponent.Throttle = math.lerp(trafficInputComponent.Throttle, desiredThrottle, trafficBehaviorComponent.AccelerationRate * DeltaTime);
                }

                // The tag is enabled as soon as the path is backward. It is cleared only once
                // throttle is no longer negative, so it persists through a switch to forward while
                // throttle is still below zero.
                if (backwardMovement)
                {
                    if (!trafficBackwardMovementTagRW.ValueRW)
                    {
                        trafficBackwardMovementTagRW.ValueRW = true;
                    }
                }
                else
                {
                    if (trafficBackwardMovementTagRW.ValueRW && trafficInputComponent.Throttle >= 0)
                    {
                        trafficBackwardMovementTagRW.ValueRW = false;
                    }
                }

                // Full handbrake whenever any obstacle is present, independent of throttle.
                trafficInputComponent.HandbrakeInput = hasObstacle ? 1 : 0;
            }
        }

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithDisabled<TrafficIdleTag, TrafficInitTag>()
                .WithAllRW<VehicleInputReader, TrafficBehaviorComponent>()
                .WithPresentRW<TrafficBackwardMovementTag>()
                .WithAll<HasDriverTag, CarEngineStartedTag, TrafficTag, TrafficObstacleComponent, TrafficPathComponent, SpeedComponent>()
                .Build();

            state.RequireForUpdate(updateQuery);
            // Guarantees that the GetSingleton call in OnUpdate finds the settings.
            state.RequireForUpdate<TrafficSettingsConfigBlobReference>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new InputJob()
            {
                TrafficNpcObstacleLookup = SystemAPI.GetComponentLookup<TrafficNpcObstacleComponent>(true),
                TrafficRaycastObstacleLookup = SystemAPI.GetComponentLookup<TrafficRaycastObstacleComponent>(true),
                TrafficSettingsConfigBlobReference = SystemAPI.GetSingleton<TrafficSettingsConfigBlobReference>(),
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
            };

            // Chained onto the system dependency; the lookups are read-only, so entities can be
            // processed in parallel.
            state.Dependency = job.ScheduleParallel(updateQuery, state.Dependency);
        }
    }
}
