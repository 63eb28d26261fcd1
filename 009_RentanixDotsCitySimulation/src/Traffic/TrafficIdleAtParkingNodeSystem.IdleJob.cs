/*
 * Handles traffic entities idling at a parking node. On the first pass for an entity it sets a
 * deadline, and on later passes it waits for that deadline. Once the deadline is reached, it
 * releases the linked node's capacity and clears the idle state. Structural changes are recorded
 * into the shared command buffer instead of being applied right away.
 */
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public partial struct TrafficIdleAtParkingNodeSystem
    {
        [BurstCompile]
        [WithAll(typeof(TrafficTag))]
        public partial struct IdleJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;
            /// <summary>
            /// Written to, not read-only, because the linked node's capacity is changed in place
            /// when an entity finishes idling.
            /// </summary>
            public ComponentLookup<TrafficNodeCapacityComponent> TrafficNodeCapacityLookup;
            [ReadOnly] public ComponentLookup<TrafficNodeLinkedComponent> TrafficNodeLinkedComponentLookup;
            [ReadOnly] public TrafficParkingConfigReference TrafficParkingConfigReference;
            [ReadOnly] public float Timestamp;

            private void Execute(Entity entity, ref TrafficIdleParkingNodeProcessComponent trafficIdleNodeTag, ref TrafficStateComponent trafficStateComponent, EnabledRefRW<TrafficIdleTag> trafficIdleTagRW)
            {
                // Activated is false on the first pass, so this branch only sets the deadline and
                // does nothing else that frame.
                if (!trafficIdleNodeTag.Activated)
                {
                    trafficIdleNodeTag.Activated = true;

                    // The random idle duration is seeded from the current time and the entity
                    // index, so entities that start in the same frame can get different durations.
                    var idleDuration = TrafficParkingConfigReference.Config.Value.IdleDuration.GetRandomValue(Timestamp, entity.Index);
                    trafficIdleNodeTag.DeactivateTimestamp = Timestamp + idleDuration;
                }
                else
                {
                    // Until the deadline passes, nothing changes and the entity stays idle.
                    if (Timestamp >= trafficIdleNodeTag.DeactivateTimestamp)
                    {
                        var linkedPlace = TrafficNodeLinkedComponentLookup[entity].LinkedPlace;

                        // If the linked place has no capacity component, only the idle state is
                        // removed.
                        if (TrafficNodeCapacityLookup.HasComponent(linkedPlace))
                        {
                            var trafficCapacityComponent = TrafficNodeCapacityLookup[linkedPlace];
                            TrafficNodeCapacityUtils.UnlinkNodeAndReqDriver(ref trafficCapacityComponent, ref CommandBuffer, true);
                            // The lookup returns a copy of the component, so the modified value
                            // must be written back.
                            TrafficNodeCapacityLookup[linkedPlace] = trafficCapacityComponent;
                        }

                        TrafficStateExtension.RemoveIdleState<TrafficIdleParkingNodeProcessComponent>(ref CommandBuffer, entity, ref trafficStateComponent, ref trafficIdleTagRW, TrafficIdleState.IdleNode);
                    }
                }
            }
        }
    }
}
