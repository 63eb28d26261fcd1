/*
 * Turns each eligible traffic vehicle's steering angle into a steering input for its
 * VehicleInputReader, optionally scaled by a curve sampled at the vehicle's speed. OnCreate builds
 * a query with the same tag filters the job declares. OnUpdate then reads the traffic settings
 * singleton and schedules the job across entities in parallel.
 */
#region

using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Custom;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

#endregion

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [BurstCompile, DisableAutoCreation, DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(TrafficInputGroup))]
    public partial struct TrafficVehicleCustomInputSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithNone<CarStoppingEngineStartedTag>()
                .WithDisabled<TrafficIdleTag>()
                .WithAllRW<VehicleInputReader>()
                .WithAll<TrafficTag, HasDriverTag, AliveTag>()
                .Build();

            // Makes the system skip OnUpdate while no entity matches the query, so the job is not
            // scheduled when no matching vehicle exists.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var customInputJob = new CustomInputJob()
            {
                TrafficSettingsConfigBlobReference = SystemAPI.GetSingleton<TrafficSettingsConfigBlobReference>()
            };

            // Chaining onto state.Dependency orders the job after earlier scheduled work and lets
            // later systems wait for its input writes.
            state.Dependency = customInputJob.ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(TrafficTag), typeof(AliveTag), typeof(HasDriverTag))]
        [WithNone(typeof(CarStoppingEngineStartedTag))]
        [WithDisabled(typeof(TrafficIdleTag))]
        public partial struct CustomInputJob : IJobEntity
        {
            [ReadOnly]
            public TrafficSettingsConfigBlobReference TrafficSettingsConfigBlobReference;

            void Execute(
                ref VehicleInputReader trafficInputComponent,
                in SpeedComponent speedComponent,
                in CustomSteeringData customSteeringData,
                in TrafficMovementComponent trafficMovementComponent)
            {
                // The angle is divided by the maximum, so a desired angle of 15 with a maximum of
                // 30 gives an input of 0.5. With damping enabled, SteeringAngle is used instead of
                // DesiredSteeringAngle.
                if (!this.TrafficSettingsConfigBlobReference.Reference.Value.UseSteeringDamping)
                {
                    trafficInputComponent.SteeringInput = trafficMovementComponent.DesiredSteeringAngle / customSteeringData.MaxSteeringAngle;
                }
                else
                {
                    trafficInputComponent.SteeringInput = trafficMovementComponent.SteeringAngle / customSteeringData.MaxSteeringAngle;
                }

                if (this.TrafficSettingsConfigBlobReference.Reference.Value.LimitSteeringPower)
                {
                    // The curve's value at the current speed acts as a multiplier, so an input of
                    // 0.5 with a curve value of 0.6 becomes 0.3.
                    var max = this.TrafficSettingsConfigBlobReference.Reference.Value.SteeringPowerCurve.Value.Evaluate(speedComponent.Value);
                    trafficInputComponent.SteeringInput *= max;
                }
            }
        }
    }
}
