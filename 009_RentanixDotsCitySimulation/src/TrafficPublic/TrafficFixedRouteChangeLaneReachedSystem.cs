/*
 * Finishes a lane change for cars on a fixed route once the car reports that it has reached the
 * target lane. The system updates only while some entity has both TrafficFixedRouteTag and
 * TrafficChangingLaneEventTag and the runtime path data singleton exists. Each update schedules
 * one job over those entities that clears the lane-change event, raises the node-switch request,
 * resets the direction, marks the change complete and sets the lane speed limit from the path
 * graph.
 */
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

            // The job reads this singleton with GetSingleton, which throws if it is missing, so
            // requiring it stops OnUpdate from running without it.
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

            // Chaining on state.Dependency makes the job wait for earlier jobs that write the same
            // components.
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
                // Cars still changing lanes keep the event tag enabled, so they match again on the
                // next update.
                if (!trafficChangeLaneComponent.ReachedTarget)
                    return;

                // Disabling the event tag drops this entity from the query, so it finishes the
                // lane change only once.
                changingLaneEventTagRW.ValueRW = false;

                if (trafficIntersectionEventTagRW.IsValid)
                    trafficIntersectionEventTagRW.ValueRW = true;

                // The car drives the new lane on; the switch to the next node takes the lane after
                // it from the route.
                trafficDestinationComponent.NextGlobalPathIndex = -1;
                targetDirectionComponent.Direction = 0;
                // ReachedTarget is reset so that a later lane change must report arrival again
                // before it finishes.
                trafficChangeLaneComponent.ReachedTarget = false;
                trafficChangeLaneComponent.Complete = true;
                // The lane limit comes from the graph node at the car's current path index and
                // local node index.
                speedComponent.LaneLimit = Graph.GetPathNodeData(trafficPathComponent.CurrentGlobalPathIndex, trafficPathComponent.LocalPathNodeIndex).SpeedLimit;
            }
        }
    }
}
