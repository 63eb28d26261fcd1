/*
 * Keeps a lane graph of road paths in flat native containers under a global path index. allPaths
 * holds each path's summary data, and links holds, at the same index, its end nodes, route nodes
 * and relation lists. Three multi-hash maps find paths by the lane node they start at, the node
 * they end at and their parallel key. AddPath and RemovePath update these maps, then RefreshAround
 * rebuilds the relation lists of every path whose relations could have changed. The system creates
 * the containers in OnCreate, fills them from baked graph blobs in OnUpdate, publishes a Singleton
 * copy once and disposes everything in OnDestroy.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Owns the road lane graph: the Singleton entity holds every path under its global index with
    /// its route nodes and the paths it connects to, is connected by, runs parallel to or shares
    /// its source lane with. The system makes the graph once; road builders add and remove paths
    /// through the Singleton, whose containers are shared by every copy.
    /// </summary>
    [UpdateInGroup(typeof(InitGroup))]
    [UpdateAfter(typeof(TrafficNodeResolverSystem))]
    public partial struct PathGraphSystem : ISystem
    {
        /// <summary>
        /// Picks which relation list HasRelatedPath searches; any value other than the first three
        /// falls through to Neighbour.
        /// </summary>
        public enum RelationType
        {
            Connected,
            ConnectedBy,
            Parallel,
            Neighbour,
        }

        /// <summary>
        /// PathIndex is -1 for the index of a removed path.
        /// </summary>
        public struct PathData
        {
            public int PathIndex;
            /// <summary>
            /// Sum of the straight distances between consecutive route nodes, worked out once in
            /// AddPath.
            /// </summary>
            public float PathLength;
            public int NodeCount;
            /// <summary>
            /// Number of parallel lanes, not counting the path itself. Refresh writes it each time
            /// it rebuilds the path's relations, and it stays 0 for parallel key 0.
            /// </summary>
            public int ParallelCount;
            public PathOptions Options;
        }

        /// <summary>
        /// Per-path bookkeeping kept in links at the same index as its PathData. The NativeList
        /// fields are handles onto allocated storage, so a copy read out of links still edits the
        /// stored lists. Connected, ConnectedBy and Neighbour are kept in ascending path order, and
        /// Parallel in ascending LaneIndex.
        /// </summary>
        internal struct PathLinks
        {
            public Entity SourceNode;
            public Entity ConnectedNode;
            /// <summary>
            /// Zero means no parallel group, and the path is then never entered in byParallelKey.
            /// </summary>
            public int ParallelKey;
            public int LaneIndex;
            public NativeList<RouteNodeData> Nodes;
            public NativeList<int> Connected;
            public NativeList<int> ConnectedBy;
            public NativeList<int> Parallel;
            public NativeList<int> Neighbour;
        }

        public struct Singleton : IComponentData
        {
            /// <summary>
            /// Entries of removed paths stay in place, so later indexes never shift.
            /// </summary>
            public NativeList<PathData> allPaths;
            internal NativeList<PathLinks> links;
            /// <summary>
            /// Lane node to every path that starts there; one node may start several paths.
            /// </summary>
            internal NativeParallelMultiHashMap<Entity, int> bySource;
            /// <summary>
            /// Lane node to every path that ends there.
            /// </summary>
            internal NativeParallelMultiHashMap<Entity, int> byConnected;
            /// <summary>
            /// Holds only non-zero parallel keys.
            /// </summary>
            internal NativeParallelMultiHashMap<int, int> byParallelKey;

            /// <summary>
            /// False for a default Singleton, whose containers were never allocated.
            /// </summary>
            public bool IsCreated() => allPaths.IsCreated;

            public PathData GetPathData(int path) => allPaths[path];

            /// <summary>
            /// Empty for a removed path, since RemovePath clears its nodes.
            /// </summary>
            public NativeArray<RouteNodeData>.ReadOnly GetRouteNodes(int path) => links[path].Nodes.AsArray().AsReadOnly();

            public NativeArray<RouteNodeData>.ReadOnly GetRouteNodes(in PathData path) => GetRouteNodes(path.PathIndex);

            public RouteNodeData GetPathNodeData(int path, int localNodeIndex) => links[path].Nodes[localNodeIndex];

            public RouteNodeData GetPathNodeData(in PathData path, int localNodeIndex) => GetPathNodeData(path.PathIndex, localNodeIndex);

            /// <summary>
            /// A removed path has no nodes, so this and GetEndPosition need a live path.
            /// </summary>
            public float3 GetStartPosition(int path) => links[path].Nodes[0].Position;

            public float3 GetEndPosition(int path)
            {
                var nodes = links[path].Nodes;
                return nodes[nodes.Length - 1].Position;
            }

            /// <summary>
            /// A car of the type may take the path: it exists and belongs to the car's traffic group.
            /// </summary>
            public bool IsAvailable(int path, Traffic.TrafficTypeComponent trafficType) => allPaths[path].PathIndex >= 0 && links[path].Nodes[0].TrafficGroup == trafficType.TrafficGroup;

            /// <summary>
            /// Paths that start where this one ends.
            /// </summary>
            public NativeArray<int>.ReadOnly GetConnectedPaths(int path) => links[path].Connected.AsArray().AsReadOnly();

            /// <summary>
            /// Paths that end where this one starts.
            /// </summary>
            public NativeArray<int>.ReadOnly GetConnectedByPaths(int path) => links[path].ConnectedBy.AsArray().AsReadOnly();

            /// <summary>
            /// The other paths leaving the same source lane.
            /// </summary>
            public NativeArray<int>.ReadOnly GetNeighbourPaths(int path) => links[path].Neighbour.AsArray().AsReadOnly();

            /// <summary>
            /// Lanes beside this path between the same two road ends, ordered from left to right;
            /// includeSelf puts the path itself in its place among them.
            /// </summary>
            public NativeArray<int>.ReadOnly GetParallelPaths(int path, bool includeSelf)
            {
                var parallel = links[path].Parallel;

                // Without self, the stored list is returned as it is, already in lane order.
                if (!includeSelf)
                {
                    return parallel.AsArray().AsReadOnly();
                }

                // A new Temp list is built, so the stored Parallel list is left unchanged.
                var result = new NativeList<int>(parallel.Length + 1, Allocator.Temp);
                var lane = links[path].LaneIndex;

                for (int i = 0; i < parallel.Length; i++)
                {
                    // result.Length == i holds only until the path is inserted, so the path goes
                    // in once, just before the first parallel with a higher lane. Example:
                    // parallels on lanes 0 and 2 with the path on lane 1 give [lane 0, path, lane
                    // 2].
                    if (result.Length == i && links[parallel[i]].LaneIndex > lane)
                    {
                        result.Add(path);
                    }

                    result.Add(parallel[i]);
                }

                // No parallel had a higher lane, so the path belongs at the end.
                if (result.Length == parallel.Length)
                {
                    result.Add(path);
                }

                return result.AsArray().AsReadOnly();
            }

            /// <summary>
            /// Left means a lower LaneIndex and right a higher one, matching Parallel's
            /// left-to-right order. Example: a path on lane 1 with parallels on lanes 0 and 2 is
            /// true for both sides, and one on lane 0 only for the right.
            /// </summary>
            public bool HasParallelLane(int path, bool left)
            {
                var link = links[path];

                for (int i = 0; i < link.Parallel.Length; i++)
                {
                    var otherLane = links[link.Parallel[i]].LaneIndex;

                    if (left ? otherLane < link.LaneIndex : otherLane > link.LaneIndex)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Searches one relation list linearly. A removed path has empty lists, so the result
            /// is then false.
            /// </summary>
            public bool HasRelatedPath(int path, int relatedPath, RelationType relationType)
            {
                var link = links[path];
                var list = relationType switch
                {
                    RelationType.Connected => link.Connected,
                    RelationType.ConnectedBy => link.ConnectedBy,
                    RelationType.Parallel => link.Parallel,
                    _ => link.Neighbour,
                };

                return list.Contains(relatedPath);
            }

            /// <summary>
            /// The nearest point of the path's polyline; nodeIndex is the route node that ends the
            /// nearest piece (at least 1).
            /// </summary>
            public float3 GetClosestPoint(int path, float3 position, out int nodeIndex)
            {
                var nodes = links[path].Nodes;
                var closest = nodes[0].Position;
                var minDistance = float.MaxValue;
                // Starts at the first piece. With a single node the loop is skipped, and the
                // result is that node with nodeIndex 0.
                nodeIndex = math.min(1, nodes.Length - 1);

                // Each piece runs from node i-1 to node i. Squared distances are enough for
                // comparing, and the strict test keeps the earliest piece on ties.
                for (int i = 1; i < nodes.Length; i++)
                {
                    var point = ClosestOnPiece(nodes[i - 1].Position, nodes[i].Position, position);
                    var distance = math.distancesq(point, position);

                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        closest = point;
                        nodeIndex = i;
                    }
                }

                return closest;
            }

            public float3 GetClosestPoint(int path, float3 position) => GetClosestPoint(path, position, out _);

            /// <summary>
            /// The route node at nodeIndex, clamped to the path.
            /// </summary>
            public float3 GetClosestPoint(int path, int nodeIndex)
            {
                var nodes = links[path].Nodes;
                // Example: with 4 nodes, nodeIndex 7 gives node 3 and nodeIndex -2 gives node 0.
                return nodes[math.clamp(nodeIndex, 0, nodes.Length - 1)].Position;
            }

            /// <summary>
            /// The point distance further along the path from the point nearest to from, or the
            /// path end; nodeIndex is the route node ahead of the result (the node count at the end).
            /// </summary>
            public float3 GetPositionOnRoad(int path, float3 from, float distance, out int nodeIndex)
            {
                var nodes = links[path].Nodes;
                // Walks forward from the projection of from; nodeIndex starts at the end node of
                // the nearest piece.
                var point = GetClosestPoint(path, from, out nodeIndex);

                while (nodeIndex < nodes.Length)
                {
                    var next = nodes[nodeIndex].Position;
                    var piece = math.distance(point, next);

                    // Example: nodes at x 0, 10, 20, from at x 3 and distance 12. The first step
                    // covers 7, which leaves 5; the next piece of 10 is long enough, so the result
                    // is x 15 with nodeIndex 2.
                    if (piece >= distance)
                    {
                        // piece can be 0 here only when distance is 0 or less, so the point is
                        // returned without dividing by zero.
                        return piece > 0 ? point + (next - point) * (distance / piece) : point;
                    }

                    distance -= piece;
                    point = next;
                    nodeIndex++;
                }

                // The walk ran past the last node: the result is the path end, with nodeIndex
                // equal to the node count.
                return point;
            }

            /// <summary>
            /// Adds a path from lane node sourceNode to lane node connectedNode under a new global
            /// index. Paths with the same non-zero parallelKey and different lanes are parallel.
            /// </summary>
            public int AddPath(Entity sourceNode, Entity connectedNode, NativeArray<RouteNodeData> routeNodes, PathOptions options, int parallelKey, int laneIndex)
            {
                // The new index is the current count, so indexes are handed out in call order and
                // never reused after a removal.
                var path = allPaths.Length;
                // Route nodes are copied into a Persistent list owned by the graph, so the caller
                // may free its array.
                var nodes = new NativeList<RouteNodeData>(routeNodes.Length, Allocator.Persistent);
                nodes.AddRange(routeNodes);
                var length = 0f;

                // Example: nodes (0,0,0), (3,4,0) and (3,4,12) give a length of 5 + 12 = 17.
                for (int i = 1; i < routeNodes.Length; i++)
                {
                    length += math.distance(routeNodes[i - 1].Position, routeNodes[i].Position);
                }

                // ParallelCount starts at 0 here and is set by the refresh below.
                allPaths.Add(new PathData { PathIndex = path, PathLength = length, NodeCount = routeNodes.Length, Options = options });
                links.Add(new PathLinks
                {
                    SourceNode = sourceNode,
                    ConnectedNode = connectedNode,
                    ParallelKey = parallelKey,
                    LaneIndex = laneIndex,
                    Nodes = nodes,
                    Connected = new NativeList<int>(Allocator.Persistent),
                    ConnectedBy = new NativeList<int>(Allocator.Persistent),
                    Parallel = new NativeList<int>(Allocator.Persistent),
                    Neighbour = new NativeList<int>(Allocator.Persistent),
                });

                // The maps must hold the new path before RefreshAround, which finds related paths
                // through them.
                bySource.Add(sourceNode, path);
                byConnected.Add(connectedNode, path);

                if (parallelKey != 0)
                {
                    byParallelKey.Add(parallelKey, path);
                }

                // Rebuilds this path's relations and those of every path that now relates to it.
                RefreshAround(path);
                return path;
            }

            /// <summary>
            /// Frees the index: the entry stays with PathIndex -1 and no nodes or relations.
            /// </summary>
            public void RemovePath(int path)
            {
                var link = links[path];

                // Removing a path a second time does nothing.
                if (allPaths[path].PathIndex < 0)
                {
                    return;
                }

                // The path leaves the maps first, so the refresh below drops it from other paths'
                // lists.
                bySource.Remove(link.SourceNode, path);
                byConnected.Remove(link.ConnectedNode, path);
                byParallelKey.Remove(link.ParallelKey, path);
                // The per-path lists stay allocated for Dispose; only the data is reset and the
                // nodes cleared.
                allPaths[path] = new PathData { PathIndex = -1 };
                link.Nodes.Clear();
                // The path's own relation lists end up empty, because Refresh only clears them
                // when PathIndex is negative.
                RefreshAround(path);
            }

            internal void Dispose()
            {
                // Every links entry, removed or not, still owns its lists, so each list is
                // disposed before the containers.
                for (int i = 0; i < links.Length; i++)
                {
                    var link = links[i];
                    link.Nodes.Dispose();
                    link.Connected.Dispose();
                    link.ConnectedBy.Dispose();
                    link.Parallel.Dispose();
                    link.Neighbour.Dispose();
                }

                allPaths.Dispose();
                links.Dispose();
                bySource.Dispose();
                byConnected.Dispose();
                byParallelKey.Dispose();
            }

            /// <summary>
            /// Gathers the paths whose relations may involve this one. These are the paths ending
            /// at its source (their Connected), those starting at its end node (their ConnectedBy),
            /// those sharing its source (their Neighbour) and its parallel group. Collect drops
            /// duplicates, and ignore -1 skips nothing because indexes are never negative.
            /// </summary>
            private void RefreshAround(int path)
            {
                var link = links[path];
                var affected = new NativeList<int>(16, Allocator.Temp);
                affected.Add(path);
                Collect(byConnected, link.SourceNode, -1, ref affected);
                Collect(bySource, link.ConnectedNode, -1, ref affected);
                Collect(bySource, link.SourceNode, -1, ref affected);

                if (link.ParallelKey != 0)
                {
                    Collect(byParallelKey, link.ParallelKey, -1, ref affected);
                }

                for (int i = 0; i < affected.Length; i++)
                {
                    Refresh(affected[i]);
                }

                affected.Dispose();
            }

            private void Refresh(int path)
            {
                // link is a copy, but its lists share storage with the stored entry, so clearing
                // and filling them updates the graph.
                var link = links[path];
                link.Connected.Clear();
                link.ConnectedBy.Clear();
                link.Neighbour.Clear();
                link.Parallel.Clear();

                // A removed path keeps its emptied lists.
                if (allPaths[path].PathIndex >= 0)
                {
                    Collect(bySource, link.ConnectedNode, -1, ref link.Connected);
                    Collect(byConnected, link.SourceNode, -1, ref link.ConnectedBy);
                    // Passing path as ignore keeps the path out of its own Neighbour list.
                    Collect(bySource, link.SourceNode, path, ref link.Neighbour);

                    if (link.ParallelKey != 0)
                    {
                        Collect(byParallelKey, link.ParallelKey, path, ref link.Parallel);
                    }

                    // Paths with the same key on the same lane are not counted as parallel.
                    // Walking backwards keeps the remaining indexes valid across RemoveAt.
                    for (int i = link.Parallel.Length - 1; i >= 0; i--)
                    {
                        if (links[link.Parallel[i]].LaneIndex == link.LaneIndex)
                        {
                            link.Parallel.RemoveAt(i);
                        }
                    }

                    // Collect left the list in index order; it is re-sorted into lane order here.
                    SortByLane(link.Parallel);

                    // PathData is a value copy, so the new count has to be written back.
                    var data = allPaths[path];
                    data.ParallelCount = link.Parallel.Length;
                    allPaths[path] = data;
                }
            }

            /// <summary>
            /// Insertion sort on LaneIndex. It is stable, so paths on equal lanes keep their
            /// ascending index order.
            /// </summary>
            private void SortByLane(NativeList<int> paths)
            {
                for (int i = 1; i < paths.Length; i++)
                {
                    for (int j = i; j > 0 && links[paths[j - 1]].LaneIndex > links[paths[j]].LaneIndex; j--)
                    {
                        var swap = paths[j];
                        paths[j] = paths[j - 1];
                        paths[j - 1] = swap;
                    }
                }
            }

            /// <summary>
            /// Adds the values under key in ascending order, skipping ignore and duplicates.
            /// </summary>
            private static void Collect<TKey>(NativeParallelMultiHashMap<TKey, int> map, TKey key, int ignore, ref NativeList<int> result) where TKey : struct, System.IEquatable<TKey>
            {
                // A key with no values leaves result unchanged.
                if (!map.TryGetFirstValue(key, out var value, out var iterator))
                {
                    return;
                }

                do
                {
                    // Contains is a linear search, so each add costs the current list length.
                    if (value != ignore && !result.Contains(value))
                    {
                        var index = result.Length;
                        result.Add(value);

                        // Shifts the new value down until the list is ascending again, which
                        // relies on it being ascending before. Example: [2, 5] plus 3 becomes [2,
                        // 5, 3] and then [2, 3, 5].
                        while (index > 0 && result[index - 1] > value)
                        {
                            result[index] = result[index - 1];
                            result[--index] = value;
                        }
                    }
                }
                while (map.TryGetNextValue(out value, ref iterator));
            }

            /// <summary>
            /// Projects position onto the piece from a to b, clamped to its ends. Example: a
            /// (0,0,0), b (10,0,0) and position (4,3,0) give t 0.4 and the point (4,0,0); a
            /// position behind a gives t 0, which is a itself.
            /// </summary>
            private static float3 ClosestOnPiece(float3 a, float3 b, float3 position)
            {
                var piece = b - a;
                var lengthSq = math.lengthsq(piece);
                // For a zero-length piece t is 0, so a is returned without dividing by zero.
                var t = lengthSq > 0 ? math.clamp(math.dot(position - a, piece) / lengthSq, 0, 1) : 0;
                return a + piece * t;
            }
        }

        /// <summary>
        /// The system's own copy. The published component holds copies of the same container
        /// handles, so both see every change.
        /// </summary>
        private Singleton graph;
        /// <summary>
        /// The graph is published only once; later updates only load newly arrived baked graphs.
        /// </summary>
        private bool published;

        public void OnCreate(ref SystemState state)
        {
            // 256 is only the starting capacity of each map.
            graph = new Singleton
            {
                allPaths = new NativeList<PathData>(Allocator.Persistent),
                links = new NativeList<PathLinks>(Allocator.Persistent),
                bySource = new NativeParallelMultiHashMap<Entity, int>(256, Allocator.Persistent),
                byConnected = new NativeParallelMultiHashMap<Entity, int>(256, Allocator.Persistent),
                byParallelKey = new NativeParallelMultiHashMap<int, int>(256, Allocator.Persistent),
            };
        }

        public void OnDestroy(ref SystemState state)
        {
            // Frees every path's lists and the shared containers, which the published copy also
            // refers to.
            graph.Dispose();
        }

        /// <summary>
        /// Loads the baked road graphs that have come into the world (their paths keep their
        /// baked indexes, as they come first into the graph), and publishes the graph on its
        /// entity in the first update.
        /// </summary>
        public void OnUpdate(ref SystemState state)
        {
            var bakedGraphs = SystemAPI.QueryBuilder().WithAll<PathGraphReference>().Build();

            if (!bakedGraphs.IsEmpty)
            {
                var entities = bakedGraphs.ToEntityArray(Allocator.Temp);

                for (int i = 0; i < entities.Length; i++)
                {
                    LoadBakedGraph(ref state, state.EntityManager.GetComponentData<PathGraphReference>(entities[i]).Graph);
                }

                // Removing the reference keeps each baked graph from being loaded again in a later
                // update.
                state.EntityManager.RemoveComponent<PathGraphReference>(bakedGraphs);
            }

            if (!published)
            {
                // Created after loading, so the first published graph already holds the first
                // batch of baked paths.
                var entity = state.EntityManager.CreateEntity();
                state.EntityManager.AddComponentData(entity, graph);
                published = true;
            }
        }

        /// <summary>
        /// Adds the baked paths in their order; each path's lane nodes are the lane whose
        /// PathConnectionElement buffer lists the path and the node it names.
        /// </summary>
        private void LoadBakedGraph(ref SystemState state, BlobAssetReference<PathBlobDataGraph> bakedGraph)
        {
            ref var paths = ref bakedGraph.Value.Paths;
            // A path that no PathConnectionElement names keeps Entity.Null for both of its nodes.
            var sourceNodes = new NativeArray<Entity>(paths.Length, Allocator.Temp);
            var connectedNodes = new NativeArray<Entity>(paths.Length, Allocator.Temp);

            // The entity that holds the buffer is taken as the path's source node. Out-of-range
            // indexes are skipped.
            foreach (var (connections, entity) in SystemAPI.Query<DynamicBuffer<PathConnectionElement>>().WithEntityAccess())
            {
                for (int i = 0; i < connections.Length; i++)
                {
                    var path = connections[i].GlobalPathIndex;

                    if (path >= 0 && path < paths.Length)
                    {
                        sourceNodes[path] = entity;
                        connectedNodes[path] = connections[i].ConnectedNodeEntity;
                    }
                }
            }

            // The call's result is ignored; the IsCreated check below decides whether the resolver
            // is used.
            SystemAPI.TryGetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(out var nodeResolver);

            for (int i = 0; i < paths.Length; i++)
            {
                ref var path = ref paths[i];
                // A Temp copy of the blob nodes; AddPath copies them again into its own Persistent
                // list.
                var routeNodes = new NativeArray<RouteNodeData>(path.RouteNodes.ToArray(), Allocator.Temp);
                var index = graph.AddPath(sourceNodes[i], connectedNodes[i], routeNodes, path.Options, path.ParallelKey, path.LaneIndex);

                if (nodeResolver.IsCreated)
                {
                    // Uses the index AddPath returned, not the baked position i.
                    nodeResolver.SetPath(index, sourceNodes[i], connectedNodes[i]);
                }
            }
        }
    }
}
