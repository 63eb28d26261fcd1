/*
 * Turns the custom raycast target flag back on for backward-moving traffic cars that have a
 * driver. This is the counterpart of the driverless disable pass, and it is likewise created only
 * explicitly.
 */
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [BurstCompile]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoTypeRegistration, DisableAutoCreation]
    public partial struct TrafficRaycastEnableCustomTargetSelectorSystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // WithDisabled limits the loop to cars whose flag is currently off, so already-enabled
            // cars are skipped. WithAny with its single tag still requires the backward-movement
            // tag to be present.
            foreach (var (_, _, trafficCustomRaycastTargetEnabled) in SystemAPI.Query<HasDriverTag, TrafficTag, EnabledRefRW<TrafficCustomRaycastTargetTag>>()
                .WithDisabled<TrafficCustomRaycastTargetTag>()
                .WithAny<TrafficBackwardMovementTag>())
            {
                trafficCustomRaycastTargetEnabled.ValueRW = true;
            }
        }
    }
}
