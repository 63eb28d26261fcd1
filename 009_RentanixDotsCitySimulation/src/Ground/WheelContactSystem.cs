using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Custom;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Ground
{
    /// <summary>
    /// The wheels of custom-physics vehicles on the ground, after VehicleToWheelsSystem each physics
    /// step. The ground is the road the vehicle drives on: the plane through its position, square to
    /// its up. A wheel that reaches it touches it: its suspension reaches from the mount to where the
    /// wheel rests, and the wheel rolls with its ground point along its heading (it does not slip). A
    /// wheel in the air spins up by its drive torque, slows by its brakes and hangs at full suspension. Torques turn a wheel as they would the vehicle's mass at its rim. The vehicle's
    /// output (enabled again once its wheels are handled) holds its fastest wheel's speed.
    /// </summary>
    [UpdateInGroup(typeof(PhysicsSimGroup))]
    [UpdateAfter(typeof(VehicleToWheelsSystem))]
    [DisableAutoCreation]
    public partial struct WheelContactSystem : ISystem
    {
        private const float ContactTolerance = 0.001f;

        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<VehicleWheel, VehicleInput>().WithPresent<VehicleOutput>().Build());
        }

        public void OnUpdate(ref SystemState state)
        {
            var deltaTime = SystemAPI.Time.DeltaTime;
            var entityManager = state.EntityManager;

            foreach (var (wheels, transform, vehicleOutput, vehicle) in SystemAPI.Query<DynamicBuffer<VehicleWheel>, RefRO<LocalTransform>, RefRW<VehicleOutput>>()
                .WithAll<VehicleInput>().WithOptions(EntityQueryOptions.IgnoreComponentEnabledState).WithEntityAccess())
            {
                if (wheels.Length == 0 || !entityManager.IsComponentEnabled<WheelHandlingTag>(wheels[0].WheelEntity))
                {
                    continue;
                }

                var driven = entityManager.IsComponentEnabled<VehicleOutput>(vehicle);
                entityManager.SetComponentEnabled<VehicleOutput>(vehicle, true);
                var maxRotationSpeed = 0f;

                for (int i = 0; i < wheels.Length; i++)
                {
                    var wheelEntity = wheels[i].WheelEntity;
                    var wheel = entityManager.GetComponentData<Wheel>(wheelEntity);
                    var input = entityManager.GetComponentData<WheelInput>(wheelEntity);
                    var contact = entityManager.GetComponentData<WheelContact>(wheelEntity);
                    var output = entityManager.GetComponentData<WheelOutput>(wheelEntity);

                    var height = math.dot(input.LocalToWorld.pos - transform.ValueRO.Position, input.Up);
                    var wasInContact = driven && contact.IsInContact;
                    var point = input.LocalToWorld.pos - input.Up * height;
                    contact.IsInContact = height - wheel.Radius <= wheel.SuspensionLength + ContactTolerance;
                    contact.CurrentSuspensionLength = math.clamp(height - wheel.Radius, 0, wheel.SuspensionLength);

                    if (contact.IsInContact)
                    {
                        var forward = math.rotate(input.LocalToWorld.rot, math.forward());
                        output.RotationSpeed = !wasInContact ? 0 : math.dot(point - contact.Point, forward) / (deltaTime * wheel.Radius);
                    }
                    else
                    {
                        var inertia = input.MassMultiplier * wheel.Radius * wheel.Radius;
                        var braking = (input.Brake + input.Handbrake) * deltaTime / inertia;
                        output.RotationSpeed += input.Torque * deltaTime / inertia;
                        output.RotationSpeed = math.sign(output.RotationSpeed) * math.max(math.abs(output.RotationSpeed) - braking, 0);
                    }

                    contact.Point = point;
                    output.Rotation = (output.Rotation + output.RotationSpeed * deltaTime) % (2 * math.PI);
                    maxRotationSpeed = math.max(maxRotationSpeed, math.abs(output.RotationSpeed));

                    entityManager.SetComponentData(wheelEntity, contact);
                    entityManager.SetComponentData(wheelEntity, output);
                }

                vehicleOutput.ValueRW.MaxWheelRotationSpeed = maxRotationSpeed;
            }
        }
    }
}
