using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    [UpdateInGroup(typeof(EarlyJobGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficFixedRouteChangeLaneReachedSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            var query = SystemAPI.QueryBuilder().WithAll<TrafficFixedRouteTag, TrafficChangingLaneEventTag>().Build();

            updateQuery = query;

            state.RequireForUpdate(updateQuery);

            // OnUpdate reads this singleton, so the system waits until it exists.
            state.RequireForUpdate<TrafficNodeResolverSystem.RuntimePathDataRef>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            AchieveLaneJob achieveLaneJob = new AchieveLaneJob()
            {
                FixedRouteNodeLookup = SystemAPI.GetBufferLookup<FixedRouteNodeElement>(true),
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                RuntimePathDataRef = SystemAPI.GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>()
            };

            // Scheduled as a single job chained after earlier work.
            state.Dependency = achieveLaneJob.Schedule(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(TrafficFixedRouteTag))]
        [WithAll(typeof(TrafficChangingLaneEventTag))]
        [WithPresent(typeof(TrafficSwitchTargetNodeRequestTag))]
        public partial struct AchieveLaneJob : IJobEntity
        {
            [ReadOnly]
            public BufferLookup<FixedRouteNodeElement> FixedRouteNodeLookup;

            [ReadOnly]
            public PathGraphSystem.Singleton Graph;

            [ReadOnly]
            public TrafficNodeResolverSystem.RuntimePathDataRef RuntimePathDataRef;

            private void Execute(ref TrafficDestinationComponent trafficDestinationComponent,
                ref TrafficPathComponent trafficPathComponent,
                ref TrafficFixedRouteComponent trafficFixedRouteComponent,
                ref TrafficTargetDirectionComponent targetDirectionComponent,
                ref SpeedComponent speedComponent,
                EnabledRefRW<TrafficChangingLaneEventTag> changingLaneEventTagRW,
                EnabledRefRW<TrafficSwitchTargetNodeRequestTag> trafficIntersectionEventTagRW
                )
            {
                // The car heads for the lane-change point until its waypoint is a route node of
                // the new lane again.
                var waypoint = Graph.GetPathNodeData(trafficPathComponent.CurrentGlobalPathIndex, trafficPathComponent.LocalPathNodeIndex).Position;

                if (!trafficPathComponent.DestinationWayPoint.Equals(waypoint))
                    return;

                // Clearing the event tag takes the entity out of both the query and the job
                // filter, so each finished lane change is handled exactly once.
                changingLaneEventTagRW.ValueRW = false;

                // The request tag is only required to be present and may be disabled; enabling it
                // requests the switch to the next node.
                if (trafficIntersectionEventTagRW.IsValid)
                    trafficIntersectionEventTagRW.ValueRW = true;

                var waypoints = FixedRouteNodeLookup[trafficFixedRouteComponent.RouteEntity];
                var routeProgress = trafficFixedRouteComponent.RouteNodeIndex;

                // The switch to the next node takes the lane after the new one.
                trafficDestinationComponent.NextGlobalPathIndex = -1;
                targetDirectionComponent.Direction = 0;
                speedComponent.LaneLimit = Graph.GetPathNodeData(waypoints[math.min(routeProgress + 1, waypoints.Length - 1)].PathKey, 0).SpeedLimit;
            }
        }
    }
}
