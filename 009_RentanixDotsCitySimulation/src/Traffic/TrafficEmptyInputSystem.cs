/*
 * Forces alive traffic vehicles that have no driver and no started engine to brake by overwriting
 * their input component each update. Running last in TrafficInputGroup means this overwrite comes
 * after the group's other input systems.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    using Rentanix.DotsCity.Core;
    using Rentanix.DotsCity.Simulation.Car;
    using Unity.Burst;
    using Unity.Entities;

    [UpdateInGroup(typeof(TrafficInputGroup), OrderLast = true)]
    [BurstCompile]
    public partial struct TrafficEmptyInputSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAll<TrafficTag, AliveTag>().WithNone<HasDriverTag, CarEngineStartedTag>().Build();
            // OnUpdate is skipped on any frame when no entity matches this query.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            new InputJob().Schedule();
        }

        [WithAll(typeof(TrafficTag), typeof(AliveTag))]
        [WithNone(typeof(HasDriverTag), typeof(CarEngineStartedTag))]
        [BurstCompile]
        private partial struct InputJob : IJobEntity
        {
            private void Execute(ref VehicleInputReader trafficInputComponent)
            {
                // Assigning the whole component replaces every input field at once.
                trafficInputComponent = VehicleInputReader.GetBrake();
            }
        }
    }
}
