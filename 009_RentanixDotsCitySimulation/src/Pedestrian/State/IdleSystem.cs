/*
 * Decides each frame whether idle pedestrians should stay idle or leave it, by clearing their
 * enableable IdleTag. OnCreate builds a query of entities with IdleTag enabled and
 * CrosswalkIdleTag disabled, and the system only updates while such entities exist. OnUpdate fills
 * read-only lookups for traffic lights, node light settings, idle timers and crosswalk path
 * buffers, then schedules IdleJob in parallel. For pedestrians waiting for a green light, the job
 * may request a crossing state or hand them over to crosswalk idling. It then keeps IdleTag
 * enabled when a timer component or a plain idle state still applies.
 */
using Rentanix.Gameplay.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Core;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    [BurstCompile]
    public partial struct IdleSystem : ISystem
    {
        /// <summary>
        /// Cached so that RequireForUpdate can skip the system entirely when no pedestrian matches;
        /// IdleJob repeats the same tag filters through its attributes.
        /// </summary>
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                .WithDisabled<CrosswalkIdleTag>()
                .WithAll<IdleTag,
                DestinationComponent,
                StateComponent>()
                .Build();

            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {           
            // Every lookup is read-only, which is what allows the parallel schedule without write
            // conflicts between entities.
            var idleJob = new IdleSystem.IdleJob
            {
                NodeLightSettingsLookup = SystemAPI.GetComponentLookup<NodeLightSettingsComponent>(true),
                LightHandlerLookup = SystemAPI.GetComponentLookup<LightHandlerComponent>(true),
                IdleTimeLookup = SystemAPI.GetComponentLookup<IdleTimeComponent>(true),
                NodeCrosswalkRelatedPathElementLookup = SystemAPI.GetBufferLookup<NodeCrosswalkRelatedPathElement>(true),
                CommonStateData = SystemAPI.GetSingleton<CommonStateData>(),
            };

            // Chaining on state.Dependency makes the job wait for earlier scheduled jobs that use
            // these components.
            state.Dependency = idleJob.ScheduleParallel(state.Dependency);
        }

        [BurstCompile]
        [WithDisabled(typeof(CrosswalkIdleTag))]
        [WithAll(typeof(IdleTag))]
        private partial struct IdleJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<NodeLightSettingsComponent> NodeLightSettingsLookup;

            [ReadOnly]
            public ComponentLookup<LightHandlerComponent> LightHandlerLookup;

            [ReadOnly]
            public ComponentLookup<IdleTimeComponent> IdleTimeLookup;

            [ReadOnly]
            public BufferLookup<NodeCrosswalkRelatedPathElement> NodeCrosswalkRelatedPathElementLookup;

            [ReadOnly]
            public CommonStateData CommonStateData;

            private void Execute(Entity entity,
                ref NextStateComponent nextStateComponent,
                EnabledRefRW<IdleTag> idleTagRW,
                EnabledRefRW<CrosswalkIdleTag> crosswalkIdleTag,
                in DestinationComponent destinationComponent,
                in StateComponent stateComponent)
            {
                // Despite its name, a true value here means IdleTag stays enabled; only a false
                // value at the end clears it.
                var disableIdleState = false;

                if (stateComponent.HasActionState(nextStateComponent, ActionState.WaitForGreenLight, true))
                {
                    // A destination light entity with a LightHandlerComponent is checked directly;
                    // without one, the node's crosswalk buffer or light settings decide instead.
                    if (LightHandlerLookup.HasComponent(destinationComponent.DestinationLightEntity))
                    {
                        var currentLightComponent = LightHandlerLookup[destinationComponent.DestinationLightEntity];

                        if (currentLightComponent.State != LightState.Green)
                        {
                            // Any non-green light keeps the pedestrian idle, and the later checks
                            // are skipped because the flag is already set.
                            disableIdleState = true;
                        }
                        else
                        {
                            // On green the flag stays false, so IdleTag is cleared below unless a
                            // later check keeps it.
                            nextStateComponent.TryToSetNextState(ActionState.CrossingTheRoad);
                        }
                    }
                    else
                    {
                        // Don't disable idle state for the road conditional grid nodes.
                        if (NodeCrosswalkRelatedPathElementLookup.HasBuffer(destinationComponent.DestinationNode))
                        {
                            // Enabling CrosswalkIdleTag removes the entity from this system's
                            // query on later updates, since both the query and the job require
                            // that tag disabled.
                            crosswalkIdleTag.ValueRW = true;
                            // Returning early leaves IdleTag enabled and skips the timer and
                            // idle-state checks.
                            return;
                        }

                        // The crossing state comes from the destination node's light settings, and
                        // the flag stays false, so IdleTag can still be cleared unless a later
                        // check keeps it.
                        var crossingState = PedestrianCheckTrafficLightUtils.GetCrossingState(in NodeLightSettingsLookup, in destinationComponent);
                        nextStateComponent.TryToSetNextState(crossingState);
                    }                
                }

                if (!disableIdleState)
                {
                    // The mere presence of an IdleTimeComponent keeps the entity idle, whatever
                    // its values.
                    disableIdleState = IdleTimeLookup.HasComponent(entity);
                }
                
                if (!disableIdleState)
                {
                    // Skip switching to walking state if the idle state is current or next state.

                    if (stateComponent.HasActionStateFlag(CommonStateData.IdleStates) ||
                    (CommonStateData.IdleStates & nextStateComponent.NextActionState) != 0)
                    {
                        // Don't delay state change if it's expected.

                        if (!stateComponent.HasAnyAdditiveStateFlags())
                        {
                            disableIdleState = true;
                        }
                    }
                }

                if (!disableIdleState)
                {
                    // The tag is disabled rather than removed, so no structural change is needed
                    // inside the parallel job.
                    idleTagRW.ValueRW = false;
                }
            }
        }
    }
}
