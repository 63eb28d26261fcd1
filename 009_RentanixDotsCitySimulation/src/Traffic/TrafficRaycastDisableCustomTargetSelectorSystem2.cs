/*
 * Turns off the custom raycast target flag on traffic entities whose backward movement tag is
 * disabled and that have no avoidance tag, running in the main thread event group.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Re-enable ray cast for custom target selector
    /// </summary>
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    public partial struct TrafficRaycastDisableCustomTargetSelectorSystem2 : ISystem
    {
        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            // The traffic tag read is discarded; it only narrows the query to traffic entities.
            foreach ((var _, var enabledRefRW) in
            SystemAPI.Query<
                            RefRO<TrafficTag>, EnabledRefRW<TrafficCustomRaycastTargetTag>>().WithDisabled<TrafficBackwardMovementTag>().WithNone<TrafficAvoidanceTag>())
            {
                // Only the enabled bit changes, so the component stays on the entity.
                enabledRefRW.ValueRW = false;
            }
        }
    }
}
