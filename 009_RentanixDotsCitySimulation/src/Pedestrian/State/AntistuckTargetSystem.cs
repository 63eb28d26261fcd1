/*
 * Moves a pedestrian flagged as stuck away from the thing it collided with. The system updates
 * only while some entity has both the activate tag and destination data. Each update it schedules
 * one job for entities whose deactivate tag is off. For each one, the job either requests Idle as
 * the next state and writes an escape target, or gives up by enabling the deactivate tag. The
 * target runs from the collision point through the pedestrian and on past it by a configured
 * offset. An AntistuckConfigReference singleton must exist.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    [UpdateInGroup(typeof(LateEventGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct AntistuckTargetSystem : ISystem
    {
        private EntityQuery pedestrianGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            pedestrianGroup = SystemAPI.QueryBuilder()
                .WithAll<AntistuckActivateTag, AntistuckDestinationComponent>()
                .Build();

            // The update is skipped when no entity matches, so the singleton lookup below is not
            // reached.
            state.RequireForUpdate(pedestrianGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            float deltaTime = state.WorldUnmanaged.Time.DeltaTime;
            // ElapsedTime is a double and is narrowed here. The stored activation timestamp
            // therefore loses precision in very long sessions.
            float timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime;
            var antistuckConfigReference = SystemAPI.GetSingleton<AntistuckConfigReference>();

            var targetJob = new AntistuckTargetJob()
            {
                CollisionLookup = SystemAPI.GetComponentLookup<CollisionComponent>(true),
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true),
                NextStateComponentLookup = SystemAPI.GetComponentLookup<NextStateComponent>(),
                AntistuckDestinationComponentLookup = SystemAPI.GetComponentLookup<AntistuckDestinationComponent>(),
                AntistuckConfigReference = antistuckConfigReference,
                DeltaTime = deltaTime,
                Timestamp = timestamp
            };

            // Schedule runs the job on a single worker thread rather than in parallel. Lookups
            // with disabled safety are then written only from that thread.
            state.Dependency = targetJob.Schedule(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(AntistuckActivateTag))]
        [WithDisabled(typeof(AntistuckDeactivateTag))]
        public partial struct AntistuckTargetJob : IJobEntity
        {
            [NativeDisableContainerSafetyRestriction]
            [Unity.Collections.ReadOnly]
            public ComponentLookup<CollisionComponent> CollisionLookup;

            [NativeDisableContainerSafetyRestriction]
            [Unity.Collections.ReadOnly]
            public ComponentLookup<LocalTransform> LocalTransformLookup;

            [NativeDisableContainerSafetyRestriction]
            public ComponentLookup<NextStateComponent> NextStateComponentLookup;

            [NativeDisableContainerSafetyRestriction]
            public ComponentLookup<AntistuckDestinationComponent> AntistuckDestinationComponentLookup;

            [Unity.Collections.ReadOnly]
            public AntistuckConfigReference AntistuckConfigReference;

            [Unity.Collections.ReadOnly]
            public float DeltaTime;

            [Unity.Collections.ReadOnly]
            public float Timestamp;

            /// <summary>
            /// The entity is selected only while AntistuckActivateTag is enabled and
            /// AntistuckDeactivateTag is disabled. Enabling the deactivate tag on either path
            /// therefore excludes it from later runs.
            /// </summary>
            void Execute(Entity entity,
                EnabledRefRW<AntistuckDeactivateTag> antistuckDeactivateTagRW,
                EnabledRefRW<AntistuckActivateTag> antistuckActivateTagRW,
                in StateComponent stateComponent)
            {
                // The lookup returns a copy, so any change TryToSetNextState makes is kept only by
                // the write-backs below.
                var nextStateComponent = NextStateComponentLookup[entity];

                // Because of short-circuiting, TryToSetNextState is called only after the first
                // three checks pass. It is skipped for pedestrians that already have a pending
                // state, are idle, or are in their default action state.
                if (nextStateComponent.HasNextState
                    || stateComponent.IsActionState(ActionState.Idle)
                    || stateComponent.IsDefaltActionState()
                    || !nextStateComponent.TryToSetNextState(ActionState.Idle))
                {
                    antistuckDeactivateTagRW.ValueRW = true;
                    NextStateComponentLookup[entity] = nextStateComponent;
                    return;
                }

                var localTransform = LocalTransformLookup[entity];
                var collisionComponent = CollisionLookup[entity];

                ref var antistuckConfigBlob = ref AntistuckConfigReference.Config;

                // The direction points from the collision point toward the pedestrian. If the two
                // positions coincide, normalizesafe yields zero, and the destination then equals
                // the flattened position.
                var directionToTarget = math.normalizesafe(localTransform.Position.Flat() - collisionComponent.CollidablePosition.Flat());
                var rotationToTarget = quaternion.LookRotationSafe(directionToTarget, math.up());
                // Example: pedestrian at (0,0,0), collision at (0,0,2), offset 3. The direction is
                // (0,0,-1) and the destination is (0,0,-3).
                var destinationPos = localTransform.Position.Flat() + directionToTarget * antistuckConfigBlob.Value.TargetPointOffset;

                // The action state and flags from before the switch to Idle are saved with the
                // timestamp and target.
                AntistuckDestinationComponentLookup[entity] = new AntistuckDestinationComponent()
                {
                    ActivateTimestamp = Timestamp,
                    Destination = destinationPos,
                    DstDirection = directionToTarget,
                    DstRotation = rotationToTarget,
                    PreviousActionState = stateComponent.ActionState,
                    PreviousFlags = stateComponent.AdditiveStateFlags,
                };

                NextStateComponentLookup[entity] = nextStateComponent;

                // Only the success path clears the activate tag, so this setup runs once per
                // activation.
                antistuckActivateTagRW.ValueRW = false;
            }
        }
    }
}
