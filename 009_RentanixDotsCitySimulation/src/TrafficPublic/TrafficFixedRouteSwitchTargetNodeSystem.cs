using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    [BurstCompile]
    [UpdateInGroup(typeof(TrafficProcessNodeGroup), OrderLast = true)]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficFixedRouteSwitchTargetNodeSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithNone<TrafficNoTargetTag>()
                .WithAllRW<TrafficDestinationComponent, TrafficFixedRouteComponent>()
                .WithAllRW<TrafficPathComponent, TrafficTargetDirectionComponent>()
                .WithAllRW<TrafficStateComponent, SpeedComponent>()
                .WithPresentRW<TrafficSwitchTargetNodeRequestTag>()
                .WithPresentRW<TrafficEnteringTriggerNodeTag, TrafficIdleTag>()
                .WithAll<TrafficFixedRouteTag, LocalTransform>()
                .Build();

            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var switchTargetNodeJob = new SwitchTargetNodeJob()
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                WorldTransformLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
                TrafficNodeSettingsLookup = SystemAPI.GetComponentLookup<TrafficNodeSettingsComponent>(true),
                FixedRouteNodeLookup = SystemAPI.GetBufferLookup<FixedRouteNodeElement>(true),
                RouteLinkLookup = SystemAPI.GetComponentLookup<TrafficFixedRouteLinkComponent>(true),
                ChangeLaneLookup = SystemAPI.GetComponentLookup<TrafficChangeLaneComponent>(),
                Graph = SystemAPI.GetSingleton<Road.PathGraphSystem.Singleton>(),
                RuntimePathDataRef = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                TrafficChangeLaneConfigReference = SystemAPI.GetSingleton<TrafficChangeLaneConfigReference>(),
            };

            switchTargetNodeJob.Run(updateQuery);
        }

        [BurstCompile]
        [WithAll(typeof(TrafficFixedRouteTag))]
        [WithNone(typeof(TrafficNoTargetTag))]
        public partial struct SwitchTargetNodeJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;

            [ReadOnly]
            public Road.PathGraphSystem.Singleton Graph;

            [ReadOnly]
            public ComponentLookup<LocalToWorld> WorldTransformLookup;

            [ReadOnly]
            public ComponentLookup<TrafficNodeSettingsComponent> TrafficNodeSettingsLookup;

            [ReadOnly]
            public BufferLookup<FixedRouteNodeElement> FixedRouteNodeLookup;

            [ReadOnly]
            public ComponentLookup<TrafficFixedRouteLinkComponent> RouteLinkLookup;

            public ComponentLookup<TrafficChangeLaneComponent> ChangeLaneLookup;

            [ReadOnly]
            public TrafficNodeResolverSystem.RuntimePathDataRef RuntimePathDataRef;

            [ReadOnly]
            public TrafficChangeLaneConfigReference TrafficChangeLaneConfigReference;

            private void Execute(
                Entity entity,
                ref TrafficDestinationComponent trafficDestinationComponent,
                ref TrafficFixedRouteComponent trafficFixedRouteComponent,
                ref TrafficPathComponent trafficPathComponent,
                ref TrafficTargetDirectionComponent trafficTargetDirectionComponent,
                ref TrafficStateComponent trafficStateComponent,
                ref SpeedComponent speedComponent,
                EnabledRefRW<TrafficSwitchTargetNodeRequestTag> trafficSwitchTargetNodeRequestTag,
                EnabledRefRW<TrafficEnteringTriggerNodeTag> trafficEnteringTriggerNodeTag,
                EnabledRefRW<TrafficIdleTag> trafficIdleTag,
                in LocalTransform localTransform)
            {
                // The route is not found yet, or the car stands at its end.
                if (trafficFixedRouteComponent.RouteLength == 0 || trafficFixedRouteComponent.FinishedPath)
                {
                    return;
                }

                var route = FixedRouteNodeLookup[trafficFixedRouteComponent.RouteEntity];

                var index = trafficFixedRouteComponent.RouteNodeIndex;

                // A public route has no closing point: its vehicles go round it again.
                var loop = RouteLinkLookup.HasComponent(entity);
                var length = trafficFixedRouteComponent.RouteLength;

                if (!loop && index >= length - 1)
                {
                    // The car passed the route's closing point: it stops there.
                    trafficFixedRouteComponent.FinishedPath = true;
                    StopMovement(trafficStateComponent, ref speedComponent);
                    trafficIdleTag.ValueRW = true;
                    return;
                }

                // A baked public route's lane change is a node of its own on the lane it leaves (its
                // start point there): the car takes it on passing that point, and changes lane.
                var following = route[(index + 1) % length];
                var atChangeLanePoint = following.IsChangeLaneNode && following.PathKey == route[index].PathKey && trafficPathComponent.CurrentGlobalPathIndex == following.PathKey && Passed(in trafficPathComponent, localTransform.Position, following.Position);

                if (atChangeLanePoint)
                {
                    trafficFixedRouteComponent.RouteNodeIndex = index = (index + 1) % length;
                }
                else if (!trafficSwitchTargetNodeRequestTag.ValueRO)
                {
                    return;
                }

                // The request comes at the end of a path, at the end of a lane change, or when the
                // route is found.
                if (route[index].IsChangeLaneNode && trafficPathComponent.CurrentGlobalPathIndex == route[(index + 1) % length].PathKey)
                {
                    // The lane change is over: the car drives the new lane on.
                    trafficFixedRouteComponent.RouteNodeIndex = index = (index + 1) % length;
                }

                // A route that begins at the node the car heads to (A*) leaves the car's lane out:
                // at its end the car takes the path of that first node.
                var entering = RuntimePathDataRef.TryToGetConnectedNode(trafficPathComponent.CurrentGlobalPathIndex) == route[index].TrafficNodeEntity;
                var hasNext = entering || loop || index + 1 < length - 1;
                var next = entering ? index : (index + 1) % length;

                var nodes = Graph.GetRouteNodes(trafficPathComponent.CurrentGlobalPathIndex);
                var atPathEnd = trafficPathComponent.LocalPathNodeIndex >= nodes.Length - 1 && trafficDestinationComponent.DistanceToEndOfPath < 0.1f;

                if (route[index].IsChangeLaneNode && hasNext)
                {
                    // Starts the lane change: the car heads for a point of the parallel lane ahead
                    // and follows that lane from there; once TrafficChangeLaneTargetSystem finds
                    // the point reached, TrafficFixedRouteChangeLaneReachedSystem ends it.
                    var targetPath = route[next].PathKey;
                    var distance = TrafficChangeLaneConfigReference.Config.Value.ChangeLaneDistance;
                    var point = Graph.GetPositionOnRoad(targetPath, localTransform.Position, distance, out var nodeIndex);

                    // A baked route's lane change heads for its target point (the next node's, with its waypoint).
                    if (route[next].CustomLocalTargetWaypointIndex > 0)
                    {
                        point = Graph.GetClosestPoint(targetPath, route[next].Position, out nodeIndex);
                    }

                    SwitchWaypoint(ref trafficPathComponent, ref trafficDestinationComponent, ref speedComponent, targetPath, nodeIndex - 1, point);
                    speedComponent.LaneLimit = route[index].CustomSpeedLimit > 0 ? route[index].CustomSpeedLimit : speedComponent.LaneLimit;
                    trafficDestinationComponent.CurrentNode = RuntimePathDataRef.TryToGetSourceNode(targetPath);
                    trafficDestinationComponent.Destination = point;
                    var changeLane = ChangeLaneLookup[entity];
                    changeLane.TargetPathGlobalIndex = targetPath;
                    changeLane.Destination = point;
                    changeLane.ReachedTarget = false;
                    changeLane.Complete = false;
                    ChangeLaneLookup[entity] = changeLane;
                    CommandBuffer.SetComponentEnabled<TrafficChangingLaneEventTag>(entity, true);
                }
                else if (atPathEnd && hasNext)
                {
                    var nextPath = route[next].PathKey;

                    // The next route node's lane may start away from here (where the route closes): the car heads for its start.
                    SwitchWaypoint(ref trafficPathComponent, ref trafficDestinationComponent, ref speedComponent, nextPath, 0, Graph.GetPathNodeData(nextPath, 0).Position);
                    trafficDestinationComponent.CurrentNode = route[next].TrafficNodeEntity;
                    trafficFixedRouteComponent.RouteNodeIndex = index = next;

                    // A lane change from the new lane starts on the next request.
                    if (route[index].IsChangeLaneNode)
                    {
                        return;
                    }
                }
                else if (atPathEnd)
                {
                    // The end of the last lane: the car waits here, at the closing node.
                    trafficFixedRouteComponent.RouteNodeIndex = trafficFixedRouteComponent.RouteLength - 1;
                    return;
                }

                SetNextPath(ref trafficDestinationComponent, in route, trafficFixedRouteComponent.RouteNodeIndex, loop);
                trafficTargetDirectionComponent.Direction = 0;
                trafficSwitchTargetNodeRequestTag.ValueRW = false;
            }

            /// <summary>
            /// The car takes path from its route node nodeIndex on, heading for waypoint.
            /// </summary>
            private void SwitchWaypoint(ref TrafficPathComponent trafficPathComponent, ref TrafficDestinationComponent trafficDestinationComponent, ref SpeedComponent speedComponent, int path, int nodeIndex, float3 waypoint)
            {
                trafficPathComponent.CurrentGlobalPathIndex = path;
                trafficPathComponent.LocalPathNodeIndex = math.max(nodeIndex, 0);
                trafficPathComponent.PreviousDestination = trafficPathComponent.DestinationWayPoint;
                trafficPathComponent.DestinationWayPoint = waypoint;
                trafficPathComponent.PathDirection = Graph.GetPathNodeData(path, 0).ForwardNodeDirectionType;
                speedComponent.LaneLimit = Graph.GetPathNodeData(path, math.max(nodeIndex, 0)).SpeedLimit;
                trafficDestinationComponent.DestinationNode = RuntimePathDataRef.TryToGetConnectedNode(path);
            }

            /// <summary>
            /// Whether the car has passed point of its path: it heads for a later route node, or for the one after the point with the point not ahead.
            /// </summary>
            private bool Passed(in TrafficPathComponent trafficPathComponent, float3 position, float3 point)
            {
                Graph.GetClosestPoint(trafficPathComponent.CurrentGlobalPathIndex, point, out var pointNodeIndex);
                return trafficPathComponent.LocalPathNodeIndex > pointNodeIndex || trafficPathComponent.LocalPathNodeIndex == pointNodeIndex && math.dot(trafficPathComponent.DestinationWayPoint - position, point - position) <= 0;
            }

            /// <summary>
            /// The path after route node index, if the route goes on along a connected lane.
            /// </summary>
            private void SetNextPath(ref TrafficDestinationComponent trafficDestinationComponent, in DynamicBuffer<FixedRouteNodeElement> route, int index, bool loop)
            {
                var hasNext = (loop || index + 1 < route.Length - 1) && !route[index].IsChangeLaneNode;
                var next = (index + 1) % route.Length;
                trafficDestinationComponent.NextGlobalPathIndex = hasNext ? route[next].PathKey : -1;
                trafficDestinationComponent.NextDestinationNode = hasNext ? RuntimePathDataRef.TryToGetConnectedNode(route[next].PathKey) : Entity.Null;
            }

            private static void StopMovement(TrafficStateComponent trafficStateComponent, ref SpeedComponent speedComponent)
            {
                speedComponent.Value = 0;
            }
        }
    }
}
