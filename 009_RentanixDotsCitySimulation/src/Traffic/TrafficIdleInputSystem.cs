/*
 * Each frame, replaces the vehicle input of every alive traffic car tagged idle with a brake
 * input, so idle cars stay stopped; running last in the traffic input group lets this override
 * inputs written earlier in that group.
 */
#region

using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Entities;

#endregion

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficInputGroup), OrderLast = true)]
    [BurstCompile]
    public partial struct TrafficIdleInputSystem : ISystem
    {
        EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithAll<TrafficTag, TrafficIdleTag, AliveTag>()
                .Build(ref state);

            // The update is skipped whenever no alive idle traffic car exists.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            new InputJob().Schedule();
        }

        [WithAll(typeof(TrafficTag), typeof(TrafficIdleTag), typeof(AliveTag))]
        [BurstCompile]
        private partial struct InputJob : IJobEntity
        {
            private void Execute(ref VehicleInputReader trafficInputComponent)
            {
                // The whole component is overwritten, so no earlier input values survive.
                trafficInputComponent = VehicleInputReader.GetBrake();
            }
        }
    }
}
