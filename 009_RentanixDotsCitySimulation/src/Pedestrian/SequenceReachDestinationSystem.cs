/*
 * Flags pedestrians that follow a node sequence and use custom target reaching as arrived once
 * they get close enough to their destination. OnCreate builds a query so the system runs only
 * while such entities exist. OnUpdate reads the destination config singleton and schedules a
 * parallel job that stores each entity's squared distance to its destination and enables
 * ReachTargetTag when it is within the achieve distance.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [BurstCompile]
    [UpdateInGroup(typeof(SimulationGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct SequenceReachDestinationSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // IdleTag and ReachTargetTag must both be disabled, so idle or already-arrived
            // pedestrians are skipped.
            updateGroup = SystemAPI.QueryBuilder().WithDisabled<IdleTag, ReachTargetTag>().WithAll<HasTargetTag, DestinationComponent, CustomReachTargetTag, NodeSequenceElement>().Build();
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // GetSingleton throws unless exactly one entity matches this query.
            var destinationConfigReference = SystemAPI
                .QueryBuilder()
                .WithAll<DestinationConfigReference>()
                .WithOptions(EntityQueryOptions.FilterWriteGroup)
                .Build()
                .GetSingleton<DestinationConfigReference>();

            var job = new ReachDestinationJob
            {
                DestinationConfigReference = destinationConfigReference,
            };

            state.Dependency = job.ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        [WithDisabled(typeof(IdleTag), typeof(ReachTargetTag))]
        [WithAll(typeof(HasTargetTag), typeof(CustomReachTargetTag), typeof(NodeSequenceElement))]
        private partial struct ReachDestinationJob : IJobEntity
        {
            [ReadOnly]
            public DestinationConfigReference DestinationConfigReference;

            private void Execute(
                ref DestinationDistanceComponent destinationDistanceComponent,
                EnabledRefRW<ReachTargetTag> reachTargetTagRW,
                in DestinationComponent destinationComponent,
                in LocalToWorld worldTransform)
            {
                // Squared distance avoids a square root; every threshold compared against it is
                // also squared.
                var squeredLength = math.distancesq(worldTransform.Position, destinationComponent.Value);

                destinationDistanceComponent.DestinationDistanceSQ = squeredLength;

                // Zero means no per-entity override and falls back to the shared config; a custom
                // value of 4 means arrival within 2 units.
                var achieveDistanceSQ = destinationComponent.CustomAchieveDistanceSQ == 0 ?
                    DestinationConfigReference.Config.Value.AchieveDistanceSQ : destinationComponent.CustomAchieveDistanceSQ;

                // The comparison is strict, so a pedestrian exactly at the threshold has not
                // arrived; this job only ever enables the tag, never clears it.
                if (squeredLength < achieveDistanceSQ)
                {
                    reachTargetTagRW.ValueRW = true;
                }
            }
        }
    }
}
