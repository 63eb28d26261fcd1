/*
 * Finds A* paths over a graph of node entities for every agent whose PathRequest is enabled.
 * OnStartRunning reads the config singleton and allocates, once, one set of persistent search
 * containers per slot, and each request's Index picks its slot. OnUpdate gathers the node entities
 * into a temporary list, schedules a parallel chunk job over the request query, and disposes the
 * list once that job ends. For each request the job disables PathRequest, enables
 * PathAgentUpdateState and searches from start to target. It then writes a status into
 * PathAgentComponent and the node sequence into the agent's buffer, and the start node may be
 * swapped for the next one in the agent's destination. OnDestroy frees the containers.
 */
using System.Runtime.CompilerServices;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(SimulationGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile()]
    public partial struct PedestrianPathfindingSystem : ISystem, ISystemStartStop
    {
        /// <summary>
        /// Built in OnStartRunning rather than OnCreate, so it exists only once the config
        /// singleton has been read.
        /// </summary>
        private EntityQuery _pathRequestQuery;
        /// <summary>
        /// Every entity with NodeSettingsComponent; this is the node set whose scores are reset
        /// before each search.
        /// </summary>
        private EntityQuery _pathNodeQuery;
        /// <summary>
        /// Per-slot search state: element k of each of these five arrays belongs to slot k, chosen
        /// by PathRequest.Index, so searches reuse the same allocations every frame.
        /// </summary>
        private NativeArray<NativePriorityQueueContainer> openSet;
        private NativeArray<CameFromContainer> cameFrom;
        private NativeArray<ScoreContainerContainer> fScore;
        private NativeArray<ScoreContainerContainer> gScore;
        private NativeArray<PathContainer> pathResult;

        public void OnCreate(ref SystemState state)
        {
            _pathNodeQuery = SystemAPI.QueryBuilder().WithAll<NodeSettingsComponent>().Build();
            // OnStartRunning reads this singleton, so the system must not start before it exists.
            state.RequireForUpdate<PedestrianPathAgentConfigReference>();
        }

        public void OnStartRunning(ref SystemState state)
        {
            // Allocation happens only on the first start; OnStopRunning frees nothing, so a
            // restart keeps the existing containers.
            if (cameFrom.IsCreated)
                return;

            var config = SystemAPI.GetSingleton<PedestrianPathAgentConfigReference>();
            // AgentCount is the number of slots, so PathRequest.Index must lie in 0..AgentCount-1,
            // and BufferSize is each container's initial capacity; AgentCount 4 with BufferSize 64
            // creates 20 containers, each starting at capacity 64.
            int AgentCount = config.Config.Value.AgentCount;
            int pathBufferSize = config.Config.Value.BufferSize;

            openSet = new NativeArray<NativePriorityQueueContainer>(AgentCount, Allocator.Persistent);
            cameFrom = new NativeArray<CameFromContainer>(AgentCount, Allocator.Persistent);
            fScore = new NativeArray<ScoreContainerContainer>(AgentCount, Allocator.Persistent);
            gScore = new NativeArray<ScoreContainerContainer>(AgentCount, Allocator.Persistent);
            pathResult = new NativeArray<PathContainer>(AgentCount, Allocator.Persistent);

            for (int i = 0; i < AgentCount; i++)
            {
                openSet[i] = new NativePriorityQueueContainer()
                {
                    Container = new NativePriorityQueue<Entity>(pathBufferSize, Allocator.Persistent),
                };

                cameFrom[i] = new CameFromContainer()
                {
                    Container = new NativeHashMap<Entity, Entity>(pathBufferSize, Allocator.Persistent),
                };

                fScore[i] = new ScoreContainerContainer()
                {
                    Container = new NativeHashMap<Entity, float>(pathBufferSize, Allocator.Persistent)
                };

                gScore[i] = new ScoreContainerContainer()
                {
                    Container = new NativeHashMap<Entity, float>(pathBufferSize, Allocator.Persistent)
                };

                pathResult[i] = new PathContainer()
                {
                    Container = new NativeList<Entity>(pathBufferSize, Allocator.Persistent)
                };
            }

            // PathRequest is enableable, so the query matches only entities whose request is
            // enabled; once the job disables it, the entity drops out until its request is enabled
            // again.
            _pathRequestQuery = SystemAPI.QueryBuilder().WithAllRW<PathRequest, DestinationComponent>().WithAllRW<NodeSequenceElement>().Build();
            state.RequireForUpdate(_pathRequestQuery);
        }

        public void OnStopRunning(ref SystemState state)
        {
        }

        public void OnDestroy(ref SystemState state)
        {
            // Each outer element holds its native container by value, so disposing through a local
            // copy releases the underlying native memory; the inner containers go first and the
            // outer arrays last.
            foreach (var container in openSet)
            {
                var value = container.Container;
                value.Dispose();
            }

            foreach (var container in cameFrom)
            {
                var value = container.Container;
                value.Dispose();
            }

            foreach (var container in gScore)
            {
                var value = container.Container;
                value.Dispose();
            }

            foreach (var container in fScore)
            {
                var value = container.Container;
                value.Dispose();
            }

            foreach (var container in pathResult)
            {
                var value = container.Container;
                value.Dispose();
            }

            openSet.Dispose();
            cameFrom.Dispose();
            gScore.Dispose();
            fScore.Dispose();
            pathResult.Dispose();
        }

        [BurstCompile()]
        public void OnUpdate(ref SystemState state)
        {
            // The node list is filled asynchronously; passing nodeListHandle as the job's
            // dependency makes the search wait until the list is complete.
            var nodeEntities = _pathNodeQuery.ToEntityListAsync(Allocator.TempJob, state.Dependency, out var nodeListHandle);

            var pathfindingJob = new PathfindingJob()
            {
                NodeEntities = nodeEntities,
                EntityHandle = SystemAPI.GetEntityTypeHandle(),
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true),
                NodeConnectionDataElementLookup = SystemAPI.GetBufferLookup<NodeConnectionDataElement>(true),
                PathRequestHandle = SystemAPI.GetComponentTypeHandle<PathRequest>(false),
                PathAgentComponentHandle = SystemAPI.GetComponentTypeHandle<PathAgentComponent>(false),
                PathAgentUpdateStateHandle = SystemAPI.GetComponentTypeHandle<PathAgentUpdateState>(false),
                DestinationComponentHandle = SystemAPI.GetComponentTypeHandle<DestinationComponent>(false),
                NodeSequenceElementHandle = SystemAPI.GetBufferTypeHandle<NodeSequenceElement>(false),
                OpenSetContainer = openSet,
                CameFromContainer = cameFrom,
                FScoreContainer = fScore,
                GScoreContainer = gScore,
                PathResultContainer = pathResult,
            };

            // Chunks run on worker threads in parallel, and the list is disposed only after the
            // job finishes, because disposal is chained to the job's handle.
            state.Dependency = pathfindingJob.ScheduleParallel(_pathRequestQuery, nodeListHandle);
            nodeEntities.Dispose(state.Dependency);
        }

        [BurstCompile()]
        private struct PathfindingJob : IJobChunk
        {
            /// <summary>
            /// Snapshot of all node entities, used only to reset scores before each search.
            /// </summary>
            [ReadOnly]
            [NativeDisableContainerSafetyRestriction]
            public NativeList<Entity> NodeEntities;
            [ReadOnly]
            public EntityTypeHandle EntityHandle;
            [NativeDisableContainerSafetyRestriction][ReadOnly]
            public ComponentLookup<LocalTransform> LocalTransformLookup;
            [NativeDisableContainerSafetyRestriction][ReadOnly]
            public BufferLookup<NodeConnectionDataElement> NodeConnectionDataElementLookup;
            public ComponentTypeHandle<PathRequest> PathRequestHandle;
            public ComponentTypeHandle<PathAgentComponent> PathAgentComponentHandle;
            public ComponentTypeHandle<PathAgentUpdateState> PathAgentUpdateStateHandle;
            [NativeDisableContainerSafetyRestriction]
            public ComponentTypeHandle<DestinationComponent> DestinationComponentHandle;
            public BufferTypeHandle<NodeSequenceElement> NodeSequenceElementHandle;

            /// <summary>
            /// These outer arrays are indexed by PathRequest.Index, not by chunk or thread, and the
            /// attribute lets parallel workers write into the containers they hold.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            public NativeArray<NativePriorityQueueContainer> OpenSetContainer;
            [NativeDisableContainerSafetyRestriction]
            public NativeArray<CameFromContainer> CameFromContainer;
            [NativeDisableContainerSafetyRestriction]
            public NativeArray<ScoreContainerContainer> FScoreContainer;
            [NativeDisableContainerSafetyRestriction]
            public NativeArray<ScoreContainerContainer> GScoreContainer;
            [NativeDisableContainerSafetyRestriction]
            public NativeArray<PathContainer> PathResultContainer;

            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var entities = chunk.GetNativeArray(EntityHandle);
                var pathRequestChunk = chunk.GetNativeArray(ref PathRequestHandle);
                var pathAgentChunk = chunk.GetNativeArray(ref PathAgentComponentHandle);
                var destinationComponentChunk = chunk.GetNativeArray(ref DestinationComponentHandle);
                var bufferAccessor = chunk.GetBufferAccessor(ref NodeSequenceElementHandle);
                // Same count for every request in the chunk; each search loops over it once to
                // reset scores.
                int nodeCount = NodeEntities.Length;

                for (int i = 0; i < chunk.Count; i++)
                {
                    var entity = entities[i];
                    var pathRequest = pathRequestChunk[i];
                    var pathBuffer = bufferAccessor[i];
                    var destinationComponent = destinationComponentChunk[i];

                    // When the chunk mixes enabled and disabled requests, disabled ones are
                    // skipped.
                    if (useEnabledMask && !chunk.IsComponentEnabled(ref PathRequestHandle, i))
                        continue;

                    // The request is consumed before searching, so a missing target or a failed
                    // search is not retried until something re-enables it; PathAgentUpdateState is
                    // enabled in every outcome.
                    chunk.SetComponentEnabled(ref PathRequestHandle, i, false);
                    chunk.SetComponentEnabled(ref PathAgentUpdateStateHandle, i, true);

                    var startNode = pathRequest.StartNode;
                    var endNode = pathRequest.TargetNode;

                    // A target counts as existing only if it has a LocalTransform; otherwise the
                    // buffer is emptied, status becomes TargetNotExist, and the destination is
                    // left unchanged.
                    if (!LocalTransformLookup.HasComponent(endNode))
                    {
                        pathBuffer.Clear();
                        pathAgentChunk[i] = new PathAgentComponent
                        {
                            Status = PathStatus.TargetNotExist
                        };
                        continue;
                    }

                    var goalPos = LocalTransformLookup[endNode].Position;

                    // These locals are value copies of the slot's containers but share its native
                    // storage, so clearing and filling them changes what the slot holds.
                    var openSet = OpenSetContainer[pathRequest.Index].Container;
                    var cameFrom = CameFromContainer[pathRequest.Index].Container;
                    var gScore = GScoreContainer[pathRequest.Index].Container;
                    var fScore = FScoreContainer[pathRequest.Index].Container;
                    var result = PathResultContainer[pathRequest.Index].Container;

                    // Clears what the slot's previous search left; the result list is cleared
                    // separately inside ReconstructPath.
                    openSet.Clear();
                    cameFrom.Clear();
                    gScore.Clear();
                    fScore.Clear();

                    // Every known node starts at float.MaxValue, so any real path cost compares
                    // smaller and counts as an improvement.
                    for (int j = 0; j < nodeCount; j++)
                    {
                        var nodeEntity = NodeEntities[j];
                        gScore[nodeEntity] = float.MaxValue;
                        fScore[nodeEntity] = float.MaxValue;
                    }

                    // The start costs nothing so far, and its f-score is the straight-line
                    // distance: start at (0,0,0) and goal at (3,0,4) give f = 5.
                    gScore[startNode] = 0;
                    fScore[startNode] = HeuristicCostEstimate(startNode, goalPos, in LocalTransformLookup);
                    openSet.Enqueue(startNode, fScore[startNode]);

                    bool foundNode = false;

                    // Nodes come out in the queue's priority order, keyed by f-score; if the queue
                    // empties before the target appears, no path exists.
                    while (!openSet.IsEmpty)
                    {
                        var current = openSet.Dequeue();

                        // If start equals target, the first dequeue ends the search, cameFrom is
                        // empty, and the path is that single node.
                        if (current == endNode)
                        {
                            foundNode = true;
                            ReconstructPath(in cameFrom, entity, current, in LocalTransformLookup, ref result, ref pathBuffer, ref destinationComponent);
                            break;
                        }

                        var connectionBuffer = NodeConnectionDataElementLookup[current];
                        var currentPos = LocalTransformLookup[current].Position;

                        for (int x = 0; x < connectionBuffer.Length; x++)
                        {
                            var neighborNode = connectionBuffer[x].ConnectedEntity;

                            var neighborPos = LocalTransformLookup[neighborNode].Position;

                            // The cost to reach the neighbour through current: if g(current) = 5
                            // and the neighbour is 2 away, the tentative cost is 7, which replaces
                            // a stored 9 or float.MaxValue.
                            float tentativeGScore = gScore[current] + math.distance(currentPos, neighborPos);

                            if (tentativeGScore < gScore[neighborNode])
                            {
                                cameFrom[neighborNode] = current;
                                gScore[neighborNode] = tentativeGScore;
                                fScore[neighborNode] = gScore[neighborNode] + HeuristicCostEstimate(neighborNode, goalPos, in LocalTransformLookup);

                                // Checking Contains keeps one queue entry per node: new nodes are
                                // enqueued, and queued ones get their key updated to the lower
                                // f-score.
                                if (!openSet.Contains(neighborNode))
                                {
                                    openSet.Enqueue(neighborNode, fScore[neighborNode]);
                                }
                                else
                                {
                                    openSet.UpdateFScore(neighborNode, fScore[neighborNode]);
                                }
                            }
                        }
                    }

                    // The queue emptied without reaching the target, so the old buffer is cleared
                    // and status becomes NotFound.
                    if (!foundNode)
                    {
                        pathBuffer.Clear();
                        pathAgentChunk[i] = new PathAgentComponent
                        {
                            Status = PathStatus.NotFound
                        };
                    }
                    else
                    {
                        // Assigning a new PathAgentComponent resets all its other fields to
                        // default in every branch.
                        pathAgentChunk[i] = new PathAgentComponent
                        {
                            Status = PathStatus.Found,
                        };

                        // ReconstructPath may have changed the local destination copy, so it must
                        // be written back to the chunk or the change is lost.
                        destinationComponentChunk[i] = destinationComponent;
                    }
                }               
            }

            /// <summary>
            /// Straight-line distance from the node to the goal; edge costs are also straight-line
            /// distances between node positions, so this never exceeds the true remaining cost.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static float HeuristicCostEstimate(Entity start, float3 goalPos, in ComponentLookup<LocalTransform> localTransformLookup)
            {
                var localTransform = localTransformLookup[start];
                return math.distance(localTransform.Position, goalPos);
            }

            /// <summary>
            /// Follows cameFrom links from the target back toward the start, giving a reverse-order
            /// list, then copies it into the agent's buffer in walking order.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void ReconstructPath(in NativeHashMap<Entity, Entity> cameFrom,
                Entity agentEntity, Entity current,
                in ComponentLookup<LocalTransform> transformLookup,
                ref NativeList<Entity> pathResult,
                ref DynamicBuffer<NodeSequenceElement> pathBuffer,
                ref DestinationComponent destinationComponent)
            {
                pathResult.Clear();

                // Reconstruct the path by following the 'cameFrom' links
                while (cameFrom.ContainsKey(current))
                {
                    pathResult.Add(current);
                    current = cameFrom[current];
                }

                // The loop stops at the start node because it has no cameFrom entry, so it is
                // added here; for a chain A → B → C the list is [C, B, A].
                pathResult.Add(current);

                // This is a workaround to start moving towards a sideway node explicitly and not rely on roads physical behaviour.
                int index = pathResult.Length - 1;

                // index points at the start node, the last entry; the adjustment below needs a
                // next node, so it is skipped for single-node paths.
                if (pathResult.Length > 1)
                {
                    var agentPosition = transformLookup[agentEntity].Position;

                    var sidewayNodePos = transformLookup[pathResult[index]].Position;
                    var nextNodePos = transformLookup[pathResult[index - 1]].Position;

                    // The squared distance is compared with 0.25, so the start node is kept
                    // whenever the agent is within 0.5 units of it.
                    var dist = math.distancesq(sidewayNodePos, agentPosition);

                    if (dist > 0.25f)
                    {
                        var dirToSidewayNode = math.normalizesafe(sidewayNodePos - agentPosition);
                        var dirToNext = math.normalizesafe(nextNodePos - sidewayNodePos);

                        var dot = math.dot(dirToSidewayNode, dirToNext);

                        // A dot below -0.2 means reaching the start node and then heading for the
                        // next would turn back by more than about 101.5 degrees; agent (0,0,0),
                        // start node (1,0,0) and next node (0,0,0) give -1, so the start node is
                        // skipped.
                        if (dot < -0.2f)
                        {
                            // The start node is dropped, the old destination fields move into the
                            // Previous ones, and the second path node becomes the new destination.
                            index--;

                            destinationComponent.PreviousDestination = destinationComponent.Value;
                            destinationComponent.PreviuosDestinationNode = destinationComponent.DestinationNode;
                            destinationComponent.PreviousLightEntity = destinationComponent.DestinationLightEntity;

                            destinationComponent.Value = transformLookup[pathResult[index]].Position;
                            destinationComponent.DestinationNode = pathResult[index];
                        }
                    }
                }

                pathBuffer.Clear();

                // The buffer is filled from index down to 0, start to target: [C, B, A] with index
                // 2 gives A, B, C, and with the start skipped (index 1) gives B, C.
                for (int i = index; i >= 0; i--)
                {
                    var entity = pathResult[i];
                    pathBuffer.Add(new NodeSequenceElement() { Entity = entity });
                }
            }
        }

        /// <summary>
        /// Index picks the search slot and must be below the configured AgentCount; StartNode and
        /// TargetNode are node entities.
        /// </summary>
        public struct PathRequest : IComponentData, IEnableableComponent
        {
            public Entity StartNode;
            public Entity TargetNode;
            public int Index;
        }

        /// <summary>
        /// These wrappers hold one slot's native container each, stored as elements of the outer
        /// per-slot NativeArrays.
        /// </summary>
        private struct CameFromContainer
        {
            public NativeHashMap<Entity, Entity> Container;
        }

        private struct NativePriorityQueueContainer
        {
            public NativePriorityQueue<Entity> Container;
        }

        private struct ScoreContainerContainer
        {
            public NativeHashMap<Entity, float> Container;
        }

        private struct PathContainer
        {
            public NativeList<Entity> Container;
        }
    }
}
