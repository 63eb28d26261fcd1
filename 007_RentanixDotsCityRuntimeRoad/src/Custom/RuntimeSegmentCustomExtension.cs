/*
 * Extension helpers that walk a RuntimeSegmentCustom's traffic nodes, paths and lanes, and search
 * them for the nearest node or lane to a point. The four struct enumerators expose MoveNext,
 * Current and a GetEnumerator that returns a copy of themselves, so foreach can use them directly
 * by pattern without any IEnumerable. A node's paths are the slice of segment.AllPaths from
 * MinLocalPathIndex up to but not including MaxLocalPathIndex. NodePathEnumerator, TryToGetPath
 * and IterateAllNodePaths all rely on that layout. The nearest-point searches compare squared
 * distances in one pass and reject Vector3.zero as the query point. The Action-based Iterate
 * methods are marked obsolete in favour of the enumerators.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    public static class RuntimeSegmentCustomExtension
    {
        /// <summary>
        /// Drives foreach over node indices 0 to NodeCount-1, fetching each node through
        /// segment.GetNode.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NodeEnumerator GetNodes(this RuntimeSegmentCustom segment)
        {
            return new NodeEnumerator(segment);
        }

        /// <summary>
        /// Yields only this node's paths, AllPaths[node.MinLocalPathIndex] up to but excluding
        /// AllPaths[node.MaxLocalPathIndex].
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NodePathEnumerator GetNodePaths(this RuntimeSegmentCustom segment, TrafficNodeData node)
        {
            return new NodePathEnumerator(segment, node);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static AllPathEnumerator GetAllPaths(this RuntimeSegmentCustom segment)
        {
            return new AllPathEnumerator(segment);
        }

        /// <summary>
        /// Yields (node, laneIndex, isExternal) for each lane of each node: first a node's
        /// non-external lanes, then its external lanes when includeExternal is true. Unlike the
        /// per-node GetLanes, this one includes external lanes by default.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LaneEnumerator GetLanes(this RuntimeSegmentCustom segment, bool includeExternal = true)
        {
            return new LaneEnumerator(segment, includeExternal);
        }

        /// <summary>
        /// Picks the node nearest to point by squared distance. That distance is measured to the
        /// node's Position, or, with checkClosestLane, to the nearest lane point that
        /// GetClosestLane finds on that node. An empty segment returns default.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TrafficNodeData GetClosestNode(this RuntimeSegmentCustom segment, Vector3 point, bool checkClosestLane = false)
        {
            // The world origin cannot be used as a query point; it throws instead of searching.
            if (point == Vector3.zero)
            {
                throw new ArgumentException("GetClosestNode point is Vector3.zero");
            }

            // Starting at float.MaxValue lets the first finite distance win. A later node replaces
            // it only when strictly closer, so ties keep the earlier node.
            var minDist = float.MaxValue;
            TrafficNodeData closestNode = default;

            foreach (var node in segment.GetNodes())
            {
                var dist = 0f;

                if (checkClosestLane)
                {
                    // Only the lane position matters here; the lane index and side that are
                    // returned are ignored.
                    node.GetClosestLane(point, out var lanePos);
                    dist = Vector3.SqrMagnitude(point - lanePos);
                }
                else
                {
                    dist = Vector3.SqrMagnitude(point - node.Position);
                }

                if (dist < minDist)
                {
                    minDist = dist;
                    closestNode = node;
                }
            }

            return closestNode;
        }

        /// <summary>
        /// Same search across every segment in the sequence, with earlier segments winning ties.
        /// This overload is not an extension method, so it is called on the class with the sequence
        /// as the first argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TrafficNodeData GetClosestNode(IEnumerable<RuntimeSegmentCustom> segments, Vector3 point, bool checkClosestLane = false)
        {
            if (point == Vector3.zero)
            {
                throw new ArgumentException("GetClosestNode point is Vector.zero");
            }

            var minDist = float.MaxValue;
            TrafficNodeData closestNode = default;

            foreach (var segment in segments)
            {
                foreach (var path in segment.GetNodes())
                {
                    var dist = 0f;

                    if (checkClosestLane)
                    {
                        path.GetClosestLane(point, out var lanePos);
                        dist = Vector3.SqrMagnitude(point - lanePos);
                    }
                    else
                    {
                        dist = Vector3.SqrMagnitude(point - path.Position);
                    }

                    if (dist < minDist)
                    {
                        minDist = dist;
                        closestNode = path;
                    }
                }
            }

            return closestNode;
        }

        /// <summary>
        /// Outputs the nearest lane over all nodes of the segment: its node, lane index, external
        /// flag and world point. With no nodes, the outputs stay default, -1, false and
        /// Vector3.zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetClosestLaneOnSegment(this RuntimeSegmentCustom segment, Vector3 point, out TrafficNodeData closestNode, out int laneIndex, out bool external, out Vector3 position)
        {
            if (point == Vector3.zero)
            {
                throw new ArgumentException("Point is Vector3.zero");
            }

            var minDist = float.MaxValue;

            var closestLaneNode = -1;
            var closestLaneExternal = false;
            var closestLanePosition = Vector3.zero;
            TrafficNodeData closestlaneTrafficNode = default;

            foreach (var node in segment.GetNodes())
            {
                // GetClosestLane already checks both sides of the node, so each node contributes
                // only its single nearest lane.
                var sidePair = node.GetClosestLane(point, out var lanePos);
                var dist = Vector3.SqrMagnitude(point - lanePos);

                if (dist < minDist)
                {
                    minDist = dist;
                    closestlaneTrafficNode = node;
                    closestLaneNode = sidePair.laneIndex;
                    closestLaneExternal = sidePair.external;
                    closestLanePosition = lanePos;
                }
            }

            laneIndex = closestLaneNode;
            external = closestLaneExternal;
            position = closestLanePosition;
            closestNode = closestlaneTrafficNode;
        }

        /// <summary>
        /// Searches node's path slice for the path that starts on sourceLaneIndex and arrives at
        /// connectedLaneIndex of connectedNode. Returns the first match, or null when no path
        /// matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PathData TryToGetPath(this RuntimeSegmentCustom segment, TrafficNodeData node, int sourceLaneIndex, int connectedLaneIndex, TrafficNodeData connectedNode)
        {
            // Paths store their target as a node index in this segment, so the node is resolved to
            // an index once before the loop.
            var connectedNodeIndex = segment.GetNodeIndex(connectedNode);

            for (var i = node.MinLocalPathIndex; i < node.MaxLocalPathIndex; i++)
            {
                var path = segment.AllPaths[i];

                if (path.ConnectedNodeIndex == connectedNodeIndex && path.SourceLaneIndex == sourceLaneIndex && path.ConnectedLaneIndex == connectedLaneIndex)
                {
                    return path;
                }
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Deprecated. Use foreach GetNodes instead")]
        public static void IterateAllNodes(this RuntimeSegmentCustom segment, Action<TrafficNodeData> method)
        {
            // Node count is read once, before any callback runs.
            var segmentNodeCount = segment.NodeCount;

            for (var i = 0; i < segmentNodeCount; i++)
            {
                var node = segment.GetNode(i);
                method.Invoke(node);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Deprecated. Use foreach GetNodePaths instead")]
        public static void IterateAllNodePaths(this RuntimeSegmentCustom segment, TrafficNodeData node, Action<PathData> action)
        {
            for (var i = node.MinLocalPathIndex; i < node.MaxLocalPathIndex; i++)
            {
                var path = segment.AllPaths[i];
                action.Invoke(path);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Deprecated. Use foreach GetAllPaths instead")]
        public static void IterateAllPaths(this RuntimeSegmentCustom segment, Action<PathData> action)
        {
            for (var i = 0; i < segment.AllPaths.Count; i++)
            {
                var path = segment.AllPaths[i];
                action.Invoke(path);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Deprecated. Use foreach GetLanes instead")]
        public static void IterateAllLanes(this RuntimeSegmentCustom segment, Action<TrafficNodeData, int, bool> action, bool includeExternal = true)
        {
            // Visits lanes in the same order as LaneEnumerator; a null action means the loops run
            // without calling anything.
            for (int i = 0; i < segment.NodeCount; i++)
            {
                var node = segment.GetNode(i);

                for (int x = 0; x < node.GetLaneCount(false); x++)
                {
                    action?.Invoke(node, x, false);
                }

                if (includeExternal)
                {
                    for (int x = 0; x < node.GetLaneCount(true); x++)
                    {
                        action?.Invoke(node, x, true);
                    }
                }
            }
        }

        /// <summary>
        /// _index starts at -1 so the first MoveNext lands on node 0. NodeCount is re-read on every
        /// MoveNext, and Current is valid only after MoveNext has returned true.
        /// </summary>
        public struct NodeEnumerator
        {
            private readonly RuntimeSegmentCustom _segment;

            private int _index;

            public NodeEnumerator(RuntimeSegmentCustom segment)
            {
                _segment = segment;
                _index = -1;
            }

            public TrafficNodeData Current => _segment.GetNode(_index);

            public bool MoveNext()
            {
                return ++_index < _segment.NodeCount;
            }

            /// <summary>
            /// foreach advances the returned copy, so the variable that GetNodes returned keeps its
            /// position.
            /// </summary>
            public NodeEnumerator GetEnumerator() => this;
        }

        /// <summary>
        /// Captures the paths list and the node's end bound when constructed. With
        /// MinLocalPathIndex 4 and MaxLocalPathIndex 7 it yields AllPaths[4], [5] and [6]; equal
        /// bounds yield nothing.
        /// </summary>
        public struct NodePathEnumerator
        {
            private readonly List<PathData> _paths;
            private readonly int _end;

            private int _index;

            public NodePathEnumerator(RuntimeSegmentCustom segment, TrafficNodeData node)
            {
                _paths = segment.AllPaths;
                _index = node.MinLocalPathIndex - 1;
                _end = node.MaxLocalPathIndex;
            }

            public PathData Current => _paths[_index];

            public bool MoveNext()
            {
                return ++_index < _end;
            }

            public NodePathEnumerator GetEnumerator() => this;
        }

        public struct AllPathEnumerator
        {
            private readonly List<PathData> _paths;

            private int _index;

            public AllPathEnumerator(RuntimeSegmentCustom segment)
            {
                _paths = segment.AllPaths;
                _index = -1;
            }

            public PathData Current => _paths[_index];

            public bool MoveNext()
            {
                // A null AllPaths list counts as empty, so MoveNext returns false instead of
                // throwing.
                return ++_index < (_paths?.Count ?? 0);
            }

            public AllPathEnumerator GetEnumerator() => this;
        }

        /// <summary>
        /// State is a node index, a lane index and a side flag. _laneIndex starts at -1 and is
        /// incremented at the top of every pass through MoveNext.
        /// </summary>
        public struct LaneEnumerator
        {
            private readonly RuntimeSegmentCustom _segment;
            private readonly bool _includeExternal;

            private int _nodeIndex;
            private int _laneIndex;
            private bool _isExternal;

            public LaneEnumerator(RuntimeSegmentCustom segment, bool includeExternal)
            {
                _segment = segment;
                _includeExternal = includeExternal;

                _nodeIndex = 0;
                _laneIndex = -1;
                _isExternal = false;
            }

            public (TrafficNodeData node, int laneIndex, bool isExternal) Current
            => (_segment.GetNode(_nodeIndex), _laneIndex, _isExternal);

            /// <summary>
            /// Loops instead of returning false at a node boundary, so nodes with no lanes on
            /// either side are skipped within one call. Example: node 0 has 2 internal lanes and 1
            /// external lane. It yields (0,0,false), (0,1,false) and (0,0,true), then goes on to
            /// node 1.
            /// </summary>
            public bool MoveNext()
            {
                while (_nodeIndex < _segment.NodeCount)
                {
                    var node = _segment.GetNode(_nodeIndex);
                    _laneIndex++;

                    if (!_isExternal)
                    {
                        if (_laneIndex < node.GetLaneCount(false))
                        {
                            return true;
                        }

                        // On switching to the external side, the lane index restarts at 0 and
                        // MoveNext returns at once if that side has lanes. Otherwise control falls
                        // through to the next node.
                        if (_includeExternal)
                        {
                            _isExternal = true;
                            _laneIndex = 0;

                            if (_laneIndex < node.GetLaneCount(true))
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // Already on the external side, so running out of external lanes finishes
                        // this node.
                        if (_laneIndex < node.GetLaneCount(true))
                        {
                            return true;
                        }
                    }

                    // Move to next node
                    _nodeIndex++;
                    // Reset to -1 so the increment on the next pass lands on lane 0 of the new
                    // node.
                    _laneIndex = -1;
                    _isExternal = false;
                }

                return false;
            }

            public LaneEnumerator GetEnumerator() => this;
        }
    }
}
