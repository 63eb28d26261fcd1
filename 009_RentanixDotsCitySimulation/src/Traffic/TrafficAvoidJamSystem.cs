/*
 * Reroutes traffic cars that have been held at a light node or behind certain obstacles for too
 * long. Each update the system schedules one parallel JamJob over driven traffic cars tagged at a
 * light node. The job gets read-only transform and connection lookups, the path graph, the runtime
 * node resolver, three config blobs and the elapsed time. For each car, the job keeps a stuck
 * timer in TrafficAtLightData keyed on the current node. Once the timer passes the configured
 * stuck time, the job gathers candidate paths from the graph and tries them in random order. An
 * accepted candidate either replaces the current path at once or is queued as the next path, and
 * restarts the timer.
 */
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [RequireMatchingQueriesForUpdate]
    [BurstCompile]
    [UpdateInGroup(typeof(TrafficLateSimulationGroup))]
    public partial struct TrafficAvoidJamSystem : ISystem
    {
        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // The job reads the path graph singleton, so the system does not run until it exists;
            // it also needs at least one entity with TrafficAtLightNodeTag.
            state.RequireForUpdate<PathGraphSystem.Singleton>();
            state.RequireForUpdate<TrafficAtLightNodeTag>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // ElapsedTime is narrowed to float and serves both as the clock for the stuck timer
            // and as part of each car's random seed.
            var jobHandle = new JamJob()
            {
                LocalToWorldLookup = SystemAPI.GetComponentLookup<LocalToWorld>(isReadOnly: true),
                PathConnectionElementLookup = SystemAPI.GetBufferLookup<PathConnectionElement>(isReadOnly: true),
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                EntityGraph = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>(),
                TrafficObstacleConfigReference = SystemAPI.GetSingleton<TrafficObstacleConfigReference>(),
                TrafficDestinationConfigReference = SystemAPI.GetSingleton<TrafficDestinationConfigReference>(),
                TrafficCommonSettingsConfigBlobReference = SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>(),
                Time = (float)state.WorldUnmanaged.Time.ElapsedTime,
            }.ScheduleParallel(state.Dependency);

            // Storing the handle chains the job into the system's dependency, so later systems
            // touching the same components wait for it.
            state.Dependency = jobHandle;
        }

        [WithNone(typeof(TrafficCustomDestinationComponent),
            typeof(TrafficChangingLaneEventTag))]
        [WithAll(typeof(TrafficTag),
            typeof(Car.HasDriverTag),
            typeof(TrafficAtLightNodeTag))]
        [BurstCompile]
        private partial struct JamJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<LocalToWorld> LocalToWorldLookup;

            [ReadOnly]
            public BufferLookup<PathConnectionElement> PathConnectionElementLookup;

            [ReadOnly]
            public PathGraphSystem.Singleton Graph;

            [ReadOnly]
            public TrafficNodeResolverSystem.RuntimePathDataRef EntityGraph;

            [ReadOnly]
            public TrafficObstacleConfigReference TrafficObstacleConfigReference;

            [ReadOnly]
            public TrafficDestinationConfigReference TrafficDestinationConfigReference;

            [ReadOnly]
            public TrafficCommonSettingsConfigBlobReference TrafficCommonSettingsConfigBlobReference;

            /// <summary>
            /// Copied once per update, so every car in the batch measures against the same time.
            /// </summary>
            [ReadOnly]
            public float Time;

            /// <summary>
            /// Writes only the car's destination, path and at-light data, while all graph and
            /// lookup data is read-only, which lets cars run in parallel.
            /// </summary>
            private void Execute(Entity entity,
                ref TrafficDestinationComponent destinationComponent,
                ref TrafficPathComponent trafficPathComponent,
                ref TrafficAtLightData trafficAtLightData,
                in TrafficStateComponent stateComponent,
                in TrafficObstacleComponent trafficObstacleComponent,
                in TrafficTypeComponent trafficTypeComponent,
                in LocalTransform transform)
            {
                // Only the four listed obstacle types or an idle state of BlockedAtLight count as
                // being stuck; any other case clears the cached node, so the next time the car is
                // stuck the node comparison below fails and the timer restarts.
                if (trafficObstacleComponent.ObstacleType != Obstacle.ObstacleType.JamCase_1 &&
                    trafficObstacleComponent.ObstacleType != Obstacle.ObstacleType.Intersect_2_TargetCarCloseToIntersectPoint &&
                    trafficObstacleComponent.ObstacleType != Obstacle.ObstacleType.Intersect_3_OtherHasPriority &&
                    trafficObstacleComponent.ObstacleType != Obstacle.ObstacleType.DefaultPath &&
                    stateComponent.TrafficIdleState != TrafficIdleState.BlockedAtLight)
                {
                    trafficAtLightData.CachedEntity = default;
                    return;
                }

                // Without a current node there is nothing to time the stay against, and the cached
                // data is left untouched.
                if (destinationComponent.CurrentNode == Entity.Null)
                    return;

                // The timer is keyed on the current node: reaching a new node, or the first stuck
                // frame after a reset when CachedEntity is Entity.Null, records the start time. A
                // change of obstacle type at the same node is only noted and does not restart the
                // timer.
                if (trafficAtLightData.CachedEntity != destinationComponent.CurrentNode)
                {
                    trafficAtLightData.CachedEntity = destinationComponent.CurrentNode;
                    trafficAtLightData.CachedObstacleType = trafficObstacleComponent.ObstacleType;
                    trafficAtLightData.StartTime = Time;
                }
                else if (trafficAtLightData.CachedObstacleType != trafficObstacleComponent.ObstacleType)
                {
                    trafficAtLightData.CachedObstacleType = trafficObstacleComponent.ObstacleType;
                }

                // Example: with StuckTime 3 and StartTime 10.0, a car checked at 12.5 keeps
                // waiting (2.5 < 3), and one checked at 13.0 goes on to look for another path.
                if (Time - trafficAtLightData.StartTime < TrafficObstacleConfigReference.Config.Value.StuckTime)
                    return;

                // trySearchOnlyNeighbourPaths decides how an accepted path is applied: true
                // switches the current path immediately, false only sets the next path.
                // searchFound records whether the preferred candidate set has been filled.
                bool trySearchOnlyNeighbourPaths = false;
                var pathIndexArray = new NativeArray<int>.ReadOnly();
                bool searchFound = false;

                // The car's destination is the node it is at, so the candidates are routes leaving
                // from here.
                if (destinationComponent.DestinationNode == destinationComponent.CurrentNode)
                {
                    // Trying to find path from previous traffic node
                    if (destinationComponent.PreviousNode != Entity.Null &&
                        LocalToWorldLookup.HasComponent(destinationComponent.PreviousNode))
                    {
                        // Neighbour paths are used only while the car is still near the previous
                        // node; squared distance is compared with a squared limit, so no square
                        // root is taken.
                        if (math.distancesq(LocalToWorldLookup[destinationComponent.PreviousNode].Position, transform.Position) < TrafficDestinationConfigReference.Config.Value.MaxDistanceFromPreviousLightSQ)
                        {
                            var neigbourPathIndexArray = Graph.GetNeighbourPaths(trafficPathComponent.CurrentGlobalPathIndex);

                            if (neigbourPathIndexArray.Length > 0)
                            {
                                pathIndexArray = neigbourPathIndexArray;
                                trySearchOnlyNeighbourPaths = true;
                                searchFound = true;
                            }
                        }
                    }

                    // Allow changing path anyway if havn't been found in previous attempt
                    if (!searchFound)
                    {
                        // This fallback leaves trySearchOnlyNeighbourPaths false, so a path chosen
                        // from the connected paths becomes the next path instead of the current
                        // one.
                        pathIndexArray = Graph.GetConnectedPaths(trafficPathComponent.CurrentGlobalPathIndex);
                    }
                }
                else
                {
                    if (destinationComponent.PreviousNode != Entity.Null &&
                        LocalToWorldLookup.HasComponent(destinationComponent.PreviousNode))
                    {
                        if (destinationComponent.PreviousNode != destinationComponent.CurrentNode)
                        {
                            // Trying to find path from previous traffic node
                            if (math.distancesq(LocalToWorldLookup[destinationComponent.PreviousNode].Position, transform.Position) < TrafficDestinationConfigReference.Config.Value.MaxDistanceFromPreviousLightSQ)
                            {
                                // Uses the first connection of the previous node, then the paths
                                // GetConnectedByPaths reports for it, then the connected paths of
                                // the first of those.
                                var buffer = PathConnectionElementLookup[destinationComponent.PreviousNode];
                                var paths = Graph.GetConnectedByPaths(buffer[0].GlobalPathIndex);

                                if (paths.Length > 0)
                                {
                                    var nextPaths = Graph.GetConnectedPaths(paths[0]);

                                    // A set with a single path is not taken, and the fallback
                                    // below is used instead.
                                    if (nextPaths.Length > 1)
                                    {
                                        pathIndexArray = nextPaths;
                                        trySearchOnlyNeighbourPaths = true;
                                        searchFound = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When previous and current node are the same, this search runs only
                            // with NoPhysics set in the common settings.
                            if (TrafficCommonSettingsConfigBlobReference.Reference.Value.NoPhysics)
                            {
                                var connectedPaths = Graph.GetConnectedByPaths(trafficPathComponent.CurrentGlobalPathIndex);

                                Entity resultNode = default;

                                // Looks for a path among those GetConnectedByPaths reports for the
                                // current path whose connected node is the previous node and whose
                                // source node is near the car; if several match, the last one in
                                // the array wins.
                                for (int i = 0; i < connectedPaths.Length; i++)
                                {
                                    if (EntityGraph.TryToGetConnectedNode(connectedPaths[i]) != destinationComponent.PreviousNode)
                                        continue;

                                    var sourceNode = EntityGraph.TryToGetSourceNode(connectedPaths[i]);

                                    if (math.distancesq(LocalToWorldLookup[sourceNode].Position, transform.Position) < TrafficDestinationConfigReference.Config.Value.MaxDistanceFromPreviousLightSQ)
                                    {
                                        resultNode = sourceNode;
                                    }
                                }

                                // A found source node is then handled the same way as the previous
                                // node in the branch above.
                                if (resultNode != Entity.Null)
                                {
                                    var buffer = PathConnectionElementLookup[resultNode];
                                    var paths = Graph.GetConnectedByPaths(buffer[0].GlobalPathIndex);

                                    if (paths.Length > 0)
                                    {
                                        var nextPaths = Graph.GetConnectedPaths(paths[0]);

                                        if (nextPaths.Length > 1)
                                        {
                                            pathIndexArray = nextPaths;
                                            trySearchOnlyNeighbourPaths = true;
                                            searchFound = true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Allow changing path anyway if havn't been found in previous attempt
                    if (!searchFound)
                    {
                        // Unlike the fallback in the first branch, this one uses neighbour paths
                        // and switches the current path immediately.
                        pathIndexArray = Graph.GetNeighbourPaths(trafficPathComponent.CurrentGlobalPathIndex);
                        trySearchOnlyNeighbourPaths = true;
                    }
                }

                // Makes as many random draws as there are candidates, with replacement, so for
                // three candidates one index may be drawn twice and another never. A car that
                // accepts nothing keeps its old StartTime and tries again on the next update.
                for (int i = 0; i < pathIndexArray.Length; i++)
                {
                    // The seed combines time, entity and iteration, so draws differ between cars
                    // and between iterations within one update.
                    Random random = UnityMathematicsExtension.GetRandomGen(Time, entity, i);

                    int guessIndex = random.NextInt(0, pathIndexArray.Length);
                    int globalPathIndex = pathIndexArray[guessIndex];

                    // The current path and the already queued next path are never picked, since
                    // taking them would not change the route.
                    if (globalPathIndex == trafficPathComponent.CurrentGlobalPathIndex ||
                        globalPathIndex == destinationComponent.NextGlobalPathIndex)
                        continue;

                    bool availablePath = true;

                    // With IgnoreGroup set, every candidate counts as available regardless of the
                    // car's traffic type.
                    if (!TrafficObstacleConfigReference.Config.Value.IgnoreGroup)
                    {
                        availablePath = Graph.IsAvailable(globalPathIndex, trafficTypeComponent);
                    }

                    if (availablePath)
                    {
                        var destinationNode = EntityGraph.TryToGetConnectedNode(globalPathIndex);

                        // A candidate whose connected node has no LocalToWorld is skipped, as that
                        // node's position becomes the destination.
                        if (LocalToWorldLookup.HasComponent(destinationNode))
                        {
                            if (trySearchOnlyNeighbourPaths)
                            {
                                destinationComponent.DestinationNode = destinationNode;
                                destinationComponent.Destination = LocalToWorldLookup[destinationNode].Position;
                                trafficPathComponent.CurrentGlobalPathIndex = globalPathIndex;
                                var pathNodeArray = Graph.GetRouteNodes(globalPathIndex);

                                // Route node 0 is skipped and the car heads for route node 1 of
                                // the new path; the queued next path is cleared, with -1 as the
                                // empty marker.
                                int index = 1;

                                trafficPathComponent.DestinationWayPoint = pathNodeArray[index].Position;
                                trafficPathComponent.LocalPathNodeIndex = index;

                                destinationComponent.NextDestinationNode = default;
                                destinationComponent.NextGlobalPathIndex = -1;
                            }
                            else
                            {
                                destinationComponent.NextDestinationNode = destinationNode;
                                destinationComponent.NextGlobalPathIndex = globalPathIndex;
                            }

                            // Restarting the timer gives the new route a full StuckTime before the
                            // car can be rerouted again. Returning ends the search at the first
                            // accepted path.
                            trafficAtLightData.StartTime = Time;

                            return;
                        }
                    }
                }
            }
        }
    }
}
