/*
 * Marks vehicles on a fixed route as nearly done once they come within a distance of the route's
 * last node, where the distance grows with the time scale. For each matching vehicle it reads the
 * route's node list, then sets the agent status to NearlyCompleted and switches on the agent's
 * update-state flag.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.Extensions;

using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    [UpdateInGroup(typeof(TrafficProcessNodeGroup), OrderFirst = true)]
    public partial struct TrafficPathfindingAchieveNearlySystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The update-state component is matched even while disabled, so that its enabled bit
            // can be switched on below.
            foreach (var (pathAgentComponentRW, trafficFixedRouteComponentRO, pathAgentUpdateStateEnabledRW, trafficDestinationComponentRO, localTransformRO, entity) in SystemAPI.Query<
                RefRW<PathAgentComponent>,
                RefRO<TrafficFixedRouteComponent>,
                EnabledRefRW<PathAgentUpdateState>,
                RefRO<TrafficDestinationComponent>,
                RefRO<LocalTransform>>().WithPresentRW<PathAgentUpdateState>()
                .WithAll<TrafficFixedRouteTag, TrafficFixedRouteComponent, TrafficDestinationComponent, LocalTransform>().WithAllRW<PathAgentComponent>().WithEntityAccess())
            {
                var pathAgentComponent = pathAgentComponentRW;
                var trafficFixedRouteComponent = trafficFixedRouteComponentRO;
                var pathAgentUpdateState = pathAgentUpdateStateEnabledRW;
                var localTransform = localTransformRO;

                // Only the last two nodes count: with RouteLength 5 the check passes from
                // RouteNodeIndex 3 onward. RouteLength > 0 stops an empty route from reading index
                // -1.
                if (trafficFixedRouteComponent.ValueRO.RouteNodeIndex >= trafficFixedRouteComponent.ValueRO.RouteLength - 2 && pathAgentComponent.ValueRW.Status != PathStatus.NearlyCompleted && pathAgentComponent.ValueRW.Status != PathStatus.Complete && trafficFixedRouteComponent.ValueRO.RouteLength > 0)
                {
                    // The node positions are stored in a buffer on the route entity, not on the
                    // vehicle.
                    var routeBuffer = SystemAPI.GetBuffer<FixedRouteNodeElement>(trafficFixedRouteComponent.ValueRO.RouteEntity);

                    var distance = math.distance(localTransform.ValueRO.Position, routeBuffer[trafficFixedRouteComponent.ValueRO.RouteLength - 1].Position);
                    // Mathf.Lerp clamps its factor to 0..1, so the range is 8 at time scale 1 or
                    // below, 10 at 2.5 and 12 at 4 or above.
                    var range = Mathf.Lerp(8, 8 + 4, (Time.timeScale - 1) / 3);

                    if (distance < range)
                    {
                        pathAgentComponent.ValueRW.Status = PathStatus.NearlyCompleted;
                        pathAgentUpdateState.ValueRW = true;
                    }
                }
            }
        }
    }
}
