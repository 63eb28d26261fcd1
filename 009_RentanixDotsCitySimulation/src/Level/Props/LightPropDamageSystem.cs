/*
 * Switches off damaged light props. Each update, one job visits every light prop whose
 * PropsProcessDamageTag is enabled. It clears that tag, enables PropsDamagedTag on the prop and on
 * every frame entity in its holder buffer, resets each frame's handler state, and disables
 * MaterialMeshInfo on the frame's green, yellow and red entities so they stop rendering.
 */
using Rentanix.DotsCity.Simulation.Road;

using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Rendering;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    [UpdateInGroup(typeof(LateSimulationGroup))]
    public partial struct LightPropDamageSystem : ISystem
    {
        /// <summary>
        /// Matches only props whose PropsProcessDamageTag is enabled, so a prop leaves the query
        /// once the job clears that tag.
        /// </summary>
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithAllRW<PropsProcessDamageTag>()
                .WithAll<LightPropTag>()
                .Build(ref state);

            // With no prop waiting for damage processing, OnUpdate is skipped entirely.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Schedule runs the job on one thread, so the writes through these lookups to frame
            // and lamp entities (not the iterated prop) are not done in parallel.
            state.Dependency = new LightPropDamageJob()
            {
                LightFrameEntityHolderLookup = SystemAPI.GetBufferLookup<LightFrameEntityHolderElement>(true),
                LightFrameDataLookup = SystemAPI.GetComponentLookup<LightFrameData>(true),
                PropsDamagedLookup = SystemAPI.GetComponentLookup<PropsDamagedTag>(false),
                LightFrameHandlerStateLookup = SystemAPI.GetComponentLookup<LightFrameHandlerStateComponent>(false),
                MaterialMeshInfoLookup = SystemAPI.GetComponentLookup<MaterialMeshInfo>(false),
            }.Schedule(state.Dependency);
        }

        [WithAll(typeof(LightPropTag))]
        [BurstCompile]
        public partial struct LightPropDamageJob : IJobEntity
        {
            [ReadOnly]
            public BufferLookup<LightFrameEntityHolderElement> LightFrameEntityHolderLookup;

            [ReadOnly]
            public ComponentLookup<LightFrameData> LightFrameDataLookup;

            public ComponentLookup<PropsDamagedTag> PropsDamagedLookup;

            public ComponentLookup<LightFrameHandlerStateComponent> LightFrameHandlerStateLookup;

            public ComponentLookup<MaterialMeshInfo> MaterialMeshInfoLookup;

            private void Execute(Entity entity, EnabledRefRW<PropsProcessDamageTag> propsProcessDamageTagRW)
            {
                // Clearing the tag first makes each damage request handled once; a prop is
                // reprocessed only if the tag is enabled again.
                propsProcessDamageTagRW.ValueRW = false;
                PropsDamagedLookup.SetComponentEnabled(entity, true);

                // The prop must carry this buffer; an empty buffer just marks the prop itself as
                // damaged.
                var lightFrameEntityHolder = LightFrameEntityHolderLookup[entity];

                for (int i = 0; i < lightFrameEntityHolder.Length; i++)
                {
                    PropsDamagedLookup.SetComponentEnabled(lightFrameEntityHolder[i].FrameEntity, true);
                    // Overwrites the frame's handler state with a default value.
                    LightFrameHandlerStateLookup[lightFrameEntityHolder[i].FrameEntity] = new LightFrameHandlerStateComponent();

                    var lightFrameData = LightFrameDataLookup[lightFrameEntityHolder[i].FrameEntity];

                    // A null reference means the frame has no lamp of that colour, so that colour
                    // is skipped.
                    if (lightFrameData.GreenEntity != Entity.Null)
                    {
                        MaterialMeshInfoLookup.SetComponentEnabled(lightFrameData.GreenEntity, false);
                    }

                    if (lightFrameData.YellowEntity != Entity.Null)
                    {
                        MaterialMeshInfoLookup.SetComponentEnabled(lightFrameData.YellowEntity, false);
                    }

                    if (lightFrameData.RedEntity != Entity.Null)
                    {
                        MaterialMeshInfoLookup.SetComponentEnabled(lightFrameData.RedEntity, false);
                    }
                }
            }
        }
    }
}
