/*
 * Each frame, vehicles that are changing lanes are checked against their lane-change target in a
 * parallel Burst job. The system runs only while some entity has both the changing-lane tag and
 * lane-change data. It gives the job a read-only transform lookup and the lane-change config
 * singleton. The job refreshes the remaining path distance and marks the target reached once the
 * vehicle is within the configured squared distance. It clears the tag when the path destination
 * no longer matches the lane-change destination.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [BurstCompile]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [UpdateInGroup(typeof(TrafficLateSimulationGroup))]
    public partial struct TrafficChangeLaneTargetSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder().WithAll<TrafficChangingLaneEventTag, TrafficChangeLaneComponent>().Build();

            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new ChangeLaneJob()
            {
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(),
                TrafficChangeLaneConfigReference = SystemAPI.GetSingleton<TrafficChangeLaneConfigReference>(),
            };

            state.Dependency = job.ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        public partial struct ChangeLaneJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<LocalTransform> LocalTransformLookup;

            [ReadOnly]
            public TrafficChangeLaneConfigReference TrafficChangeLaneConfigReference;

            private void Execute(ref TrafficChangeLaneComponent trafficChangeLaneComponent,
                                 ref TrafficDestinationComponent destinationComponent,
                                 EnabledRefRW<TrafficChangingLaneEventTag> trafficChangingLaneEventTagRw,
                                 [ReadOnly] in TrafficPathComponent trafficPathComponent,
                                 [ReadOnly] in LocalTransform transform)
            {
                // Once the target is reached, nothing here is touched again, including
                // DistanceToEndOfPath.
                if (trafficChangeLaneComponent.ReachedTarget)
                    return;

                // A differing path destination waypoint means this lane change no longer applies,
                // so the enabled tag is switched off.
                if (!trafficPathComponent.DestinationWayPoint.Equals(trafficChangeLaneComponent.Destination))
                {
                    trafficChangingLaneEventTagRw.ValueRW = false;
                    return;
                }

                float distance = 0;
                float distanceSQ = math.distancesq(destinationComponent.Destination, transform.Position);

                // Measures to the destination node's position when that node has a LocalTransform,
                // otherwise to the destination point itself.
                if (LocalTransformLookup.HasComponent(destinationComponent.DestinationNode))
                {
                    distance = math.distance(LocalTransformLookup[destinationComponent.DestinationNode].Position, transform.Position);
                }
                else
                {
                    distance = math.sqrt(distanceSQ);
                }

                destinationComponent.DistanceToEndOfPath = distance;

                // The reach test always uses the squared distance to the destination point, so a
                // threshold of 4 means within 2 units.
                if (distanceSQ < TrafficChangeLaneConfigReference.Config.Value.AchieveDistanceSQ)
                {
                    trafficChangeLaneComponent.ReachedTarget = true;
                }
            }
        }
    }
}
