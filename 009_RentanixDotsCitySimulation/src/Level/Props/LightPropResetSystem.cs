/*
 * Resets damaged light props once their reset has been requested. For each light prop whose
 * PropsCustomResetTag is enabled, a single-threaded job clears that request and disables
 * PropsDamagedTag on the prop and on every frame entity listed in its buffer.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    [BurstCompile, DisableAutoCreation, DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(LateEventGroup))]
    public partial struct LightPropResetSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAll<LightPropTag, PropsCustomResetTag>().Build();
            // Enableable tags in the query are filtered by enabled state, so the system runs only
            // while some light prop has its reset tag enabled.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new LightPropResetJob
            {
                LightFrameEntityHolderLookup = SystemAPI.GetBufferLookup<LightFrameEntityHolderElement>(true),
                PropsDamagedLookup = SystemAPI.GetComponentLookup<PropsDamagedTag>(false),
            };

            // Single-threaded scheduling lets the lookup write to frame entities other than the
            // one being iterated without parallel write conflicts.
            state.Dependency = job.Schedule(state.Dependency);
        }

        [WithAll(typeof(PropsCustomResetTag), typeof(LightPropTag))]
        [BurstCompile]
        public partial struct LightPropResetJob : IJobEntity
        {
            [ReadOnly] public BufferLookup<LightFrameEntityHolderElement> LightFrameEntityHolderLookup;
            public ComponentLookup<PropsDamagedTag> PropsDamagedLookup;

            private void Execute(Entity entity, EnabledRefRW<PropsCustomResetTag> propsCustomResetTagRW)
            {
                // Disabling the request makes the reset one-shot, so the entity drops out of the
                // query next frame.
                propsCustomResetTagRW.ValueRW = false;

                PropsDamagedLookup.SetComponentEnabled(entity, false);
                // Every matched entity must carry this buffer.
                var frameElements = LightFrameEntityHolderLookup[entity];

                for (int i = 0; i < frameElements.Length; i++)
                {
                    // Each frame entity must have PropsDamagedTag, or this call fails.
                    PropsDamagedLookup.SetComponentEnabled(frameElements[i].FrameEntity, false);
                }
            }
        }
    }
}
