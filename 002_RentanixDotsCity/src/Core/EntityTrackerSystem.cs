/*
 * In late simulation, moves each in-use tracker entity onto the world position and rotation of the
 * entity it follows, adding an offset turned by that rotation. A tracker whose target is null or
 * has no LocalToWorld is sent back to its pool. One with TrackOnlyInView whose target is out of
 * view is also sent back. The work runs as a parallel job that only reads the target lookups.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Core
{
    [UpdateInGroup(typeof(LateSimulationGroup))]
    [BurstCompile]
    public partial struct EntityTrackerSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        [WithDisabled(typeof(PooledEventTag))]
        public partial struct EntityTrackJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<LocalToWorld> LocalToWorldLookup;

            [ReadOnly]
            public ComponentLookup<InViewOfCameraTag> InViewOfCameraLookup;

            private void Execute(ref LocalTransform localTransform, EnabledRefRW<PooledEventTag> pooledEventTagRW, in EntityTrackerComponent entityTrackerComponent)
            {
                bool destroy = true;
                var linkedEntity = entityTrackerComponent.LinkedEntity;

                if (linkedEntity != Entity.Null && LocalToWorldLookup.HasComponent(linkedEntity))
                {
                    // In view means the target has InViewOfCameraTag and it is enabled. A target
                    // without the tag counts as out of view.
                    if (!entityTrackerComponent.TrackOnlyInView || (InViewOfCameraLookup.HasComponent(linkedEntity) && InViewOfCameraLookup.IsComponentEnabled(linkedEntity)))
                    {
                        var linkedLocalToWorld = LocalToWorldLookup[linkedEntity];
                        localTransform.Position = linkedLocalToWorld.Position;

                        if (entityTrackerComponent.HasOffset)
                        {
                            // The offset is in the target's local axes. For example, (0, 0, 2) on
                            // a target turned 90° about Y adds 2 along world X.
                            localTransform.Position += math.mul(linkedLocalToWorld.Rotation, entityTrackerComponent.Offset);
                        }

                        localTransform.Rotation = linkedLocalToWorld.Rotation;

                        destroy = false;
                    }
                }

                if (destroy)
                {
                    // Losing the target ends tracking: the tracker is released through its
                    // PooledEventTag instead of being left at its last pose.
                    PoolEntityUtils.DestroyEntity(ref pooledEventTagRW);
                }
            }
        }

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<EntityTrackerComponent>()
                .Build();

            // The system skips updating while no entity has EntityTrackerComponent.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var entityTrackJob = new EntityTrackJob()
            {
                InViewOfCameraLookup = SystemAPI.GetComponentLookup<InViewOfCameraTag>(true),
                LocalToWorldLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
            };

            state.Dependency = entityTrackJob.ScheduleParallel(state.Dependency);
        }
    }
}
