/*
 * Clears the enabled TrafficInitTag on traffic entities whose path is ready to start, while
 * neither node request tag is enabled. OnCreate builds the entity filter once; OnUpdate schedules
 * InitJob after earlier work on the same components.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.Extensions;

using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficStartInitSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // Requested-disabled tags keep entities with a pending node switch or next-node
            // request out until those requests finish.
            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<
                    TrafficTag,
                    TrafficInitTag>()
                 .WithDisabled<
                    TrafficSwitchTargetNodeRequestTag,
                    TrafficNextTrafficNodeRequestTag>()
                 .Build();

            // With no matching entity, OnUpdate is skipped entirely.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new InitJob();
            // The job is chained onto state.Dependency so it runs after prior writers.
            state.Dependency = job.ScheduleByRef(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(TrafficTag), typeof(TrafficInitTag))]
        [WithDisabled(typeof(TrafficSwitchTargetNodeRequestTag), typeof(TrafficNextTrafficNodeRequestTag))]
        private partial struct InitJob : IJobEntity
        {
            private void Execute(in TrafficPathComponent trafficPathComponent, in TrafficDestinationComponent trafficDestinationComponent, in LocalTransform transform, EnabledRefRW<TrafficInitTag> trafficInitTagRW)
            {
                // The entity continues only if it still has a node to reach: its current node is
                // not the destination, or a non-null next destination follows.
                if (trafficDestinationComponent.CurrentNode != trafficDestinationComponent.DestinationNode 
                    || (trafficDestinationComponent.DestinationNode != trafficDestinationComponent.NextDestinationNode && trafficDestinationComponent.NextDestinationNode != Entity.Null))
                {
                    float3 previousDestination = trafficPathComponent.PreviousDestination;

                    // A waypoint equal to the previous destination is not treated as a new target.
                    if (!previousDestination.Equals(trafficPathComponent.DestinationWayPoint))
                    {
                        // Positions are compared after Flat(), so the entity must not already
                        // stand on the waypoint.
                        if (!transform.Position.Flat().Equals(trafficPathComponent.DestinationWayPoint.Flat()))
                        {
                            previousDestination = trafficPathComponent.DestinationWayPoint;

                            // A zero waypoint leaves the tag enabled for a later frame.
                            if (!previousDestination.Equals(float3.zero))
                            {
                                trafficInitTagRW.ValueRW = false;
                            }
                        }
                    }
                }
            }
        }
    }
}
