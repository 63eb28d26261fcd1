/*
 * Turns off the custom raycast target flag on backward-moving traffic cars that have no driver.
 * The system is never auto-created, so it runs only where it is created explicitly.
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
    public partial struct TrafficRaycastDisableCustomTargetSelectorSystem1 : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            foreach (var (_, trafficCustomRaycastTargetEnabled) in SystemAPI.Query<TrafficBackwardMovementTag, EnabledRefRW<TrafficCustomRaycastTargetTag>>().WithAll<TrafficTag>().WithNone<HasDriverTag>())
            {
                // Only the enabled bit changes and the component stays on the entity, so no
                // structural change occurs and the flag can be switched back on later.
                trafficCustomRaycastTargetEnabled.ValueRW = false;
            }
        }
    }
}
