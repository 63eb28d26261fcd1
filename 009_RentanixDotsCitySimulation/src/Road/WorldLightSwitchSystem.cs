/*
 * Shows and hides traffic-light lamp meshes when a light handler's state changes. Each update
 * schedules SwitchLightJob over frame entities that have LightHandlerStateUpdateTag and lack
 * PropsDamagedTag. For each frame, the job disables the tag, reads the new state from the related
 * handler entity, stores it as the frame's current state and passes the old and new states to
 * SetLightEntityState. That method toggles the enabled bit of MaterialMeshInfo on the red, yellow
 * and green lamp entities. The system runs after WorldLightListenerSystem and is not created
 * automatically.
 */
namespace Rentanix.DotsCity.Simulation.Road
{
    using Rentanix.DotsCity.Core;
    using Rentanix.DotsCity.Simulation.Level.Props;
    using Rentanix.Gameplay.Road;
    using System.Runtime.CompilerServices;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Rendering;

    [UpdateAfter(typeof(WorldLightListenerSystem))]
    [UpdateInGroup(typeof(SimulationGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    public partial struct WorldLightSwitchSystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Handler states are only read, but MaterialMeshInfo must be writable because the job
            // toggles it on lamp entities other than the one it visits.
            var job = new SwitchLightJob()
            {
                LightHandlerLookup = SystemAPI.GetComponentLookup<LightHandlerComponent>(true),
                MaterialMeshInfoLookup = SystemAPI.GetComponentLookup<MaterialMeshInfo>(false),
            };

            // Schedule runs the job on a single worker thread, after any earlier dependency.
            state.Dependency = job.Schedule(state.Dependency);
        }

        [BurstCompile]
        [WithNone(typeof(PropsDamagedTag))]
        private partial struct SwitchLightJob : IJobEntity
        {
            [ReadOnly]
            public ComponentLookup<LightHandlerComponent> LightHandlerLookup;
            public ComponentLookup<MaterialMeshInfo> MaterialMeshInfoLookup;

            private void Execute(ref LightFrameHandlerStateComponent lightFrameHandlerStateComponent,
                                 EnabledRefRW<LightHandlerStateUpdateTag> lightHandlerStateUpdateTagRW,
                                 in LightFrameHandlerEntityComponent lightHandlerComponent,
                                 in LightFrameData lightFrameData)
            {
                // Disabling the tag means this frame is not handled again until something
                // re-enables it.
                lightHandlerStateUpdateTagRW.ValueRW = false;

                // The related handler entity must have LightHandlerComponent, because the lookup
                // is indexed without a Has check.
                var newLightState = LightHandlerLookup[lightHandlerComponent.RelatedEntityHandler].State;
                // The old state is read before it is overwritten, because it decides which lamps
                // to switch off.
                var lightState = lightFrameHandlerStateComponent.CurrentLightState;

                lightFrameHandlerStateComponent.CurrentLightState = newLightState;
                SetLightEntityState(ref MaterialMeshInfoLookup, newLightState, lightState, lightFrameData);
            }
        }

        /// <summary>
        /// Works in two passes: it first hides the lamps the previous state lit, then shows the
        /// lamps for the new state. For a light with all three lamps going from Prepare to Stop,
        /// the first pass hides yellow and red, and the second shows red again, so only red stays
        /// visible.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SetLightEntityState(ref ComponentLookup<MaterialMeshInfo> materialMeshInfoLookup, LightState newLightState, LightState previousLightState, in LightFrameData light)
        {
            switch (previousLightState)
            {
                // Only a light without a yellow lamp shows a lamp in None: its red one.
                case LightState.None:
                    if (light.YellowEntity == Entity.Null && light.RedEntity != Entity.Null)
                    {
                        materialMeshInfoLookup.SetComponentEnabled(light.RedEntity, false);
                    }
                    break;
                case LightState.Prepare:
                    if (light.YellowEntity != Entity.Null)
                    {
                        materialMeshInfoLookup.SetComponentEnabled(light.YellowEntity, false);
                    }

                    if (light.RedEntity != Entity.Null)
                    {
                        materialMeshInfoLookup.SetComponentEnabled(light.RedEntity, false);
                    }
                    break;
                case LightState.Stop:
                    if (light.RedEntity != Entity.Null)
                    {
                        materialMeshInfoLookup.SetComponentEnabled(light.RedEntity, false);
                    }
                    break;
                case LightState.Go:
                    if (light.GreenEntity != Entity.Null)
                    {
                        materialMeshInfoLookup.SetComponentEnabled(light.GreenEntity, false);
                    }
                    break;
                // Attention lit the yellow lamp, or the red one on a light without yellow, which
                // matches what the second pass below turns on.
                case LightState.Attention:
                    if (light.YellowEntity != Entity.Null)
                    {
                        materialMeshInfoLookup.SetComponentEnabled(light.YellowEntity, false);
                    }
                    else if (light.RedEntity != Entity.Null)
                    {
                        materialMeshInfoLookup.SetComponentEnabled(light.RedEntity, false);
                    }
                    break;
            }

            // With a yellow lamp, each state lights its own lamps, and None lights none.
            if (light.YellowEntity != Entity.Null)
            {
                switch (newLightState)
                {
                    case LightState.Prepare:
                        materialMeshInfoLookup.SetComponentEnabled(light.YellowEntity, true);
                        materialMeshInfoLookup.SetComponentEnabled(light.RedEntity, true);
                        break;
                    case LightState.Stop:
                        materialMeshInfoLookup.SetComponentEnabled(light.RedEntity, true);
                        break;
                    case LightState.Go:
                        materialMeshInfoLookup.SetComponentEnabled(light.GreenEntity, true);
                        break;
                    case LightState.Attention:
                        materialMeshInfoLookup.SetComponentEnabled(light.YellowEntity, true);
                        break;
                }
            }
            else
            {
                // Without a yellow lamp, only Go shows green; None, Prepare, Stop and Attention
                // all show red.
                if (newLightState == LightState.Go)
                    materialMeshInfoLookup.SetComponentEnabled(light.GreenEntity, true);
                else 
                    materialMeshInfoLookup.SetComponentEnabled(light.RedEntity, true);
            }
        }
    }
}
