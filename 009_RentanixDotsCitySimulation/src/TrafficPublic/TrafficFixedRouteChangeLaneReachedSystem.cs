using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road.PathGraphSystem;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Mathematics.Extensions;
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
                ref TrafficChangeLaneComponent trafficChangeLaneComponent,
                ref TrafficFixedRouteComponent trafficFixedRouteComponent,
                ref TrafficTargetDirectionComponent targetDirectionComponent,
                ref SpeedComponent speedComponent,
                EnabledRefRW<TrafficChangingLaneEventTag> changingLaneEventTagRW,
                EnabledRefRW<TrafficSwitchTargetNodeRequestTag> trafficIntersectionEventTagRW
                )
            {
                // Clearing the event tag takes the entity out of both the query and the job
                // filter, so each finished lane change is handled exactly once.
                changingLaneEventTagRW.ValueRW = false;

                // The request tag is only required to be present and may be disabled; enabling it
                // requests the switch to the next node.
                if (trafficIntersectionEventTagRW.IsValid)
                    trafficIntersectionEventTagRW.ValueRW = true;

                var waypoints = FixedRouteNodeLookup[trafficFixedRouteComponent.RouteEntity];
                var routeProgress = trafficFixedRouteComponent.Index;

                ref var unsafeNode = ref Graph.GetSubgraphUnsafe().GetFixedPath(in waypoints, in routeProgress, ref RuntimePathDataRef.RuntimePathDataPoolRef, 0);

                var trafficData = trafficFixedRouteComponent.TrafficData;

                // The target lane becomes the current lane before the destination and lane data
                // are read, so both refer to the new lane.
                trafficData.LaneIndex = trafficFixedRouteComponent.TargetLaneIndex;

                ref var laneList = ref unsafeNode.LaneList;

                trafficDestinationComponent.DestinationPosition = laneList.Value.GetRandomValueClamped(trafficData, ref trafficChangeLaneComponent.RandomComponent);

                // The lane index must lie within the node's lane list.
                var laneData = laneList.Value.List[(int)trafficData.LaneIndex];

                targetDirectionComponent.Value = laneData.PrevLanePoint.RightPoint - laneData.StartPoint.RightPoint;
                targetDirectionComponent.PointLength = laneData.Length;

                float pathProgress, pathT;

                // The vehicle restarts at the beginning of the new lane's path.
                pathProgress = 0;
                pathT = 0;

                trafficChangeLaneComponent.Reset();

                var trafficLightComponents = unsafeNode.TrafficLightComponents;
                var trafficNodePoints = unsafeNode.TrafficNodePoints;
                // -1 means the node has no node points; otherwise the first point's progress is
                // used as the distance to the node end.
                float distanceToNodeEnd = -1;

                if (trafficNodePoints.Length > 0)
                    distanceToNodeEnd = trafficNodePoints[0].Progress;

                trafficPathComponent.Reset(ref pathProgress, ref pathT, ref trafficFixedRouteComponent.PathLength, ref trafficFixedRouteComponent.LocalMaxSpeed, ref distanceToNodeEnd, ref trafficLightComponents);
            }
        }
    }
}
