/*
 * Each physics step, first in the physics group, turns every vehicle's throttle, steering, brake
 * and handbrake input into a WheelInput on each of its wheel entities. The system builds a query
 * of vehicles in physics world 0 and schedules one parallel job over it. The job computes a single
 * drive torque per vehicle, then walks the vehicle's wheel buffer, steers each wheel's origin
 * transform and writes the result to that wheel entity.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Rentanix.DotsCity.Simulation.Ground;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    [UpdateInGroup(typeof(PhysicsSimGroup), OrderFirst = true)]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct VehicleToWheelsSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAll<PhysicsWorldIndex, VehicleWheel, LocalTransform, PhysicsMass, VehicleInput, VehicleEngine, VehicleOutput>().Build();
            // Only vehicles in physics world index 0 are processed; entities in other physics
            // worlds are filtered out.
            updateQuery.SetSharedComponentFilter(new PhysicsWorldIndex { Value = 0 });
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new VehicleToWheelsJob
            {
                WheelOriginLookup = SystemAPI.GetComponentLookup<WheelOrigin>(isReadOnly: true),
                WheelControllableLookup = SystemAPI.GetComponentLookup<WheelControllable>(isReadOnly: true),
                WheelInputLookup = SystemAPI.GetComponentLookup<WheelInput>(),
            }.ScheduleParallel(updateQuery, state.Dependency);
        }

        [WithAll(typeof(PhysicsWorldIndex))]
        [BurstCompile]
        public partial struct VehicleToWheelsJob : IJobEntity
        {
            [ReadOnly] public ComponentLookup<WheelOrigin> WheelOriginLookup;
            [ReadOnly] public ComponentLookup<WheelControllable> WheelControllableLookup;
            /// <summary>
            /// Writes go to wheel entities reached through each vehicle's buffer rather than to the
            /// entity being iterated, so the parallel-for write restriction is lifted.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentLookup<WheelInput> WheelInputLookup;

            private void Execute(in DynamicBuffer<VehicleWheel> wheels,
                in LocalTransform transform,
                in PhysicsMass mass,
                in VehicleInput input,
                in VehicleEngine engine,
                in VehicleOutput output)
            {
                // Engine RPM is derived from the fastest wheel's rotation speed, the torque curve
                // is read at that RPM and scaled by throttle; throttle 0.5 halves the curve's
                // torque. This is computed once and shared by all wheels.
                var inputTorque = engine.EvaluateTorque(engine.TransmitWheelRotationSpeedToEngineRpm(output.MaxWheelRotationSpeed)) * input.Throttle;
                var engineTorque = engine.TransmitEngineTorqueToWheelTorque(inputTorque);

                for (int iWheel = 0; iWheel < wheels.Length; iWheel++)
                {
                    Entity wheelEntity = wheels[iWheel].WheelEntity;

                    WheelOrigin originalLocalTransform = WheelOriginLookup[wheelEntity];
                    WheelControllable controllable  = WheelControllableLookup[wheelEntity];

                    var wheelLocalTransform = originalLocalTransform.Value;
                    // With MaxSteeringAngle 0 the rotation is identity, so that wheel never
                    // steers.
                    quaternion steeringRotation = quaternion.AxisAngle(math.up(), input.Steering * controllable.MaxSteeringAngle);
                    wheelLocalTransform.rot = math.mul(wheelLocalTransform.rot, steeringRotation);

                    // The world pose uses the steering rotation alone at the wheel's original
                    // position, not the origin rotation combined with it.
                    var wheelCarSpaceTransform = math.mul(
                            new RigidTransform(transform.Rotation, transform.Position),
                            new RigidTransform(steeringRotation, wheelLocalTransform.pos)
                        );

                    WheelInput wheelInput = new WheelInput
                    {
                        LocalTransform = wheelLocalTransform,
                        LocalToWorld = wheelCarSpaceTransform,
                        Up = math.rotate(wheelCarSpaceTransform.rot, math.up()),
                        MassMultiplier = 1.0f / mass.InverseMass,
                        Torque = engineTorque* controllable.DriveRate,
                        Brake = controllable.BrakeRate * input.Brake,
                        Handbrake = controllable.HandbrakeRate * input.Handbrake,
                    };

                    WheelInputLookup[wheelEntity] = wheelInput;
                }
            }
        }
    }
}
