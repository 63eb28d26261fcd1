/*
 * Restores pedestrian animators after a custom animation ends. For each skinned pedestrian whose
 * exit tag is enabled, it asks the animator data provider singleton to return the Animator to the
 * state saved in PreviousAnimationState. It then resets that field to Default and disables the
 * tag, so each exit request is handled once.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using static Unity.Entities.SystemAPI.ManagedAPI;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    public partial struct LegacyAnimatorCustomExitStateSystem : ISystem
    {
        private EntityQuery updateQuery;

        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAllRW<ExitCustomAnimationTag, AnimationStateComponent>().WithAll<Animator, HasSkinTag>().Build();
            // OnUpdate runs only while some entity matches this query, so frames with no pending
            // exit request skip it.
            state.RequireForUpdate(updateQuery);
        }

        public void OnUpdate(ref SystemState state)
        {
            // GetSingleton throws unless exactly one provider singleton exists, so it must be set
            // up in this world first.
            var animatorDataProviderSystem = SystemAPI.GetSingleton<AnimatorDataProviderSystem.Singleton>();

            foreach ((UnityEngineComponent<Animator> animator,
                RefRW<AnimationStateComponent> stateComponent,
                EnabledRefRW<ExitCustomAnimationTag> animationTag) in
                SystemAPI.Query<
                UnityEngineComponent<Animator>,
                RefRW<AnimationStateComponent>,
                EnabledRefRW<ExitCustomAnimationTag>>().WithAll<HasSkinTag>())
            {
                var nextState = stateComponent.ValueRW.PreviousAnimationState;
                animatorDataProviderSystem.ExitAnimation(animator.Value, nextState);
                // After this, a second exit with no new custom state in between would restore
                // Default.
                stateComponent.ValueRW.PreviousAnimationState = AnimationState.Default;
                // The tag is disabled rather than removed, which avoids a structural change inside
                // the foreach.
                animationTag.ValueRW = false;
            }
        }
    }
}
