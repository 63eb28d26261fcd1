/*
 * Spins and steers wheel entities in a parallel job that runs after
 * TrafficProcessMovementDataSystem within the traffic fixed update group; auto-creation is
 * disabled, so the system must be added explicitly. Each wheel's DefaultWheelData names its
 * vehicle, whose speed, alive state and steering angle are read through read-only lookups.
 * Non-steering wheels add their spin to their current rotation, while steering wheels rebuild
 * their rotation every update.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficFixedUpdateGroup), OrderFirst = false)]
    [UpdateAfter(typeof(TrafficProcessMovementDataSystem))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct CarSimpleWheelSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<WheelHandlingTag, DefaultWheelData>()
                .Build(ref state);

            // The system does not update while no entity has both WheelHandlingTag and
            // DefaultWheelData.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new RotateWheelJob()
            {
                SpeedLookup = SystemAPI.GetComponentLookup<SpeedComponent>(true),
                TrafficMovementLookup = SystemAPI.GetComponentLookup<TrafficMovementComponent>(true),
                AliveTagLookup = SystemAPI.GetComponentLookup<AliveTag>(true),
            }.ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(WheelHandlingTag))]
        private partial struct RotateWheelJob : IJobEntity
        {
            [ReadOnly] public ComponentLookup<SpeedComponent> SpeedLookup;
            [ReadOnly] public ComponentLookup<AliveTag> AliveTagLookup;
            [ReadOnly] public ComponentLookup<TrafficMovementComponent> TrafficMovementLookup;

            void Execute(ref LocalTransform transform, ref DefaultWheelData defaultWheelData)
            {
                // Wheels of a vehicle whose AliveTag is disabled keep their current pose.
                if (!AliveTagLookup.IsComponentEnabled(defaultWheelData.VehicleEntity))
                    return;

                // The spin step is speed divided by WheelBase, taken as degrees per update; for
                // example, speed 10 and WheelBase 0.5 give 20 degrees, about 0.349 radians.
                var angle = SpeedLookup[defaultWheelData.VehicleEntity].Value / defaultWheelData.WheelBase;

                angle = math.radians(angle);

                if (!defaultWheelData.Steering)
                {
                    // Multiplying onto the existing rotation makes the spin accumulate in the
                    // transform itself.
                    transform.Rotation = math.mul(transform.Rotation, quaternion.RotateX(angle * defaultWheelData.InverseValue));
                }
                else
                {
                    // Steering wheels store the running total in Angle because their rotation is
                    // reset below.
                    defaultWheelData.Angle += angle;

                    var movementData = TrafficMovementLookup[defaultWheelData.VehicleEntity];

                    // Resetting first makes the steering yaw replace the previous one instead of
                    // adding to it.
                    transform.Rotation = defaultWheelData.InitialRotation;

                    transform = transform.RotateY(movementData.SteeringAngle);
                    transform = transform.RotateX(defaultWheelData.Angle * defaultWheelData.InverseValue);
                }
            }
        }
    }
}
