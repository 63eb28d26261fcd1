/*
 * Runs A* route searches for traffic entities whose PathRequest is enabled and writes each result
 * as a list of route nodes into the entity's FixedRouteNodeElement buffer. OnStartRunning
 * allocates one set of scratch containers (open queue, predecessor map, g and f score maps, result
 * list) per agent slot, and OnDestroy frees them. OnUpdate hands these slot arrays, the road graph
 * and the lane-to-node data to a parallel chunk job. Each request chooses its slot through
 * PathRequest.Index. On success the job marks the route found and enables
 * TrafficSwitchTargetNodeRequestTag so the next target is taken from the new route.
 */
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.Extensions;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficSimulationGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile()]
    public partial struct TrafficPathfindingSystem : ISystem, ISystemStartStop
    {
        /// <summary>
        /// Enabled while a search is pending; the job disables it as soon as it takes the request.
        /// </summary>
        public struct PathRequest : IComponentData, IEnableableComponent
        {
            /// <summary>
            /// Road-graph path index the search starts from; its gScore is 0.
            /// </summary>
            public int StartPathIndex;
            /// <summary>
            /// Entity whose LocalTransform position is the heuristic goal; a path whose connected
            /// node equals this entity ends the search.
            /// </summary>
            public Entity TargetNode;
            /// <summary>
            /// Scratch slot used for this search; it must lie in [0, AgentCount) of the path agent
            /// config.
            /// </summary>
            public int Index;
            /// <summary>
            /// Custom end point; the zero vector means the route ends at the end of its last path
            /// instead.
            /// </summary>
            public float3 Destination;
        }

        /// <summary>
        /// Wrapper that lets one priority queue sit in each slot of a NativeArray.
        /// </summary>
        private struct NativePriorityQueueContainer
        {
            public NativePriorityQueue<int> Container;
        }

        private struct CameFromContainer
        {
            public NativeHashMap<int, int> Container;
        }

        private struct ScoreContainerContainer
        {
            public NativeHashMap<int, float> Container;
        }

        private struct PathContainer
        {
            public NativeList<int> Container;
        }

        /// <summary>
        /// Per-slot queue of paths to expand, prioritised by their fScore.
        /// </summary>
        private NativeArray<NativePriorityQueueContainer> openSet;
        /// <summary>
        /// Per-slot map from a reached path to the path it was reached from, walked backwards by
        /// ReconstructPath.
        /// </summary>
        private NativeArray<CameFromContainer> cameFrom;
        /// <summary>
        /// Per-slot gScore plus straight-line estimate to the goal.
        /// </summary>
        private NativeArray<ScoreContainerContainer> fScore;
        /// <summary>
        /// Per-slot cheapest known cost from the start path.
        /// </summary>
        private NativeArray<ScoreContainerContainer> gScore;
        /// <summary>
        /// Per-slot scratch list holding the found path in goal-to-start order.
        /// </summary>
        private NativeArray<PathContainer> pathResult;

        private EntityQuery _pathRequestQuery;

        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<PathGraphSystem.Singleton>();
            state.RequireForUpdate<TrafficPathAgentConfigReference>();
            state.RequireForUpdate<TrafficNodeResolverSystem.RuntimePathDataRef>();
        }

        /// <summary>
        /// Stopping does not free anything, so the IsCreated guard keeps a restart from allocating
        /// the slots a second time.
        /// </summary>
        public void OnStartRunning(ref SystemState state)
        {
            if (cameFrom.IsCreated)
            {
                return;
            }

            var trafficPathAgentConfigReference = SystemAPI.GetSingleton<TrafficPathAgentConfigReference>();
            var agentCounts = trafficPathAgentConfigReference.Config.Value.AgentCount;
            var bufferSize = trafficPathAgentConfigReference.Config.Value.BufferSize;

            openSet = new NativeArray<NativePriorityQueueContainer>(agentCounts, Allocator.Persistent);
            cameFrom = new NativeArray<CameFromContainer>(agentCounts, Allocator.Persistent);
            fScore = new NativeArray<ScoreContainerContainer>(agentCounts, Allocator.Persistent);
            gScore = new NativeArray<ScoreContainerContainer>(agentCounts, Allocator.Persistent);
            pathResult = new NativeArray<PathContainer>(agentCounts, Allocator.Persistent);

            // Each slot gets its own containers, with BufferSize as the initial capacity. For
            // example, AgentCount 4 and BufferSize 256 give four independent sets of five
            // containers.
            for (int i = 0; i < agentCounts; i++)
            {
                openSet[i] = new NativePriorityQueueContainer() { Container = new NativePriorityQueue<int>(bufferSize, Allocator.Persistent) };
                cameFrom[i] = new CameFromContainer() { Container = new NativeHashMap<int, int>(bufferSize, Allocator.Persistent) };
                fScore[i] = new ScoreContainerContainer() { Container = new NativeHashMap<int, float>(bufferSize, Allocator.Persistent) };
                gScore[i] = new ScoreContainerContainer() { Container = new NativeHashMap<int, float>(bufferSize, Allocator.Persistent) };
                pathResult[i] = new PathContainer() { Container = new NativeList<int>(bufferSize, Allocator.Persistent) };
            }

            // The query selects entities that have a request, a fixed route component and a route
            // buffer, and the system updates only while it matches.
            _pathRequestQuery = SystemAPI.QueryBuilder()
                   .WithAllRW<PathRequest, TrafficFixedRouteComponent>()
                   .WithAllRW<FixedRouteNodeElement>()
                   .Build();

            state.RequireForUpdate(_pathRequestQuery);

            state.RequireForUpdate(_pathRequestQuery);
        }

        public void OnStopRunning(ref SystemState state)
        {
        }

        public void OnDestroy(ref SystemState state)
        {
            // Nothing was allocated if the system never started running.
            if (!cameFrom.IsCreated)
            {
                return;
            }

            foreach (var item in openSet)
            {
                // Native containers are handles, so disposing the local copy frees the memory held
                // by the array element.
                var container = item.Container;
                container.Dispose();
            }

            foreach (var item in cameFrom)
            {
                var container = item.Container;
                container.Dispose();
            }

            foreach (var item in fScore)
            {
                var container = item.Container;
                container.Dispose();
            }

            foreach (var item in gScore)
            {
                var container = item.Container;
                container.Dispose();
            }

            foreach (var item in pathResult)
            {
                var container = item.Container;
                container.Dispose();
            }

            // The outer arrays are disposed only after the containers stored in their elements
            // have been freed.
            openSet.Dispose();
            cameFrom.Dispose();
            gScore.Dispose();
            fScore.Dispose();
            pathResult.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The graphs and the lane-change config are read again every frame and copied into the
            // job.
            var entityGraph = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();
            var roadGraph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>();
            var trafficChangeLaneConfigReference = SystemAPI.GetSingleton<TrafficChangeLaneConfigReference>();

            var @param = new PathfindingJob
            {
                PathRequestHandle = SystemAPI.GetComponentTypeHandle<PathRequest>(),

                EntityGraph = entityGraph,
                RoadGraph = roadGraph,
                OpenSetContainer = openSet,

                EntityHandle = SystemAPI.GetEntityTypeHandle(),
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true),

                PathAgentComponentHandle = SystemAPI.GetComponentTypeHandle<PathAgentComponent>(),
                PathAgentUpdateStateHandle = SystemAPI.GetComponentTypeHandle<PathAgentUpdateState>(),

                TrafficFixedRouteComponentHandle = SystemAPI.GetComponentTypeHandle<TrafficFixedRouteComponent>(false),
                TrafficSwitchTargetNodeRequestTagHandle = SystemAPI.GetComponentTypeHandle<TrafficSwitchTargetNodeRequestTag>(),
                TrafficPathComponentHandle = SystemAPI.GetComponentTypeHandle<TrafficPathComponent>(true),
                TrafficChangingLaneEventHandle = SystemAPI.GetComponentTypeHandle<TrafficChangingLaneEventTag>(true),

                TrafficCustomDestinationHandle = SystemAPI.GetComponentTypeHandle<TrafficDestinationComponent>(),
                FixedRouteNodeElementHandle = SystemAPI.GetBufferTypeHandle<FixedRouteNodeElement>(),

                CameFromContainer = cameFrom,
                FScoreContainer = fScore,
                GScoreContainer = gScore,
                PathResultContainer = pathResult,

                TrafficChangeLaneConfigReference = trafficChangeLaneConfigReference,
            };

            // Chunks run in parallel, and the shared slot arrays are picked per request by Index
            // rather than by thread.
            state.Dependency = @param.ScheduleParallel(_pathRequestQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct PathfindingJob : IJobChunk
        {
            [NativeDisableContainerSafetyRestriction, ReadOnly] public TrafficNodeResolverSystem.RuntimePathDataRef EntityGraph;
            [NativeDisableContainerSafetyRestriction, ReadOnly] public PathGraphSystem.Singleton RoadGraph;
            [ReadOnly] public EntityTypeHandle EntityHandle;
            [NativeDisableContainerSafetyRestriction, ReadOnly] public ComponentLookup<LocalTransform> LocalTransformLookup;

            public ComponentTypeHandle<PathRequest> PathRequestHandle;
            public ComponentTypeHandle<PathAgentComponent> PathAgentComponentHandle;
            public ComponentTypeHandle<PathAgentUpdateState> PathAgentUpdateStateHandle;
            public ComponentTypeHandle<TrafficFixedRouteComponent> TrafficFixedRouteComponentHandle;
            [NativeDisableContainerSafetyRestriction] public ComponentTypeHandle<TrafficSwitchTargetNodeRequestTag> TrafficSwitchTargetNodeRequestTagHandle;
            [NativeDisableContainerSafetyRestriction, ReadOnly] public ComponentTypeHandle<TrafficPathComponent> TrafficPathComponentHandle;
            [ReadOnly] public ComponentTypeHandle<TrafficChangingLaneEventTag> TrafficChangingLaneEventHandle;

            [NativeDisableContainerSafetyRestriction] public ComponentTypeHandle<TrafficDestinationComponent> TrafficCustomDestinationHandle;
            public BufferTypeHandle<FixedRouteNodeElement> FixedRouteNodeElementHandle;

            /// <summary>
            /// Container safety is turned off here because different chunks write into the same
            /// slot arrays.
            /// </summary>
            [NativeDisableContainerSafetyRestriction] public NativeArray<NativePriorityQueueContainer> OpenSetContainer;
            [NativeDisableContainerSafetyRestriction] public NativeArray<CameFromContainer> CameFromContainer;
            [NativeDisableContainerSafetyRestriction] public NativeArray<ScoreContainerContainer> FScoreContainer;
            [NativeDisableContainerSafetyRestriction] public NativeArray<ScoreContainerContainer> GScoreContainer;
            [NativeDisableContainerSafetyRestriction] public NativeArray<PathContainer> PathResultContainer;

            /// <summary>
            /// Its ChangeLaneDistance is the minimum path length from which lane-change neighbours
            /// are explored.
            /// </summary>
            [ReadOnly] public TrafficChangeLaneConfigReference TrafficChangeLaneConfigReference;

            /// <summary>
            /// A* over the lanes: a lane is reached at its end, a connected lane costs its length and
            /// a parallel lane (a lane change, on lanes long enough for one) the gap between the two
            /// lane ends; the goal is a lane ending at the target node.
            /// </summary>
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var entities = chunk.GetNativeArray(EntityHandle);
                var pathRequestChunk = chunk.GetNativeArray(ref PathRequestHandle);
                var pathAgentChunk = chunk.GetNativeArray(ref PathAgentComponentHandle);
                var fixedRouteChunk = chunk.GetNativeArray(ref TrafficFixedRouteComponentHandle);
                var destinationChunk = chunk.GetNativeArray(ref TrafficCustomDestinationHandle);
                var bufferAccessor = chunk.GetBufferAccessor(ref FixedRouteNodeElementHandle);
                var minChangeLaneLength = TrafficChangeLaneConfigReference.Config.Value.ChangeLaneDistance;

                for (int i = 0; i < chunk.Count; i++)
                {
                    // A car in the middle of a lane change keeps its request for a later frame.
                    if (useEnabledMask && !chunk.IsComponentEnabled(ref PathRequestHandle, i) || chunk.IsComponentEnabled(ref TrafficChangingLaneEventHandle, i))
                        continue;

                    // The request is consumed before any outcome is known. The update state is
                    // enabled for found, not found and missing-target results alike.
                    chunk.SetComponentEnabled(ref PathRequestHandle, i, false);
                    chunk.SetComponentEnabled(ref PathAgentUpdateStateHandle, i, true);

                    var pathRequest = pathRequestChunk[i];
                    var pathBuffer = bufferAccessor[i];
                    // The component is built from scratch and written back on every outcome, so a
                    // failed search leaves RouteLength and CustomPointAgent at their defaults.
                    var fixedRoute = new TrafficFixedRouteComponent { RouteEntity = entities[i] };

                    // With no LocalTransform there is no goal position, so the route is emptied
                    // and the status reports a missing target.
                    if (!LocalTransformLookup.HasComponent(pathRequest.TargetNode))
                    {
                        pathBuffer.Clear();
                        fixedRouteChunk[i] = fixedRoute;
                        pathAgentChunk[i] = new PathAgentComponent { Status = PathStatus.TargetNotExist };
                        continue;
                    }

                    // The heuristic measures from a path's end to this point.
                    var goalPos = LocalTransformLookup[pathRequest.TargetNode].Position;
                    var openSet = OpenSetContainer[pathRequest.Index].Container;
                    var cameFrom = CameFromContainer[pathRequest.Index].Container;
                    var gScore = GScoreContainer[pathRequest.Index].Container;
                    var fScore = FScoreContainer[pathRequest.Index].Container;
                    var result = PathResultContainer[pathRequest.Index].Container;

                    // The result list is not cleared here because ReconstructPath clears it
                    // itself.
                    openSet.Clear();
                    cameFrom.Clear();
                    gScore.Clear();
                    fScore.Clear();

                    // Example: if the start path ends at (0,0,0) and the target sits at (30,0,40),
                    // the start gets g = 0 and f = 50.
                    var start = pathRequest.StartPathIndex;
                    gScore[start] = 0;
                    fScore[start] = HeuristicCostEstimate(start, goalPos, in RoadGraph, ref fixedRoute);
                    openSet.Enqueue(start, fScore[start]);
                    // -1 marks that no path reaching the target has been dequeued.
                    var found = -1;

                    while (!openSet.IsEmpty)
                    {
                        // The path comes out according to the priority it was last enqueued or
                        // updated with, which is its fScore.
                        var current = openSet.Dequeue();

                        // The goal test runs when a path is dequeued, not when it is discovered.
                        // If the start path already connects to the target, the route holds only
                        // the start and the end point.
                        if (EntityGraph.TryToGetConnectedNode(current) == pathRequest.TargetNode)
                        {
                            found = current;
                            break;
                        }

                        // Every queued path had its gScore set before it was enqueued, so this
                        // lookup has an entry.
                        var currentScore = gScore[current];
                        var connected = RoadGraph.GetConnectedPaths(current);
                        // Lane changes are considered only from paths at least ChangeLaneDistance
                        // long. For example, with a limit of 10, an 8-long path offers only its
                        // connected paths.
                        var parallel = RoadGraph.GetPathData(current).PathLength >= minChangeLaneLength ? RoadGraph.GetParallelPaths(current, false) : default;

                        // One index covers both lists: with 2 connected and 1 parallel path, x = 0
                        // and 1 read connected entries and x = 2 reads parallel[0].
                        for (int x = 0; x < connected.Length + parallel.Length; x++)
                        {
                            var isConnected = x < connected.Length;
                            var neighbor = isConnected ? connected[x] : parallel[x - connected.Length];

                            // Paths whose data carries a negative PathIndex are not entered.
                            if (RoadGraph.GetPathData(neighbor).PathIndex < 0)
                            {
                                continue;
                            }

                            // Moving onto a connected path costs its full length, because a path
                            // is reached at its end. A lane change costs the distance between the
                            // two path ends, e.g. 3.5 for ends 3.5 apart.
                            var cost = isConnected ? RoadGraph.GetPathData(neighbor).PathLength : math.distance(RoadGraph.GetEndPosition(current), RoadGraph.GetEndPosition(neighbor));
                            var tentativeScore = currentScore + cost;

                            // The neighbour is recorded if it is new or reached more cheaply.
                            // Expanded paths are not kept aside, so a cheaper route can put an
                            // already dequeued path back in the queue.
                            if (!gScore.TryGetValue(neighbor, out var neighborScore) || tentativeScore < neighborScore)
                            {
                                cameFrom[neighbor] = current;
                                gScore[neighbor] = tentativeScore;
                                fScore[neighbor] = tentativeScore + HeuristicCostEstimate(neighbor, goalPos, in RoadGraph, ref fixedRoute);

                                if (!openSet.Contains(neighbor))
                                {
                                    openSet.Enqueue(neighbor, fScore[neighbor]);
                                }
                                else
                                {
                                    openSet.UpdateFScore(neighbor, fScore[neighbor]);
                                }
                            }
                        }
                    }

                    // The queue ran empty without reaching the target, so the route is emptied and
                    // the status is NotFound.
                    if (found < 0)
                    {
                        pathBuffer.Clear();
                        fixedRouteChunk[i] = fixedRoute;
                        pathAgentChunk[i] = new PathAgentComponent { Status = PathStatus.NotFound };
                        continue;
                    }

                    ReconstructPath(in cameFrom, found, in pathRequest, ref result, ref pathBuffer, in RoadGraph, in EntityGraph, out var customPointAgent);

                    // The length counts every buffer element, including the final end-point
                    // element and any extra lane-change node at the start.
                    fixedRoute.RouteLength = pathBuffer.Length;
                    fixedRoute.CustomPointAgent = customPointAgent;
                    fixedRouteChunk[i] = fixedRoute;
                    pathAgentChunk[i] = new PathAgentComponent { Status = PathStatus.Found };

                    // The next path is taken from the route from now on: the switch request lets
                    // TrafficFixedRouteSwitchTargetNodeSystem set it.
                    var destination = destinationChunk[i];
                    destination.NextGlobalPathIndex = -1;
                    destination.NextDestinationNode = Entity.Null;
                    destinationChunk[i] = destination;
                    chunk.SetComponentEnabled(ref TrafficSwitchTargetNodeRequestTagHandle, i, true);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static float HeuristicCostEstimate(int start, float3 goalPos, in PathGraphSystem.Singleton singleton, ref TrafficFixedRouteComponent trafficFixedRouteComponent)
            {
                var startPos = singleton.GetEndPosition(start);
                return math.distance(startPos, goalPos);
            }

            /// <summary>
            /// Walks cameFrom from the found path back to the path that has no predecessor, then
            /// writes the buffer in start-to-goal order. Each path becomes a node at its start
            /// position, a lane change marks the preceding node, and a final node with PathKey -1
            /// holds the end point.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void ReconstructPath(in NativeHashMap<int, int> cameFrom, int initialCurrentPath, in PathRequest pathRequest, ref NativeList<int> pathResult, ref DynamicBuffer<FixedRouteNodeElement> pathBuffer, in PathGraphSystem.Singleton roadGraph, in TrafficNodeResolverSystem.RuntimePathDataRef entityGraph, out bool customPointAgent)
            {
                customPointAgent = false;

                pathResult.Clear();

                var curr = initialCurrentPath;

                // Example: with cameFrom {7→4, 4→2} and found = 7, pathResult becomes [7, 4, 2],
                // and the buffer gets nodes for 2, 4 and 7 plus the end element.
                while (cameFrom.ContainsKey(curr))
                {
                    pathResult.Add(curr);
                    var setRef = cameFrom;
                    curr = setRef[curr];
                }

                pathResult.Add(curr);

                pathBuffer.Clear();

                // last begins as the start path, so on the first step res equals last.
                var last = curr;

                for (int i = pathResult.Length - 1; i >= 0; i--)
                {
                    var res = pathResult[i];
                    // Gives the node entity at the start of path res (used for its route node) and
                    // the one at its end (used for the final node).
                    entityGraph.TryGetValue(res, out var sourceLaneEntity, out var finishLaneEntity);

                    bool changeLane = false;

                    // Reaching res from a parallel path means the car changes lane here, so the
                    // node of the previous path is flagged rather than a new node being added.
                    if (roadGraph.HasRelatedPath(res, last, PathGraphSystem.RelationType.Parallel))
                    {
                        changeLane = true;
                    }

                    if (changeLane)
                    {
                        if (pathBuffer.Length > 0)
                        {
                            var val = pathBuffer[pathBuffer.Length - 1];
                            val.IsChangeLaneNode = true;
                            pathBuffer[pathBuffer.Length - 1] = val;
                        }
                        else
                        {
                            // The buffer is empty only on the first step, when res equals last, so
                            // this node is built for the start path itself.
                            pathBuffer.Add(new FixedRouteNodeElement()
                            {
                                TrafficNodeEntity = entityGraph.TryToGetSourceNode(last),
                                PathKey = last,
                                Position = roadGraph.GetStartPosition(last),
                                IsChangeLaneNode = true,
                            });
                        }
                    }

                    // Every path in the route adds one node at its start position, tagged with its
                    // path key.
                    pathBuffer.Add(new FixedRouteNodeElement()
                    {
                        TrafficNodeEntity = sourceLaneEntity,
                        PathKey = res,
                        Position = roadGraph.GetStartPosition(res),
                    });

                    last = res;

                    // The last path gets a closing node with PathKey -1, placed at the custom
                    // destination if one is set and at the path's end otherwise. For example,
                    // Destination (12,0,5) is used as given and sets customPointAgent, while
                    // (0,0,0) falls back to the path end.
                    if (i == 0)
                    {
                        var initialDestinationPos = pathRequest.Destination;
                        customPointAgent = !initialDestinationPos.Equals(float3.zero);
                        var destinationPos = customPointAgent ? pathRequest.Destination : roadGraph.GetEndPosition(res);

                        pathBuffer.Add(new FixedRouteNodeElement()
                        {
                            TrafficNodeEntity = finishLaneEntity,
                            PathKey = -1,
                            Position = destinationPos
                        });
                    }
                }
            }
        }
    }
}
