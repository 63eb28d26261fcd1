using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.Events.Authoring;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// A road end in the scene, facing out of its segment. Cars leave the segment on its right
    /// lanes and enter it on its external (left) lanes; lane 0 of each side lies beside the
    /// divider. Its paths start at its right lanes (its external paths at its external lanes, as
    /// U-turns do). Its crosswalk, when it has one, joins its two crosswalk pedestrian nodes.
    /// </summary>
    public class TrafficNode : MonoBehaviour
    {
        /// <summary>
        /// Bakes the node into its lane node entities, made as the runtime road manager makes
        /// them, and the TrafficNodeScopeBakingData that TrafficNodeConversionSystem completes.
        /// Of two merged nodes the one with the lower instance ID makes the lanes.
        /// </summary>
        private class TrafficNodeBaker : Baker<TrafficNode>
        {
            public override void Bake(TrafficNode authoring)
            {
                var entity = GetEntity(TransformUsageFlags.None);
                var hasMerge = authoring.MergeNode != null && authoring.MergeNode.GetInstanceID() < authoring.GetInstanceID();

                var scope = new TrafficNodeScopeBakingData
                {
                    TrafficNodeInstanceId = authoring.GetInstanceID(),
                    CrossroadEntity = GetEntity(authoring.TrafficLightCrossroad, TransformUsageFlags.None),
                    LightEntity = GetEntity(authoring.LightHandler, TransformUsageFlags.None),
                    CrossWalkIndex = authoring.CrosswalkIndex,
                    HasMerge = hasMerge,
                    MergeScopeEntity = GetEntity(authoring.MergeNode, TransformUsageFlags.None),
                    RightLaneEntities = CreateLanes(authoring, false, hasMerge),
                    LeftLaneEntities = CreateLanes(authoring, true, hasMerge),
                };

                var paths = new List<Path>();
                authoring.IterateAllPaths(paths.Add, true);
                scope.Paths = new NativeArray<PathTempSettingsData>(paths.Count, Allocator.Temp);
                var routeNodes = new List<RouteNodeData>();

                for (int i = 0; i < paths.Count; i++)
                {
                    var path = paths[i];
                    var min = routeNodes.Count;

                    foreach (var point in path.WayPoints)
                    {
                        routeNodes.Add(new RouteNodeData { Position = point, SpeedLimit = path.SpeedLimit, ForwardNodeDirection = true, TrafficGroup = path.TrafficGroup });
                    }

                    scope.Paths[i] = new PathTempSettingsData
                    {
                        InstanceId = path.GetInstanceID(),
                        MinPathWaypointIndex = min,
                        MaxPathWaypointIndex = routeNodes.Count,
                        LaneIndex = path.SourceLaneIndex,
                        ConnectedLaneIndex = path.ConnectedLaneIndex,
                        ConnectedNodeInstanceId = path.ConnectedTrafficNode.GetInstanceID(),
                        PathLength = path.PathLength,
                        InversedConnection = i >= authoring.Paths.Count,
                        PathCurveType = path.PathCurveType,
                        PathRoadType = path.PathRoadType,
                        PathConnectionType = path.PathConnectionType,
                        TrafficGroup = path.TrafficGroup,
                    };
                }

                scope.RouteNodes = new NativeArray<RouteNodeData>(routeNodes.ToArray(), Allocator.Temp);
                AddComponent(entity, scope);
            }

            private NativeArray<TrafficNodeTempData> CreateLanes(TrafficNode authoring, bool external, bool merged)
            {
                var lanes = new NativeArray<TrafficNodeTempData>(merged ? 0 : authoring.GetLaneCount(external), Allocator.Temp);

                for (int i = 0; i < lanes.Length; i++)
                {
                    var lane = CreateAdditionalEntity(TransformUsageFlags.ManualOverride);
                    AddComponent(lane, LocalTransform.FromPositionRotation(authoring.GetLanePosition(i, external), authoring.GetLaneRotation(external)));
                    AddComponent<LocalToWorld>(lane);
                    AddComponent(lane, new TrafficNodeComponent { LightEntity = Entity.Null });
                    AddComponent(lane, new TrafficNodeAvailableComponent { IsAvailable = true });
                    AddComponent<TrafficNodeAvailableTag>(lane);

                    if (authoring.TrafficNodeType == TrafficNodeType.Trigger)
                    {
                        AddComponent<TriggerNodeValidationTag>(lane);
                    }

                    AddComponent(lane, new TrafficNodeCapacityComponent { Capacity = authoring.TrafficNodeType == TrafficNodeType.ParkingPoint ? 1 : -1 });
                    AddComponent(lane, new TrafficNodeSettingsComponent
                    {
                        TrafficNodeType = authoring.TrafficNodeType,
                        LaneDirectionSide = external ? -1 : 1,
                        LaneIndex = i,
                        ChanceToSpawn = authoring.ChanceToSpawn,
                        Weight = authoring.Weight,
                        CustomAchieveDistance = authoring.CustomAchieveDistance,
                        HasCrosswalk = authoring.HasCrosswalk || (authoring.MergeNode != null && authoring.MergeNode.HasCrosswalk),
                        AllowedRouteRandomizeSpawning = true,
                        IsAvailableForSpawn = authoring.IsAvailableForSpawn,
                        IsAvailableForSpawnTarget = authoring.IsAvailableForSpawnTarget,
                    });
                    AddBuffer<PathConnectionElement>(lane);
                    lanes[i] = new TrafficNodeTempData { Entity = lane };
                }

                return lanes;
            }
        }

        public TrafficNodeType TrafficNodeType;

        public int LaneCount = 1;
        public float LaneWidth = 4f;
        public float DividerWidth;
        public int LaneHandDirection = 1;
        public bool IsOneWay;
        public bool IsEndOfOneWay;

        public float ChanceToSpawn = 1f;
        public float Weight = 1f;
        public float CustomAchieveDistance;
        public bool IsAvailableForSpawn = true;
        public bool IsAvailableForSpawnTarget = true;

        /// <summary>
        /// The crossroad that owns the node, and the light handler that rules its right lanes
        /// (none: no light).
        /// </summary>
        public TrafficLightCrossroad TrafficLightCrossroad;
        public TrafficLightHandler LightHandler;

        /// <summary>
        /// The node of a neighbouring segment that lies on this one (a road end at a crossroad):
        /// the two share their lanes crosswise, this node's right lanes being the other's external
        /// lanes.
        /// </summary>
        public TrafficNode MergeNode;

        public PedestrianNode CrosswalkNodeRight;
        public PedestrianNode CrosswalkNodeLeft;
        public int CrosswalkIndex = -1;

        public List<Path> Paths = new List<Path>();
        public List<Path> ExternalPaths = new List<Path>();

        public bool HasCrosswalk => CrosswalkNodeRight != null && CrosswalkNodeLeft != null;

        public int GetLaneCount(bool external)
        {
            var hasSide = !IsOneWay || IsEndOfOneWay == external;
            return hasSide ? LaneCount : 0;
        }

        public Vector3 GetLanePosition(int laneIndex, bool external)
        {
            var right = transform.right;

            if (!IsOneWay)
            {
                return transform.position + right.GetLaneOffset(LaneWidth, laneIndex, !external, DividerWidth, LaneHandDirection);
            }

            return transform.position.GetOneWaypoint(right, LaneCount, LaneWidth, laneIndex, IsEndOfOneWay, LaneHandDirection);
        }

        /// <summary>
        /// The rotation of a lane node: cars on right lanes drive out of the segment, along the
        /// node's forward; cars on external lanes drive into it.
        /// </summary>
        public Quaternion GetLaneRotation(bool external)
        {
            return external ? transform.rotation * Quaternion.Euler(0, 180, 0) : transform.rotation;
        }

        /// <summary>
        /// Calls back with each lane index and whether it is external: the right lanes first, then
        /// (with includeExternal) the external ones. With onlyWithPaths, lanes where no path starts
        /// are left out.
        /// </summary>
        public void IterateAllLanes(Action<int, bool> callback, bool includeExternal = true, bool onlyWithPaths = false)
        {
            for (int external = 0; external < (includeExternal ? 2 : 1); external++)
            {
                var isExternal = external == 1;

                for (int i = 0; i < GetLaneCount(isExternal); i++)
                {
                    if (!onlyWithPaths || HasPath(i, isExternal))
                    {
                        callback(i, isExternal);
                    }
                }
            }
        }

        /// <summary>
        /// Calls back with each path starting at the right lanes, then (with includeExternal) at
        /// the external lanes. Missing (destroyed) paths are skipped.
        /// </summary>
        public void IterateAllPaths(Action<Path> callback, bool includeExternal = false)
        {
            IteratePaths(Paths, callback);

            if (includeExternal)
            {
                IteratePaths(ExternalPaths, callback);
            }
        }

        public PedestrianNode GetCrosswalkNode(int index)
        {
            return index == 0 ? CrosswalkNodeRight : index == 1 ? CrosswalkNodeLeft : null;
        }

        public int GetCrosswalkNodeIndex(PedestrianNode node)
        {
            return node == CrosswalkNodeRight ? 0 : node == CrosswalkNodeLeft ? 1 : -1;
        }

        /// <summary>
        /// Whether the path leaves the node on its own side (Paths), not the external one.
        /// </summary>
        public bool HasPath(Path path)
        {
            return Paths.Contains(path);
        }

        private bool HasPath(int laneIndex, bool external)
        {
            foreach (var path in external ? ExternalPaths : Paths)
            {
                if (path && path.SourceLaneIndex == laneIndex)
                {
                    return true;
                }
            }

            return false;
        }

        private static void IteratePaths(List<Path> paths, Action<Path> callback)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                if (paths[i])
                {
                    callback(paths[i]);
                }
            }
        }
    }
}
