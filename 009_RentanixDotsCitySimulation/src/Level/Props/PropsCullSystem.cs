/*
 * Enables PropsResetTag on damaged props that got a culled event, unless they carry
 * PropsCustomResetTag, so they are queued for reset; OnCreate builds the query and OnUpdate
 * schedules the job over it.
 */
using Unity.Burst;
using Unity.Entities;
using Rentanix.DotsCity.Core;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    [DisableAutoCreation]
    [BurstCompile]
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoTypeRegistration]
    public partial struct PropsCullSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            // WithDisabledRW matches only props whose reset tag is still disabled, so props
            // already flagged are skipped.
            updateQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithNone<PropsCustomResetTag>()
                .WithDisabledRW<PropsResetTag>()
                .WithAll<CulledEventTag, PropsDamagedTag>()
                .Build(ref state);

            // The system skips its update while no entity matches.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            // Passing updateQuery makes the job use its disabled-tag filter.
            var job = new PropsCullJob().Schedule(updateQuery, state.Dependency);
            state.Dependency = job;
        }

        [WithAll(typeof(CulledEventTag), typeof(PropsDamagedTag))]
        [WithNone(typeof(PropsCustomResetTag))]
        [BurstCompile]
        public partial struct PropsCullJob : IJobEntity
        {
            private void Execute(EnabledRefRW<PropsResetTag> propsResetTagRW)
            {
                // Turns the enableable tag on; the component itself stays on the entity.
                propsResetTagRW.ValueRW = true;
            }
        }
    }
}
