/*
 * Puts skinless pedestrians that have custom animation back into a waiting state: entities with no
 * skin and a disabled wait tag get their custom-animation flag cleared and wait flag set. The
 * query in OnCreate only gates whether the system updates, while the job filters with its own
 * attributes.
 */
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Jobs;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    public partial struct AnimatorCustomUnloadSkinListenerSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                .WithAll<HasCustomAnimationTag>()
                .WithNone<HasSkinTag>()
                .Build();

            // OnUpdate is skipped entirely while no entity matches this query.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        [WithDisabled(typeof(WaitForCustomAnimationTag))]
        [WithNone(typeof(HasSkinTag))]
        private partial struct NoSkinListenerJob : IJobEntity
        {
            private void Execute(EnabledRefRW<HasCustomAnimationTag> hasCustomAnimationTagRW, EnabledRefRW<WaitForCustomAnimationTag> waitForCustomAnimationTagRW)
            {
                // Toggles enabled bits only, so no structural change occurs.
                hasCustomAnimationTagRW.ValueRW = false;
                waitForCustomAnimationTagRW.ValueRW = true;
            }
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Run executes synchronously on the main thread.
            new NoSkinListenerJob().Run();
        }
    }
}
