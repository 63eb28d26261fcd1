/*
 * Each simulation frame, decides whether pedestrians that have a target, and are not idle or
 * already arriving, have reached their destination. A parallel job measures the squared distance
 * to the destination, stores it on the entity, and compares it with a per-entity or global
 * threshold. Inside the threshold, it enables ReachTargetTag when the destination node is a
 * Pathway node, or ProcessEnterDefaultNodeTag otherwise. Either tag removes the entity from this
 * query on later frames.
 */
using Unity.Entities;
using Unity.Burst;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Collections;
using Unity.Transforms;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(SimulationGroup))]
    [BurstCompile]
    public partial struct ReachDestinationSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                .WithNone<CustomReachTargetTag>()
                .WithDisabled<IdleTag, ReachTargetTag, ProcessEnterDefaultNodeTag>()
                .WithAll<HasTargetTag, DestinationComponent>()
                .Build();
            // OnUpdate is skipped while no entity matches this filter, which the job's attributes
            // repeat.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // GetSingleton throws unless exactly one DestinationConfigReference exists. The lookup
            // is read-only, so many threads can use it at once.
            var reachDestinationJob = new ReachDestinationJob
            {
                NodeSettingsComponentLookup = SystemAPI.GetComponentLookup<NodeSettingsComponent>(true),
                DestinationConfigReference = SystemAPI.GetSingleton<DestinationConfigReference>()
            };

            state.Dependency = reachDestinationJob.ScheduleParallel(state.Dependency);
        }

        [WithNone(typeof(CustomReachTargetTag))]
        [WithDisabled(typeof(IdleTag), typeof(ReachTargetTag), typeof(ProcessEnterDefaultNodeTag))]
        [WithAll(typeof(HasTargetTag))]
        [BurstCompile]
        private partial struct ReachDestinationJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<NodeSettingsComponent> NodeSettingsComponentLookup;
            [ReadOnly]
            public DestinationConfigReference DestinationConfigReference;

            private void Execute(
                ref DestinationDistanceComponent destinationDistanceComponent,
                EnabledRefRW<ReachTargetTag> reachTargetTagRW,
                EnabledRefRW<ProcessEnterDefaultNodeTag> processEnterDefaultNodeTagRW,
                in DestinationComponent destinationComponent,
                in LocalToWorld worldTransform)
            {
                var worldPosition = worldTransform.Position;

                // Both sides of the comparison are squared, so no square root is needed. At 2
                // units the distance is 4, and against a threshold of 4 the strict check below
                // fails.
                var destinationDistance = math.distancesq(worldPosition, destinationComponent.Value);
                destinationDistanceComponent.DestinationDistanceSQ = destinationDistance;

                // A custom value of zero means the config threshold applies. A value such as 0.25,
                // which is 0.5 units squared, overrides it.
                var currentAchieveDistanceSQ = destinationComponent.CustomAchieveDistanceSQ == 0 ? DestinationConfigReference.Config.Value.AchieveDistanceSQ : destinationComponent.CustomAchieveDistanceSQ;

                if (destinationDistance < currentAchieveDistanceSQ)
                {
                    var achieved = false;

                    // A destination node without NodeSettingsComponent is treated as not achieved
                    // and takes the default-node branch.
                    if (NodeSettingsComponentLookup.HasComponent(destinationComponent.DestinationNode))
                    {
                        achieved = NodeSettingsComponentLookup[destinationComponent.DestinationNode].NodeType == Rentanix.Gameplay.Road.PedestrianNodeType.Pathway;
                    }

                    if (achieved)
                    {
                        reachTargetTagRW.ValueRW = true;
                        return;
                    }
                    else
                    {
                        // Outside the threshold neither tag is touched, so the check runs again
                        // next frame.
                        processEnterDefaultNodeTagRW.ValueRW = true;
                    }
                }
            }
        }
    }
}
