/*
 * Converts a public traffic route authoring component into an extra data-only entity that holds
 * route settings, an empty capacity component, a buffer of fixed route nodes, and a temporary
 * array of per-node baking data. Each path in the route contributes one node, plus a second node
 * when a start transition yields a non-zero target point. Every node added to the buffer gets a
 * matching temporary entry, so the two collections stay index-aligned. If any path or its source
 * node is null, nothing is baked.
 */
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.TrafficPublic.Authoring
{
    public class TrafficPublicRouteBaker : Baker<TrafficPublicRoute>
    {
        public override void Bake(TrafficPublicRoute route)
        {
            // This validation pass finishes before any entity is created, so one bad path leaves
            // the whole route unbaked with only a log message.
            for (int i = 0; i < route.Routes.Count; i++)
            {
                if (route.Routes[i] == null || route.Routes[i].SourceTrafficNode == null)
                {
                    Debug.Log($"{nameof(TrafficPublicRoute)} {route.name} has null path or node!");
                    return;
                }
            }

            // The route entity carries only data, so it gets no transform components.
            var routeEntity = CreateAdditionalEntity(TransformUsageFlags.None);

            var routeSettings = new TrafficPublicRouteSettings()
            {
                MaxVehicleCount = route.MaxVehicleCount,
                PreferredIntervalDistanceSQ = route.PreferredIntervalDistance * route.PreferredIntervalDistance,
                TrafficPublicType = route.TrafficPublicType,
                VehicleModel = route.VehicleModel,
                IgnoreCamera = route.IgnoreCamera,
            };

            AddComponent(routeEntity, routeSettings);

            var capacityComponent = new TrafficPublicRouteCapacityComponent();

            AddComponent(routeEntity, capacityComponent);

            var nodes = AddBuffer<FixedRouteNodeElement>(routeEntity);
            var tempRouteList = new NativeList<TrafficPublicRouteNodeTempData>(Allocator.Temp);

            for (int routeIndex = 0; routeIndex < route.Routes.Count; routeIndex++)
            {
                var path = route.Routes[routeIndex];

                // The source traffic node is baked as a dynamic entity, and every node from this
                // path references it.
                var scopeEntity = GetEntity(path.SourceTrafficNode.gameObject, TransformUsageFlags.Dynamic);
                Vector3 position = Vector3.zero;
                Vector3 targetPoint = Vector3.zero;
                Quaternion nodeRotation = default;
                Quaternion rotation = default;
                bool isChangeLaneNode = false;
                int customLocalTargetWaypointIndex = -1;
                float customSpeedLimit = 0;
                bool initRotation = false;

                // The node type sets the position, rotation, lane-change flag, speed limit and
                // waypoint index. A type that matches none of the cases keeps the zero defaults.
                TrafficRoute.NodeType nodeType = route.GetNodeType(path);

                switch (nodeType)
                {
                    case TrafficRoute.NodeType.Default:
                        position = path.WayPoints[0];
                        initRotation = true;

                        break;
                    case TrafficRoute.NodeType.StartTransition:
                        position = path.WayPoints[0];

                        // Only this case sets a non-zero target point, which later triggers the
                        // second node.
                        targetPoint = route.GetSourceTransitionPoint(path, true);

                        var routeChangeTransition = route.GetTransition(path, true);
                        var entryPoint = route.GetSourceTransitionPoint(routeChangeTransition.TargetPath, false);

                        nodeRotation = path.SourceTrafficNode.transform.rotation;
                        // The extra node faces the entry point on the transition's target path,
                        // while the first node keeps the source node's rotation.
                        rotation = Quaternion.LookRotation(entryPoint - position);

                        isChangeLaneNode = true;
                        // Dividing by 3.6 converts km/h to m/s, so 36 becomes 10.
                        customSpeedLimit = routeChangeTransition.SpeedLimit / 3.6f;

                        break;

                    case TrafficRoute.NodeType.EndTransition:
                        position = route.GetSourceTransitionPoint(path, false);

                        nodeRotation = path.SourceTrafficNode.transform.rotation;
                        // The end transition starts mid-path, so the waypoint index is taken from
                        // the transition point instead of the first waypoint.
                        customLocalTargetWaypointIndex = path.GetTargetWaypointIndexByPoint(position);
                        rotation = nodeRotation;

                        break;
                }

                // This is true when the path's source node reports this path through HasPath.
                var rightPathDirection = path.SourceTrafficNode.HasPath(path);

                var rTemp = new TrafficPublicRouteNodeTempData()
                {
                    TrafficNodeScopeEntity = scopeEntity,
                    PathInstanceId = path.GetInstanceID(),
                    SourceLaneIndex = path.SourceLaneIndex,
                    RightPathDirection = rightPathDirection,
                    InitRotation = initRotation,
                };

                tempRouteList.Add(rTemp);

                // Every node baked here gets a PathKey of -1.
                int pathKey = -1;

                FixedRouteNodeElement fixedRouteNodeElement = new FixedRouteNodeElement()
                {
                    TrafficNodeEntity = scopeEntity,
                    Position = position,
                    Rotation = nodeRotation,
                    PathKey = pathKey,
                    CustomLocalTargetWaypointIndex = customLocalTargetWaypointIndex,
                };

                nodes.Add(fixedRouteNodeElement);

                // A target point exactly at the world origin counts as absent, and no second node
                // is added.
                if (targetPoint != Vector3.zero)
                {
                    fixedRouteNodeElement = new FixedRouteNodeElement()
                    {
                        TrafficNodeEntity = scopeEntity,
                        Position = targetPoint,
                        Rotation = rotation,
                        IsChangeLaneNode = isChangeLaneNode,
                        PathKey = pathKey,
                        CustomLocalTargetWaypointIndex = customLocalTargetWaypointIndex,
                        CustomSpeedLimit = customSpeedLimit,
                    };

                    nodes.Add(fixedRouteNodeElement);

                    // The duplicate temporary entry keeps tempRouteList the same length as the
                    // nodes buffer and in the same order.
                    rTemp = new TrafficPublicRouteNodeTempData()
                    {
                        TrafficNodeScopeEntity = scopeEntity,
                        PathInstanceId = path.GetInstanceID(),
                        SourceLaneIndex = path.SourceLaneIndex,
                        RightPathDirection = rightPathDirection,
                        InitRotation = initRotation,
                    };

                    tempRouteList.Add(rTemp);
                }
            }

            var routeTempBakingData = new TrafficPublicRouteTempBakingData()
            {
                RouteNodes = new NativeArray<TrafficPublicRouteNodeTempData>(tempRouteList.ToArray(Allocator.Temp), Allocator.Temp)
            };

            AddComponent(routeEntity, routeTempBakingData);
        }
    }
}
