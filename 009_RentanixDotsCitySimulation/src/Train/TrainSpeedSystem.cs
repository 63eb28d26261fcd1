/*
 * Updates train speed on each fixed traffic step: every alive train parent entity moves its speed
 * toward a limit scaled by throttle input, then gets a velocity along its forward axis. OnCreate
 * makes the system run only while a path graph singleton and matching train entities exist.
 * OnUpdate passes the rail config and delta time to a job it schedules.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Train
{
    [UpdateAfter(typeof(TrafficProcessMovementDataSystem))]
    [UpdateInGroup(typeof(TrafficFixedUpdateGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct TrainSpeedSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<PathGraphSystem.Singleton>();

            this.updateQuery = SystemAPI.QueryBuilder()
                .WithAllRW<SpeedComponent>()
                .WithAll<TrainParentTag>()
                .Build();

            // Skips OnUpdate entirely when no entity has both SpeedComponent and TrainParentTag.
            state.RequireForUpdate(this.updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var trafficRailConfigReference = SystemAPI.GetSingleton<TrafficRailConfigReference>();

            var job = new RailSimpleMovementJob()
            {
                TrafficRailConfigReference = trafficRailConfigReference,
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime
            };

            // Scheduled as a single job rather than in parallel.
            job.Schedule();
        }

        [WithAll(typeof(TrainParentTag), typeof(AliveTag))]
        [BurstCompile]
        private partial struct RailSimpleMovementJob : IJobEntity
        {
            [ReadOnly]
            public TrafficRailConfigReference TrafficRailConfigReference;

            [ReadOnly]
            public float DeltaTime;

            void Execute(ref VelocityComponent velocityComponent, ref SpeedComponent speedComponent, in LocalTransform localTransform, in VehicleInputReader vehicleInputReader, in TrafficSettingsComponent trafficSettingsComponent)
            {
                var throttle = vehicleInputReader.Throttle;
                var absThrottle = math.abs(vehicleInputReader.Throttle);
                // Example: CurrentLimit 20 with throttle -0.5 gives a limit of 10, because the
                // sign of the throttle is dropped here.
                var speedLimit = speedComponent.CurrentLimit * absThrottle;
                var oldSpeed = speedComponent.Value;

                // When throttle is positive and speed equals the limit exactly, neither branch
                // runs and speed is held.
                if (throttle > 0 && oldSpeed < speedLimit)
                {
                    // Accelerate
                    var usedAcceleration = trafficSettingsComponent.Acceleration;
                    oldSpeed += usedAcceleration * DeltaTime;
                }
                else if (throttle <= 0 || oldSpeed > speedLimit)
                {
                    // Deccelerate
                    var brakePower = trafficSettingsComponent.BrakePower;

                    // Zero throttle brakes at full power, while nonzero throttle scales braking,
                    // e.g. BrakePower 4 with throttle -0.25 gives 1.
                    if (throttle != 0)
                        brakePower *= absThrottle;

                    oldSpeed -= brakePower * DeltaTime;
                }

                // Keeps speed from going negative after braking and from exceeding MaxSpeed after
                // accelerating.
                speedComponent.Value = math.clamp(oldSpeed, 0, trafficSettingsComponent.MaxSpeed);

                velocityComponent.Value = localTransform.Forward() * speedComponent.Value;
            }
        }
    }
}
