/*
 * Precomputes each path's end position and length into a native cache, and runs a Dijkstra search
 * over a compressed adjacency view (Offsets, Adj, EdgeWeights) to find the cheapest node flagged
 * in a target bit mask. The search grows outward from one start node. It prunes with a cost cutoff
 * that tightens each time a better target is found, and can rank targets by adding a per-target
 * lower bound on the remaining distance. A private helper turns a predecessor array into route
 * elements by resolving each path key to its traffic node entities. The caller owns the returned
 * cache and must dispose it.
 */
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.Extensions;
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [BurstCompile]
    public struct PathCostCache : IDisposable
    {
        public NativeArray<float3> EndPos;
        public NativeArray<float> SegLen;
        public int Count;
        /// <summary>
        /// Count must be positive too, so a cache built from a graph with no paths reports false
        /// here.
        /// </summary>
        public bool IsCreated => EndPos.IsCreated && SegLen.IsCreated && Count > 0;

        public void Dispose()
        {
            if (EndPos.IsCreated)
                EndPos.Dispose();

            if (SegLen.IsCreated)
                SegLen.Dispose();

            // Resetting Count makes IsCreated report false once the cache is disposed; checking
            // each array first lets Dispose be called on a partly allocated cache.
            Count = 0;
        }
    }

    public static class StaticPathfinderUtility
    {
        /// <summary>
        /// The end position and length of every path of the graph, by global path index (zero for
        /// a removed path).
        /// </summary>
        public static PathCostCache BuildPathCostCache(PathGraphSystem.Singleton graph, Allocator allocator)
        {
            // The caller owns both arrays and must call Dispose on the returned cache.
            var count = graph.allPaths.Length;
            var cache = new PathCostCache
            {
                EndPos = new NativeArray<float3>(count, allocator),
                SegLen = new NativeArray<float>(count, allocator),
                Count = count,
            };

            for (int i = 0; i < count; i++)
            {
                // A negative PathIndex marks a removed path, so both of its slots are left
                // untouched.
                if (graph.GetPathData(i).PathIndex >= 0)
                {
                    cache.EndPos[i] = graph.GetEndPosition(i);
                    cache.SegLen[i] = graph.GetPathData(i).PathLength;
                }
            }

            return cache;
        }

        /// <summary>
        /// Walks cameFrom back from current to the -1 that ends the chain, then appends route
        /// elements for every node after the chain's first node, up to current. The chain's first
        /// node is never appended. Each appended node adds its start entity and start position, and
        /// current also adds a closing element with its end entity, end position and PathKey -1.
        /// Nodes the entity graph cannot resolve are left out, so if current fails to resolve, no
        /// closing element is written. Example: the chain 7 to 4 to 2 to -1 with current 7 appends
        /// 4, then 7, then 7's closing element.
        /// </summary>
        private static void ReconstructPath(
            NativeArray<int> cameFrom,
            int current,
            ref NativeList<FixedRouteNodeElement> pathBuffer,
            PathGraphSystem.Singleton roadGraph,
            TrafficNodeResolverSystem.RuntimePathDataRef entityGraph,
            Allocator allocator)
        {
            var reversedPath = new NativeList<int>(64, allocator);

            // cameFrom must lead from current to -1; a cycle would keep this loop running.
            for (int node = current; node != -1; node = cameFrom[node])
            {
                reversedPath.Add(node);
            }

            // Skip if there's only one node (no movement)
            if (reversedPath.Length < 2)
            {
                reversedPath.Dispose();
                return;
            }

            // Starting at Length - 2 skips the last entry, which is the chain's first node.
            for (int i = reversedPath.Length - 2; i >= 0; i--) // reverse
            {
                var node = reversedPath[i];

                if (entityGraph.TryGetValue(node, out Entity startEntity, out Entity endEntity))
                {
                    pathBuffer.Add(new FixedRouteNodeElement
                    {
                        TrafficNodeEntity = startEntity,
                        PathKey = node,
                        Position = roadGraph.GetStartPosition(node),
                    });

                    if (i == 0)
                    {
                        pathBuffer.Add(new FixedRouteNodeElement
                        {
                            TrafficNodeEntity = endEntity,
                            PathKey = -1,
                            Position = roadGraph.GetEndPosition(node),
                        });
                    }
                }
            }

            reversedPath.Dispose();
        }

        /// <summary>
        /// Ranks targets by mid cost alone, since the default end-distance array is unallocated and
        /// leaves the bound off. The in arguments are copied to locals because the worker takes
        /// them by ref.
        /// </summary>
        public static bool TryGetBestToAnyTarget(
            int startNode,
            in NativeBitArray targetMask,
            in global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.GraphView gv,
            in PathCostCache cache,
            out int bestTargetReached,
            out float bestMidCost,
            Allocator allocator,
            float midCostCutoff = -1f,
            bool priorityQueueAllowsDuplicates = true)
        {
            var mask = targetMask;
            var view = gv;
            var costCache = cache;
            bestTargetReached = -1;
            bestMidCost = float.PositiveInfinity;
            return TryGetBestToAnyTarget(
                startNode,
                ref mask,
                ref view,
                ref costCache,
                default,
                0f,
                ref bestTargetReached,
                ref bestMidCost,
                allocator,
                midCostCutoff,
                priorityQueueAllowsDuplicates);
        }

        /// <summary>
        /// Returns true when some target was settled, with bestTargetReached and bestMidCost giving
        /// the cheapest; otherwise these stay -1 and positive infinity. A negative midCostCutoff
        /// means no cutoff; any node or edge whose cost reaches the cutoff is dropped.
        /// </summary>
        public static bool TryGetBestToAnyTarget(
            int startNode,
            ref NativeBitArray targetMask,
            ref global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.GraphView gv,
            ref PathCostCache cache,
            NativeArray<float> targetMinEndDist,
            float globalMinEndDist,
            ref int bestTargetReached,
            ref float bestMidCost,
            Allocator allocator,
            float midCostCutoff = -1f,
            bool priorityQueueAllowsDuplicates = true)
        {
            bestTargetReached = -1;
            bestMidCost = float.PositiveInfinity;

            // The unsigned cast also rejects a negative startNode.
            if (!gv.IsCreated || (uint)startNode >= (uint)gv.NodeCount)
                return false;

            bool useEndDistBound = targetMinEndDist.IsCreated && targetMinEndDist.Length > 0;

            float bestTotalBound = float.PositiveInfinity;

            var pq = new NativePriorityQueue<int>(math.max(256, gv.NodeCount / 4), allocator);
            var dist = new NativeArray<float>(gv.NodeCount, allocator);
            var processed = new NativeBitArray(gv.NodeCount, allocator);
            for (int i = 0; i < gv.NodeCount; i++) dist[i] = float.PositiveInfinity;

            dist[startNode] = 0f;
            pq.Enqueue(startNode, 0f);

            bool found = false;

            while (!pq.IsEmpty)
            {
                int u = pq.Dequeue();
                // With duplicates allowed, a node can sit in the queue several times; only its
                // first pop is expanded, and later stale pops are skipped.
                if (priorityQueueAllowsDuplicates && processed.IsSet(u)) continue;
                float du = dist[u];

                // This is checked before the node is marked processed, so a pruned node stays
                // unprocessed.
                if (midCostCutoff >= 0f && du >= midCostCutoff) continue;

                processed.Set(u, true);

                int t = targetMask.IsSet(u) ? 1 : 0;

                // The start node popped at cost zero does not count as reaching a target.
                if (t == 1 && (u != startNode || du >= 0.001f))
                {
                    if (useEndDistBound)
                    {
                        // Targets beyond the bound array's length get a bound of zero.
                        float boundEnd = (uint)u < (uint)targetMinEndDist.Length ? targetMinEndDist[u] : 0f;

                        float total = du + boundEnd;

                        if (total < bestTotalBound)
                        {
                            bestTotalBound = total;
                            bestMidCost = du;
                            bestTargetReached = u;
                            found = true;

                            // tighten global prune
                            float cut = bestTotalBound - globalMinEndDist;
                            // A later target whose mid cost reaches bestTotalBound -
                            // globalMinEndDist cannot beat the best total, provided
                            // globalMinEndDist is at most every targetMinEndDist entry. For
                            // example, a best total of 50 and a global minimum of 10 give a cutoff
                            // of 40.
                            if (midCostCutoff < 0f || cut < midCostCutoff)
                                midCostCutoff = cut;
                        }
                    }
                    else
                    {
                        if (du < bestMidCost)
                        {
                            bestMidCost = du;
                            bestTargetReached = u;
                            found = true;

                            // Once a target is found, the cutoff drops to its cost, and every
                            // later node or edge costing that much or more is dropped. For
                            // example, a target settled at 12 stops expansion at 12 and above.
                            if (midCostCutoff < 0f || du < midCostCutoff)
                                midCostCutoff = du;
                        }
                    }
                }

                // Offsets[u] to Offsets[u + 1] is u's slice of Adj and EdgeWeights, so Offsets
                // needs NodeCount + 1 entries.
                int begin = gv.Offsets[u], end = gv.Offsets[u + 1];
                for (int i = begin; i < end; i++)
                {
                    int v = gv.Adj[i];
                    if (v < 0) continue;                 // safety
                    if (processed.IsSet(v)) continue;

                    float w = gv.EdgeWeights[i];
                    // An infinite weight marks an edge that cannot be used.
                    if (float.IsPositiveInfinity(w)) continue;

                    float alt = du + w;
                    // Only a strictly cheaper route to v is recorded and queued.
                    if (alt >= dist[v]) continue;

                    if (midCostCutoff >= 0f && alt >= midCostCutoff) continue;

                    dist[v] = alt;
                    pq.Enqueue(v, alt);
                }
            }

            // All scratch containers are released here; the results live only in the ref outputs.
            pq.Dispose();
            dist.Dispose();
            processed.Dispose();
            return found;
        }
    }
}
