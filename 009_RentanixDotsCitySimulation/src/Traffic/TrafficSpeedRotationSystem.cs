/*
 * Schedules a parallel entity job that sets the rotation speed of each driven, alive traffic
 * vehicle without custom locomotion, using a curve keyed on the vehicle's speed relative to its
 * maximum speed. The curve and base rotation speed come from a RotationCurveReference singleton
 * read on each update.
 */
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficSpeedRotationSystem : ISystem
    {
        private EntityQuery updateGroup;

        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                                    .WithAll<TrafficTag, Rentanix.DotsCity.Simulation.Car.HasDriverTag, Rentanix.DotsCity.Core.AliveTag>()
                                    .WithNone<TrafficCustomLocomotion>()
                                    .Build();

            // The system updates only while at least one entity matches this query.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // GetSingleton throws unless exactly one RotationCurveReference exists.
            var job = new RotationSpeedJob
            {
                RotationCurveReference = SystemAPI.GetSingleton<RotationCurveReference>()
            };

            state.Dependency = job.ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(Rentanix.DotsCity.Simulation.Car.HasDriverTag), typeof(Rentanix.DotsCity.Core.AliveTag))]
        [WithNone(typeof(TrafficCustomLocomotion))]
        public partial struct RotationSpeedJob : IJobEntity
        {
            [ReadOnly] public RotationCurveReference RotationCurveReference;

            private void Execute(
                ref TrafficRotationSpeedComponent rotationSpeedComponent,
                in SpeedComponent speedComponent,
                in TrafficSettingsComponent trafficSettingsComponent)
            {
                var speed = speedComponent.Value;
                var maxSpeed = trafficSettingsComponent.MaxSpeed;

                // Taking the absolute value makes reversing behave like forward motion; for
                // example, a speed of -5 with MaxSpeed 20 gives 0.25 as the curve input.
                float dot = math.abs(speed / maxSpeed);
                float curveMultiplier = Rentanix.DotsCity.Core.BlobCurveUtils.Evaluate(ref RotationCurveReference.Curve.Value.Values, dot);

                // The curve value scales the base RotationSpeed; a multiplier of 0.5 on a
                // RotationSpeed of 4 gives 2.
                var result = RotationCurveReference.Curve.Value.RotationSpeed * curveMultiplier;

                // The component is overwritten on each update, not accumulated.
                rotationSpeedComponent = new TrafficRotationSpeedComponent { Value = result };
            }
        }
    }
}
