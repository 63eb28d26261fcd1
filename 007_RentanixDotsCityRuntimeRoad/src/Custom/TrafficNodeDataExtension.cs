/*
 * Extension helpers on TrafficNodeData that turn a node's settings into lane positions, rotations
 * and crosswalk placement, and that collect its paths from the owning segment. A lane is addressed
 * by an index plus a flag for the external side, which GetLanePosition maps to the left-side
 * point. GetLaneCount returns zero for a side ruled out by the node's HasRightLanes or
 * HasLeftLanes property. LaneIterator, GetClosestLane and the obsolete IterateAllLanes walk lanes
 * through that count. The crosswalk helpers create two pedestrian nodes either side of the traffic
 * node, replace any previous pair in the segment's pedestrian list and assign them a light index.
 * Clone and InverseNode copy settings between nodes and turn a node to face the other way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Rentanix.Gameplay.Road;
using Rentanix.CityEditor.Utils;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    public static class TrafficNodeDataExtension
    {
        /// <summary>
        /// Defaults to non-external lanes only, unlike the segment-level GetLanes, which includes
        /// external lanes by default.
        /// </summary>
        public static LaneIterator GetLanes(this TrafficNodeData trafficNode, bool includeExternal = false)
        {
            return new LaneIterator(trafficNode, includeExternal);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetPositionAndRotation(this TrafficNodeData trafficNode, Vector3 position, Quaternion rotation)
        {
            trafficNode.Position = position;
            trafficNode.Rotation = rotation;
        }

        /// <summary>
        /// Returns the lane index and side whose world point is nearest worldPos by squared
        /// distance, and outputs that point. External lanes are always considered, placed by the
        /// left-side formula because isExternal is passed as leftLane. With no lanes the result is
        /// (-1, false) with Vector3.zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static (int laneIndex, bool external) GetClosestLane(this TrafficNodeData trafficNode, Vector3 worldPos, out Vector3 position)
        {
            // The world origin is rejected as a query point.
            if (worldPos == Vector3.zero)
            {
                throw new ArgumentException("GetClosestLane worldPos is Vector.zero");
            }

            var minDist = float.MaxValue;

            var laneSide = -1;
            var external = false;
            var validPosition = Vector3.zero;

            foreach (var side in trafficNode.GetLanes(true))
            {
                var sidePos = trafficNode.GetLanePosition(side.index, side.isExternal);
                var dis = Vector3.SqrMagnitude(sidePos - worldPos);

                // The comparison is strict, so a later lane at equal distance does not replace the
                // lane found first.
                if (minDist > dis)
                {
                    validPosition = sidePos;
                    minDist = dis;
                    laneSide = side.index;
                    external = side.isExternal;
                }
            }

            position = validPosition;

            return (laneSide, external);
        }

        /// <summary>
        /// Appends to tempPaths, without clearing it, each path in this node's slice of its owner's
        /// AllPaths that starts on sourceLaneIndex. The caller supplies the list so it can be
        /// reused between calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetSourcePathsNonAlloc(this TrafficNodeData trafficNodeData, int sourceLaneIndex, List<PathData> tempPaths)
        {
            foreach (var path in trafficNodeData.Owner.GetNodePaths(trafficNodeData))
            {
                if (path.SourceLaneIndex == sourceLaneIndex)
                {
                    tempPaths.Add(path);
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but the path's External flag must also match, so lane 2 on
        /// the internal side and lane 2 on the external side are kept apart.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetSourcePathsNonAlloc(this TrafficNodeData trafficNodeData, int sourceLaneIndex, List<PathData> tempPaths, bool external)
        {
            foreach (var path in trafficNodeData.Owner.GetNodePaths(trafficNodeData))
            {
                if (path.SourceLaneIndex == sourceLaneIndex && path.External == external)
                {
                    tempPaths.Add(path);
                }
            }
        }

        /// <summary>
        /// Scans every path in the owning segment, not just this node's slice, for paths that
        /// arrive at this node. The sourceLaneIndex argument is matched against ConnectedLaneIndex,
        /// the arriving lane. Matches are appended to tempPaths.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetAllPathsConnectedToNonAlloc(this TrafficNodeData trafficNodeData, int sourceLaneIndex, List<PathData> tempPaths)
        {
            var segment = trafficNodeData.Owner;
            var nodeIndex = segment.GetNodeIndex(trafficNodeData);

            foreach (var path in segment.GetAllPaths())
            {
                if (path.ConnectedNodeIndex == nodeIndex && path.ConnectedLaneIndex == sourceLaneIndex)
                {
                    tempPaths.Add(path);
                }
            }
        }

        /// <summary>
        /// Equivalent to !IsOneWay || !IsEndOfOneWay: of all node kinds, only the end of a one-way
        /// road lacks right lanes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasRightLanes(this TrafficNodeData trafficNode)
        {
            return !(trafficNode.IsOneWay) || (trafficNode.IsOneWay && !trafficNode.IsEndOfOneWay);
        }

        /// <summary>
        /// Equivalent to !IsOneWay || IsEndOfOneWay. A one-way node therefore has exactly one of
        /// the two sides, while a two-way node has both.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasLeftLanes(this TrafficNodeData trafficNode)
        {
            return !(trafficNode.IsOneWay) || (trafficNode.IsOneWay && trafficNode.IsEndOfOneWay);
        }

        /// <summary>
        /// leftLane selects GetLeftSidePoint, otherwise GetRightSidePoint is used. Callers such as
        /// GetClosestLane pass the external flag here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 GetLanePosition(this TrafficNodeData trafficNode, int laneIndex, bool leftLane = false)
        {
            if (leftLane)
            {
                return trafficNode.GetLeftSidePoint(laneIndex);
            }
            else
            {
                return trafficNode.GetRightSidePoint(laneIndex);
            }
        }

        /// <summary>
        /// Two-way nodes keep their rotation for side -1 and turn 180 degrees about Y for any other
        /// side value. One-way nodes ignore side and turn 180 degrees unless they are the end of
        /// the one-way.
        /// </summary>
        public static Quaternion GetNodeRotation(this TrafficNodeData trafficNode, int side)
        {
            Quaternion rotation;

            if (!trafficNode.IsOneWay)
            {
                rotation = side == -1 ? trafficNode.Rotation : trafficNode.Rotation * Quaternion.Euler(0, 180, 0);
            }
            else
            {
                rotation = !trafficNode.IsEndOfOneWay ? trafficNode.Rotation * Quaternion.Euler(0, 180, 0) : trafficNode.Rotation;
            }

            return rotation;
        }

        /// <summary>
        /// Two-way nodes without custom lane counts offset Position along Right with GetLaneOffset
        /// for the right side. One-way nodes and nodes with custom counts use GetOneWaypoint
        /// instead. With custom counts the index is first shifted past the external lanes, and the
        /// point is then moved half a divider along -Right. Example: with 2 external lanes, right
        /// lane 0 becomes waypoint 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 GetRightSidePoint(this TrafficNodeData trafficNode, int laneIndex)
        {
            var position = Vector3.zero;

            var customLaneCount = trafficNode.CustomLaneCount;

            if (!trafficNode.IsOneWay && !customLaneCount)
            {
                position = trafficNode.Position;
                position += trafficNode.Right.GetLaneOffset(trafficNode.LaneWidth, laneIndex, true, trafficNode.DividerWidth, trafficNode.LaneHandDirection);
            }
            else
            {
                if (customLaneCount)
                {
                    laneIndex += trafficNode.ExternalLaneCount;
                }

                position = trafficNode.GetOneWaypoint(laneIndex);

                if (customLaneCount)
                {
                    position -= trafficNode.Right * (trafficNode.DividerWidth / 2);
                }
            }

            return position;
        }

        /// <summary>
        /// Mirrors GetRightSidePoint. With custom counts the index is reversed within the external
        /// lanes: with 3 external lanes, left lane 0 becomes waypoint 2 and left lane 2 becomes
        /// waypoint 0. Left lane 0 therefore sits beside right lane 0, which is waypoint 3. The
        /// half-divider shift goes along +Right, opposite to the right side.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 GetLeftSidePoint(this TrafficNodeData trafficNode, int laneIndex)
        {
            var position = Vector3.zero;

            var customLaneCount = trafficNode.CustomLaneCount;

            if (!trafficNode.IsOneWay && !customLaneCount)
            {
                position = trafficNode.Position;
                position += trafficNode.Right.GetLaneOffset(trafficNode.LaneWidth, laneIndex, false, trafficNode.DividerWidth, trafficNode.LaneHandDirection);
            }
            else
            {
                if (customLaneCount)
                {
                    laneIndex = trafficNode.ExternalLaneCount - laneIndex - 1;
                }

                position = trafficNode.GetOneWaypoint(laneIndex);

                if (customLaneCount)
                {
                    position += trafficNode.Right * (trafficNode.DividerWidth / 2);
                }
            }

            return position;
        }

        /// <summary>
        /// Passes the node's IsEndOfOneWay as flipDirection.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 GetOneWaypoint(this TrafficNodeData trafficNode, int laneIndex)
        {
            return trafficNode.GetOneWaypoint(laneIndex, trafficNode.IsEndOfOneWay);
        }

        /// <summary>
        /// Delegates to the Vector3 GetOneWaypoint helper, using the node's Right axis,
        /// TotalLaneCount, LaneWidth and LaneHandDirection.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 GetOneWaypoint(this TrafficNodeData trafficNode, int laneIndex, bool flipDirection)
        {
            return trafficNode.Position.GetOneWaypoint(trafficNode.Right, trafficNode.TotalLaneCount, trafficNode.LaneWidth, laneIndex, flipDirection, trafficNode.LaneHandDirection);
        }

        /// <summary>
        /// Snapshots the node's placement and lane settings into a RoadSceneUtils.NodeSettings.
        /// LaneCountData is copied only when CustomLaneCount is set; otherwise it is left default.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RoadSceneUtils.NodeSettings GetSettings(this TrafficNodeData trafficNode)
        {
            return new RoadSceneUtils.NodeSettings()
            {
                Position = trafficNode.Position,
                Rotation = trafficNode.Rotation,
                Settings = new RoadSceneUtils.BaseSettings()
                {
                    LaneCount = trafficNode.LaneCount,
                    CustomLaneCount = trafficNode.CustomLaneCount ? (trafficNode.LaneCountData) : default,
                    LaneHandDirection = trafficNode.LaneHandDirection,
                    LaneWidth = trafficNode.LaneWidth,
                    DividerWidth = trafficNode.DividerWidth,
                    IsOneWay = trafficNode.IsOneWay,
                    IsEndOfOneWay = trafficNode.IsEndOfOneWay,
                    AddPedestrianNodes = trafficNode.AddPedestrianNodes,
                    AddCrosswalk = trafficNode.AddCrosswalk,
                    CrosswalkOffset = trafficNode.CrosswalkOffset,
                }
            };
        }

        /// <summary>
        /// Reads the node's HasLeftLanes property, so a node qualifies exactly when that property
        /// is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool AvailableForInnerConnection(this TrafficNodeData trafficNode)
        {
            return trafficNode.HasLeftLanes;
        }

        /// <summary>
        /// The non-external side reports LaneCount when the node has right lanes, and the external
        /// side reports ExternalLaneCount when it has left lanes. A missing side reports 0, which
        /// makes every lane loop and iterator skip that side.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetLaneCount(this TrafficNodeData trafficNode, bool externalLanes = false)
        {
            if (!externalLanes)
            {
                return trafficNode.HasRightLanes ? trafficNode.LaneCount : 0;
            }
            else
            {
                return trafficNode.HasLeftLanes ? trafficNode.ExternalLaneCount : 0;
            }
        }

        /// <summary>
        /// Measures the signed angle about world up from -Forward (or +Forward when inverse) to the
        /// direction toward worldPos. Only a positive angle counts as right, so a point exactly
        /// ahead, exactly behind or at the node's own position returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsRight(this TrafficNodeData trafficNode, Vector3 worldPos, bool inverse = false)
        {
            var dirDot = Vector3.SignedAngle((!inverse ? -1 : 1) * trafficNode.Forward, (worldPos - trafficNode.Position).normalized, Vector3.up);

            if (dirDot > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// World position of one crosswalk end: the local offset from GetCrosswalkOffset, rotated
        /// by the node's Rotation and added to Position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 GetCrosswalkPosition(this TrafficNodeData trafficNode, int side)
        {
            return trafficNode.Position + trafficNode.Rotation * trafficNode.GetCrosswalkOffset(side);
        }

        /// <summary>
        /// side scales only the sideways component. With CrosswalkOffset.x 1 and
        /// CalculatedRouteWidth 4, side -1 gives x -5 and side 1 gives x 5, while y and z are
        /// shared by both ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 GetCrosswalkOffset(this TrafficNodeData trafficNode, int side)
        {
            return new Vector3(side * (trafficNode.CrosswalkOffset.x + trafficNode.CalculatedRouteWidth), trafficNode.CrosswalkOffset.y, trafficNode.CrosswalkOffset.z);
        }

        /// <summary>
        /// The right pedestrian node goes at side -1 and the left one at side 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CreateCrosswalk(this TrafficNodeData node, float width)
        {
            var rightNodePos = node.GetCrosswalkPosition(-1);
            var leftNodePos = node.GetCrosswalkPosition(1);

            node.CreateCrosswalk(width, rightNodePos, leftNodePos);
        }

        /// <summary>
        /// Allocates two new pedestrian nodes on every call; the NonAlloc overloads take nodes
        /// supplied by the caller instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CreateCrosswalk(this TrafficNodeData node, float width, Vector3 rightNodePos, Vector3 leftNodePos)
        {
            var rightNode = new PedestrianNodeData();
            var leftNode = new PedestrianNodeData();

            node.CreateCrosswalkNonAlloc(rightNode, leftNode, width, rightNodePos, leftNodePos);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CreateCrosswalkNonAlloc(this TrafficNodeData node, PedestrianNodeData rightNode, PedestrianNodeData leftNode, float width)
        {
            var rightNodePos = node.GetCrosswalkPosition(-1);
            var leftNodePos = node.GetCrosswalkPosition(1);

            node.CreateCrosswalkNonAlloc(rightNode, leftNode, width, rightNodePos, leftNodePos);
        }

        /// <summary>
        /// Removes any previous crosswalk pair from the owner's PedestrianNodes first, so repeated
        /// calls replace nodes rather than piling them up. The new pair is created through the
        /// segment and linked to this traffic node by its index in the segment. It also gets a
        /// light index when the segment has a light container and lights are not force-disabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CreateCrosswalkNonAlloc(this TrafficNodeData node, PedestrianNodeData rightNode, PedestrianNodeData leftNode, float width, Vector3 rightNodePos, Vector3 leftNodePos)
        {
            var segment = node.Owner;

            if (node.CrosswalkNodeRight != null)
            {
                segment.PedestrianNodes.Remove(node.CrosswalkNodeRight);
            }

            if (node.CrosswalkNodeLeft != null)
            {
                segment.PedestrianNodes.Remove(node.CrosswalkNodeLeft);
            }

            var nodeIndex = segment.GetNodeIndex(node);

            node.CrosswalkNodeRight = segment.CreatePedestrianNodeNonAlloc(rightNode, rightNodePos, width);
            node.CrosswalkNodeLeft = segment.CreatePedestrianNodeNonAlloc(leftNode, leftNodePos, width);

            node.CrosswalkNodeRight.ConnectedNodeIndex = nodeIndex;
            node.CrosswalkNodeLeft.ConnectedNodeIndex = nodeIndex;

            // Assign default Light index
            if (segment.LightStateContainer != null && !segment.ForceDisableLight)
            {
                // Assign Pedestrian light
                if (segment.LightStateContainer.LightCount == 2)
                {
                    // With exactly two lights the crosswalk takes the other one: node light 0
                    // gives 1, and node light 1 gives 0.
                    node.CrosswalkNodeRight.LightIndex = (node.LightIndex + 1) % 2;
                    node.CrosswalkNodeLeft.LightIndex = (node.LightIndex + 1) % 2;
                }
                else
                {
                    // With any other count, both crosswalk nodes use the last light, so 3 lights
                    // give index 2.
                    node.CrosswalkNodeRight.LightIndex = segment.LightStateContainer.LightCount - 1;
                    node.CrosswalkNodeLeft.LightIndex = segment.LightStateContainer.LightCount - 1;
                }
            }
        }

        /// <summary>
        /// Index 0 is the right crosswalk node and index 1 the left one; any other value gives
        /// null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PedestrianNodeData GetCrosswalkNode(this TrafficNodeData node, int index)
        {
            if (index == 0)
            {
                return node.CrosswalkNodeRight;
            }
            else if (index == 1)
            {
                return node.CrosswalkNodeLeft;
            }

            return null;
        }

        /// <summary>
        /// Reverse of GetCrosswalkNode, compared with ==; returns -1 when node1 matches neither
        /// slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetCrosswalkNodeIndex(this TrafficNodeData node, PedestrianNodeData node1)
        {
            if (node.CrosswalkNodeRight == node1)
            {
                return 0;
            }
            else if (node.CrosswalkNodeLeft == node1)
            {
                return 1;
            }

            return -1;
        }

        /// <summary>
        /// Copies placement, lane, one-way and crosswalk settings from srcNode onto dstNode, then
        /// turns dstNode around when inverse is set. Crosswalk nodes, light indices and paths are
        /// not touched.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Clone(TrafficNodeData srcNode, TrafficNodeData dstNode, bool inverse = false)
        {
            dstNode.Position = srcNode.Position;
            dstNode.Rotation = srcNode.Rotation;

            dstNode.LaneCountData = srcNode.LaneCountData;

            dstNode.LaneHandDirection = srcNode.LaneHandDirection;
            dstNode.LaneWidth = srcNode.LaneWidth;
            dstNode.DividerWidth = srcNode.DividerWidth;

            dstNode.IsOneWay = srcNode.IsOneWay;
            dstNode.IsEndOfOneWay = srcNode.IsEndOfOneWay;
            dstNode.AddPedestrianNodes = srcNode.AddPedestrianNodes;
            dstNode.AddCrosswalk = srcNode.AddCrosswalk;
            dstNode.CrosswalkOffset = srcNode.CrosswalkOffset;

            if (inverse)
            {
                InverseNode(dstNode);
            }
        }

        /// <summary>
        /// Turns the node to face the other way. A one-way node switches between start and end, the
        /// rotation turns 180 degrees about Y, and the crosswalk's z offset is negated. The two
        /// counts in LaneCountData are swapped, so x 2 and y 1 become x 1 and y 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void InverseNode(this TrafficNodeData node)
        {
            if (node.IsOneWay)
            {
                node.IsEndOfOneWay = !node.IsEndOfOneWay;
            }

            node.Rotation *= Quaternion.Euler(0, 180, 0);

            node.CrosswalkOffset.z = -node.CrosswalkOffset.z;

            var laneCountX = node.LaneCountData.x;
            node.LaneCountData.x = node.LaneCountData.y;
            node.LaneCountData.y = laneCountX;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Deprecated. Use foreach GetLanes instead")]
        public static void IterateAllLanes(this TrafficNodeData trafficNode, Action<int, bool> callback, bool includeExternal = false)
        {
            // Visits lanes in the same order as LaneIterator; a null callback means the loops run
            // without any calls.
            for (var i = 0; i < trafficNode.GetLaneCount(false); i++)
            {
                callback?.Invoke(i, false);
            }

            if (includeExternal)
            {
                for (var i = 0; i < trafficNode.GetLaneCount(true); i++)
                {
                    callback?.Invoke(i, true);
                }
            }
        }

        /// <summary>
        /// Both lane counts are captured at construction, so changes to the node during iteration
        /// are not seen. Yields non-external indices first, then external indices when requested.
        /// </summary>
        public struct LaneIterator
        {
            private readonly TrafficNodeData _node;
            private readonly bool _includeExternal;

            private int _index;
            private bool _isExternal;

            private readonly int _rightCount;
            private readonly int _leftCount;

            public LaneIterator(TrafficNodeData node, bool includeExternal)
            {
                _node = node;
                _includeExternal = includeExternal;

                _index = -1;
                _isExternal = false;

                _rightCount = node.GetLaneCount(false);
                _leftCount = includeExternal ? node.GetLaneCount(true) : 0;
            }

            public (int index, bool isExternal) Current => (_index, _isExternal);

            /// <summary>
            /// With no right lanes, the first call jumps straight to external lane 0. Example: 2
            /// right lanes and 1 external lane yield (0,false), (1,false) and (0,true), and the
            /// next call returns false.
            /// </summary>
            public bool MoveNext()
            {
                _index++;

                if (!_isExternal)
                {
                    if (_index < _rightCount) return true;

                    // The _leftCount > 0 check keeps the iterator from ever switching to an empty
                    // external side, so Current never reports external lane 0 for a node without
                    // external lanes.
                    if (_includeExternal && _leftCount > 0)
                    {
                        _isExternal = true;
                        _index = 0;
                        return true;
                    }
                }
                else
                {
                    if (_index < _leftCount) return true;
                }

                return false;
            }

            /// <summary>
            /// foreach advances the returned copy, leaving the original iterator at its start.
            /// </summary>
            public LaneIterator GetEnumerator() => this;
        }
    }
}
