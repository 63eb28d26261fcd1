using System.Collections.Generic;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.DormeLin {
    public partial class MapPathfindingManager {
        // Distance between the lane points sampled along each path.
        private const float LanePointSpacing = 5f;

        /// <summary>
        /// Samples every path of the graph each LanePointSpacing metres (both ends included) into
        /// lane points: by road id in _cachedLanePoints ("" for paths of no road, as crossroads and
        /// baked roads) and by XZ position in _lanePointQuadtree. LocalWaypointIndex counts the
        /// samples along the path, LocalPathIndex is the path's index at its start node.
        /// </summary>
        private void BuildLanePointCache() {
            EnsureGraph();
            var roadIds = new Dictionary<int, string>();

            if (RuntimeRoadManagerCustom.Instance != null) {
                foreach (var segment in RuntimeRoadManagerCustom.Instance.Segments) {
                    foreach (var path in segment.GetAllPaths()) {
                        roadIds[path.GlobalPathIndex] = path.RoadId ?? "";
                    }
                }
            }

            var resolver = _entityManager.CreateEntityQuery(typeof(TrafficNodeResolverSystem.RuntimePathDataRef)).GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();
            var lanePoints = new List<LanePoint>();
            _cachedLanePoints = new Dictionary<string, List<LanePoint>>();

            for (int gpi = 0; gpi < _graph.allPaths.Length; gpi++) {
                if (_graph.GetPathData(gpi).PathIndex < 0 || !resolver.TryGetValue(gpi, out var startNode, out var endNode)) continue;

                var roadId = roadIds.TryGetValue(gpi, out var id) ? id : "";
                var localPathIndex = LocalPathIndex(startNode, gpi);
                var length = _graph.GetPathData(gpi).PathLength;
                var start = _graph.GetStartPosition(gpi);
                var nodeCount = _graph.GetPathData(gpi).NodeCount;

                for (int sample = 0; sample * LanePointSpacing < length + LanePointSpacing; sample++) {
                    // The last sample is the end of the path.
                    var distance = math.min(sample * LanePointSpacing, length);
                    var position = _graph.GetPositionOnRoad(gpi, start, distance, out var nodeIndex);
                    nodeIndex = math.clamp(nodeIndex, 1, nodeCount - 1);
                    var forward = _graph.GetClosestPoint(gpi, nodeIndex) - _graph.GetClosestPoint(gpi, nodeIndex - 1);

                    lanePoints.Add(new LanePoint {
                        Position = position,
                        Rotation = quaternion.LookRotationSafe(forward, math.up()),
                        StartNodeEntity = startNode,
                        EndNodeEntity = endNode,
                        NormalizedPosition = length > 0 ? distance / length : 0,
                        GlobalPathIndex = gpi,
                        LocalPathIndex = localPathIndex,
                        LocalWaypointIndex = sample,
                        RoadId = roadId,
                    });
                }
            }

            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;

            foreach (var lanePoint in lanePoints) {
                minX = math.min(minX, lanePoint.Position.x);
                minZ = math.min(minZ, lanePoint.Position.z);
                maxX = math.max(maxX, lanePoint.Position.x);
                maxZ = math.max(maxZ, lanePoint.Position.z);
            }

            // One metre of margin keeps points on the far edges inside the root bounds.
            _lanePointQuadtree = new DynamicQuadtree<LanePoint>(lanePoints.Count > 0 ? new Rect(minX - 1f, minZ - 1f, maxX - minX + 2f, maxZ - minZ + 2f) : new Rect());

            foreach (var lanePoint in lanePoints) {
                _lanePointQuadtree.Insert(new Vector2(lanePoint.Position.x, lanePoint.Position.z), lanePoint);

                if (!_cachedLanePoints.TryGetValue(lanePoint.RoadId, out var roadPoints)) {
                    _cachedLanePoints[lanePoint.RoadId] = roadPoints = new List<LanePoint>();
                }

                roadPoints.Add(lanePoint);
            }
        }

        private int LocalPathIndex(Entity node, int globalPathIndex) {
            var paths = _entityManager.GetBuffer<PathConnectionElement>(node);

            for (int i = 0; i < paths.Length; i++) {
                if (paths[i].GlobalPathIndex == globalPathIndex) return i;
            }

            return -1;
        }

        /// <summary>
        /// The graph over the paths in CSR form for the route searches: from each path an edge to
        /// every path it leads into, weighted by that path's length, and to each parallel path of at
        /// least switchLaneDistance, weighted by laneChangeCostFactor times its length (a lane
        /// change). Removed paths have no edges.
        /// </summary>
        private global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.GraphView BuildGraphView(PathGraphSystem.Singleton graph, Allocator allocator, float laneChangeCostFactor) {
            int count = graph.allPaths.Length;
            var offsets = new NativeArray<int>(count + 1, allocator);
            var segmentLengths = new NativeArray<float>(count, allocator);
            var adjacent = new List<int>();
            var weights = new List<float>();

            for (int path = 0; path < count; path++) {
                offsets[path] = adjacent.Count;
                segmentLengths[path] = graph.GetPathData(path).PathLength;

                if (graph.GetPathData(path).PathIndex < 0) continue;

                foreach (var next in graph.GetConnectedPaths(path)) {
                    if (graph.GetPathData(next).PathIndex < 0) continue;
                    adjacent.Add(next);
                    weights.Add(graph.GetPathData(next).PathLength);
                }

                foreach (var parallel in graph.GetParallelPaths(path, false)) {
                    if (graph.GetPathData(parallel).PathIndex < 0 || graph.GetPathData(parallel).PathLength < switchLaneDistance) continue;
                    adjacent.Add(parallel);
                    weights.Add(graph.GetPathData(parallel).PathLength * laneChangeCostFactor);
                }
            }

            offsets[count] = adjacent.Count;

            return new global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.GraphView {
                Offsets = offsets,
                Adj = new NativeArray<int>(adjacent.ToArray(), allocator),
                SegLen = segmentLengths,
                EdgeWeights = new NativeArray<float>(weights.ToArray(), allocator),
                NodeCount = count,
            };
        }
    }
}
