/*
 * Copies each entity's VehicleInputReader into its VehicleInput every update in a parallel job,
 * splitting the signed throttle into separate throttle and brake values; with DisableAutoCreation
 * the system runs only once something creates it.
 */
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// Hands a custom-physics vehicle the driver's input (VehicleInputReader): a positive throttle
    /// drives, a negative one brakes, as TrafficProcessMovementDataSystem reads it.
    /// </summary>
    [UpdateInGroup(typeof(TrafficInputGroup))]
    [UpdateAfter(typeof(TrafficVehicleCustomInputSystem))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct VehicleInputSystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new InputJob().ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        private partial struct InputJob : IJobEntity
        {
            private void Execute(ref VehicleInput input, in VehicleInputReader reader)
            {
                // A reader throttle of 0.4 gives Throttle 0.4 and Brake 0; -0.6 gives Throttle 0
                // and Brake 0.6, so both are never above zero together.
                input.Throttle = math.max(reader.Throttle, 0);
                input.Brake = math.max(-reader.Throttle, 0);
                // Steering and handbrake pass through without clamping.
                input.Steering = reader.SteeringInput;
                input.Handbrake = reader.HandbrakeInput;
            }
        }
    }
}
