/*
 * Marks fixed-route traffic agents as having finished their path and puts them into the
 * path-complete idle state. An agent that sits on the second-to-last route node and has a custom
 * point is checked first against the last node of its route buffer. It moves to that final index
 * only when it is close enough, or when it follows a change-lane node and is facing away from the
 * destination. Otherwise completion is held back for this frame. Completion sets the path status,
 * enables the path update state and adds the idle state.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficProcessNodeGroup), OrderFirst = true)]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    public partial struct TrafficPathfindingAchieveSystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var destinationConfig = SystemAPI.GetSingleton<TrafficDestinationConfigReference>();
            var routeNodeElementLookup = SystemAPI.GetBufferLookup<FixedRouteNodeElement>(true);

            foreach (var (mainAgentComponent, trafficRouteComponent, trafficStateComponent, pathAgentUpdateState, idleTag, pathComponent, localTransform) in SystemAPI.Query<RefRW<PathAgentComponent>, RefRW<TrafficFixedRouteComponent>, RefRW<TrafficStateComponent>, EnabledRefRW<PathAgentUpdateState>, EnabledRefRW<TrafficIdleTag>, TrafficPathComponent, LocalTransform>()
                .WithAll<TrafficFixedRouteTag>().WithPresentRW<PathAgentUpdateState, TrafficIdleTag>())
            {
                var finished = true;

                // With RouteLength 5, this branch runs at RouteNodeIndex 3, the node just before
                // the last one.
                if (trafficRouteComponent.ValueRO.RouteNodeIndex == trafficRouteComponent.ValueRO.RouteLength - 2)
                {
                    if (trafficRouteComponent.ValueRO.CustomPointAgent)
                    {
                        var routeNodeElements = routeNodeElementLookup[trafficRouteComponent.ValueRO.RouteEntity];
                        var destination = routeNodeElements[routeNodeElements.Length - 1].Position;
                        var changeLane = false;
                        var distance = math.distance(localTransform.Position, destination);

                        // The index guard stops a route of length 2 (index 0) from reading element
                        // -1.
                        if (trafficRouteComponent.ValueRO.RouteNodeIndex - 1 >= 0 && routeNodeElements[trafficRouteComponent.ValueRO.RouteNodeIndex - 1].IsChangeLaneNode)
                        {
                            float3 dirTraffic = math.normalize(destination - localTransform.Position);
                            var dotValue = math.dot(localTransform.Forward(), dirTraffic);
                            // A negative dot product means the destination lies more than 90
                            // degrees from the forward direction, so it is behind the vehicle and
                            // counts as reached.
                            changeLane = dotValue < 0;
                        }

                        if (changeLane || distance < destinationConfig.Config.Value.MinDistanceToTargetRouteNode)
                        {
                            trafficRouteComponent.ValueRW.RouteNodeIndex = trafficRouteComponent.ValueRO.RouteLength - 1;
                        }
                        else
                        {
                            // Clearing finished blocks the completion step below for this frame,
                            // so the check runs again on the next update.
                            finished = false;
                        }
                    }
                }

                // The Status check makes completion happen only once per agent, and RouteLength >
                // 0 leaves out empty routes.
                if (trafficRouteComponent.ValueRO.FinishedPath
                    &&
                    trafficRouteComponent.ValueRO.RouteLength > 0
                    &&
                    finished
                    &&
                    mainAgentComponent.ValueRO.Status != PathStatus.Complete)
                {
                    mainAgentComponent.ValueRW.Status = PathStatus.Complete;
                    pathAgentUpdateState.ValueRW = true;
                    // This is copied to a local because a foreach iteration variable cannot be
                    // passed by ref.
                    var idleTagState = idleTag;
                    trafficStateComponent.ValueRW.AddIdleState(ref idleTagState, TrafficIdleState.PathComplete);
                }
            }
        }
    }
}
