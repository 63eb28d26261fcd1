/*
 * Flags light-frame entities whose recorded light state no longer matches the state of their
 * linked light handler, running after LightHandlerSwitchSystem. It only examines frames whose
 * update tag is currently disabled and enables that tag when the two states differ.
 */
using Rentanix.Gameplay.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(SimulationGroup))]
    [UpdateAfter(typeof(LightHandlerSwitchSystem))]
    public partial struct WorldLightListenerSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithDisabled<LightHandlerStateUpdateTag>()
                .WithAll<LightFrameHandlerEntityComponent>()
                .Build();

            // The system skips its update while no frame entity has the update tag disabled.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var switchLightJob = new SwitchLightJob()
            {
                LightHandlerLookup = SystemAPI.GetComponentLookup<LightHandlerComponent>(true)
            };

            // Chaining onto state.Dependency makes the job wait for earlier jobs that touch these
            // components.
            state.Dependency = switchLightJob.ScheduleParallel(state.Dependency);
        }

        [WithDisabled(typeof(LightHandlerStateUpdateTag))]
        [BurstCompile]
        partial struct SwitchLightJob : IJobEntity
        {
            /// <summary>
            /// Marked read-only so parallel chunks can share the lookup without write conflicts.
            /// </summary>
            [ReadOnly]
            public ComponentLookup<LightHandlerComponent> LightHandlerLookup;

            private void Execute(
                ref LightFrameHandlerStateComponent lightFrameHandlerStateComponent,
                EnabledRefRW<LightHandlerStateUpdateTag> lightHandlerStateUpdateTagRW,
                in LightFrameHandlerEntityComponent lightHandlerComponent,
                in LightFrameData lightFrameData)
            {
                // A frame whose handler entity lacks LightHandlerComponent is left unchanged.
                if (LightHandlerLookup.HasComponent(lightHandlerComponent.RelatedEntityHandler))
                {
                    var lightState = LightHandlerLookup[lightHandlerComponent.RelatedEntityHandler].State;

                    if (lightFrameHandlerStateComponent.CurrentLightState != lightState)
                    {
                        // This job only enables the tag; it never clears it or writes
                        // CurrentLightState.
                        lightHandlerStateUpdateTagRW.ValueRW = true;
                    }
                }
            }
        }
    }
}
